/*
 * Factory helpers that give WinForms controls one shared look and common layout behavior. Pages
 * and dialogs build from them: Row and Stack group inputs, and Page, SubPage and Scroll wrap a
 * body with headers or scrolling. Button routes any failure in its action to a message box. Two
 * further helpers cover splitting text into lines and reordering a list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NewAssistant;

public static class Ui
{
    public static readonly Color Ink = Sport.Dark;
    public static readonly Color Green = Color.FromArgb(105, 132, 10);
    public static readonly Color Muted = Color.FromArgb(109, 119, 111);
    public static readonly Color Line = Color.FromArgb(220, 226, 214);
    public static readonly Color Background = Sport.Paper;
    /// <summary>
    /// Any exception from the action is caught and shown as an information box, so actions can
    /// throw to report invalid input and the exception never leaves the click handler.
    /// </summary>
    public static Button Button(string text, Action action, bool primary = false)
    {
        var b = new SportButton(primary) { Text = text, AccessibleName = text };
        b.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception exc)
            {
                MessageBox.Show(
                    exc.Message,
                    "设置未完成",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        };
        return b;
    }
    /// <summary>
    /// A width of 0 turns on AutoSize so the label fits its text; any other width is fixed.
    /// </summary>
    public static Label Label(string text, int width = 0) => new()
    {
        Text = text,
        AutoSize = width == 0,
        Width = width,
        Height = 30,
        TextAlign = ContentAlignment.MiddleLeft,
        Margin = new Padding(3, 6, 7, 0),
        ForeColor = Ink,
    };

    public static Label Note(string text) => new()
    {
        Text = text,
        AutoSize = false,
        Height = 43,
        Dock = DockStyle.Top,
        ForeColor = Muted,
        Padding = new Padding(3, 7, 3, 3),
        Font = Sport.Small,
    };

    /// <summary>
    /// AutoSize with GrowAndShrink and a height of 1 makes the row take only the height its wrapped
    /// controls need when docked at the top.
    /// </summary>
    public static FlowLayoutPanel Row(params Control[] controls)
    {
        var p = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Height = 1,
            Dock = DockStyle.Top,
            WrapContents = true,
            Padding = new Padding(0, 2, 0, 2),
        };
        p.Controls.AddRange(controls);
        return p;
    }

    public static ComboBox Combo(IEnumerable<string> values, int index = 0, int width = 130)
    {
        var c = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = width,
            Margin = new Padding(3, 5, 8, 3),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(244, 246, 240),
            ForeColor = Ink,
            Font = Sport.Body,
            DrawMode = DrawMode.OwnerDrawFixed,
            ItemHeight = 24,
        };
        // Owner drawn so selected rows use the highlight fill; the text is inset 7 pixels,
        // vertically centered and cut with an ellipsis when too wide.
        c.DrawItem += (_, e) =>
        {
            // Index is -1 when there is no item to paint, such as when nothing is selected.
            if (e.Index < 0) return;
            bool selected = (e.State & DrawItemState.Selected) != 0;
            using var fill = new SolidBrush(selected ? Sport.Lime : c.BackColor);
            e.Graphics.FillRectangle(fill, e.Bounds);
            TextRenderer.DrawText(e.Graphics, c.Items[e.Index]?.ToString(), c.Font,
                new Rectangle(e.Bounds.X + 7, e.Bounds.Y, e.Bounds.Width - 10, e.Bounds.Height),
                Ink, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        };
        c.Items.AddRange(values.Cast<object>().ToArray());
        // An empty list gets no selection; otherwise the requested index is clamped, so 5 on a
        // three item list selects index 2.
        c.SelectedIndex = c.Items.Count == 0 ? -1 : Math.Clamp(index, 0, c.Items.Count - 1);
        return c;
    }

    public static NumericUpDown Number(decimal value, decimal min = 0, decimal max = 100000,
        int width = 90, int decimals = 0) => new()
    {
        Minimum = min,
        Maximum = max,
        Value = Math.Clamp(value, min, max),
        Width = width,
        DecimalPlaces = decimals,
        Margin = new Padding(3, 5, 8, 3),
        Font = Sport.Body,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Color.White,
        ForeColor = Ink,
    };

    public static CheckBox Check(string text, bool value = false) => new()
    {
        Text = text,
        Checked = value,
        AutoSize = true,
        Margin = new Padding(3, 8, 16, 5),
        FlatStyle = FlatStyle.Flat,
        ForeColor = Ink,
    };

    public static TextBox Text(string text = "", int width = 220) => new()
    {
        Text = text,
        Width = width,
        Margin = new Padding(3, 5, 8, 3),
        Font = Sport.Body,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Color.White,
        ForeColor = Ink,
    };

    /// <summary>
    /// Builds a read-only grid with single full-row selection and no sorting; columns share the
    /// width by weight, so weights 2 and 1 get two thirds and one third.
    /// </summary>
    public static DataGridView Grid(params (string name, int weight)[] columns)
    {
        var g = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            ReadOnly = true,
            ColumnHeadersHeight = 40,
            RowTemplate = { Height = 35 },
            AutoGenerateColumns = false,
            EnableHeadersVisualStyles = false,
            GridColor = Line,
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
        };
        // Header selection colors match the normal ones, so headers never change color when
        // selected.
        g.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Ink,
            ForeColor = Color.White,
            SelectionBackColor = Ink,
            SelectionForeColor = Color.White,
            Font = Sport.Bold,
            Padding = new Padding(8, 0, 8, 0),
        };
        g.DefaultCellStyle.Font = Sport.Body;
        g.DefaultCellStyle.ForeColor = Ink;
        g.DefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
        g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(232, 246, 189);
        g.DefaultCellStyle.SelectionForeColor = Ink;
        g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 249, 245);
        foreach (var (name, weight) in columns)
            g.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = name,
                FillWeight = weight,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
        return g;
    }

    public static Panel Stack(params Control[] controls) => new SportStack(controls);

    public static Panel Page(string title, string subtitle, Control body)
    {
        var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(23, 14, 23, 15), BackColor = Background };
        var head = new Panel { Dock = DockStyle.Top, Height = 98 };
        // Known titles get a fixed kicker line; any other title uses the default.
        var heading = title switch
        {
            "角色与设置" => "01  /  CONTROL DESK",
            "自动挂机" => "04  /  AUTO PLAY",
            "雷达" => "07  /  FIELD RADAR",
            "脚本" => "11  /  SCRIPT LAB",
            _ => "XINGSHU  /  WORKSPACE",
        };
        head.Controls.Add(new Label
        {
            Text = title,
            Font = Sport.Display,
            Dock = DockStyle.Top,
            Height = 44,
            ForeColor = Ink,
        });
        head.Controls.Add(Sport.Kicker(heading));
        head.Controls.Add(new Label
        {
            Text = subtitle,
            Dock = DockStyle.Bottom,
            Height = 30,
            ForeColor = Muted,
            Font = Sport.Small,
            AutoEllipsis = true,
        });
        // The fill body is added before the top-docked header so the header claims its strip first
        // and the body takes the rest.
        body.Dock = DockStyle.Fill;
        root.Controls.Add(body);
        root.Controls.Add(head);
        return root;
    }

    public static Panel Scroll(Control body)
    {
        var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        // Docked to the top, the body keeps its own height, and the panel scrolls when the body is
        // taller than the view.
        body.Dock = DockStyle.Top;
        panel.Controls.Add(body);
        return panel;
    }

    public static Panel SettingsScroll(string title, Control body)
        => Scroll(Sport.Section(title, body));

    public static Panel SubPage(string title, string subtitle, Control body)
    {
        var p = new Panel { Dock = DockStyle.Fill, BackColor = Background };
        body.Dock = DockStyle.Fill;
        // Same order as Page: the fill body first, then the top-docked note.
        p.Controls.Add(body); p.Controls.Add(Note(subtitle));
        return p;
    }

    /// <summary>
    /// Carriage returns are dropped, then lines are trimmed and empty ones removed, so "a", a blank
    /// line and " b " give just a and b.
    /// </summary>
    public static string[] Lines(string t) => t.Replace("\r", "")
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Moves the item at i by delta places; a target outside the list leaves it unchanged. For
    /// example, [a, b, c] with i 0 and delta 1 gives [b, a, c].
    /// </summary>
    public static void Move<T>(List<T> list, int i, int delta)
    {
        int j = i + delta;
        if (i < 0 || j < 0 || j >= list.Count) return;
        T item = list[i];
        list.RemoveAt(i);
        list.Insert(j, item);
    }
}

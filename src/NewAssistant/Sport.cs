/*
 * Holds the shared colours, fonts and building blocks for the WinForms look: a clipped-corner
 * outline, a caption label, bordered card and section panels, and a pass that restyles an existing
 * control tree. Card docks its child to fill a white bordered panel, Section stacks an optional
 * title above its child inside a SportStack, and Polish walks every descendant recursively and
 * recolours it by control type.
 */
using System.Drawing.Drawing2D;

namespace NewAssistant;

internal static class Sport
{
    internal static readonly Color Lime = Color.FromArgb(215, 255, 58);
    internal static readonly Color Blue = Color.FromArgb(48, 91, 242);
    internal static readonly Color Dark = Color.FromArgb(23, 28, 29);
    internal static readonly Color Paper = Color.FromArgb(244, 245, 239);
    internal static readonly Color Soft = Color.FromArgb(235, 239, 228);
    internal static readonly Font Small = new("Microsoft YaHei UI", 9F);
    internal static readonly Font Body = new("Microsoft YaHei UI", 10F);
    internal static readonly Font Bold = new("Microsoft YaHei UI", 10F, FontStyle.Bold);
    internal static readonly Font Display = new("Microsoft YaHei UI", 25F, FontStyle.Bold);
    /// <summary>
    /// Builds a six-point polygon with the top-right and bottom-left corners cut diagonally by cut
    /// pixels, e.g. a 100×40 rectangle at the origin with cut 10 gives (0,0), (90,0), (100,10),
    /// (100,40), (10,40), (0,30); the caller disposes the path.
    /// </summary>
    internal static GraphicsPath Shape(RectangleF r, float cut = 10) { var p = new GraphicsPath(); p.AddPolygon(new[] { new PointF(r.Left, r.Top), new PointF(r.Right - cut, r.Top), new PointF(r.Right, r.Top + cut), new PointF(r.Right, r.Bottom), new PointF(r.Left + cut, r.Bottom), new PointF(r.Left, r.Bottom - cut) }); return p; }
    internal static Label Kicker(string text) => new()
    {
        Text = text, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = Ui.Muted,
        Dock = DockStyle.Top, Height = 23, TextAlign = ContentAlignment.MiddleLeft,
    };
    internal static Panel Card(Control child, string? title = null)
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14), Margin = new Padding(0, 0, 0, 12) };
        // Draws the 1-pixel border inset to Width-1 and Height-1 so its right and bottom edges
        // stay inside the panel.
        panel.Paint += (_, e) => { using var pen = new Pen(Ui.Line); e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1); };
        child.Dock = DockStyle.Fill; panel.Controls.Add(child);
        // The header is added after the filling child, and WinForms docks later-added controls
        // first, so the title takes the top 32 pixels and the child fills the rest.
        if (title is not null) { var header = new Label { Text = title, Dock = DockStyle.Top, Height = 32, Font = Bold, ForeColor = Dark }; panel.Controls.Add(header); }
        return panel;
    }
    internal static Panel Section(string title, Control child)
    {
        var controls = new List<Control>();
        // A null title gives a stack holding only the child.
        if (title is not null) controls.Add(new Label { Text = title, Height = 30, Font = Bold, ForeColor = Dark });
        controls.Add(child);
        var panel = new SportStack(controls.ToArray(), 0) { BackColor = Color.White, Padding = new Padding(14), Margin = new Padding(0, 0, 0, 10) };
        panel.Paint += (_, e) => { using var pen = new Pen(Ui.Line); e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1); };
        return panel;
    }
    internal static void Polish(Control root)
    {
        foreach (Control c in root.Controls)
        {
            if (c is TabPage) { c.BackColor = Paper; c.Padding = new Padding(10); }
            else if (c is UserControl && c is not RoleDashboard) c.BackColor = Color.White;
            else if (c is SplitContainer split) { split.BackColor = Paper; split.SplitterWidth = 10; }
            else if (c is RichTextBox logs) { logs.BorderStyle = BorderStyle.None; logs.BackColor = Color.White; logs.ForeColor = Dark; }
            else if (c is TreeView tree) { tree.BorderStyle = BorderStyle.None; tree.BackColor = Color.White; tree.ForeColor = Dark; tree.ItemHeight = 30; }
            Polish(c);
        }
    }
}

/*
 * Provides custom-drawn WinForms controls: SportStack lays its children out top to bottom and
 * resizes itself to fit them, SportButton paints a clipped-corner button, SportNavigation
 * owner-draws a numbered dark list, and SportBrand paints a fixed header. A stack measures any
 * nested stack through GetPreferredSize while laying itself out, so each level's height comes from
 * its content.
 */
using System.Drawing.Drawing2D;

namespace NewAssistant;

internal sealed class SportStack : Panel
{
    /// <summary>
    /// Pixels added after each laid-out row, including the last, so the total height always ends
    /// with one gap.
    /// </summary>
    readonly int gap;
    /// <summary>
    /// Guards OnLayout against re-entry, since setting child bounds and this panel's Height raise
    /// further layout events.
    /// </summary>
    bool arranging;

    internal SportStack(Control[] children, int spacing = 5)
    {
        gap = spacing;
        Dock = DockStyle.Top;
        // Starts at 1 pixel; OnLayout replaces it with the measured content height.
        Height = 1;
        Margin = Padding.Empty;
        foreach (var child in children)
        {
            child.Dock = DockStyle.Top;
            child.Margin = Padding.Empty;
            Controls.Add(child);
        }
    }

    /// <summary>
    /// Nested stacks and auto-sized controls are measured at the given width with open height, so
    /// wrapping content reports its wrapped height; all other controls keep their current Height.
    /// </summary>
    private int RowHeight(Control c, int width) =>
        c is SportStack || c.AutoSize ? c.GetPreferredSize(new Size(Math.Max(1, width), 0)).Height : c.Height;

    public override Size GetPreferredSize(Size proposed)
    {
        var width = proposed.Width > 0 ? proposed.Width : Width;
        var height = Padding.Vertical;
        // Hidden children are skipped only while the stack itself is visible; when it is hidden
        // every child reports Visible false, so all are counted to still give a usable size.
        foreach (Control c in Controls) if (c.Visible || !Visible) height += RowHeight(c, width - Padding.Horizontal) + gap;
        return new Size(width, Math.Max(1, height));
    }

    /// <summary>
    /// Lays out again on show or hide, because which children count as visible depends on the
    /// stack's own visibility.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); PerformLayout(); }

    protected override void OnLayout(LayoutEventArgs e)
    {
        if (arranging) return;
        arranging = true;
        try
        {
        // Docking runs first, then each row is placed explicitly, overriding the Dock = Top
        // positions.
        base.OnLayout(e);
        var y = Padding.Top;
        var width = Math.Max(1, ClientSize.Width - Padding.Horizontal);
        foreach (Control c in Controls)
            if (c.Visible || !Visible)
            {
                var height = RowHeight(c, width);
                c.SetBounds(Padding.Left, y, width, height);
                y += height + gap;
            }
        // E.g. padding 14 all round, gap 0 and rows of 30 and 50 give y = 14 + 30 + 50 = 94 and a
        // Height of 108.
        Height = Math.Max(1, y + Padding.Bottom);
        }
        finally { arranging = false; }
    }
}

internal sealed class SportButton : Button
{
    internal bool Primary;
    bool hovered;
    internal SportButton(bool primary)
    {
        Primary = primary;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Font = Sport.Bold; AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink; MinimumSize = new Size(0, 36); Padding = new Padding(13, 5, 13, 5); Margin = new Padding(3, 4, 6, 4); Cursor = Cursors.Hand;
    }
    /// <summary>
    /// Clears to the parent's colour so the cut corners blend in; Paper is used when there is no
    /// parent.
    /// </summary>
    protected override void OnPaintBackground(PaintEventArgs e) => e.Graphics.Clear(Parent?.BackColor ?? Sport.Paper);
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Disabled wins, then Primary, then hover, so hovering never changes a primary button's
        // fill.
        var fill = !Enabled ? Sport.Soft : Primary ? Sport.Lime : hovered ? Sport.Soft : Color.White;
        // The half-pixel inset keeps the 1-pixel outline inside the client area.
        using var path = Sport.Shape(new RectangleF(.5F, .5F, Width - 1, Height - 1), 7);
        using var brush = new SolidBrush(fill); e.Graphics.FillPath(brush, path);
        using var pen = new Pen(Primary ? Sport.Dark : Ui.Line); e.Graphics.DrawPath(pen, path);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Enabled ? Sport.Dark : Ui.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
        if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -5, -5));
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hovered = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hovered = false; Invalidate(); }
}

internal sealed class SportNavigation : ListBox
{
    internal SportNavigation() { Dock = DockStyle.Fill; BorderStyle = BorderStyle.None; DrawMode = DrawMode.OwnerDrawFixed; ItemHeight = 42; BackColor = Sport.Dark; ForeColor = Color.White; IntegralHeight = false; Font = Sport.Bold; }
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        // An index of -1 is passed when there is no item to draw and is ignored.
        if (e.Index < 0) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var selected = (e.State & DrawItemState.Selected) != 0;
        using var bg = new SolidBrush(Sport.Dark); e.Graphics.FillRectangle(bg, e.Bounds);
        var r = new Rectangle(e.Bounds.X + 12, e.Bounds.Y + 3, e.Bounds.Width - 24, e.Bounds.Height - 6);
        // Only the selected row gets the lime clipped shape; other rows keep the plain dark fill.
        if (selected) using (var path = Sport.Shape(r, 8)) using (var accent = new SolidBrush(Sport.Lime)) e.Graphics.FillPath(accent, path);
        var fg = selected ? Sport.Dark : Color.FromArgb(210, 218, 213);
        // Draws the one-based row number as two digits, e.g. index 0 as "01", in a 26-pixel column
        // before the item text.
        TextRenderer.DrawText(e.Graphics, (e.Index + 1).ToString("00"), Sport.Bold, new Rectangle(r.Left + 10, r.Top, 26, r.Height), selected ? Sport.Dark : Color.FromArgb(120, 138, 130), TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        TextRenderer.DrawText(e.Graphics, Items[e.Index].ToString()!, Font, new Rectangle(r.Left + 40, r.Top, r.Width - 45, r.Height), fg, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
    }
}

internal sealed class SportBrand : Control
{
    internal SportBrand() { Height = 139; Dock = DockStyle.Top; BackColor = Sport.Dark; DoubleBuffered = true; }
    /// <summary>
    /// Every shape and text is drawn at fixed coordinates, so the header does not follow the
    /// control's width.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var h1 = new Font("Microsoft YaHei UI", 21, FontStyle.Bold);
        using var h2 = new Font("Segoe UI", 10, FontStyle.Bold);
        using var eng = new Font("Microsoft YaHei UI", 8);
        using var lime = new SolidBrush(Sport.Lime);
        e.Graphics.FillPolygon(lime, new[] { new Point(23, 23), new Point(43, 23), new Point(31, 43), new Point(11, 43) });
        e.Graphics.FillPolygon(lime, new[] { new Point(48, 23), new Point(60, 23), new Point(48, 43), new Point(36, 43) });
        TextRenderer.DrawText(e.Graphics, "XINGSHU", h2, new Point(71, 22), Sport.Lime);
        TextRenderer.DrawText(e.Graphics, "星枢助手", h1, new Point(17, 54), Color.White);
        TextRenderer.DrawText(e.Graphics, "PLAY READY  /  内部测试", eng, new Point(20, 106), Color.FromArgb(158, 175, 164));
    }
}

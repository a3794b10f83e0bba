using System.Drawing.Drawing2D;

namespace NewAssistant;

/// <summary>Tabs drawn in the app's colours: the selected tab lime, the others on paper.</summary>
internal sealed class SportTabs : TabControl
{
    internal SportTabs()
    {
        DrawMode = TabDrawMode.OwnerDrawFixed; SizeMode = TabSizeMode.Fixed; ItemSize = new Size(120, 34); Font = Sport.Bold; Padding = new Point(12, 4);
    }
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        if (e.Index < 0 || e.Index >= TabPages.Count) return;
        var selected = e.Index == SelectedIndex;
        using var fill = new SolidBrush(selected ? Sport.Lime : Sport.Soft);
        e.Graphics.FillRectangle(fill, e.Bounds);
        TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, e.Bounds, Sport.Dark,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

/// <summary>A double-buffered list view, so rebuilding its rows does not flicker.</summary>
internal sealed class SportListView : ListView
{
    internal SportListView() { DoubleBuffered = true; Font = Sport.Body; ForeColor = Sport.Dark; BackColor = Color.White; }
}

internal static class ControlText
{
    /// <summary>Timers call this every tick; the text is set only when it changes, so nothing repaints needlessly.</summary>
    internal static void Set(Control control, string text)
    {
        if (control.IsDisposed || control.Text == text) return;
        control.Text = text;
    }
}

internal static class HostStates
{
    /// <summary>The Labels.States the role has now, as "当前状态：昏迷、定身".</summary>
    internal static string Describe(Snapshot value)
    {
        if (!value.Connected) return "当前状态：等待读取";
        var names = Labels.States.Where(state => value.States.Contains(state.Key)).Select(state => state.Value).ToArray();
        return "当前状态：" + (names.Length == 0 ? "无控制状态" : string.Join("、", names));
    }
}

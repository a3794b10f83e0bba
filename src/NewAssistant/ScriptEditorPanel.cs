/*
 * Shows line numbers beside an existing RichTextBox. The panel hosts the editor and a left-docked
 * gutter, and every scroll, text, resize or font change on the editor invalidates the gutter. The
 * gutter then repaints numbers only for the lines currently visible, each placed at its line's
 * on-screen Y position.
 */
namespace NewAssistant;

using System.Drawing;
using System.Windows.Forms;

/// <summary>Line-number gutter fixed to the same viewport as recordings/scripts.</summary>
internal sealed class ScriptEditorPanel : Panel
{
    readonly RichTextBox editor;
    readonly Gutter gutter;

    internal ScriptEditorPanel(RichTextBox text)
    {
        Dock = DockStyle.Fill;
        editor = text;
        gutter = new Gutter(editor) { Dock = DockStyle.Left, Width = 58 };
        Controls.Add(editor);
        Controls.Add(gutter);
        editor.VScroll += Changed;
        editor.HScroll += Changed;
        editor.TextChanged += Changed;
        editor.Resize += Changed;
        editor.FontChanged += Changed;
    }
    void Changed(object? sender, EventArgs e) { gutter.Invalidate(); }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The editor is passed in from outside, so the handlers are detached here to stop it
            // calling into a disposed panel.
            editor.VScroll -= Changed;
            editor.HScroll -= Changed;
            editor.TextChanged -= Changed;
            editor.Resize -= Changed;
            editor.FontChanged -= Changed;
        }
        base.Dispose(disposing);
    }

    sealed class Gutter : Control
    {
        readonly RichTextBox editor;
        internal Gutter(RichTextBox text)
        {
            editor = text;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(241, 243, 239);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Character positions can only be queried once the editor's window handle exists.
            if (!editor.IsHandleCreated) return;
            // The first and last visible lines come from the characters at the top and bottom edge
            // of the editor's client area.
            var top = editor.GetLineFromCharIndex(editor.GetCharIndexFromPosition(new Point(0, 0)));
            var bottom = editor.GetLineFromCharIndex(editor.GetCharIndexFromPosition(new Point(0, editor.ClientSize.Height)));
            for (var line = top; line <= bottom; line++)
            {
                var index = editor.GetFirstCharIndexFromLine(line);
                // A negative index means the line is past the end of the text, so drawing stops.
                if (index < 0) break;
                var point = editor.GetPositionFromCharIndex(index);
                // Numbers are 1-based and right-aligned, with 7 pixels left free at the gutter's
                // right edge.
                TextRenderer.DrawText(e.Graphics, (line + 1).ToString(), editor.Font,
                    new Rectangle(0, point.Y, Width - 7, editor.Font.Height + 3), Color.DimGray,
                    TextFormatFlags.Right | TextFormatFlags.NoPadding);
            }
        }
    }
}

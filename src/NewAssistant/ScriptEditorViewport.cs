/*
 * Reads and restores a RichTextBox scroll offset by sending window messages to its handle, doing
 * nothing when the handle does not exist.
 */
namespace NewAssistant;

using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

/// <summary>Reads and restores the scroll position of a rich text editor.</summary>
internal static class ScriptEditorViewport
{
    /// <summary>
    /// The Point is passed by reference so the control can read from or write into it.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    static extern IntPtr Message(IntPtr window, int message, IntPtr wParam, ref Point point);

    internal static Point Read(RichTextBox editor)
    {
        var point = new Point();
        // Without a handle the returned point stays (0, 0).
        if (editor.IsHandleCreated) Message(editor.Handle, 0x04DD, IntPtr.Zero, ref point);
        return point;
    }

    internal static void Restore(RichTextBox editor, Point point)
    {
        if (editor.IsHandleCreated) Message(editor.Handle, 0x04DE, IntPtr.Zero, ref point);
    }
}

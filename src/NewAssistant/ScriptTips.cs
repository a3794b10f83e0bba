/*
 * Shows a fixed scripting tip in an information message box, owned by the given window if any.
 */
using System.Windows.Forms;

namespace NewAssistant;

internal static class ScriptTips
{
    internal const string Title = "脚本技巧提升";
    internal const string Text = "1. 与 NPC 对话完成后，建议设置延迟，并操作 ESC 至少一次，避免脚本运行中卡在对话窗口。";

    internal static void Show(IWin32Window? owner)
    {
        MessageBox.Show(owner, Text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}

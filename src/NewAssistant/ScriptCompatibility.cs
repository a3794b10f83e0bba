/*
 * Checks parsed scripts statically and reports whether they are ready to run. Check starts from
 * the parser's diagnostics and, in live mode, adds errors for commands and data expressions the
 * runtime cannot serve yet. Inspect parses one file, runs Check and turns the diagnostic levels
 * into readiness flags and a report record. InspectFolder does this for every .txt file under a
 * folder and adds per-command occurrence counts.
 */
namespace NewAssistant;

using System.Security.Cryptography;
using System.Text.RegularExpressions;

/// <summary>
/// Static compatibility checks.  This never executes a command and never
/// opens the game; runtime context, files, game data and server effects still
/// require separate command tests.
/// </summary>
public static class ScriptCompatibility
{
    /// <summary>
    /// Command name mapped to the reason it cannot run. Check turns each use into an error, and
    /// InspectFolder reports the reason per command.
    /// </summary>
    static readonly Dictionary<string, string> Unavailable = new()
    {
        ["关闭指定窗口"] = "按窗口名关闭尚未核对，不能用Escape冒充指定窗口",
        ["智能传送"] = "需要该游戏服的传送点和传送接口，尚未适配",
        ["装备持久跳转"] = "尚未读取各装备槽耐久",
        ["武器持久跳转"] = "武器耐久读取尚未核对",
        ["金币数量跳转"] = "金币读取尚未核对",
        ["等级跳转"] = "等级读取尚未核对",
        ["物品描述跳转"] = "物品描述读取尚未核对",
        ["装备描述跳转"] = "装备描述读取尚未核对",
        ["聊天信息跳转"] = "聊天频道及来源读取尚未核对",
        ["等待任务完成"] = "完成标志尚未核对，不能拿任务消失替代完成",
        ["脱装备"] = "卸装接口尚未接通",
    };

    public static List<ScriptDiagnostic> Check(ScriptDocument document, bool live = true)
    {
        var list = new List<ScriptDiagnostic>(document.Diagnostics);
        // With live false, only the copied parser diagnostics are returned.
        if (!live)
            return list;

        foreach (var instruction in document.Code)
        {
            // Arguments containing '#' or parsing as an integer pass, e.g. "12" is accepted while
            // "town" gets an error.
            if (instruction.Name == "传送至"
                && instruction.Args.Length > 0
                && !instruction.Args[0].Contains('#')
                && !int.TryParse(instruction.Args[0], out _))
                list.Add(new ScriptDiagnostic(instruction.Line, "错误", "传送至目前支持录制得到的数字传送点ID"));

            if (Unavailable.TryGetValue(instruction.Name, out var unavailable))
                list.Add(new ScriptDiagnostic(instruction.Line, "错误", instruction.Name + "：" + unavailable));

            if (instruction.Name == "读取配置")
                list.Add(new ScriptDiagnostic(instruction.Line, "依赖", "会读取原脚本旁的配置目录；支持基础INI转换，保护/定时复合规则需核对"));

            if (instruction.Name == "设置复活类型" && instruction.Args.FirstOrDefault() == "接受复活")
                list.Add(new ScriptDiagnostic(instruction.Line, "错误", "自动接受复活接口尚未核对"));

            foreach (var arg in instruction.Args)
            {
                // Every <...> placeholder in any argument is checked by name, e.g. <组件[3]> or
                // <金币数量> adds an error.
                foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(arg, "<([^<>]+)>"))
                {
                    var name = match.Groups[1].Value;
                    var unreadable = name.StartsWith("组件[")
                        || name.StartsWith("屏幕提示")
                        || name == "任务追踪文本"
                        || name.StartsWith("取说[")
                        || name == "自身等级" || name == "金币数量" || name == "自身金币";
                    if (unreadable)
                        list.Add(new ScriptDiagnostic(instruction.Line, "错误", "尚未读取的数据表达式：" + match.Value));
                }
            }
        }
        // ScriptDiagnostic is a record, so Distinct merges entries with equal line, level and
        // message.
        return list.Distinct().ToList();
    }

    static (ScriptDocument Document, object Record, bool Runnable, bool LiveOk, bool CheckedOk, int ManualOnly) Inspect(string path)
    {
        path = Path.GetFullPath(path);
        var text = AppFiles.Text(path);
        var document = ScriptDocument.Parse(text, path);
        var diagnostics = Check(document);
        // runnable looks only at parser diagnostics, while liveOk also includes the live checks;
        // levels 错误 and 暂缓 block both, and 人工 counts as a manual step.
        var runnable = !document.Diagnostics.Any(d => d.Level is "错误" or "暂缓");
        var liveOk = !diagnostics.Any(d => d.Level is "错误" or "暂缓");
        var manualOnly = diagnostics.Count(d => d.Level == "人工");
        // A file is automatically ready only when it passes the live checks and needs no manual
        // steps.
        var checkedOk = liveOk && manualOnly == 0;
        var record = new
        {
            path,
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))),
            lines = text.Replace("\r", "").Split('\n').Length,
            instructions = document.Code.Count,
            labels = document.Labels.Count,
            syntaxReady = runnable,
            liveCommandReady = liveOk,
            automaticReady = checkedOk,
            manualSteps = manualOnly,
            diagnostics,
            scope = "Static command/parameter checks; context, files, game data and server effects require separate validation. No script execution."
        };
        return (document, record, runnable, liveOk, checkedOk, manualOnly);
    }

    public static object InspectFile(string path) => Inspect(path).Record;

    public static object InspectFolder(string path)
    {
        path = Path.GetFullPath(path);
        // Ordinal ordering keeps the file list in the same order across runs.
        var files = Directory.EnumerateFiles(path, "*.txt", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        var details = files.Select(Inspect).ToArray();
        // Groups instructions from all files by command name, most frequent first.
        var occurrences = details.SelectMany(d => d.Document.Code).GroupBy(i => i.Name).Select(g => new
        {
            name = g.Key,
            occurrences = g.Count(),
            recognized = CommandRouter.Known(g.Key) || LegacyScriptCommands.Known(g.Key),
            removed = CommandRouter.Removed(g.Key),
            deferred = CommandRouter.Deferred(g.Key),
            liveUnavailable = Unavailable.GetValueOrDefault(g.Key)
        }).OrderByDescending(g => g.occurrences).ToArray();
        return new
        {
            root = path,
            totalFiles = details.Length,
            syntaxReady = details.Count(d => d.Runnable),
            liveCommandReady = details.Count(d => d.LiveOk),
            automaticCommandReady = details.Count(d => d.CheckedOk),
            manualCommandReady = details.Count(d => d.LiveOk && !d.CheckedOk),
            manualSteps = details.Sum(d => d.ManualOnly),
            commands = occurrences,
            files = details.Select(d => d.Record).ToArray(),
            executed = false,
            gameAttached = false
        };
    }
}

public record ScriptDiagnostic(int Line, string Level, string Message);
public record Instruction(int Line, string Name, string[] Args, string Source);

internal sealed class ScriptConditionPendingException : InvalidOperationException
{
    public ScriptConditionPendingException(string message) : base(message) { }
}

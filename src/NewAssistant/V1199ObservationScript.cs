/*
 * Validates a parsed script against a table of allowed commands and argument-count ranges, then
 * scans each non-operator argument for bracketed expressions, rejecting unknown names and
 * unmatched brackets. RequiredFields derives the snapshot sections a script reads, always
 * including Role and Map. Ready accepts a snapshot only when it is connected, recent, covers those
 * sections and holds in-range values.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace NewAssistant;

/// <summary>V1199 observation script checker. It enforces supported commands and
/// arity, identifies comparison slots, validates observation expressions, and
/// decides whether the required fields of a snapshot are ready.</summary>
internal static class V1199ObservationScript
{
    /// <summary>
    /// Minimum and maximum argument counts per command, matched by exact ordinal name.
    /// </summary>
    private static readonly Dictionary<string, (int Minimum, int Maximum)> Commands = new(StringComparer.Ordinal)
    {
        ["停止脚本"] = (0, 0), ["延迟"] = (1, 1), ["等待"] = (1, 1),
        ["设置脚本运行间隔"] = (1, 1), ["超时跳转"] = (2, 2), ["设置超时跳转"] = (2, 2),
        ["重置脚本计时"] = (0, 0), ["无条件跳转"] = (1, 1), ["标记跳转"] = (1, 1), ["跳到标记"] = (1, 1),
        ["标记调用"] = (1, 1), ["临时跳转"] = (1, 1), ["标记返回"] = (0, 0), ["临时跳回"] = (0, 0),
        ["临时跳转结束"] = (0, 0), ["设置变量"] = (2, 2), ["清空变量"] = (0, 0), ["变量运算"] = (3, 3),
        ["记录信息"] = (1, 1), ["弹出信息框"] = (1, 1), ["判断跳转"] = (4, 4),
        ["通配符匹配跳转"] = (3, 3), ["血量跳转"] = (2, 3), ["元气跳转"] = (3, 3),
        ["角色名跳转"] = (2, 3), ["地图ID跳转"] = (2, 2), ["地图跳转"] = (2, 2),
    };
    /// <summary>
    /// Maps each accepted expression to the snapshot section it reads; an empty value means no
    /// section is needed, so RequiredFields skips it.
    /// </summary>
    private static readonly Dictionary<string, string> Expressions = new(StringComparer.Ordinal)
    {
        ["自身ID"] = "Role", ["自身名字"] = "Name", ["角色名"] = "Name", ["自身血量"] = "Hp",
        ["自身最大血量"] = "Hp", ["自身血量百分比"] = "Hp", ["自身蓝量"] = "Mp",
        ["自身真气"] = "Mp", ["自身最大蓝量"] = "Mp", ["自身最大真气"] = "Mp",
        ["自身元气"] = "Chi", ["地图ID"] = "Map", ["当前地图ID"] = "Map",
        ["脚本运行秒数"] = "", ["脚本运行分钟"] = "", ["取时间"] = "",
    };
    /// <summary>
    /// Captures one bracketed name with no nested brackets, such as &lt;地图ID&gt;.
    /// </summary>
    private static readonly Regex ExpressionPattern = new("<([^<>]+)>", RegexOptions.CultureInvariant);

    internal static IReadOnlyList<ScriptDiagnostic> Check(ScriptDocument document)
    {
        var diagnostics = new List<ScriptDiagnostic>(document.Diagnostics);
        foreach (var step in document.Code)
        {
            if (!Commands.TryGetValue(step.Name, out var arity))
            {
                // An unknown command is reported only if that line has no existing error or
                // deferred diagnostic, avoiding a duplicate.
                if (!diagnostics.Any(d => d.Line == step.Line && d.Level is "错误" or "暂缓"))
                    diagnostics.Add(new ScriptDiagnostic(step.Line, "错误", $"V1199 观察脚本不支持「{step.Name}」。"));
                continue;
            }
            // A wrong count skips the remaining checks, which index arguments by position.
            if (step.Args.Length < arity.Minimum || step.Args.Length > arity.Maximum)
            { diagnostics.Add(new ScriptDiagnostic(step.Line, "错误", $"「{step.Name}」的参数数量不正确。")); continue; }
            // NumberStyles.None rejects signs and spaces, so "-5" or " 12" fails; 0 fails the
            // positive check.
            if (step.Name is "地图ID跳转" or "地图跳转" &&
                (!int.TryParse(step.Args[0], NumberStyles.None, CultureInfo.InvariantCulture, out var target) || target <= 0))
                diagnostics.Add(new ScriptDiagnostic(step.Line, "错误", "V1199 地图条件需要正整数地图 ID。"));
            for (var i = 0; i < step.Args.Length; i++)
            {
                var argument = step.Args[i];
                // Operators such as "<" or "<>" would otherwise be reported as broken brackets.
                if (IsComparison(step, i))
                    continue;
                foreach (Match match in ExpressionPattern.Matches(argument))
                    if (!Expressions.ContainsKey(match.Groups[1].Value))
                        diagnostics.Add(new ScriptDiagnostic(step.Line, "错误", $"不支持的 V1199 观察表达式：{match.Value}"));
                // Any bracket left after removing complete expressions is unmatched; for example,
                // "a<b" leaves '<'.
                if (ExpressionPattern.Replace(argument, "").AsSpan().IndexOfAny('<', '>') >= 0)
                    diagnostics.Add(new ScriptDiagnostic(step.Line, "错误", "观察表达式需要完整的尖括号。"));
            }
        }
        return diagnostics;
    }

    /// <summary>
    /// The operator slot is argument 1 of 判断跳转, argument 0 of 元气跳转, or argument 0 of the
    /// three-argument 血量跳转; &amp;&amp; binding tighter than || gives this grouping.
    /// </summary>
    private static bool IsComparison(Instruction step, int index) =>
        ((step.Name == "判断跳转" && index == 1) ||
         ((step.Name == "元气跳转" || step.Name == "血量跳转" && step.Args.Length == 3) && index == 0)) &&
        step.Args[index] is "<" or ">" or "<=" or ">=" or "<>";

    internal static IReadOnlySet<string> RequiredFields(ScriptDocument document)
    {
        var fields = new HashSet<string>(StringComparer.Ordinal) { "Role", "Map" };
        foreach (var step in document.Code)
        {
            // These commands read their field even when no expression names it.
            if (step.Name == "角色名跳转") fields.Add("Name");
            else if (step.Name == "血量跳转") fields.Add("Hp");
            else if (step.Name == "元气跳转") fields.Add("Chi");
            foreach (var argument in step.Args)
                foreach (Match match in ExpressionPattern.Matches(argument))
                    if (Expressions.TryGetValue(match.Groups[1].Value, out var field) && field.Length != 0)
                        fields.Add(field);
        }
        return fields;
    }

    internal static bool Ready(Snapshot state, IReadOnlySet<string> fields, long? nowMs = null)
    {
        // The default clock is Environment.TickCount64, so AtMs must use the same tick scale.
        var now = nowMs ?? Environment.TickCount64;
        // Stale or future snapshots fail; for example, with now at 10000, AtMs from 8500 to 10000
        // passes.
        if (!state.Connected || state.Pid <= 0 || state.RoleId <= 0 || state.MapId <= 0 ||
            string.IsNullOrEmpty(state.Session) || state.AtMs <= 0 || state.AtMs > now || now - state.AtMs > 1500 ||
            !state.Known.Contains("Role") ||
            !state.Known.Contains("Map") || !fields.IsSubsetOf(state.Known))
            return false;
        // The name must be non-blank without '<', '>' or '#'; Hp needs a positive maximum, while
        // Mp allows a maximum of 0.
        return (!fields.Contains("Name") ||
                (!string.IsNullOrWhiteSpace(state.Name) && state.Name.AsSpan().IndexOfAny('<', '>', '#') < 0)) &&
               (!fields.Contains("Hp") || (state.MaxHp > 0 && state.Hp >= 0 && state.Hp <= state.MaxHp)) &&
               (!fields.Contains("Mp") || (state.MaxMp >= 0 && state.Mp >= 0 && state.Mp <= state.MaxMp)) &&
               (!fields.Contains("Chi") || state.Chi >= 0);
    }
}

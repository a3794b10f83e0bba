/*
 * Static helpers that the script parser and runtime share. CommandRouter sorts command names into
 * engine, removed, deferred and raw-packet sets and holds the alias table. LegacySyntax checks a
 * parsed ScriptDocument's jump targets and call/return pairs, adding diagnostics instead of
 * throwing. LegacyExpressions fills <name> placeholders from a Snapshot and compares values,
 * throwing ScriptConditionPendingException while needed data is unread. LegacyUiStep turns key and
 * button steps into instructions for the player, and ReadableRecordingCounter renames a recorded
 * loop's counter and label.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace NewAssistant;

/// <summary>The command names the script parser knows, their aliases, and the ones it refuses or defers.</summary>
internal static class CommandRouter
{
    /// <summary>
    /// Maps a short spelling to its canonical command, matched exactly by ordinal comparison. Known
    /// does not consult this table, so an alias such as 停止 passed straight to Known returns false.
    /// </summary>
    internal static readonly Dictionary<string, string> Aliases = new(StringComparer.Ordinal)
    {
        ["停止"] = "停止脚本", ["跳转"] = "无条件跳转", ["等待时间"] = "延迟", ["记录"] = "记录信息", ["信息框"] = "弹出信息框",
        ["选中"] = "选中目标", ["取消目标"] = "取消选中", ["普攻"] = "使用普攻", ["开始打怪"] = "启动打怪", ["停止打怪"] = "关闭打怪",
    };

    /// <summary>
    /// Built by splitting one string on single spaces, so each name is one space-free token.
    /// </summary>
    private static readonly HashSet<string> Engine = new(("停止脚本 延迟 等待 设置脚本运行间隔 超时跳转 设置超时跳转 重置脚本计时 无条件跳转 标记跳转 跳到标记 " +
        "标记调用 标记返回 临时跳转 临时跳回 临时跳转结束 设置变量 清空变量 变量运算 记录信息 弹出信息框 更换脚本 读取配置 判断跳转 通配符匹配跳转 元气跳转 " +
        "物品数量跳转 坐标距离跳转 启动打怪 关闭打怪 检查战斗状态 设置打怪列表 设置捡物列表 设置技能列表 设置状态 清怪 " +
        "角色名跳转 职业跳转 判断职业 战斗状态跳转 任务跳转 地图跳转 地图ID跳转 血量跳转 目标血量跳转 状态跳转 任务物品存在跳转 任务物品数量跳转 " +
        "NPC存在跳转 地面物品存在跳转 玩家跳转 队长跳转 队长ID跳转 范围内队伍人数跳转 装备持久跳转 聊天信息跳转 " +
        "等待地图 等待地图ID 等待坐标 等待周围无怪 等待怪物出现 等待怪物死亡 等待队员到齐 等待任务消失 等待背包物品出现 等待失去目标 等待选中目标 " +
        "移动到坐标 上飞机到高度 移动到高度 NPC交谈 对话NPC 打开NPC 使用技能 使用精灵技能 交任务 完成任务 使用物品 选中目标 取消选中 使用普攻 " +
        "关闭多余窗口 接任务 穿装备").Split(' '));

    /// <summary>
    /// Everything LegacyScriptCommands disables, whether a command or a setting, lands in one set.
    /// </summary>
    private static readonly HashSet<string> RemovedNames = new(LegacyScriptCommands.DisabledCommands.Concat(LegacyScriptCommands.DisabledSettings));
    private static readonly HashSet<string> DeferredNames = new("登录账号 切换角色 小退 换号 自动登录 重新登录".Split(' '));
    /// <summary>
    /// These names are in none of the sets Known checks, so Known returns false for them;
    /// IsRawPacketCommand is the only way to pick them out.
    /// </summary>
    private static readonly HashSet<string> RawPacket = new("发包 发送封包 封包 脚本发包 原始发包".Split(' '));
    /// <summary>
    /// The array index is the class number Profession returns: 武侠 gives 0, 法师 gives 1.
    /// </summary>
    private static readonly string[] Professions = ["武侠", "法师", "巫师", "妖精", "妖兽", "刺客", "羽芒", "羽灵", "剑灵", "魅灵", "夜影", "月仙"];

    internal static bool IsRawPacketCommand(string name) => RawPacket.Contains(name);
    /// <summary>
    /// Removed and deferred names also count as known, so a caller tells them apart with Removed
    /// and Deferred.
    /// </summary>
    internal static bool Known(string name) => Engine.Contains(name) || RemovedNames.Contains(name) || DeferredNames.Contains(name);
    internal static bool Removed(string name) => RemovedNames.Contains(name);
    internal static bool Deferred(string name) => DeferredNames.Contains(name);

    /// <summary>A class number, or a class name; -1 when unknown.</summary>
    internal static int Profession(string name)
    {
        // NumberStyles.None takes digits only, with no sign or spaces, and the number is returned
        // unchecked: "20" gives 20. "-1" or " 3" fall through to the trimmed name lookup, where
        // Array.IndexOf returns -1 for anything not listed.
        if (int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) return id;
        return Array.IndexOf(Professions, name.Trim());
    }

    /// <summary>A state number, or a name of Labels.States.</summary>
    internal static int StateId(string name)
        => int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ? id
            : Labels.States.FirstOrDefault(state => state.Value == name.Trim()) is { Value: not null } found ? found.Key
            : throw new InvalidDataException("未知状态：" + name);
}

/// <summary>
/// Load-time checks over a parsed document; each problem becomes a diagnostic and scanning
/// continues.
/// </summary>
internal static class LegacySyntax
{
    /// <summary>
    /// Commands ValidateBranches skips; only 标记跳转 and 临时跳转 end in 跳转, so only they would otherwise
    /// be checked.
    /// </summary>
    private static readonly HashSet<string> Called = new("标记跳转 标记调用 临时跳转 跳到标记".Split(' '));

    /// <summary>Every literal jump target must be a label or a line offset, and returns need their calls.</summary>
    internal static void ValidateBranches(ScriptDocument document)
    {
        foreach (var step in document.Code)
        {
            // Only commands whose name ends in 跳转 and that have at least one argument are checked.
            if (!step.Name.EndsWith("跳转") || Called.Contains(step.Name) || step.Args.Length == 0) continue;
            // 聊天信息跳转 takes its target from the fourth argument when it has four or more; every
            // other jump uses its last argument.
            var target = step.Name == "聊天信息跳转" && step.Args.Length >= 4 ? step.Args[3] : step.Args[^1];
            // Whitespace, then any ASCII or full-width brackets, are stripped, so "[A]" and "【A】"
            // both look up label A.
            var label = target.Trim().Trim('[', ']', '【', '】');
            // Empty targets, targets holding a #variable# or <expression> that only resolves at
            // run time, and numeric line offsets are not looked up.
            if (label.Length == 0 || LegacyUiStep.HasExpansion([target]) || int.TryParse(LegacyScriptCommands.NumericArgument(target), out _)) continue;
            if (!document.Labels.ContainsKey(label)) document.Diagnostics.Add(new(step.Line, "错误", "未定义标签：" + label));
        }
        // Reports only the first close command, and only when no open command appears anywhere;
        // order and counts are not checked, so one open satisfies any number of closes.
        void Pair(string open, string close)
        {
            if (document.Code.FirstOrDefault(i => i.Name == close) is { } lone && document.Code.All(i => i.Name != open))
                document.Diagnostics.Add(new(lone.Line, "错误", close + "没有对应的" + open));
        }
        Pair("标记调用", "标记返回");
        Pair("临时跳转", "临时跳回");
    }
}

internal static class LegacyExpressions
{
    /// <summary>The expressions a script may read, and the Known tag each needs.</summary>
    private static readonly Dictionary<string, (string Known, Func<Snapshot, long, string> Read)> Values = new(StringComparer.Ordinal)
    {
        ["自身ID"] = ("Role", (s, _) => s.RoleId.ToString()),
        ["自身名字"] = ("Name", (s, _) => s.Name), ["角色名"] = ("Name", (s, _) => s.Name),
        ["自身血量"] = ("Hp", (s, _) => s.Hp.ToString()), ["自身最大血量"] = ("Hp", (s, _) => s.MaxHp.ToString()),
        ["自身血量百分比"] = ("Hp", (s, _) => RuntimeContext.Number(Math.Floor(s.HpPercent))),
        ["自身蓝量"] = ("Mp", (s, _) => s.Mp.ToString()), ["自身真气"] = ("Mp", (s, _) => s.Mp.ToString()),
        ["自身最大蓝量"] = ("Mp", (s, _) => s.MaxMp.ToString()), ["自身最大真气"] = ("Mp", (s, _) => s.MaxMp.ToString()),
        ["自身元气"] = ("Chi", (s, _) => s.Chi.ToString()),
        ["地图ID"] = ("Map", (s, _) => s.MapId.ToString()), ["当前地图ID"] = ("Map", (s, _) => s.MapId.ToString()),
        ["脚本运行秒数"] = ("", (_, ms) => (ms / 1000).ToString()), ["脚本运行分钟"] = ("", (_, ms) => (ms / 60000).ToString()),
        ["取时间"] = ("", (_, _) => DateTime.Now.ToString("HH:mm:ss")),
    };

    /// <summary>Data not read yet keeps the line waiting instead of deciding on a default.</summary>
    internal static void Require(Snapshot state, string key)
    {
        if (!state.Known.Contains(key)) throw new ScriptConditionPendingException("等待读取角色资料：" + key);
    }

    /// <summary>
    /// Equality is exact double comparison; ordering operators go to Num.Compare, and an unknown
    /// operator throws.
    /// </summary>
    internal static bool Number(double left, string op, double right) => op switch
    {
        "<>" or "!=" or "不等于" => left != right,
        "=" or "==" or "等于" => left == right,
        "大于" or ">" or ">=" or "大于等于" or "≥" or "小于" or "<" or "<=" or "小于等于" or "≤" => Num.Compare(left, op, right),
        _ => throw new InvalidDataException("未知比较符：" + op)
    };

    /// <summary>判断跳转: numbers compare by value; other text only by = and &lt;&gt;.</summary>
    internal static bool Compare(string left, string op, string right)
    {
        // Both sides must parse as invariant-culture numbers to compare numerically: "10" = "10.0"
        // is true here though the texts differ. If either side is text, only the equality
        // operators work; 大于 on text throws.
        if (double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) && double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
            return Number(a, op, b);
        return op switch
        {
            "=" or "==" or "等于" => left == right,
            "<>" or "!=" or "不等于" => left != right,
            _ => throw new InvalidDataException("文字只能比较相等或不等：" + left + " " + op + " " + right)
        };
    }

    /// <summary>
    /// Matches &lt;...&gt; whose first character is not &lt;, &gt;, /, = or whitespace, so
    /// "&lt;/b&gt;", "&lt;=" and "&lt; x&gt;" are left as written. For example "&lt;自身血量&gt;"
    /// requires Hp and becomes the snapshot's Hp.
    /// </summary>
    internal static string Expand(string text, Snapshot state, long runningMs)
        => Regex.Replace(text, "<([^<>/=\\s][^<>]*)>", m =>
        {
            // An unknown name fails the whole line rather than leaving the placeholder in the
            // text.
            if (!Values.TryGetValue(m.Groups[1].Value, out var value)) throw new InvalidDataException("不支持的表达式：" + m.Value);
            // The timer and clock entries carry an empty tag because they read no snapshot data.
            if (value.Known.Length > 0) Require(state, value.Known);
            // runningMs feeds only the run-time entries, by integer division: 125000 ms gives
            // "125" seconds and "2" minutes.
            return value.Read(state, runningMs);
        });
}

/// <summary>
/// A step of a script the player does in the game's own UI: a key (执行按键/键/次数/间隔毫秒/说明) or a
/// button (点击按钮/窗口/按钮). Only a plain Escape runs by itself, as closing the extra windows.
/// </summary>
internal sealed class LegacyUiStep
{
    /// <summary>
    /// Same &lt;expr&gt; shape as LegacyExpressions.Expand, plus #name# variables; ValidateBranches
    /// uses it to skip targets resolved at run time.
    /// </summary>
    private static readonly Regex Expansion = new("#[^#/]+#|<[^<>/=\\s][^<>]*>");
    private LegacyUiStep(bool automaticEscape, string description) { AutomaticEscape = automaticEscape; Description = description; }
    internal bool AutomaticEscape { get; }
    internal string Description { get; }

    internal static bool Recognizes(string name) => name is "执行按键" or "点击按钮";
    /// <summary>
    /// A null argument is treated as empty text.
    /// </summary>
    internal static bool HasExpansion(string[] args) => args.Any(a => Expansion.IsMatch(a ?? ""));

    internal static LegacyUiStep Parse(string name, string[] args)
    {
        if (name == "点击按钮")
        {
            // A button step needs exactly two non-blank arguments, window then button.
            if (args.Length != 2 || args.Any(string.IsNullOrWhiteSpace)) throw new InvalidDataException("点击按钮需要窗口/按钮");
            return new(false, $"请在「{args[0]}」窗口点击「{args[1]}」");
        }
        if (args.Length != 4) throw new InvalidDataException("执行按键需要 键/次数/间隔毫秒/说明");
        var gesture = RecordedKeyGesture.Parse(args[0]);
        // Count is 1 to 20 and gap 0 to 10000, inclusive; both parse with int.TryParse's defaults.
        if (!int.TryParse(args[1], out var times) || times is < 1 or > 20) throw new InvalidDataException("按键次数需要 1 至 20");
        if (!int.TryParse(args[2], out var gap) || gap is < 0 or > 10000) throw new InvalidDataException("按键间隔需要 0 至 10000 毫秒");
        // Only an unmodified Escape pressed once runs automatically; a count of 2 makes it a
        // manual step.
        var escape = gesture.Key == (int)Keys.Escape && gesture.Modifiers == 0 && times == 1;
        // The instruction shows the key argument as typed, not the parsed gesture.
        return new(escape, $"请按 {args[0]} {times} 次（{args[3]}）");
    }
}

/// <summary>Recorded loops read as 循环次数 / 循环起点N instead of the recorder's generated names.</summary>
internal static class ReadableRecordingCounter
{
    internal static string Upgrade(string text)
    {
        // Finds the first "设置变量/录制_X_次数/0" line followed directly by the "[录制_X]" label line; X is
        // captured once and reused through \k<name>.
        var start = Regex.Match(text, @"(?m)^设置变量/(?<counter>录制_(?<name>[^/\n]+)_次数)/0\r?\n\[(?<label>录制_\k<name>)\]");
        // Text without that pattern, or already using #循环次数#, is returned unchanged, so running
        // Upgrade twice changes nothing more.
        if (!start.Success || text.Contains("#循环次数#")) return text;
        // The new label is chosen from the text before rewriting, so it cannot clash with an
        // existing 循环起点N label.
        var label = UniqueLabel(text);
        var counter = start.Groups["counter"].Value;
        var old = start.Groups["label"].Value;
        // Plain Replace renames every occurrence of the counter. It must come before the jump
        // rewrite below, which looks for #循环次数#.
        text = text.Replace(counter, "循环次数");
        // Only a line that starts with the bracketed old label is renamed.
        text = Regex.Replace(text, @"(?m)^\[" + Regex.Escape(old) + @"\]", "[" + label + "]");
        // Rewrites 判断跳转 lines testing #循环次数# whose last field is the old label; the lookahead
        // keeps a trailing \r in place.
        return Regex.Replace(text, @"(?m)^(判断跳转/#循环次数#/[^/\n]+/[^/\n]+/)" + Regex.Escape(old) + @"(?=\r?$)", m => m.Groups[1].Value + label);
    }

    internal static string UniqueLabel(string text)
    {
        // Returns the smallest free number: with [循环起点1] and [循环起点2] present it gives 循环起点3.
        for (int n = 1; ; n++)
            if (!Regex.IsMatch(text, @"(?m)^\[循环起点" + n + @"\]")) return "循环起点" + n;
    }
}

/*
 * Interprets a parsed script document one instruction at a time, driven by Tick. Tick expands each
 * line's arguments, hands them to Run, and uses Run's answer to decide whether to go on in the
 * same tick or to set nextAt for a later one. Run handles flow commands itself, hands conditions,
 * waits and UI steps to the legacy helpers, and sends client requests through Act, with Service
 * and LegacyScriptCommands mapping names to request kinds. Variables, the call stack, timers and
 * death settings live in fields that Start resets, and Tick does nothing until Start has set
 * running.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace NewAssistant;

/// <summary>
/// Runs one script document line by line for the 脚本 page. Each Tick runs the flow lines that take
/// no time (labels, variables, jumps) and stops after the first line that acts, waits or delays.
/// A waiting line stays current until its condition is met; a line the engine cannot run stops the
/// script with "第N行：…". The page worker ticks it; the UI only reads Status, CurrentLine and
/// LoopProgress.
/// </summary>
internal sealed class ScriptEngine
{
    /// <summary>
    /// Caps the lines run in one Tick, so a script looping only through instant flow lines can't
    /// hold the worker; the next tick continues from index because nextAt was not moved.
    /// </summary>
    private const int LinesPerTick = 200;
    /// <summary>
    /// Delay before a pending wait or condition is checked again, and the pause after each request
    /// the client accepts.
    /// </summary>
    private const int PendingRetryMs = 300;
    private ScriptDocument document = new();
    /// <summary>
    /// Keys are compared ordinally, so names are case-sensitive; values are kept as strings and
    /// parsed when used.
    /// </summary>
    private readonly Dictionary<string, string> variables = new(StringComparer.Ordinal);
    /// <summary>
    /// Return indexes pushed by 标记调用 and popped by 标记返回, so calls can nest.
    /// </summary>
    private readonly Stack<int> calls = new();
    /// <summary>
    /// A single return point for 临时跳转: a second jump overwrites it instead of nesting.
    /// </summary>
    private int? temporaryReturn;
    /// <summary>
    /// Position in document.Code, not a source line number; currentLine holds the source number for
    /// display.
    /// </summary>
    private int index;
    /// <summary>
    /// All times are Environment.TickCount64 milliseconds: timerFrom is the base for 超时跳转,
    /// chatSince is passed to the legacy conditions, and intervalMs is the minimum pause after an
    /// acting line.
    /// </summary>
    private long nextAt, startedAt, timerFrom, chatSince, intervalMs;
    /// <summary>
    /// Absolute due time and jump target from 设置超时跳转; it fires once and is cleared when it does.
    /// </summary>
    private (long At, string Target)? timeout;
    /// <summary>
    /// While set, the current line is not run again; only this predicate is polled.
    /// </summary>
    private Func<Snapshot, bool>? waiting;
    private string waitingFor = "";
    private bool deathCheck;
    private int deathLine;
    private string deathAction = "停止脚本";
    /// <summary>
    /// Volatile because the UI reads these while the worker ticks.
    /// </summary>
    private volatile string status = "已停止";
    private volatile bool running, paused, awaitingManual;
    private volatile int currentLine;
    private volatile ScriptLoopProgress? loop;

    internal bool Paused { get => paused; set => paused = value; }
    internal bool Running => running;
    internal string Status => status;
    internal int CurrentLine => currentLine;
    internal ScriptLoopProgress? LoopProgress => loop;
    internal bool AwaitingManualUiStep => awaitingManual;

    /// <summary>A bare number is seconds, as the quick-command snippets write it; 毫秒/ms, 秒/s and 分钟/分 set the unit.</summary>
    internal static TimeSpan Duration(string text)
    {
        // Examples: "250ms" is 250 ms, "1.5分" is 90000 ms, and a bare "2" is 2000 ms; the unit
        // match ignores case.
        var match = Regex.Match(LegacyScriptCommands.NumericArgument(text ?? ""), @"^(?<n>[0-9]+(?:\.[0-9]+)?|\.[0-9]+)\s*(?<unit>毫秒|ms|秒|s|分钟|分|min)?$", RegexOptions.IgnoreCase);
        if (!match.Success) throw new InvalidDataException("时间格式无效：" + text);
        var value = double.Parse(match.Groups["n"].Value, CultureInfo.InvariantCulture);
        var ms = match.Groups["unit"].Value.ToLowerInvariant() switch { "毫秒" or "ms" => value, "分钟" or "分" or "min" => value * 60000, _ => value * 1000 };
        // Zero is rejected, as is anything above 86,400,000 ms.
        if (ms <= 0 || ms > 24 * 3600 * 1000d) throw new InvalidDataException("时间需要大于 0 且不超过 24 小时：" + text);
        return TimeSpan.FromMilliseconds(ms);
    }

    /// <summary>
    /// Loading stops any running script, so a new document needs Start.
    /// </summary>
    internal void Load(ScriptDocument value) { document = value; Stop("已载入"); }

    internal void Start()
    {
        // Variables and the call stack are cleared here and nowhere else, so Stop keeps them for
        // inspection.
        variables.Clear(); calls.Clear(); temporaryReturn = null; timeout = null; waiting = null; loop = null;
        index = 0; intervalMs = 0; deathCheck = false; deathLine = 0; deathAction = "停止脚本";
        // With nextAt equal to now, the first Tick runs at once.
        startedAt = timerFrom = chatSince = nextAt = Environment.TickCount64;
        paused = false; awaitingManual = false; running = true;
        status = "运行中";
        // Shows the first code line, or 0 for an empty document.
        currentLine = document.Code.FirstOrDefault()?.Line ?? 0;
    }

    internal void Stop(string message) { running = false; awaitingManual = false; waiting = null; status = message; }

    /// <summary>
    /// Lines that wait for a manual step leave index on themselves, so this increment is what moves
    /// past them; it is refused when the role is not connected.
    /// </summary>
    internal bool ConfirmManualUiStep(Snapshot state)
    {
        if (!running || !awaitingManual || !state.Connected) return false;
        awaitingManual = false; index++; status = "已确认手动步骤";
        return true;
    }

    internal void Tick(RuntimeContext context, bool step)
    {
        // A step call runs even while paused.
        if (!running || awaitingManual || paused && !step) return;
        var now = Environment.TickCount64;
        // Death counts only when the role part of the state is known. A jump to deathLine clears
        // deathCheck, so it fires once until 启动死亡判断 runs again.
        if (deathCheck && context.State.Dead && context.State.Known.Contains("Role"))
        {
            if (deathAction == "停止脚本" || deathLine <= 0) { Stop("角色死亡，脚本已停止"); return; }
            index = document.ResolveAbsolute(deathLine.ToString(), index);
            deathCheck = false;
        }
        // An expired timeout cancels any pending wait before jumping.
        if (timeout is { } due && now >= due.At) { timeout = null; waiting = null; index = document.Resolve(due.Target, index); }
        // Stepping ignores the scheduled delay.
        if (!step && now < nextAt) return;
        for (int n = 0; n < LinesPerTick && running; n++)
        {
            if (index >= document.Code.Count) { Stop("脚本已运行到结尾"); return; }
            var line = document.Code[index];
            currentLine = line.Line;
            try
            {
                if (waiting is not null)
                {
                    // An unmet wait is checked again in 300 ms; a met one advances past its line
                    // and ends the tick after intervalMs.
                    if (!waiting(context.State)) { status = $"第{line.Line}行 等待：{waitingFor}"; nextAt = now + PendingRetryMs; return; }
                    waiting = null; index++; nextAt = now + intervalMs; status = "运行中";
                    return;
                }
                // Arguments are expanded each time the line runs, so variables and role values are
                // current.
                var args = line.Args.Select(a => Expand(a, context.State, now)).ToArray();
                // A non-null result ends the tick, with the pause at least intervalMs: 延迟 2 with a
                // 500 ms interval gives 2000 ms, and a sent request with a 1000 ms interval gives
                // 1000 ms.
                if (Run(line, args, context, now) is { } pause)
                {
                    nextAt = now + Math.Max(pause, intervalMs);
                    UpdateLoop();
                    return;
                }
            }
            catch (ScriptConditionPendingException pending) { status = $"第{line.Line}行 等待：{pending.Message}"; nextAt = now + PendingRetryMs; return; }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) when (error is InvalidDataException or InvalidOperationException or NotSupportedException or IOException
                or FormatException or OverflowException or ArgumentException or KeyNotFoundException or RegexMatchTimeoutException)
            { Stop($"第{line.Line}行：{error.Message}"); return; }
            // Reached only when Run returned null: the line took no time, so the loop moves on
            // unless stepping.
            UpdateLoop();
            if (step) return;
        }
    }

    /// <summary>Runs one line: null to go on at once, otherwise the delay before the next tick.</summary>
    private long? Run(Instruction line, string[] a, RuntimeContext c, long now)
    {
        // A missing argument reads as an empty string.
        string A(int i) => a.ElementAtOrDefault(i) ?? "";
        var s = c.State;
        void Jump(string target) => index = document.Resolve(target, index);
        long Next(long delay = 0) { index++; return delay; }
        switch (line.Name)
        {
            // Returns 0 so the tick ends; Stop has already cleared running.
            case "停止脚本": Stop($"脚本已结束（第{line.Line}行 停止脚本）"); return 0;
            case "延迟" or "等待": status = $"第{line.Line}行 延迟 {A(0)}"; return Next((long)Duration(A(0)).TotalMilliseconds);
            // The interval only raises later pauses; it never shortens one.
            case "设置脚本运行间隔": intervalMs = LegacyScriptCommands.ScriptInterval(A(0)); index++; return null;
            // Measures from Start or the last 重置脚本计时.
            case "超时跳转": if (now - timerFrom >= Duration(A(0)).TotalMilliseconds) Jump(A(1)); else index++; return null;
            // Only one timeout is kept; a later one replaces it.
            case "设置超时跳转": timeout = (now + (long)Duration(A(0)).TotalMilliseconds, A(1)); index++; return null;
            case "重置脚本计时": timerFrom = now; index++; return null;
            case "无条件跳转" or "标记跳转" or "跳到标记": Jump(A(0)); return null;
            case "标记调用": calls.Push(index + 1); Jump(A(0)); return null;
            // Throws when there is no call to return to, which stops the script.
            case "标记返回": index = calls.Count > 0 ? calls.Pop() : throw new InvalidDataException("标记返回没有对应的标记调用"); return null;
            case "临时跳转": temporaryReturn = index + 1; Jump(A(0)); return null;
            case "临时跳回": index = temporaryReturn ?? throw new InvalidDataException("临时跳回没有对应的临时跳转"); temporaryReturn = null; return null;
            case "临时跳转结束": temporaryReturn = null; index++; return null;
            case "设置变量": variables[A(0)] = A(1); index++; return null;
            case "清空变量": variables.Clear(); index++; return null;
            // A missing variable counts as "0".
            case "变量运算": variables[A(0)] = Calculate(variables.GetValueOrDefault(A(0)) ?? "0", A(1), A(2)); index++; return null;
            case "记录信息": c.Log("脚本记录：" + A(0)); index++; return null;
            // Index is not advanced; ConfirmManualUiStep does that.
            case "弹出信息框": awaitingManual = true; status = "信息框：" + A(0); return 0;
            // Moves the chatSince mark passed to the legacy conditions.
            case "清空聊天信息": chatSince = now; index++; return null;
            case "更换脚本":
                var path = LegacyScriptCommands.ResolveFile(document.Name, A(0), ".txt");
                var next = ScriptDocument.Parse(AppFiles.Text(path), path);
                // Any error or 暂缓 diagnostic rejects the new script, and the current one keeps
                // running.
                var errors = next.Diagnostics.Where(d => d.Level is "错误" or "暂缓").ToList();
                if (errors.Count > 0) throw new InvalidDataException($"新脚本第{errors[0].Line}行：{errors[0].Message}");
                // Variables, timers and death settings carry over; only position, calls and the
                // temporary return are reset.
                document = next; index = 0; calls.Clear(); temporaryReturn = null; c.Log("已更换脚本：" + path);
                return 0;
            case "读取配置": ReadConfig(A(0), c); index++; return null;
            case "判断跳转": if (LegacyExpressions.Compare(A(0), A(1), A(2))) Jump(A(3)); else index++; return null;
            case "通配符匹配跳转": if (RuntimeContext.Match(A(0), A(1))) Jump(A(2)); else index++; return null;
            case "元气跳转": LegacyExpressions.Require(s, "Chi"); if (LegacyExpressions.Number(s.Chi, A(0), Num.Parse(A(1)))) Jump(A(2)); else index++; return null;
            case "物品数量跳转":
                LegacyExpressions.Require(s, "Inventory");
                if (LegacyExpressions.Number(s.Items.Where(i => RuntimeContext.Match(i.Name, A(0), i.Id)).Sum(i => i.Count), A(1), Num.Parse(A(2)))) Jump(A(3)); else index++;
                return null;
            case "坐标距离跳转":
                LegacyExpressions.Require(s, "Position");
                if (LegacyExpressions.Number(s.Position.Distance(Vec.Legacy(A(0), A(1), A(2))), A(3), Num.Parse(A(4)))) Jump(A(5)); else index++;
                return null;
            // These settings are accepted and ignored.
            case "设置死亡判断类型" or "设置复活类型": index++; return null;
            case "设置脚本死亡操作": deathAction = A(0); index++; return null;
            // A non-numeric line raises FormatException, which stops the script.
            case "设置死亡继续行数": deathLine = int.Parse(A(0), CultureInfo.InvariantCulture); index++; return null;
            case "启动死亡判断" or "关闭死亡判断": deathCheck = line.Name == "启动死亡判断"; index++; return null;
            case "启动打怪" or "关闭打怪":
                (c.ToggleModule ?? throw new NotSupportedException("此脚本不能启停分页"))(ModuleId.Fight, line.Name == "启动打怪");
                // If a callback is missing, `null != false` is true, so the wait passes at once.
                if (line.Name == "关闭打怪") { waiting = state => c.ModuleStopped?.Invoke(ModuleId.Fight) != false; waitingFor = "自动挂机停止"; return 0; }
                waiting = state => c.ModuleActive?.Invoke(ModuleId.Fight) != false; waitingFor = "自动挂机启动"; return 0;
            // A missing ModuleActive counts as inactive, so only Fighting is waited on.
            case "检查战斗状态": waiting = state => !state.Fighting && c.ModuleActive?.Invoke(ModuleId.Fight) != true; waitingFor = "战斗结束"; return 0;
            case "清怪":
                // The radius defaults to 30. The wait needs the monster list to be known, so an
                // unread list does not look cleared.
                var radius = Num.Get(A(0), 30);
                (c.ToggleModule ?? throw new NotSupportedException("此脚本不能启停分页"))(ModuleId.Fight, true);
                waiting = state => state.Known.Contains("Monsters") && !state.Entities.Any(e => e.Kind == "怪物" && !e.Dead && e.Position.Distance(state.Position) <= radius);
                waitingFor = "清除周围怪物";
                return 0;
            case "设置打怪列表" or "设置捡物列表" or "设置技能列表" or "设置状态": Configure(line.Name, a, c); index++; return null;
        }
        // The fallbacks are tried in order and the first that matches wins.
        if (LegacyScriptCommands.SafeDisabled(line.Name, a)) { index++; return null; }
        if (LegacyConditions.Evaluate(line.Name, a, c, out var result, out var target, chatSince)) { if (result) Jump(target); else index++; return null; }
        // The arguments are kept in waitingFor for the status line, joined with "/".
        if (LegacyConditions.Wait(line.Name, a, c, out var predicate)) { waiting = predicate; waitingFor = line.Name + (a.Length > 0 ? "/" + string.Join("/", a) : ""); return 0; }
        if (LegacyUiStep.Recognizes(line.Name))
        {
            var step = LegacyUiStep.Parse(line.Name, a);
            // A step that cannot be escaped automatically waits for the user; otherwise it sends
            // CloseWindows.
            if (!step.AutomaticEscape) { awaitingManual = true; status = step.Description + " 完成后点「暂停 / 继续」。"; return 0; }
            return Act(line, "CloseWindows", [], c);
        }
        if (LegacyScriptCommands.Action(line.Name, a, c) is { } action) return Act(line, action.Name, action.Arguments, c);
        if (Service(line.Name, a, c) is { } service) return Act(line, service.Kind, service.Args, c);
        // Falls through to the NotSupportedException catch in Tick, which stops with the line
        // number.
        throw new NotSupportedException("脚本引擎尚不能执行「" + line.Name + "」");
    }

    private long Act(Instruction line, string kind, string[] args, RuntimeContext c)
    {
        var result = c.Send(kind, args, $"第{line.Line}行 {line.Name}");
        // Success or Submitted advances and pauses 300 ms. Waiting, Deferred and Rejected keep the
        // line for a retry, and any other code stops the script.
        if (result.Ok || result.Code is ResultCode.Submitted) { index++; status = $"第{line.Line}行 {line.Name}：{result.Message}"; return PendingRetryMs; }
        if (result.Code is ResultCode.Waiting or ResultCode.Deferred or ResultCode.Rejected) throw new ScriptConditionPendingException(result.Message);
        throw new NotSupportedException(result.Message);
    }

    /// <summary>Script commands that map straight to one client request, with their expanded arguments.</summary>
    private static (string Kind, string[] Args)? Service(string name, string[] a, RuntimeContext c)
    {
        // Uses the live snapshot, so lookups see the current entities and inventory.
        var s = c.State;
        var A0 = a.ElementAtOrDefault(0) ?? "";
        // A unit id read from the role is taken as it is; otherwise the nearest live match, a monster or NPC when no kind is named.
        string Unit(string reference, string? kind) => (int.TryParse(reference, out var id) && s.Entities.Any(e => e.Id == id) ? id
            : (kind is null ? new[] { c.FindEntity(reference, "怪物"), c.FindEntity(reference, "NPC") }.Where(e => e is not null).OrderBy(e => e!.Position.Distance(s.Position)).FirstOrDefault()
                : c.FindEntity(reference, kind))?.Id
            ?? throw new ScriptConditionPendingException("未侦测到目标：" + reference)).ToString();
        // UseItem passes a numeric id through or looks the name up, then appends the remaining
        // arguments. Attack uses the current target when no argument is given.
        return name switch
        {
            "使用物品" => ("UseItem", [int.TryParse(A0, out _) ? A0 : c.Item(A0)?.Id.ToString() ?? throw new ScriptConditionPendingException("背包没有此物品：" + A0), .. a.Skip(1)]),
            "选中目标" => ("Select", [Unit(a.ElementAtOrDefault(0) ?? "", null)]),
            "取消选中" => ("Select", ["0"]),
            "使用普攻" => ("Attack", [a.Length > 0 ? Unit(a[0], "怪物") : s.TargetId.ToString()]),
            "关闭多余窗口" => ("CloseWindows", []),
            "一键拾取" => ("PickupAll", []),
            "普通拾取" => ("Pickup", [Unit("", "掉落")]),
            "执行组合键" => ("KeyGesture", [a.ElementAtOrDefault(0) ?? ""]),
            "道具传送" => ("ItemTeleport", a),
            "传送至" => ("Teleport", a),
            "进副本" => ("EnterInstance", a),
            "NPC传送" => ("NpcTeleport", a),
            "接任务" => ("AcceptTask", a),
            "放弃任务" => ("AbandonTask", a),
            "直接完成任务" => ("CompleteTask", a),
            "选择任务奖励" => ("TaskReward", a),
            "修理物品" => ("Repair", a),
            "出售物品" or "出售ID物品" => ("Sell", a),
            "穿装备" => ("Equip", a),
            _ => null
        };
    }

    /// <summary>Page settings a script may change: the fight and pickup lists, the skill list, and a page on or off.</summary>
    private static void Configure(string name, string[] a, RuntimeContext c)
    {
        // ApplyConfig is required before the switch, so even 设置状态 throws without it. Edits go to a
        // clone that is applied only at the end, so a failure part way changes nothing.
        var apply = c.ApplyConfig ?? throw new NotSupportedException("此脚本不能修改设置");
        var config = AppFiles.Clone(c.Config);
        // Example: "狼|虎，熊" gives [狼, 虎, 熊].
        List<string> Names(string text) => [.. text.Split(['|', ',', '，', '、'], StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).Where(n => n.Length > 0)];
        switch (name)
        {
            case "设置打怪列表":
                // Exclude needs exactly two arguments with 不打 first; the list is always the last
                // argument.
                config.Fight.Mode = a.Length == 2 && a[0].Trim() == "不打" ? FilterMode.Exclude : FilterMode.Include;
                config.Fight.Monsters = Names(a[^1]);
                break;
            case "设置捡物列表":
                config.Pickup.Mode = a[0].Trim() == "不捡" ? FilterMode.Exclude : FilterMode.Include;
                config.Pickup.Names = Names(a.ElementAtOrDefault(1) ?? "");
                var way = a.ElementAtOrDefault(2)?.Trim() ?? "";
                config.Pickup.Enabled = way != "不捡";
                config.Pickup.LegacyNearbyOnly = way == "身边";
                break;
            case "设置技能列表":
                // Every name must be a learned skill, and one unknown name throws before anything
                // is applied.
                config.Fight.Skills.Actions = [.. Names(a[0]).Select(n => c.Skill(n) ?? throw new InvalidDataException("技能未学习：" + n))
                    .Select(skill => new ActionRow { Action = new Response { Type = skill.Genie ? ResponseType.Genie : ResponseType.Skill, Id = skill.Id, Name = skill.Name, Target = TargetType.CurrentTarget } })];
                config.Fight.Skills.Enabled = true;
                break;
            default:
                var text = a.ElementAtOrDefault(0)?.Trim() ?? "";
                // Anything not starting with 关闭 turns a page on. "关闭X" strips two characters and
                // looks for the page labelled X; the Scripts page itself is never matched.
                var on = !text.StartsWith("关闭");
                var label = text.StartsWith("开启") || text.StartsWith("关闭") ? text[2..] : text;
                var module = Enum.GetValues<ModuleId>().Where(m => m != ModuleId.Scripts && Labels.Module(m) == label).Cast<ModuleId?>().FirstOrDefault()
                    ?? throw new InvalidDataException("未知分页：" + text);
                (c.ToggleModule ?? throw new NotSupportedException("此脚本不能启停分页"))(module, on);
                return;
        }
        apply(config);
    }

    /// <summary>JSON files are page settings; INI lines "名称=值" become script variables.</summary>
    private void ReadConfig(string file, RuntimeContext c)
    {
        var path = LegacyScriptCommands.ResolveFile(document.Name, file, ".ini|.json");
        if (Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
        {
            // A JSON file replaces the whole configuration after Normalize.
            var config = AppFiles.Read<AssistantConfig?>(path, null) ?? throw new InvalidDataException("配置文件无效：" + file);
            config.Normalize();
            (c.ApplyConfig ?? throw new NotSupportedException("此脚本不能修改设置"))(config);
            return;
        }
        foreach (var line in Ui.Lines(AppFiles.Text(path)))
        {
            var at = line.IndexOf('=');
            // Keeps lines with a key before '=', skipping ';' comments and '[section]' headers;
            // sections are ignored, so a repeated key overwrites.
            if (at > 0 && !line.StartsWith(";") && !line.StartsWith("[")) variables[line[..at].Trim()] = line[(at + 1)..].Trim();
        }
    }

    private static string Calculate(string current, string op, string operand)
    {
        // Example: current "3", 乘, "4" gives 12, formatted by RuntimeContext.Number.
        double left = Num.Get(current), right = Num.Parse(operand);
        var value = op switch
        {
            "加" or "+" => left + right, "减" or "-" => left - right, "乘" or "*" => left * right,
            "除" or "/" => right == 0 ? throw new InvalidDataException("变量运算不能除以 0") : left / right,
            _ => throw new InvalidDataException("未知变量运算：" + op)
        };
        return RuntimeContext.Number(value);
    }

    /// <summary>#名称# is a script variable; &lt;表达式&gt; reads the role.</summary>
    private string Expand(string text, Snapshot s, long now)
    {
        // Fast path for arguments with nothing to expand.
        if (text.IndexOf('#') < 0 && text.IndexOf('<') < 0) return text;
        // Variable names can't contain '/' or '#'; an unset variable throws and stops the script.
        // Role expressions then see the milliseconds since Start.
        text = Regex.Replace(text, "#([^#/]+)#", m => variables.TryGetValue(m.Groups[1].Value, out var v) ? v : throw new InvalidDataException("变量未设置：" + m.Groups[1].Value));
        return LegacyExpressions.Expand(text, s, now - startedAt);
    }

    /// <summary>The loop a counter variable drives: 循环次数 or a recorded 录制_…_次数, with its limit when the script states one.</summary>
    private void UpdateLoop()
    {
        var counter = variables.Keys.FirstOrDefault(k => k == "循环次数" || Regex.IsMatch(k, "^录制_.+_次数$"));
        // A missing or non-integer counter clears the progress.
        if (counter is null || !int.TryParse(variables[counter], out var done)) { loop = null; return; }
        // The limit comes from the first 判断跳转 that compares "#counter#" with 小于 or <.
        var limit = document.Code.FirstOrDefault(i => i.Name == "判断跳转" && i.Args.Length == 4 && i.Args[0] == "#" + counter + "#" && i.Args[1] is "小于" or "<");
        int? total = limit is not null && int.TryParse(limit.Args[2], out var stated) ? stated : null;
        // The count is one-based and capped at the limit: counter 2 with limit 5 gives 3 of 5, and
        // counter 5 gives 5 of 5.
        loop = new ScriptLoopProgress(total is { } most ? Math.Min(done + 1, most) : done + 1, total);
    }
}

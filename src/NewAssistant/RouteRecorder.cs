namespace NewAssistant;

/// <summary>Skill state captured during route recording.</summary>
internal readonly record struct RecordedSkillState(string Name,bool Genie,int RemainingMs);
/// <summary>Item quantity captured during route recording.</summary>
internal readonly record struct RecordedItemState(string Name,long Count);

/// <summary>
/// Turns what the bound role does into script lines: moves, map changes, NPC talks, targets, skills
/// and items used, fight on and off, and (live) the client requests the decoder reads.
/// </summary>
internal sealed class RouteRecorder
{
    private const double MoveMeters = 3;
    private readonly List<string> lines = [];
    private readonly List<long> times = [];
    private readonly List<CapturedClientRequest> requests = [];
    private ScriptRecordingState? last;
    private Vec? recordedAt;
    private int mapId;

    internal int Count => lines.Count;

    /// <summary>The recording as a script: the route header, then its lines.</summary>
    internal string Text => lines.Count == 0 ? "" : $"// 路线录制 · 地图 ID {mapId}\n" + string.Join("\n", lines) + "\n";

    /// <summary>
    /// A key gesture becomes 执行组合键 in its place by time, unless it is the fight shortcut (the fight
    /// lines stand for it) or a captured client request stands for it.
    /// </summary>
    internal void Observe(ScriptRecordingState state, IEnumerable<FightRecordingTransition> fight, IEnumerable<RecordedKeyGesture>? keys = null)
    {
        void Add(string line) { lines.Add(line); times.Add(state.Role.AtMs); }
        requests.AddRange(state.Operations ?? []);
        foreach (var key in keys ?? [])
            if (!key.FightShortcut && !RecordedKeyboardSemantics.NativeRepresents(key, requests))
            {
                var at = times.FindLastIndex(t => t <= key.At) + 1;
                lines.Insert(at, "执行组合键/" + new FightHotkeySettings { KeyCode = key.Key, Modifiers = key.Modifiers }.Label.Replace(" ", ""));
                times.Insert(at, key.At);
            }
        foreach (var change in fight) Add(change.Enabled ? "启动打怪" : "关闭打怪");
        var role = state.Role;
        if (!role.Connected) return;
        if (last is null) { mapId = role.MapId; recordedAt = role.Position; last = state; return; }
        if (role.MapId != last.Role.MapId) { Add("等待地图ID/" + role.MapId); recordedAt = role.Position; }
        foreach (var operation in state.Operations ?? [])
        {
            var decoded = operation.Error.Length > 0 ? new DecodedRecordedRequest("", operation.Error) : RecordedRequestDecoder.Decode(operation.Packet, state.Observed ?? new Snapshot());
            Add(decoded.Ready ? decoded.Script : "// 待确认：" + decoded.PendingReason);
        }
        if (recordedAt is null || role.Position.Distance(recordedAt) >= MoveMeters)
        {
            Add($"移动到坐标/{RuntimeContext.Number(Math.Round(role.Position.X, 1))}/{RuntimeContext.Number(Math.Round(role.Position.Z, 1))}/{RuntimeContext.Number(Math.Round(role.Position.Y, 1))}");
            recordedAt = role.Position;
        }
        if (state.NpcDialogName is { } npc && npc != last.NpcDialogName) Add($"对话NPC/[{npc}]");
        if (state.TargetStable && state.TargetId != last.TargetId)
            Add(state.TargetId == 0 ? "取消选中" : state.MonsterName is { } monster ? $"选中目标/[{monster}]" : "// 待确认：目标未核对为怪物");
        foreach (var (id, skill) in state.Skills ?? new Dictionary<int, RecordedSkillState>())
            if (skill.RemainingMs > 0 && last.Skills?.GetValueOrDefault(id).RemainingMs is null or 0)
                Add($"{(skill.Genie ? "使用精灵技能" : "使用技能")}/{id}/{(state.TargetId == 0 ? "自身" : "目标")}");
        foreach (var (id, item) in last.Items ?? new Dictionary<int, RecordedItemState>())
            if (state.Items is { } now && now.GetValueOrDefault(id).Count < item.Count && state.Operations is null)
                Add("使用物品/" + id);
        last = state;
    }
}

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
    private ScriptRecordingState? last;
    private Vec? recordedAt;
    private int mapId;

    internal int Count => lines.Count;

    /// <summary>The recording as a script: the route header, then its lines.</summary>
    internal string Text => lines.Count == 0 ? "" : $"// 路线录制 · 地图 ID {mapId}\n" + string.Join("\n", lines) + "\n";

    internal void Observe(ScriptRecordingState state, IEnumerable<FightRecordingTransition> fight)
    {
        foreach (var change in fight) lines.Add(change.Enabled ? "启动打怪" : "关闭打怪");
        var role = state.Role;
        if (!role.Connected) return;
        if (last is null) { mapId = role.MapId; recordedAt = role.Position; last = state; return; }
        if (role.MapId != last.Role.MapId) { lines.Add("等待地图ID/" + role.MapId); recordedAt = role.Position; }
        foreach (var operation in state.Operations ?? [])
        {
            var decoded = operation.Error.Length > 0 ? new DecodedRecordedRequest("", operation.Error) : RecordedRequestDecoder.Decode(operation.Packet, state.Observed ?? new Snapshot());
            lines.Add(decoded.Ready ? decoded.Script : "// 待确认：" + decoded.PendingReason);
        }
        if (recordedAt is null || role.Position.Distance(recordedAt) >= MoveMeters)
        {
            lines.Add($"移动到坐标/{RuntimeContext.N(Math.Round(role.Position.X, 1))}/{RuntimeContext.N(Math.Round(role.Position.Z, 1))}/{RuntimeContext.N(Math.Round(role.Position.Y, 1))}");
            recordedAt = role.Position;
        }
        if (state.NpcDialogName is { } npc && npc != last.NpcDialogName) lines.Add($"对话NPC/[{npc}]");
        if (state.TargetStable && state.TargetId != last.TargetId)
            lines.Add(state.TargetId == 0 ? "取消选中" : state.MonsterName is { } monster ? $"选中目标/[{monster}]" : "// 待确认：目标未核对为怪物");
        foreach (var (id, skill) in state.Skills ?? new Dictionary<int, RecordedSkillState>())
            if (skill.RemainingMs > 0 && last.Skills?.GetValueOrDefault(id).RemainingMs is null or 0)
                lines.Add($"{(skill.Genie ? "使用精灵技能" : "使用技能")}/{id}/{(state.TargetId == 0 ? "自身" : "目标")}");
        foreach (var (id, item) in last.Items ?? new Dictionary<int, RecordedItemState>())
            if (state.Items is { } now && now.GetValueOrDefault(id).Count < item.Count && state.Operations is null)
                lines.Add("使用物品/" + id);
        last = state;
    }
}

/*
 * Converts a live game Snapshot into the state recorded with a script step, keeping only facts the
 * snapshot marks as known. From returns Empty when disconnected. Otherwise it copies the role
 * fields and marks the target stable when there is no target, or when the target is a living
 * monster whose name no other living monster shares. Skill cooldowns and inventory counts are
 * captured only when their sections are known. An open NPC dialog is recorded by name under the
 * same uniqueness rule.
 */
namespace NewAssistant;

internal sealed record ScriptRecordingState(
    UiRoleSnapshot Role,
    bool? Flying,
    bool TargetStable,
    int TargetId,
    string? MonsterName,
    IReadOnlyDictionary<int, RecordedSkillState>? Skills,
    IReadOnlyDictionary<int, RecordedItemState>? Items)
{
    /// <summary>
    /// True when the dialog state is settled: the role is known and either no dialog is open or the
    /// talking NPC resolved to a unique name.
    /// </summary>
    internal bool NpcDialogKnown { get; init; }
    internal string? NpcDialogName { get; init; }
    internal CapturedClientRequest[]? Operations { get; init; }
    internal Snapshot? Observed { get; init; }
    /// <summary>
    /// Null Flying, Skills and Items here mean those facts are unknown, not empty.
    /// </summary>
    internal static ScriptRecordingState Empty { get; } = new(
        UiRoleSnapshot.Empty, null, false, 0, null, null, null);

    internal static ScriptRecordingState From(Snapshot snapshot, bool replay)
    {
        if (!snapshot.Connected) return Empty;
        var role = new UiRoleSnapshot(
            snapshot.Connected, snapshot.Pid, snapshot.Session, snapshot.RoleId,
            snapshot.Name, snapshot.MapId, snapshot.Position, snapshot.Hp,
            snapshot.MaxHp, snapshot.Mp, snapshot.MaxMp, snapshot.Chi,
            snapshot.TargetId, snapshot.AtMs, "", false, false);
        // The Role section also governs target, Flying and dialog state, so without it all three
        // stay unknown.
        var targetKnown = snapshot.Known.Contains("Role");
        var stable = targetKnown && snapshot.TargetId == 0;
        string? monsterName = null;
        if (targetKnown && snapshot.TargetId != 0 && snapshot.Known.Contains("Monsters")
            && !PvePolicy.Player(snapshot, snapshot.TargetId, replay))
        {
            var monster = snapshot.Entities.FirstOrDefault(entity => entity.Id == snapshot.TargetId
                                                                   && entity.Kind == "怪物" && !entity.Dead);
            // A name shared by two living monsters could not single out the target later, so the
            // name is kept only when exactly one matches.
            if (monster is not null && !string.IsNullOrWhiteSpace(monster.Name)
                && snapshot.Entities.Count(entity => entity.Kind == "怪物" && !entity.Dead
                                                       && entity.Name == monster.Name) == 1)
            {
                monsterName = monster.Name;
                stable = true;
            }
        }
        Dictionary<int, RecordedSkillState>? skills = null;
        if (snapshot.Known.Contains("Cooldown"))
        {
            skills = new Dictionary<int, RecordedSkillState>();
            foreach (var skill in snapshot.Skills)
                if (skill.Learned && skill.Id > 0 && skill.RemainingMs >= 0)
                    skills.TryAdd(skill.Id, new RecordedSkillState(skill.Name, skill.Genie, skill.RemainingMs));
        }
        Dictionary<int, RecordedItemState>? items = null;
        if (snapshot.Known.Contains("Inventory"))
        {
            items = new Dictionary<int, RecordedItemState>();
            foreach (var item in snapshot.Items)
                if (item.Id > 0 && item.Count > 0)
                {
                    // Counts of entries sharing an id are summed; for example, stacks of 3 and 5
                    // give 8.
                    var existing = items.GetValueOrDefault(item.Id);
                    items[item.Id] = new RecordedItemState(item.Name, existing.Count + item.Count);
                }
        }
        var atIdle = targetKnown && !snapshot.Talking;
        string? npcDialogName = null;
        // Player ids are always excluded, and outside replay only ids accepted by
        // PvePolicy.NativeNpc qualify.
        if (targetKnown && snapshot.Talking && snapshot.TalkingNpcId != 0
            && !PvePolicy.Player(snapshot, snapshot.TalkingNpcId, replay)
            && (replay || PvePolicy.NativeNpc(snapshot.TalkingNpcId)))
        {
            var npc = snapshot.Entities.FirstOrDefault(entity => entity.Id == snapshot.TalkingNpcId
                                                               && entity.Kind == "NPC" && !entity.Dead);
            if (npc is not null && !string.IsNullOrWhiteSpace(npc.Name)
                && snapshot.Entities.Count(entity => entity.Kind == "NPC" && !entity.Dead
                                                       && entity.Name == npc.Name) == 1)
            {
                atIdle = true;
                npcDialogName = npc.Name;
            }
        }
        return new ScriptRecordingState(role, targetKnown ? snapshot.Flying : null,
            stable, snapshot.TargetId, monsterName, skills, items)
        { NpcDialogKnown = atIdle, NpcDialogName = npcDialogName };
    }
}

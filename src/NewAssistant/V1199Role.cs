namespace NewAssistant;

/// <summary>The local V1199 role a binding is held to: its process, build and role.</summary>
internal sealed record V1199RoleIdentity(int Pid, long StartedAt, string ExecutablePath, int RoleId, string Name)
{
    internal string DisplayName => string.IsNullOrWhiteSpace(Name) ? "V1199 角色 " + RoleId : Name;
}

/// <summary>The game's current target as read, with its health when the target is a unit.</summary>
internal sealed record V1199TargetInspection(V1199TargetKind Kind, int Id, string Name, long? Hp, long? MaxHp)
{
    internal string Describe() => Kind switch
    {
        V1199TargetKind.None => "当前没有目标",
        V1199TargetKind.Player => $"当前目标为玩家 · {Name}",
        V1199TargetKind.Monster => $"当前目标为怪物 · {Name}" + (Hp is { } hp && MaxHp is > 0 ? $" · 生命 {hp}/{MaxHp}" : ""),
        _ => "当前目标尚未核对"
    };
}

internal sealed record V1199SkillSample(int Id, string Name, int Level, int CooldownMs);

/// <summary>One read of the role's surroundings; a null list means it could not be read.</summary>
internal sealed record V1199MonsterSurvey(string Session, int MapId, Vec? Position, Entity[]? Monsters,
    V1199TargetInspection Selected, V1199SkillSample[]? Skills);

internal sealed record V1199FollowSelection(int RoleId, string Name);

internal sealed record V1199FollowTeam(int[] TeammateIds, int? FollowTarget);

internal sealed record V1199FollowSample(string Session, int MapId, V1199FollowTeam? Team, V1199FollowSelection[] Rows);

internal sealed record V1199MonsterPlan(Entity[] Candidates, Entity? Preferred);

internal static class V1199MonsterPicker
{
    internal static V1199MonsterPlan Build(V1199MonsterSurvey? survey, V1199MonsterSettings settings) => throw new NotImplementedException();
    internal static string SkillName(V1199MonsterSurvey? survey, int id) => throw new NotImplementedException();
    internal static string DescribeNext(V1199MonsterSurvey? survey, V1199MonsterSettings settings, V1199MonsterPlan plan) => throw new NotImplementedException();
}

internal sealed class V1199FightCycle
{
    internal bool Finished { get; private set; }
    internal string Tick(V1199PickupSurvey sample, V1199MonsterSettings monsters, PickupSettings pickup, long now,
        Func<string, int, int, Vec?, bool> act) => throw new NotImplementedException();
}

internal sealed class V1199RoleAdapter : IGameAdapter
{
    internal V1199RoleAdapter(V1199RoleIdentity role, Func<bool> radarRequested) => throw new NotImplementedException();
    public string Name => "V1199";
    public string Detail => Name;
    public bool IsReplay => false;
    public Snapshot Read() => throw new NotImplementedException();
    public bool Supports(string kind) => false;
    public ActionResult Execute(GameAction action, CancellationToken token) => ActionResult.Missing("V1199 只读绑定");
    internal V1199PotionObservation ObserveMedicine(int key, int expectedItemId = 0) => throw new NotImplementedException();
    internal bool TryUseMedicine(V1199MedicineSettings settings, V1199PotionObservation before, CancellationToken token, Func<bool> allowed) => throw new NotImplementedException();
    internal V1199TargetInspection InspectTarget() => throw new NotImplementedException();
    internal V1199MonsterSurvey? SurveyMonsters() => throw new NotImplementedException();
    internal V1199PickupSurvey SurveyPickup() => throw new NotImplementedException();
    internal V1199FollowSample ObserveFollow(int roleId = 0) => throw new NotImplementedException();
    internal bool TryStartFollow(V1199FollowRequest request, V1199FollowSample sample, CancellationToken token, Func<bool> allowed) => throw new NotImplementedException();
    internal bool FightAction(string kind, int target, int skill, Vec? point, int mapId, CancellationToken token, Func<bool> allowed) => throw new NotImplementedException();
    internal void StopCombat() => throw new NotImplementedException();
    public void Dispose() { }
}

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

/// <summary>Which monster the V1199 fight goes for, and what it does next, from one survey.</summary>
internal static class V1199MonsterPicker
{
    /// <summary>
    /// Candidates are the live monsters that pass the filter within the radius of the map's fixed
    /// centre (or of the role), nearest to the role first. The game's current target is kept while
    /// it stays a candidate.
    /// </summary>
    internal static V1199MonsterPlan Build(V1199MonsterSurvey? survey, V1199MonsterSettings settings)
    {
        if (survey?.Position is not { Valid: true } position || survey.Monsters is null) return new([], null);
        var center = settings.CenterFor(survey.MapId) ?? position;
        var candidates = survey.Monsters
            .Where(m => !m.Dead && m.Hp > 0 && m.Position is { Valid: true } && !string.IsNullOrWhiteSpace(m.Name)
                && AutomationEngine.MatchFilter(m, settings.Mode, settings.Names) && m.Position.Distance(center) <= settings.Radius)
            .OrderBy(m => m.Position.Distance(position)).ThenBy(m => m.Id).ToArray();
        var kept = survey.Selected.Kind == V1199TargetKind.Monster ? candidates.FirstOrDefault(m => m.Id == survey.Selected.Id) : null;
        return new(candidates, kept ?? candidates.FirstOrDefault());
    }

    internal static string SkillName(V1199MonsterSurvey? survey, int id)
        => survey?.Skills?.FirstOrDefault(s => s.Id == id && !string.IsNullOrWhiteSpace(s.Name))?.Name ?? SkillCatalog.Name(id);

    /// <summary>The first ready skill in the page's order, or 0 when none is ready.</summary>
    internal static int ReadySkill(V1199MonsterSurvey survey, V1199MonsterSettings settings)
        => settings.SkillIds.FirstOrDefault(id => survey.Skills?.Any(s => s.Id == id && s.Level > 0 && s.CooldownMs == 0) == true);

    internal static string DescribeNext(V1199MonsterSurvey? survey, V1199MonsterSettings settings, V1199MonsterPlan plan)
    {
        if (survey?.Position is null || survey.Monsters is null) return "等待读取怪物和技能。";
        if (plan.Preferred is not { } target) return settings.Patrol ? "下一步：在范围内巡找怪物。" : "下一步：等待范围内出现怪物。";
        if (survey.Selected.Kind != V1199TargetKind.Monster || survey.Selected.Id != target.Id) return "下一步：选中 " + target.Name;
        var skill = ReadySkill(survey, settings);
        return skill != 0 ? $"下一步：{SkillName(survey, skill)} → {target.Name}"
            : settings.NormalAttack ? "下一步：普通攻击 → " + target.Name : "下一步：等待技能冷却。";
    }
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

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
    V1199TargetInspection Selected, V1199SkillSample[]? Skills, bool Dead = false);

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

/// <summary>
/// One step of the V1199 native fight per tick: pick up the preferred drop, else select the preferred
/// monster, then cast the first ready skill in the page's order or attack, else walk the range.
/// It finishes when the role dies or an action is refused because the page stopped.
/// </summary>
internal sealed class V1199FightCycle
{
    private long nextAt;
    internal bool Finished { get; private set; }

    internal string Tick(V1199PickupSurvey sample, V1199MonsterSettings monsters, PickupSettings pickup, long now,
        Func<string, int, int, Vec?, bool> act)
    {
        var survey = sample.MonsterSurvey;
        if (survey.Dead) { Finished = true; return "146角色死亡，挂机已停止"; }
        if (now < nextAt) return "等待操作间隔";
        var plan = V1199MonsterPicker.Build(survey, monsters);
        var drop = sample.Plan(pickup, monsters).Preferred;
        string Do(string kind, int target, int skill, Vec? point, string text)
        {
            if (!act(kind, target, skill, point)) { Finished = true; return "挂机已停止"; }
            nextAt = now + monsters.IntervalMs;
            return text;
        }
        if (drop is not null) return Do("pickup", drop.Id, 0, drop.Position, "拾取 " + drop.Name);
        if (plan.Preferred is not { } target)
            return monsters.Patrol && survey.Position is { } position
                ? Do("patrol", 0, 0, monsters.CenterFor(survey.MapId) ?? position, "范围内巡找怪物")
                : "范围内暂无符合条件的怪物";
        if (survey.Selected.Kind != V1199TargetKind.Monster || survey.Selected.Id != target.Id)
            return Do("select", target.Id, 0, target.Position, "选中 " + target.Name);
        var skill = V1199MonsterPicker.ReadySkill(survey, monsters);
        if (skill != 0) return Do("cast", target.Id, skill, target.Position, $"{V1199MonsterPicker.SkillName(survey, skill)} → {target.Name}");
        return monsters.NormalAttack ? Do("attack", target.Id, 0, target.Position, "普通攻击 → " + target.Name) : "等待技能冷却";
    }
}

/// <summary>What a V1199 client gives and takes; each read is one sample of the game.</summary>
internal interface IV1199Client : IDisposable
{
    Snapshot Read();
    V1199PotionObservation ObserveMedicine(int key, int expectedItemId);
    bool PressShortcut(int key);
    V1199TargetInspection InspectTarget();
    V1199PickupSurvey SurveyPickup(bool radar);
    V1199FollowSample ObserveFollow(int roleId);
    bool StartFollow(V1199FollowSelection selection);
    bool Act(string kind, int target, int skill, Vec? point, int mapId);
    void StopCombat();
}

/// <summary>
/// The running V1199 client. Its reads need the build's layout from the build table
/// (data/client-builds.json); a build it does not list is 未适配, and nothing is read or sent.
/// </summary>
internal sealed class V1199ProcessClient : IV1199Client
{
    internal V1199ProcessClient(V1199RoleIdentity role)
    {
        using var process = System.Diagnostics.Process.GetProcessById(role.Pid);
        if (process.StartTime.ToUniversalTime().Ticks != role.StartedAt) throw new IOException("V1199 客户端已变更，请重新绑定");
        if (AssistantClientBuilds.Find(AssistantClientBuilds.HashFile(role.ExecutablePath)) is not { V1199: true })
            throw new NotSupportedException("V1199 " + AssistantClientBuilds.NotAdapted);
        throw new NotSupportedException("V1199 读取资料尚未列入客户端表");
    }
    public Snapshot Read() => throw new NotSupportedException();
    public V1199PotionObservation ObserveMedicine(int key, int expectedItemId) => throw new NotSupportedException();
    public bool PressShortcut(int key) => throw new NotSupportedException();
    public V1199TargetInspection InspectTarget() => throw new NotSupportedException();
    public V1199PickupSurvey SurveyPickup(bool radar) => throw new NotSupportedException();
    public V1199FollowSample ObserveFollow(int roleId) => throw new NotSupportedException();
    public bool StartFollow(V1199FollowSelection selection) => throw new NotSupportedException();
    public bool Act(string kind, int target, int skill, Vec? point, int mapId) => throw new NotSupportedException();
    public void StopCombat() => throw new NotSupportedException();
    public void Dispose() { }
}

/// <summary>
/// A V1199 role bound read-only: reads come from the client, and the only inputs are the player's
/// own shortcut key, the native follow and the native fight, each sent only while allowed.
/// </summary>
internal sealed class V1199RoleAdapter : IGameAdapter
{
    /// <summary>How the adapter reaches the client; tests give samples made in the test here.</summary>
    internal static Func<V1199RoleIdentity, IV1199Client> Connect = role => new V1199ProcessClient(role);
    private readonly V1199RoleIdentity role;
    private readonly Func<bool> radarRequested;
    private readonly IV1199Client client;

    internal V1199RoleAdapter(V1199RoleIdentity role, Func<bool> radarRequested)
    {
        this.role = role; this.radarRequested = radarRequested;
        client = Connect(role);
    }

    public string Name => "V1199 · " + role.DisplayName;
    public string Detail => Name;
    public bool IsReplay => false;

    public Snapshot Read()
    {
        var sample = client.Read();
        if (sample.RoleId != role.RoleId) throw new IOException("V1199 角色已切换，请重新绑定");
        sample.Connected = true; sample.Pid = role.Pid; sample.AtMs = Environment.TickCount64;
        return sample;
    }

    public bool Supports(string kind) => false;
    public ActionResult Execute(GameAction action, CancellationToken token) => ActionResult.Missing("V1199 只读绑定不执行脚本动作");

    internal V1199PotionObservation ObserveMedicine(int key, int expectedItemId = 0) => client.ObserveMedicine(key, expectedItemId);

    internal bool TryUseMedicine(V1199MedicineSettings settings, V1199PotionObservation before, CancellationToken token, Func<bool> allowed)
    {
        token.ThrowIfCancellationRequested();
        return allowed() && before.Potion?.ItemId == settings.ItemId && before.InputAvailable && client.PressShortcut(settings.Key);
    }

    internal V1199TargetInspection InspectTarget() => client.InspectTarget();
    internal V1199MonsterSurvey? SurveyMonsters() => client.SurveyPickup(radarRequested()).MonsterSurvey;
    internal V1199PickupSurvey SurveyPickup() => client.SurveyPickup(radarRequested());
    internal V1199FollowSample ObserveFollow(int roleId = 0) => client.ObserveFollow(roleId);

    internal bool TryStartFollow(V1199FollowRequest request, V1199FollowSample sample, CancellationToken token, Func<bool> allowed)
    {
        token.ThrowIfCancellationRequested();
        return allowed() && sample.Session == request.Session && client.StartFollow(request.Selection);
    }

    internal bool FightAction(string kind, int target, int skill, Vec? point, int mapId, CancellationToken token, Func<bool> allowed)
    {
        token.ThrowIfCancellationRequested();
        return allowed() && client.Act(kind, target, skill, point, mapId);
    }

    internal void StopCombat() => client.StopCombat();
    public void Dispose() => client.Dispose();
}

/*
 * Drives AutomationEngine and PvePolicy directly on a hand-built snapshot, with no drill behind
 * them. Each test builds rules or fight settings, runs them through Tick at chosen clock values
 * and checks which actions were sent. The snapshot puts the role at 30% health and 50% mana,
 * targeting monster -5 at 10%, with player 9 nearby.
 */
namespace NewAssistant.Tests;

public class RuleTests
{
    static Snapshot Role() => new()
    {
        Connected = true, RoleId = 1, Hp = 300, MaxHp = 1000, Mp = 50, MaxMp = 100, Chi = 40, TargetId = -5,
        Entities = [new Entity { Id = -5, TemplateId = 77, Name = "灰狼王", Kind = "怪物", Hp = 10, MaxHp = 100 }, new Entity { Id = 9, Name = "路人", Kind = "玩家" }]
    };

    /// <summary>
    /// Runs one module on a new engine at each given time and records every sent action. The send
    /// callback always reports success, and logs are dropped. Because the engine is new on each
    /// call, interval timing never carries over between calls.
    /// </summary>
    static List<(string Kind, string[] Args)> Tick(AssistantConfig config, ModuleId module, Snapshot state, params long[] times)
    {
        var sent = new List<(string, string[])>();
        var engine = new AutomationEngine();
        foreach (var now in times)
            engine.Tick(module, config, state, (kind, args, _) => { sent.Add((kind, args)); return ActionResult.Done(); }, _ => { }, now);
        return sent;
    }

    [Theory]
    [InlineData(SubjectType.Self, ResourceType.Hp, CompareType.Less, 30, true, false)]
    [InlineData(SubjectType.Self, ResourceType.Hp, CompareType.LessOrEqual, 30, true, true)]
    [InlineData(SubjectType.Self, ResourceType.Hp, CompareType.Less, 301, false, true)]
    [InlineData(SubjectType.Self, ResourceType.Mp, CompareType.GreaterOrEqual, 50, true, true)]
    [InlineData(SubjectType.Self, ResourceType.Chi, CompareType.Greater, 39, true, true)]
    [InlineData(SubjectType.CurrentTarget, ResourceType.Hp, CompareType.Less, 11, true, true)]
    [InlineData(SubjectType.CurrentTarget, ResourceType.Mp, CompareType.Less, 100, true, false)]
    public void ThresholdsCompareInPercentOrAbsolute(SubjectType subject, ResourceType resource, CompareType compare, double threshold, bool percent, bool fires)
    {
        // Traced against Role(): 300/1000 is 30%, so Less 30 misses and LessOrEqual 30 fires.
        // Absolute Less 301 fires. The target's 10/100 is under 11%. The target has no mana
        // reading, so its row stays silent.
        var rule = new Rule { Trigger = TriggerType.Resource, Subject = subject, Resource = resource, Compare = compare, Threshold = threshold, Percent = percent,
            Action = new Response { Type = ResponseType.Skill, Id = 3, Target = TargetType.TriggerSubject } };
        var sent = Tick(new AssistantConfig { Protection = [rule] }, ModuleId.Protection, Role(), 0);
        Assert.Equal(fires, sent.Count == 1);
        // Args are the skill id and then the subject's id: the role's 1 for Self, or the target's
        // -5.
        if (fires) Assert.Equal(["3", subject == SubjectType.Self ? "1" : "-5"], sent[0].Args);
    }

    [Fact]
    public void ARuleFiresAtMostOncePerInterval()
    {
        var rule = new Rule { Trigger = TriggerType.Timer, IntervalMs = 500, Action = new Response { Type = ResponseType.Item, Id = 8 } };
        // With a 500 ms interval, 1000 fires, 1100 and 1499 are too soon, 1500 fires again and
        // 1600 waits, giving two sends.
        var sent = Tick(new AssistantConfig { Timers = [rule] }, ModuleId.Timers, Role(), 1000, 1100, 1499, 1500, 1600);
        Assert.Equal(2, sent.Count);
        Assert.All(sent, s => Assert.Equal("UseItem", s.Kind));
    }

    [Fact]
    public void InvalidOrDisabledRulesDoNotFire()
    {
        var noTarget = new Rule { Trigger = TriggerType.Timer, Action = new Response { Type = ResponseType.Skill, Id = 3, Target = TargetType.Player } };
        var disabled = new Rule { Trigger = TriggerType.Timer, Enabled = false, Action = new Response { Type = ResponseType.Item, Id = 8 } };
        // A Player target with no player id makes the rule invalid. Both it and the disabled rule
        // must stay silent.
        Assert.Equal("请填写动作目标的玩家 ID", noTarget.Error());
        Assert.Empty(Tick(new AssistantConfig { Timers = [noTarget, disabled] }, ModuleId.Timers, Role(), 0));
    }

    /// <summary>
    /// Rows use entity -5 (template 77). A partial name does not match. Under Exclude, the entity's
    /// own id excludes it, while an unrelated 78 leaves it in.
    /// </summary>
    [Theory]
    [InlineData(FilterMode.All, new string[0], true)]
    [InlineData(FilterMode.Include, new[] { "77" }, true)]
    [InlineData(FilterMode.Include, new[] { "灰狼王" }, true)]
    [InlineData(FilterMode.Include, new[] { "狼" }, false)]
    [InlineData(FilterMode.Exclude, new[] { "-5" }, false)]
    [InlineData(FilterMode.Exclude, new[] { "78" }, true)]
    public void FilterModesMatchTicksByTemplateOrExactName(FilterMode mode, string[] names, bool matches)
        => Assert.Equal(matches, AutomationEngine.MatchFilter(Role().Entities[0], mode, [.. names]));

    [Fact]
    public void PlayerGuardRefusesActionsAimedAtPlayersOnly()
    {
        var s = Role();
        // A non-null result is a refusal. Casting at or selecting player 9 is refused. Clearing
        // with 0, casting on the role and attacking monster -5 all pass.
        Assert.NotNull(PvePolicy.Check(new GameAction("Cast", ["3", "9"], "", 0), s, true));
        Assert.NotNull(PvePolicy.Check(new GameAction("Select", ["9"], "", 0), s, true));
        Assert.Null(PvePolicy.Check(new GameAction("Select", ["0"], "", 0), s, true));
        Assert.Null(PvePolicy.Check(new GameAction("Cast", ["3", "1"], "", 0), s, true));
        Assert.Null(PvePolicy.Check(new GameAction("Attack", ["-5"], "", 0), s, true));
        // Live ids: a positive id is a player even when the unit was not read; the drill goes by Kind.
        Assert.True(PvePolicy.Player(s, 42, false));
        Assert.False(PvePolicy.Player(s, 42, true));
        Assert.True(PvePolicy.NativeNpc(unchecked((int)0x80000010)));
        Assert.False(PvePolicy.NativeNpc(unchecked((int)0xC0000010)));
    }

    [Fact]
    public void FightApproachesThenCastsThenAttacks()
    {
        var s = Role();
        // At x=20 the monster is inside Radius 50 but beyond AttackDistance 5, so the first tick
        // can only move.
        s.Position = new Vec(0, 0, 0);
        s.Entities[0].Position = new Vec(20, 0, 0);
        s.Skills = [new Ability { Id = 3, Name = "火球", RemainingMs = 0 }];
        var fight = new FightSettings { Mode = FilterMode.All, Radius = 50, AttackDistance = 5,
            Skills = new ActionRowList { Actions = [new ActionRow { IntervalMs = 1000, Action = new Response { Id = 3 } }] } };
        var config = new AssistantConfig { Fight = fight };
        Assert.Equal("Move", Tick(config, ModuleId.Fight, s, 0).Single().Kind);
        s.Position = new Vec(18, 0, 0);
        // At x=18 the gap is 2. The tick at 0 casts the ready skill, and the tick at 10, inside
        // its 1000 ms interval, attacks instead.
        Assert.Equal(["Cast", "Attack"], Tick(config, ModuleId.Fight, s, 0, 10).Select(x => x.Kind));
        // With Approach off and the monster 20 away again, nothing may be sent.
        fight.Approach = false; s.Position = new Vec(0, 0, 0);
        Assert.Empty(Tick(config, ModuleId.Fight, s, 0));
    }
}

/*
 * Integration tests run the drill's runtime against the offline world. Each builds a Drill with a
 * config, starts a module or sends a single action, then polls with Until for a log line, status
 * or snapshot value. Mana checks rest on what the tests themselves show: self-skill 180 takes 60
 * from a starting 1800.
 */
namespace NewAssistant.Tests;

public class RuntimeTests
{
    static Response Item(int id) => new() { Type = ResponseType.Item, Id = id, Name = "物品" };
    static Response SelfSkill(int id) => new() { Type = ResponseType.Skill, Id = id, Name = "技能", Target = TargetType.Self };

    [Fact]
    public void BindUnbindModeAndStopFollowTheRole()
    {
        using var drill = new Drill();
        var runtime = drill.Runtime;
        drill.Until(() => runtime.Status.StartsWith("已绑定"));
        Assert.Equal("已绑定 · 离线演练 · 演练角色", runtime.Status);
        Assert.Equal(1001, runtime.ReadRoleForUi().RoleId);
        Assert.Equal("离线演练", runtime.AdapterName);
        // Asking for Observe while bound to the drill only logs that a real role must be bound by
        // hand.
        runtime.SetMode(RunMode.Observe);
        drill.Until(() => drill.Logged("当前绑定为演练；请手动选择实际角色进行绑定"));
        // EmergencyStop halts modules but keeps the binding. Only Unbind disconnects Current and
        // the UI snapshot.
        runtime.EmergencyStop();
        Assert.Equal("全部功能已停止，绑定保留", runtime.Status);
        runtime.Unbind();
        drill.Until(() => runtime.Status == "已手动解绑");
        Assert.False(runtime.Current.Connected);
        Assert.False(runtime.ReadRoleForUi().Connected);
        // No client roles are expected to be discoverable while the tests run.
        Assert.Empty(ClientRoleDiscovery.List());
    }

    [Fact]
    public void StateReactionsFollowTheDrillsControlStateAsItComesAndGoes()
    {
        // The two rules watch state bit 6, one for presence and one for absence. The 60 s interval
        // lets each fire at most once, so seeing both items used shows the bit was both set and
        // clear.
        var asleep = new Rule { Trigger = TriggerType.State, StateBit = 6, Exists = true, Action = Item(3002), IntervalMs = 60000 };
        var awake = new Rule { Trigger = TriggerType.State, StateBit = 6, Exists = false, Action = Item(3001), IntervalMs = 60000 };
        using var drill = new Drill(new AssistantConfig { States = [asleep, awake] });
        drill.Runtime.StartModule(ModuleId.States);
        drill.Until(() => drill.Logged("已使用 回气丹") && drill.Logged("已使用 金疮药"));
    }

    [Fact]
    public void AutoFightKillsTheTickedMonsterAndPicksUpItsDrop()
    {
        var config = new AssistantConfig
        {
            Fight = new FightSettings { Mode = FilterMode.Include, Monsters = ["501"], Radius = 50, AttackDistance = 5,
                Skills = new ActionRowList { Actions = [new ActionRow { IntervalMs = 100, Action = new Response { Id = 101, Name = "火球术", Target = TargetType.CurrentTarget } }] } },
            Pickup = new PickupSettings { Enabled = true, Radius = 10, IntervalMs = 100 }
        };
        // Drops are removed from the starting world, so the wolf hide can only come from killing
        // the ticked template 501 and picking up what it drops.
        using var drill = new Drill(config, change: w => w.Start.Entities.RemoveAll(e => e.Kind == "掉落"));
        drill.Runtime.StartModule(ModuleId.Fight);
        drill.Until(() => drill.Runtime.Current.Items.Any(i => i.Name == "狼皮"));
        Assert.True(drill.Logged("击败 野狼"));
        // A monster that is not ticked must never appear in the log.
        Assert.False(drill.Logged("山贼"));
        Assert.True(drill.Logged("接近目标：已到达 12.0 / 5.0 / 0.0"));
    }

    [Fact]
    public void BuffsSkipARowThatIsNotTheProfessionsSelfBuff()
    {
        var config = new AssistantConfig { Buffs = [new ActionRow { IntervalMs = 300, Action = new Response { Id = 180, Name = "寒冰护甲", Target = TargetType.Self } },
            new ActionRow { IntervalMs = 300, Action = new Response { Id = 101, Name = "火球术", Target = TargetType.Self } }] };
        using var drill = new Drill(config);
        drill.Runtime.StartModule(ModuleId.Buffs);
        // Two 60-mana casts take 1800 to 1680. The remainder check then shows every mana drop came
        // in 60-steps, so the refused 火球术 row cost nothing.
        drill.Until(() => drill.Runtime.Current.Mp <= 1800 - 120);
        drill.Until(() => drill.Logged("火球术 不是本职业的自用增益技能"));
        Assert.Equal(0, (1800 - drill.Runtime.Current.Mp) % 60);
    }

    [Fact]
    public void FollowMovesToTheTeamLeader()
    {
        using var drill = new Drill(new AssistantConfig { Follow = new FollowSettings { Distance = 3 } });
        drill.Runtime.StartModule(ModuleId.Follow);
        drill.Until(() => drill.Runtime.Current.Position == new Vec(25, 0, 25));
        drill.Until(() => drill.Runtime.ModuleStatus(ModuleId.Follow).Contains("已在队长"));
    }

    [Fact]
    public void TimersRunTheirActionInTheDrill()
    {
        var timer = new Rule { Trigger = TriggerType.Timer, IntervalMs = 60000, Action = SelfSkill(180) };
        using var drill = new Drill(new AssistantConfig { Timers = [timer] });
        drill.Runtime.StartModule(ModuleId.Timers);
        // One cast of 180 costs 60, so 1740 means the timer fired once.
        drill.Until(() => drill.Runtime.Current.Mp == 1800 - 60);
    }

    [Fact]
    public void AutoChatSendsTheMessagesInTurn()
    {
        // The blank line is dropped and the padded message is trimmed, so two messages alternate
        // and the third send repeats the first. The 世界 channel is recorded as 1.
        using var drill = new Drill(new AssistantConfig { Chat = new ChatSettings { Messages = "收购狼皮\r\n\r\n 出售药品 ", IntervalMs = 100, Channel = "世界" } });
        drill.Runtime.StartModule(ModuleId.Chat);
        drill.Until(() => drill.Runtime.Current.Chat.Count >= 3);
        var chat = drill.Runtime.Current;
        Assert.Equal(["收购狼皮", "出售药品", "收购狼皮"], chat.Chat.Take(3));
        Assert.All(chat.ChatMessages, m => Assert.Equal(1, m.Channel));
    }

    [Fact]
    public void GuardClearsAPlayerTargetWhileFighting()
    {
        // The world starts targeting player 2002. Once Fight starts, the guard logs its cancel
        // request and the target reads 0.
        using var drill = new Drill(new AssistantConfig { Fight = new FightSettings { Mode = FilterMode.Include, Monsters = ["999"] } },
            change: w => w.Start.TargetId = 2002);
        Assert.Equal(2002, drill.Runtime.Current.TargetId);
        drill.Runtime.StartModule(ModuleId.Fight);
        drill.Until(() => drill.Logged("防误伤：已提交取消玩家目标"));
        drill.Until(() => drill.Runtime.Current.TargetId == 0);
        // While fighting, a single action aimed at a player is refused too.
        drill.Runtime.Once("Select", ["2002"]);
        drill.Until(() => drill.Logged("单次操作：防误伤：不对玩家执行 Select"));
    }

    [Fact]
    public void SingleActionRunsOnceAndARefusedCastCostsNoMana()
    {
        using var drill = new Drill();
        // The cast of 101 at an out-of-range id is refused. The later 1740 equals a single 60-mana
        // cast of 180, so the refusal charged nothing.
        drill.Runtime.Once("Cast", ["101", "-2147483645"]);
        drill.Until(() => drill.Logged("单次操作：目标超出距离"));
        drill.Runtime.Once("Cast", ["180", "1001"]);
        drill.Until(() => drill.Logged("单次操作：已施放 寒冰护甲"));
        drill.Until(() => drill.Runtime.Current.Mp == 1740);
    }

    [Fact]
    public void StartingWithoutABindingIsRefused()
    {
        // With bind: false the runtime stays unbound, and starting Chat is answered with the
        // bind-first status.
        using var drill = new Drill(bind: false);
        drill.Runtime.StartModule(ModuleId.Chat);
        drill.Until(() => drill.Runtime.Status == "请先绑定角色或演练");
    }

    [Fact]
    public void WithoutTheGrantBindingAndReadingAreRefused()
    {
        // With the grant check returning false, Bind is refused. That leaves no binding, a
        // disconnected Current, and the shared Empty UI snapshot rather than a new one.
        using var drill = new Drill(authorized: () => false, bind: false);
        drill.Runtime.Bind(0, RunMode.Replay, "");
        drill.Until(() => drill.Runtime.Status.StartsWith("星枢账号未获得有效授权"));
        Assert.False(drill.Runtime.HasBinding);
        Assert.False(drill.Runtime.Current.Connected);
        Assert.Same(UiRoleSnapshot.Empty, drill.Runtime.ReadRoleForUi());
    }
}

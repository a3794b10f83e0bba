/*
 * Drives the V1199 monster picker and the fight, medicine and follow cycles with hand-built
 * surveys and callbacks at chosen clock values. Then a FakeClient is handed to the runtime through
 * the swappable V1199RoleAdapter.Connect so a bound role runs every module. Surveys use session s1
 * and map 7 with the role at the origin, so distances are x offsets.
 */
using System.Diagnostics;

namespace NewAssistant.Tests;

public class V1199Tests
{
    /// <summary>
    /// Template is 500 plus the id's last digit, so monster 1 is template 501. Health starts full
    /// at 100.
    /// </summary>
    static Entity Monster(int id, string name, double x, double z = 0) => new() { Id = id, TemplateId = 500 + id % 10, Name = name, Kind = "怪物", Position = new Vec(x, 0, z), Hp = 100, MaxHp = 100 };
    static Entity Drop(int id, string name, double x) => new() { Id = unchecked((int)0xC0000000) | id, TemplateId = 4000 + id, Name = name, Kind = "掉落", Position = new Vec(x, 0, 0) };
    static V1199TargetInspection Target(V1199TargetKind kind, int id = 0) => new(kind, id, "", null, null);
    /// <summary>
    /// Default surveys select nothing and list skill 11 with 0 and skill 12 with 1500 in their last
    /// field. The fight cycle below never casts 12.
    /// </summary>
    static V1199MonsterSurvey Survey(Entity[] monsters, V1199TargetInspection? selected = null, bool dead = false)
        => new("s1", 7, new Vec(0, 0, 0), monsters, selected ?? Target(V1199TargetKind.None), [new(11, "火球", 3, 0), new(12, "冰锥", 2, 1500)], dead);

    [Fact]
    public void ThePickerFiltersByModeAndRangeAndKeepsTheCurrentTarget()
    {
        // Monsters sit at x 30, 10, 50 and 80. Radius 60 drops 4 and orders the rest nearest
        // first, so 2 is preferred.
        var monsters = new[] { Monster(1, "野狼", 30), Monster(2, "山贼", 10), Monster(3, "野狼", 50), Monster(4, "野狼", 80) };
        var all = V1199MonsterPicker.Build(Survey(monsters), new V1199MonsterSettings { Radius = 60 });
        Assert.Equal([2, 1, 3], all.Candidates.Select(m => m.Id));
        Assert.Equal(2, all.Preferred!.Id);
        Assert.Equal([1, 3], V1199MonsterPicker.Build(Survey(monsters), new V1199MonsterSettings { Radius = 60, Mode = FilterMode.Include, Names = ["野狼"] }).Candidates.Select(m => m.Id));
        Assert.Equal([2], V1199MonsterPicker.Build(Survey(monsters), new V1199MonsterSettings { Radius = 60, Mode = FilterMode.Exclude, Names = ["野狼"] }).Candidates.Select(m => m.Id));
        // A center on the survey's map 7 leaves only 4. On map 8 the center is ignored, and radius
        // 10 around the role keeps just 2, whose distance of exactly 10 counts as inside.
        var centered = new V1199MonsterSettings { Radius = 10, Center = new Vec(80, 0, 0), CenterMapId = 7 };
        Assert.Equal([4], V1199MonsterPicker.Build(Survey(monsters), centered).Candidates.Select(m => m.Id));
        centered.CenterMapId = 8;
        Assert.Equal([2], V1199MonsterPicker.Build(Survey(monsters), centered).Candidates.Select(m => m.Id));
        // A selected monster still in range stays preferred over a nearer one. A selected one out
        // of range, like 4, gives way to the nearest.
        Assert.Equal(3, V1199MonsterPicker.Build(Survey(monsters, Target(V1199TargetKind.Monster, 3)), new V1199MonsterSettings { Radius = 60 }).Preferred!.Id);
        Assert.Equal(2, V1199MonsterPicker.Build(Survey(monsters, Target(V1199TargetKind.Monster, 4)), new V1199MonsterSettings { Radius = 60 }).Preferred!.Id);
        Assert.Empty(V1199MonsterPicker.Build(null, new V1199MonsterSettings()).Candidates);
    }

    [Fact]
    public void TheFightCycleSelectsCastsAttacksPicksUpAndFinishes()
    {
        var acts = new List<string>();
        bool Act(string kind, int target, int skill, Vec? point) { acts.Add($"{kind}:{target}:{skill}"); return true; }
        var settings = new V1199MonsterSettings { Radius = 60, SkillIds = [12, 11], IntervalMs = 300 };
        var pickup = new PickupSettings { Enabled = true, Radius = 20 };
        var cycle = new V1199FightCycle();
        var wolf = Monster(1, "野狼", 5);
        V1199PickupSurvey Sample(V1199MonsterSurvey survey, params Entity[] drops) => new(survey, drops, []);
        // With interval 300: at 0 it selects the wolf, and at 100 too little time has passed. At
        // 300 it casts 11, skipping 12 though it is listed first. At 600, with only 12 left, it
        // attacks. At 900 no monster remains, and the hide 3 units away is inside pickup radius
        // 20.
        Assert.Equal("选中 野狼", cycle.Tick(Sample(Survey([wolf])), settings, pickup, 0, Act));
        Assert.Equal("等待操作间隔", cycle.Tick(Sample(Survey([wolf], Target(V1199TargetKind.Monster, 1))), settings, pickup, 100, Act));
        Assert.Equal("火球 → 野狼", cycle.Tick(Sample(Survey([wolf], Target(V1199TargetKind.Monster, 1))), settings, pickup, 300, Act));
        settings.SkillIds = [12];
        Assert.Equal("普通攻击 → 野狼", cycle.Tick(Sample(Survey([wolf], Target(V1199TargetKind.Monster, 1))), settings, pickup, 600, Act));
        Assert.Equal("拾取 狼皮", cycle.Tick(Sample(Survey([]), Drop(1, "狼皮", 3)), settings, pickup, 900, Act));
        Assert.Equal(["select:1:0", "cast:1:11", "attack:1:0", $"pickup:{unchecked((int)0xC0000001)}:0"], acts);
        Assert.False(cycle.Finished);
        // A dead role finishes the cycle. A new cycle whose first Act fails finishes at once.
        Assert.Equal("146角色死亡，挂机已停止", cycle.Tick(Sample(Survey([wolf], dead: true)), settings, pickup, 1200, Act));
        Assert.True(cycle.Finished);
        var stopped = new V1199FightCycle();
        Assert.Equal("挂机已停止", stopped.Tick(Sample(Survey([wolf])), settings, pickup, 0, (_, _, _, _) => false));
        Assert.True(stopped.Finished);
    }

    [Fact]
    public void TheMedicineCycleUsesOnceAndConfirmsByStockAndHealth()
    {
        // Key 3, threshold 45%, item 900. The role at 400/1000 is at 40%, below the threshold.
        var settings = new V1199MedicineSettings(3, 45, 900, "金疮药");
        var cycle = new V1199ProtectionCycle(settings);
        var role = new UiRoleSnapshot(true, 1, "s1", 10, "甲", 7, new Vec(), 400, 1000, 0, 0, 0, 0, 1000, "", false, false);
        var potion = new V1199Potion(900, "金疮药", 3, 5, 0);
        V1199PotionObservation Seen(int hp, int count) => new("s1", 7, hp, 1000, potion with { Count = count }, count, true);
        var used = 0;
        // The first tick presses once and waits. At 1500, stock falling from 5 to 4 and health
        // rising to 900 confirm the use with no second press. At 2000 the role at 90% is only
        // watched.
        Assert.Equal("等待药品扣除和生命变化", cycle.Tick(role, 1000, () => Seen(400, 5), _ => ++used > 0, _ => { }));
        Assert.StartsWith("已确认用药", cycle.Tick(role, 1500, () => Seen(900, 4), _ => ++used > 0, _ => { }));
        Assert.Equal(1, used);
        Assert.Equal("监测中 · 生命低于 45% 时用药", cycle.Tick(role with { Hp = 900, AtMs = 2000 }, 2000, () => Seen(900, 4), _ => true, _ => { }));
    }

    [Fact]
    public void TheFollowCycleStartsOnceAndWaitsForConfirmation()
    {
        // Leader 20 is in the team but not yet followed. Repeated ticks must not resubmit, and a
        // follow target of 20 confirms and finishes the cycle.
        var request = new V1199FollowRequest(new V1199FollowSelection(20, "队长"), "s1", 7);
        var cycle = new V1199FollowCycle(request, 0);
        var team = new V1199FollowSample("s1", 7, new V1199FollowTeam([20, 21], 0), [new V1199FollowSelection(20, "队长")]);
        var submits = 0;
        Assert.Equal("已发起，等候游戏确认原版跟随", cycle.Tick(team, 100, _ => ++submits > 0));
        Assert.Equal("已发起，等候游戏确认原版跟随", cycle.Tick(team, 200, _ => ++submits > 0));
        Assert.StartsWith("原版跟随已确认", cycle.Tick(team with { Team = new V1199FollowTeam([20, 21], 20) }, 300, _ => true));
        Assert.Equal(1, submits);
        Assert.True(cycle.Finished);
    }

    /// <summary>Samples of a V1199 client made in the test: low health, a potion on key 3, one wolf, a teammate.</summary>
    sealed class FakeClient : IV1199Client
    {
        /// <summary>
        /// Each press spends one potion and adds 400 health, so one use takes 300 to 700.
        /// </summary>
        internal int Hp = 300, Potions = 5, Presses;
        /// <summary>
        /// Acts is read by the test under the same lock it is written under, since the runtime may
        /// act while the test polls.
        /// </summary>
        internal readonly List<string> Acts = [];
        internal int FollowTarget;
        public Snapshot Read() => new() { RoleId = 10, Name = "甲", Session = "s1", MapId = 7, Hp = Hp, MaxHp = 1000, Position = new Vec(), Known = ["Role", "Map", "Name", "Hp"] };
        public V1199PotionObservation ObserveMedicine(int key, int expectedItemId) => new("s1", 7, Hp, 1000, new V1199Potion(900, "金疮药", key, Potions, 0), Potions, true);
        public bool PressShortcut(int key) { Presses++; Potions--; Hp += 400; return true; }
        public V1199TargetInspection InspectTarget() => new(V1199TargetKind.None, 0, "", null, null);
        public V1199PickupSurvey SurveyPickup(bool radar) => new(Survey([Monster(1, "野狼", 5)]), [], []);
        public V1199FollowSample ObserveFollow(int roleId) => new("s1", 7, new V1199FollowTeam([20], FollowTarget), [new V1199FollowSelection(20, "队长")]);
        /// <summary>
        /// Setting FollowTarget makes the next ObserveFollow report the follow as taken, so the
        /// runtime can confirm it.
        /// </summary>
        public bool StartFollow(V1199FollowSelection selection) { FollowTarget = selection.RoleId; return true; }
        public bool Act(string kind, int target, int skill, Vec? point, int mapId) { lock (Acts) Acts.Add(kind); return true; }
        public void StopCombat() { lock (Acts) Acts.Add("stop"); }
        public void Dispose() { }
    }

    [Fact]
    public void ABoundV1199RoleRunsMedicineFightAndFollow()
    {
        var fake = new FakeClient();
        // Connect is a static factory. It is swapped for the fake and restored in finally whatever
        // the outcome.
        var previous = V1199RoleAdapter.Connect;
        V1199RoleAdapter.Connect = _ => fake;
        try
        {
            using var self = Process.GetCurrentProcess();
            // The identity uses this process's own pid, start time and executable, so the binding
            // points at a running process.
            var role = new V1199RoleIdentity(self.Id, self.StartTime.ToUniversalTime().Ticks, self.MainModule!.FileName, 10, "甲");
            var choice = new ClientProcessChoice(role.Pid, role.StartedAt, role.ExecutablePath, "", 10, "甲", LocalV1199Role: role);
            var config = new AssistantConfig { V1199Medicine = new V1199MedicineSettings(3, 45, 900, "金疮药"), V1199Monsters = new V1199MonsterSettings { IntervalMs = 300 },
                ScriptText = "记录信息/生命<自身血量>\n停止脚本" };
            using var drill = new Drill(config, bind: false);
            drill.Runtime.BindSelected(choice, RunMode.Live);
            drill.Until(() => drill.Runtime.Current.Connected);
            // Although Live was requested, the runtime is expected to settle in Observe.
            Assert.Equal(RunMode.Observe, drill.Runtime.Mode);
            drill.Runtime.StartModule(ModuleId.Protection);
            // Health 300/1000 is 30%, under 45%, so key 3 is pressed once.
            drill.Until(() => drill.Logged("已确认用药"));
            Assert.Equal(1, fake.Presses);
            drill.Runtime.StartModule(ModuleId.Fight);
            drill.Until(() => { lock (fake.Acts) return fake.Acts.Contains("select"); });
            drill.Runtime.StopModule(ModuleId.Fight);
            drill.Until(() => { lock (fake.Acts) return fake.Acts.Contains("stop"); });
            Assert.Equal([new V1199FollowSelection(20, "队长")], drill.Runtime.ReadV1199Teammates());
            drill.Runtime.RequestV1199Follow(new V1199FollowSelection(20, "队长"));
            drill.Until(() => drill.Logged("原版跟随已确认"));
            drill.Runtime.StartModule(ModuleId.Scripts);
            // The script reads health after the single potion: 300 + 400 = 700.
            drill.Until(() => drill.Logged("脚本记录：生命700"));
        }
        finally { V1199RoleAdapter.Connect = previous; }
    }
}

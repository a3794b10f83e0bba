/*
 * Simulates the game offline: ReplayAdapter keeps its own Snapshot, cloned from a loaded
 * ReplayWorld, and changes it under one lock as Execute applies each supported action kind. Read
 * first returns monsters whose respawn time has passed to the world, then hands out a clone
 * stamped with the time, the known fields and, when configured, the periodic control state. Hit,
 * Take and LootName are shared by several actions: a kill queues the monster's respawn and spawns
 * drops from Loot, and a pickup adds to an existing stack or starts a new one.
 */
namespace NewAssistant;

/// <summary>
/// 离线演练: the program's own offline world, started from data/replay-world.json. Every action kind
/// the program sends changes it the way the game would, in plain steps: moves arrive at once,
/// attacks and skills take health off monsters, a killed monster leaves its drop and returns after
/// RespawnMs, items and drops change counts. Item properties "hp:N" and "mp:N" restore health and
/// mana; a skill's ManaCost is taken from mana.
/// </summary>
internal sealed class ReplayWorld
{
    public Snapshot Start { get; set; } = new();
    /// <summary>The item templates each monster template drops when killed.</summary>
    public Dictionary<int, int[]> Loot { get; set; } = [];
    /// <summary>
    /// Used to name drops and bought stacks; a template missing here is shown as "物品 " plus its
    /// number.
    /// </summary>
    public Dictionary<int, string> ItemNames { get; set; } = [];
    /// <summary>A control state the role has for ForMs at the start of every EveryMs from the binding on.</summary>
    public ReplayControl? Control { get; set; }
}

/// <summary>
/// Read adds State to the returned snapshot while (now - startedAt) % EveryMs &lt; ForMs. With
/// EveryMs=10000 and ForMs=3000, the state shows during the first 3 s of every 10 s. An EveryMs of
/// 0 or less turns it off.
/// </summary>
internal sealed class ReplayControl
{
    public int State { get; set; }
    public int EveryMs { get; set; }
    public int ForMs { get; set; }
}

internal sealed class ReplayAdapter : IGameAdapter
{
    internal const int RespawnMs = 15000;
    internal const int AttackDamage = 150;
    internal const int SkillDamage = 400;
    /// <summary>
    /// Distance limit shared by attacks, skills on others, single and all pickups, and NPC talks.
    /// </summary>
    internal const double ReachMeters = 10;
    /// <summary>
    /// Execute answers Missing for any kind outside this set. Chat is the only listed kind without
    /// its own case in Apply, so it is the one that reaches the default branch.
    /// </summary>
    private static readonly HashSet<string> Kinds = new(StringComparer.Ordinal)
    { "Move", "StopMove", "Select", "Cast", "Genie", "UseItem", "Attack", "Pickup", "PickupAll", "Hello", "Purchase", "ReturnTask", "Chat", "CloseWindows" };
    /// <summary>
    /// Read and Execute both hold this lock, so respawns and action changes never interleave.
    /// </summary>
    private readonly object gate = new();
    private readonly Snapshot world;
    private readonly ReplayWorld data;
    /// <summary>
    /// Holds the killed Entity object itself, which is later restored and added back with its old
    /// Id.
    /// </summary>
    private readonly List<(Entity Monster, long DueAt)> respawns = [];
    /// <summary>
    /// Drop IDs have both top bits set, the range PvePolicy treats as ground matter, and rise by
    /// one per drop.
    /// </summary>
    private int nextDropId = unchecked((int)0xC000_1000);
    private readonly long startedAt = Environment.TickCount64;

    internal static string WorldPath => Path.Combine(AppFiles.Data, "replay-world.json");

    /// <summary>
    /// A null result from reading the world file is turned into FileNotFoundException.
    /// </summary>
    public ReplayAdapter() : this(AppFiles.Read<ReplayWorld?>(WorldPath, null) ?? throw new FileNotFoundException("缺少演练世界资料：" + WorldPath)) { }

    internal ReplayAdapter(ReplayWorld start)
    {
        data = start;
        world = AppFiles.Clone(start.Start);
        // A world without a session gets "replay-" plus eight hex characters, which Execute then
        // compares against each action's Session.
        if (string.IsNullOrEmpty(world.Session)) world.Session = "replay-" + Guid.NewGuid().ToString("N")[..8];
    }

    public string Name => "离线演练";
    public string Detail => "演练世界 · " + world.MapName;
    public bool IsReplay => true;

    public Snapshot Read()
    {
        lock (gate)
        {
            var now = Environment.TickCount64;
            // ToList takes a copy so entries can be removed from respawns inside the loop.
            foreach (var due in respawns.Where(r => r.DueAt <= now).ToList())
            {
                respawns.Remove(due);
                due.Monster.Hp = due.Monster.MaxHp; due.Monster.Dead = false;
                world.Entities.Add(due.Monster);
            }
            var copy = AppFiles.Clone(world);
            copy.Connected = true;
            copy.AtMs = now;
            // The control state goes only into the copy, so it never accumulates in the world
            // itself.
            if (data.Control is { EveryMs: > 0 } control && (now - startedAt) % control.EveryMs < control.ForMs) copy.States.Add(control.State);
            copy.Known = ["Role", "Name", "Map", "MapName", "Position", "Hp", "Mp", "Chi", "States", "Monsters", "Players", "Team",
                "Inventory", "FreeSlots", "Cooldown", "Tasks", "TaskInventory", "TaskProgress", "Chat", "TargetHp", "Equipment"];
            return copy;
        }
    }

    public bool Supports(string kind) => Kinds.Contains(kind);

    public ActionResult Execute(GameAction action, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!Supports(action.Kind)) return ActionResult.Missing("演练尚未模拟 " + action.Kind);
        lock (gate)
        {
            // An empty action session skips this check; any other mismatch is refused.
            if (action.Session.Length > 0 && action.Session != world.Session) return new(ResultCode.Rejected, "角色已变化");
            // Replay mode makes PvePolicy treat an ID as a player only when its entity has Kind
            // "玩家".
            if (action.NpcOnly && PvePolicy.Check(action, world, true) is { } refused) return refused;
            // Missing or malformed arguments throw while parsing and come back as a Rejected
            // result instead.
            try { return Apply(action.Kind, action.Args); }
            catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or OverflowException)
            { return new(ResultCode.Rejected, action.Kind + " 参数无效"); }
        }
    }

    private ActionResult Apply(string kind, string[] a)
    {
        switch (kind)
        {
            case "Move":
                var to = new Vec(Num.Parse(a[0]), Num.Parse(a[1]), Num.Parse(a[2]));
                if (!to.Valid) return new(ResultCode.Rejected, "坐标无效");
                // Moving ends any NPC conversation, so a later Purchase needs a fresh Hello.
                world.Position = to; world.Moving = false; world.Talking = false; world.TalkingNpcId = 0;
                return ActionResult.Done("已到达 " + to);
            case "StopMove":
                world.Moving = false;
                return ActionResult.Done("已停止移动");
            case "Select":
                var id = int.Parse(a[0]);
                if (id != 0 && Unit(id) is null) return new(ResultCode.Rejected, "目标不存在");
                world.TargetId = id;
                return ActionResult.Done(id == 0 ? "已取消目标" : "已选中 " + Unit(id)!.Name);
            case "Cast" or "Genie":
                // The skill's Genie flag must match the action kind, so a Cast cannot fire a genie
                // skill or the reverse.
                var skill = world.Skills.FirstOrDefault(s => s.Id == int.Parse(a[0]) && s.Learned && s.Genie == (kind == "Genie"));
                if (skill is null) return new(ResultCode.Rejected, "技能未学习");
                if (world.Mp < skill.ManaCost) return new(ResultCode.Rejected, "真气不足");
                var target = int.Parse(a[1]);
                // A cast on the role succeeds without damage. Mana is taken only when the cast
                // result is Ok, so a rejected hit costs nothing.
                var cast = target == world.RoleId ? ActionResult.Done("已施放 " + skill.Name) : Hit(target, SkillDamage, skill.Name);
                if (cast.Ok) world.Mp -= skill.ManaCost;
                return cast;
            case "Attack":
                return Hit(int.Parse(a[0]), AttackDamage, "普通攻击");
            case "UseItem":
                var item = world.Items.FirstOrDefault(i => i.Id == int.Parse(a[0]) && i.Count > 0);
                if (item is null) return new(ResultCode.Rejected, "背包没有此物品");
                // The emptied stack leaves the list, but the local reference still supplies its
                // properties and name below.
                if (--item.Count == 0) world.Items.Remove(item);
                foreach (var property in item.Properties)
                {
                    var parts = property.Split(':');
                    if (parts.Length != 2 || !long.TryParse(parts[1], out var amount)) continue;
                    if (parts[0] == "hp") world.Hp = Math.Min(world.MaxHp, world.Hp + amount);
                    if (parts[0] == "mp") world.Mp = Math.Min(world.MaxMp, world.Mp + amount);
                }
                // A free slot is regained only when the stack ran out.
                world.FreeSlots = Math.Max(0, world.FreeSlots + (item.Count == 0 ? 1 : 0));
                return ActionResult.Done("已使用 " + item.Name);
            case "Pickup":
                var drop = world.Entities.FirstOrDefault(e => e.Id == int.Parse(a[0]) && e.Kind == "掉落");
                if (drop is null) return new(ResultCode.Rejected, "掉落不存在");
                if (drop.Position.Distance(world.Position) > ReachMeters) return new(ResultCode.Rejected, "掉落太远");
                Take(drop);
                return ActionResult.Done("已拾取 " + drop.Name);
            case "PickupAll":
                // ToList is needed because Take removes each drop from Entities.
                var near = world.Entities.Where(e => e.Kind == "掉落" && e.Position.Distance(world.Position) <= ReachMeters).ToList();
                near.ForEach(Take);
                return near.Count == 0 ? new(ResultCode.Rejected, "附近没有掉落") : ActionResult.Done($"已拾取 {near.Count} 件");
            case "Hello":
                var npc = world.Entities.FirstOrDefault(e => e.Id == int.Parse(a[0]) && e.Kind == "NPC");
                if (npc is null) return new(ResultCode.Rejected, "NPC不存在");
                if (npc.Position.Distance(world.Position) > ReachMeters) return new(ResultCode.Rejected, "NPC太远");
                world.Talking = true; world.TalkingNpcId = npc.Id;
                return ActionResult.Done("正在与 " + npc.Name + " 对话");
            case "Purchase":
                if (!world.Talking) return new(ResultCode.Rejected, "请先与NPC对话");
                var wanted = int.Parse(a[0]); var quantity = int.Parse(a[2]);
                var stack = world.Items.FirstOrDefault(i => i.Id == wanted);
                // A new stack takes the current item count as its slot and starts at 0 before the
                // quantity is added. The argument a[1] is not read.
                if (stack is null) world.Items.Add(stack = new Item { Id = wanted, Name = LootName(wanted), Slot = world.Items.Count });
                stack.Count += quantity;
                return ActionResult.Done($"已购买 {stack.Name} ×{quantity}");
            case "CloseWindows":
                world.Talking = false; world.TalkingNpcId = 0;
                return ActionResult.Done("已关闭多余窗口");
            case "ReturnTask":
                return world.Tasks.Remove(int.Parse(a[0])) ? ActionResult.Done("已交任务 " + a[0]) : new(ResultCode.Rejected, "没有此任务");
            default:
                // Chat: a[0] is the channel and a[1] the text, recorded in both chat lists under
                // the role's ID.
                var channel = int.Parse(a[0]);
                world.Chat.Add(a[1]);
                world.ChatMessages.Add(new(channel, world.RoleId, a[1], Environment.TickCount64));
                return ActionResult.Done("已发送：" + a[1]);
        }
    }

    private Entity? Unit(int id) => world.Entities.FirstOrDefault(e => e.Id == id && !e.Dead);

    private ActionResult Hit(int id, int damage, string what)
    {
        var unit = Unit(id);
        // Unit skips dead entities, so a dead or missing ID is refused here as not a monster.
        if (unit is null || unit.Kind != "怪物") return new(ResultCode.Rejected, "目标不是怪物");
        if (unit.Position.Distance(world.Position) > ReachMeters) return new(ResultCode.Rejected, "目标超出距离");
        world.Fighting = true;
        // Health is clamped at 0. A 500-health monster hit by a skill keeps 100; a second skill
        // brings it to 0 and kills it.
        unit.Hp = Math.Max(0, unit.Hp - damage);
        if (unit.Hp > 0) return ActionResult.Done($"{what} 命中 {unit.Name}，剩余 {unit.Hp:0}");
        world.Entities.Remove(unit);
        // A kill clears the target and the fighting flag.
        world.TargetId = 0; world.Fighting = false;
        respawns.Add((unit, Environment.TickCount64 + RespawnMs));
        // One drop is placed at the monster's position for each template in its loot entry.
        foreach (var loot in data.Loot.GetValueOrDefault(unit.TemplateId) ?? [])
            world.Entities.Add(new Entity { Id = nextDropId++, TemplateId = loot, Kind = "掉落", Name = LootName(loot), Position = unit.Position });
        return ActionResult.Done($"{what} 击败 {unit.Name}");
    }

    private string LootName(int template) => data.ItemNames.GetValueOrDefault(template) ?? "物品 " + template;

    private void Take(Entity drop)
    {
        world.Entities.Remove(drop);
        var stack = world.Items.FirstOrDefault(i => i.Id == drop.TemplateId);
        // Only a new stack uses up a free slot; adding to an existing stack does not.
        if (stack is null) { world.Items.Add(new Item { Id = drop.TemplateId, Name = drop.Name, Count = 1, Slot = world.Items.Count }); world.FreeSlots = Math.Max(0, world.FreeSlots - 1); }
        else stack.Count++;
    }

    public void Dispose() { }
}

/*
 * Holds the saved settings that the module pages read: rule lists for protection, states and
 * timers, sections for fight, pickup, buffs, follow, chat and crafting, and the script fields.
 * Each Rule pairs a trigger with a Response. The rule grids show its Condition text, and
 * AutomationEngine runs only rules whose Error is empty. Normalize repairs an object read from
 * JSON by filling null sections and nested lists and clamping TickMs, so later code can
 * dereference every section without its own null checks.
 */
namespace NewAssistant;

/// <summary>The saved settings of every page; AppFiles.Clone copies it by a JSON round trip.</summary>
public sealed class AssistantConfig
{
    public int TickMs { get; set; } = 300;
    public List<Rule> Protection { get; set; } = [];
    public List<Rule> States { get; set; } = [];
    public FightSettings Fight { get; set; } = new();
    public PickupSettings Pickup { get; set; } = new();
    public FightHotkeySettings FightHotkey { get; set; } = new();
    public MaintenanceSettings Maintenance { get; set; } = new();
    /// <summary>
    /// Normalize passes the same constructor arguments when this section is read as null, so a
    /// missing section and a fresh config start out alike.
    /// </summary>
    public V1199MedicineSettings V1199Medicine { get; set; } = new(1, 45, 0, "");
    public V1199MonsterSettings V1199Monsters { get; set; } = new();
    /// <summary>
    /// Shares the PickupSettings type with Pickup, and Normalize repairs its Names and ItemNames
    /// lists the same way.
    /// </summary>
    public PickupSettings V1199Pickup { get; set; } = new();
    public List<ActionRow> Buffs { get; set; } = [];
    public FollowSettings Follow { get; set; } = new();
    public List<Rule> Timers { get; set; } = [];
    public ChatSettings Chat { get; set; } = new();
    public CraftSettings Crafting { get; set; } = new();
    public string ScriptText { get; set; } = "";
    public string ScriptFile { get; set; } = "";
    public string ScriptFolder { get; set; } = "";

    /// <summary>Sections read as JSON null get their defaults, and numbers are held to their ranges.</summary>
    public void Normalize()
    {
        // For example, 50 becomes 100 and 5000 becomes 2000.
        TickMs = Math.Clamp(TickMs, 100, 2000);
        Protection ??= []; States ??= []; Timers ??= []; Buffs ??= [];
        // Each parent is repaired before its children are touched (Fight before Fight.Skills,
        // Skills before Actions); in any other order a null parent would throw here.
        Fight ??= new(); Fight.Skills ??= new(); Fight.Skills.Actions ??= []; Fight.Monsters ??= []; Fight.MonsterNames ??= []; Fight.Anchor ??= new();
        Pickup ??= new(); Pickup.Names ??= []; Pickup.ItemNames ??= [];
        V1199Pickup ??= new(); V1199Pickup.Names ??= []; V1199Pickup.ItemNames ??= [];
        FightHotkey ??= new(); Maintenance ??= new(); Follow ??= new(); Chat ??= new(); Crafting ??= new();
        V1199Medicine ??= new(1, 45, 0, "");
        // Called only after the null repair, so V1199Monsters.Normalize always has an instance to
        // run on.
        V1199Monsters ??= new(); V1199Monsters.Normalize();
        // Runs after the lists themselves are non-null, and gives every rule a Response so engine
        // code that reads rule.Action directly does not meet null.
        foreach (var rule in Protection.Concat(States).Concat(Timers)) rule.Action ??= new();
        // Does the same for buff rows and fight skill rows; Fight.Skills.Actions is already
        // non-null from the line above.
        foreach (var row in Buffs.Concat(Fight.Skills.Actions)) row.Action ??= new();
        ScriptText ??= ""; ScriptFile ??= ""; ScriptFolder ??= "";
    }
}

/// <summary>A trigger and the response it fires, at most once per IntervalMs.</summary>
public sealed class Rule
{
    /// <summary>
    /// AutomationEngine keys each rule's last send time by this id as text, so two rules sharing an
    /// Id would also share one interval.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public TriggerType Trigger { get; set; }
    public bool Enabled { get; set; } = true;
    public SubjectType Subject { get; set; }
    public int PlayerId { get; set; }
    public ResourceType Resource { get; set; }
    public CompareType Compare { get; set; }
    /// <summary>
    /// With the defaults a new resource rule reads as 50 percent. ResourceMet ignores Percent for
    /// Chi and compares Chi as an absolute value.
    /// </summary>
    public bool Percent { get; set; } = true;
    public double Threshold { get; set; } = 50;
    /// <summary>
    /// Error accepts only a bit that is a key of Labels.States.
    /// </summary>
    public int StateBit { get; set; } = 5;
    public bool Exists { get; set; } = true;
    public int IncomingSkillId { get; set; }
    public string IncomingSkillName { get; set; } = "";
    /// <summary>
    /// Error rejects values below 100. For timer rules this is also the period shown in Condition.
    /// </summary>
    public int IntervalMs { get; set; } = 500;
    public Response Action { get; set; } = new();

    /// <summary>The condition as the rule grids show it.</summary>
    public string Condition
    {
        get
        {
            // A Player subject carries its id, so player 1234 shows as the subject label followed
            // by " 1234".
            var subject = Labels.Subject(Subject) + (Subject == SubjectType.Player ? " " + PlayerId : "");
            // Timer rules fall to the default branch. Dividing by 1000m keeps fractions, so 1500
            // ms shows as "每 1.5 秒" instead of being cut down to 1.
            return Trigger switch
            {
                TriggerType.Resource => $"{subject}{Labels.Resource(Resource)}{Labels.Compare(Compare)} {Threshold:0.##}{(Percent ? "%" : "")}",
                TriggerType.State => subject + (Exists ? "受到" : "没有") + Labels.States.GetValueOrDefault(StateBit, "未知状态"),
                TriggerType.IncomingSkill => $"{subject}受到 {IncomingSkillName} [{IncomingSkillId}]",
                _ => $"每 {IntervalMs / 1000m:0.###} 秒"
            };
        }
    }

    /// <summary>"" when the rule can run, otherwise what is wrong with it.</summary>
    public string Error()
    {
        // The checks run in order and the first failure is returned. A percent threshold of -5 or
        // 150 stops at the percent check, so the negative check applies only to absolute
        // thresholds.
        if (Subject == SubjectType.Player && PlayerId <= 0) return "请填写要监测的玩家 ID";
        if (Trigger == TriggerType.Resource && Percent && Threshold is < 0 or > 100) return "百分比请填写 0 到 100";
        if (Trigger == TriggerType.Resource && Threshold < 0) return "阈值不能为负数";
        if (Trigger == TriggerType.State && !Labels.States.ContainsKey(StateBit)) return "请选择状态";
        if (Trigger == TriggerType.IncomingSkill && IncomingSkillId <= 0) return "请选择来袭技能";
        if (IntervalMs < 100) return "间隔不能小于 100 毫秒";
        // Once the trigger checks pass, the Response decides: its "" means the rule is runnable,
        // and a null Action gives the missing-action message.
        return Action?.Error() ?? "请选择执行动作";
    }
}

/// <summary>A skill, genie skill, item or plain attack aimed at a target.</summary>
public sealed class Response
{
    public ResponseType Type { get; set; }
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public TargetType Target { get; set; }
    public int PlayerId { get; set; }
    /// <summary>
    /// Every member is a value type or a string, so this shallow copy shares nothing mutable with
    /// the original.
    /// </summary>
    public Response Copy() => (Response)MemberwiseClone();
    /// <summary>
    /// Attack needs no Id; the other types need a positive one. A Player target also needs a
    /// positive PlayerId. For example, an Item with Id 0 fails on the first check.
    /// </summary>
    internal string Error() => Type != ResponseType.Attack && Id <= 0 ? "请先选择技能、精灵技能或背包物品"
        : Target == TargetType.Player && PlayerId <= 0 ? "请填写动作目标的玩家 ID" : "";
    /// <summary>
    /// A blank Name falls back to the label of the response type.
    /// </summary>
    public override string ToString() =>
        $"{(string.IsNullOrWhiteSpace(Name) ? Labels.Response(Type) : Name)} → {Labels.Target(Target)}{(Target == TargetType.Player ? " " + PlayerId : "")}";
}

public sealed class ActionRow
{
    public bool Enabled { get; set; } = true;
    public int IntervalMs { get; set; } = 500;
    public Response Action { get; set; } = new();
}

public sealed class ActionRowList
{
    public bool Enabled { get; set; } = true;
    public List<ActionRow> Actions { get; set; } = [];
}

public sealed class FightSettings
{
    public bool Enabled { get; set; }
    public FilterMode Mode { get; set; } = FilterMode.Include;
    /// <summary>
    /// Keys follow AutomationEngine.MatchFilter: numeric text is compared with template or unit
    /// ids, anything else with the exact name.
    /// </summary>
    public List<string> Monsters { get; set; } = [];
    public Dictionary<int, string> MonsterNames { get; set; } = [];
    public bool NormalAttack { get; set; } = true;
    public bool Approach { get; set; } = true;
    /// <summary>
    /// Measured from the anchor when UseAnchor is set and the anchor is valid, otherwise from the
    /// character.
    /// </summary>
    public double Radius { get; set; } = 30;
    /// <summary>
    /// A target farther than this is approached or reported instead of attacked.
    /// </summary>
    public double AttackDistance { get; set; } = 5;
    public bool UseAnchor { get; set; }
    public bool ReturnToAnchor { get; set; }
    public Vec Anchor { get; set; } = new();
    public bool UseFirstSkill { get; set; }
    public ActionRowList Skills { get; set; } = new();
}

public sealed class PickupSettings
{
    public bool Enabled { get; set; }
    public FilterMode Mode { get; set; } = FilterMode.All;
    public List<string> Names { get; set; } = [];
    public Dictionary<int, string> ItemNames { get; set; } = [];
    public bool PreferBulk { get; set; }
    /// <summary>
    /// Measured from the character's own position, not from the fight anchor.
    /// </summary>
    public double Radius { get; set; } = 15;
    public int IntervalMs { get; set; } = 500;
    public bool LegacyNearbyOnly { get; set; }
}

/// <summary>Kept with the role settings; no page edits it yet.</summary>
public sealed class MaintenanceSettings
{
}

/// <summary>本机跟随: stay within Distance of the team leader.</summary>
public sealed class FollowSettings
{
    public double Distance { get; set; } = 5;
}

/// <summary>自动喊话: one message a line, sent in turn on Channel every IntervalMs.</summary>
public sealed class ChatSettings
{
    public string Messages { get; set; } = "";
    /// <summary>
    /// Turned into a channel value by LegacyScriptCommands.Channel when each message is sent.
    /// </summary>
    public string Channel { get; set; } = "附近";
    public int IntervalMs { get; set; } = 30000;
}

public sealed class CraftSettings
{
    public int TargetLevel { get; set; } = 5;
    public int RefineIntervalMs { get; set; } = 1500;
    public int EngraveIntervalMs { get; set; } = 1500;
    public int Count { get; set; } = 10;
    public List<CraftItemRef> RefineEquipment { get; set; } = [];
    /// <summary>
    /// Null means refining sends no orb; once an orb is set, running out stops the run.
    /// </summary>
    public CraftItemRef? RefineOrb { get; set; }
    public List<CraftEmbedOrder> EmbedOrders { get; set; } = [];
    public List<CraftEngraveOrder> EngraveOrders { get; set; } = [];
    public List<CraftEngraveOrder> EngraveRecords { get; set; } = [];
}

public sealed record NamedOption(int Id, string Name, string Detail, bool Available);

internal sealed record UiRoleSnapshot(bool Connected, int Pid, string Session, int RoleId, string Name, int MapId, Vec Position,
    long Hp, long MaxHp, long Mp, long MaxMp, int Chi, int TargetId, long AtMs, string MapName, bool MpKnown, bool ChiKnown)
{
    /// <summary>
    /// A shared disconnected instance with every number zero, every string empty and both Known
    /// flags false.
    /// </summary>
    internal static UiRoleSnapshot Empty { get; } = new(false, 0, "", 0, "", 0, new(), 0, 0, 0, 0, 0, 0, 0, "", false, false);
}

internal sealed record FightRecordingTransition(bool Enabled, long At, Snapshot State);

/*
 * Holds one reading of a character's state and surroundings as plain settable properties: vitals,
 * position, flags, nearby entities, bags, skills, tasks, team and chat. Its only behaviour is the
 * two percentage properties, and every collection starts empty rather than null.
 */
namespace NewAssistant;

public sealed class Snapshot
{
    public int Pid { get; set; } public int RoleId { get; set; } public int Profession { get; set; } public int Level { get; set; } public int MapId { get; set; } public int Faction { get; set; } public int ServerId { get; set; } public int TeamLeaderId { get; set; }
    public bool RelationsKnown { get; set; }
    public long Hp { get; set; } public long MaxHp { get; set; } public long Mp { get; set; } public long MaxMp { get; set; } public long AtMs { get; set; }
    public int Chi { get; set; } public long Coins { get; set; } public int FreeSlots { get; set; } public bool Connected { get; set; } public bool Dead { get; set; } public bool Flying { get; set; } public bool Fighting { get; set; } public bool Talking { get; set; } public int TalkingNpcId { get; set; } public int TargetId { get; set; } public bool Casting { get; set; } public bool Moving { get; set; } public bool TeamKnown { get; set; }
    /// <summary>
    /// Returns 0 when MaxHp is 0 or less instead of dividing by it. 100d keeps the arithmetic in
    /// double, so Hp 750 of MaxHp 1000 gives 75 rather than an integer quotient.
    /// </summary>
    public double HpPercent => MaxHp <= 0 ? 0 : Hp * 100d / MaxHp;
    public double MpPercent => MaxMp <= 0 ? 0 : Mp * 100d / MaxMp;
    public string Session { get; set; } = ""; public string Name { get; set; } = ""; public HashSet<int> AlliedFactions { get; set; } = [];
    public HashSet<int> HostileFactions { get; set; } = []; public string MapName { get; set; } = "";
    public Vec Position { get; set; } = new();
    /// <summary>
    /// -1 is the starting value until the field is set.
    /// </summary>
    public int WeaponDurability { get; set; } = -1;
    public HashSet<int> States { get; set; } = [];
    public List<Entity> Entities { get; set; } = [];
    public List<Item> Items { get; set; } = [];
    public string[] RegionNames { get; set; } = [];
    public List<Item> TaskItems { get; set; } = [];
    public List<Item> Equipment { get; set; } = [];
    public List<Ability> Skills { get; set; } = [];
    public Dictionary<int, int> Tasks { get; set; } = [];
    public Dictionary<int, int[]> TaskKills { get; set; } = [];
    public List<int> Team { get; set; } = [];
    public Dictionary<int, Vec> TeamPositions { get; set; } = [];
    public List<ScriptChatMessage> ChatMessages { get; set; } = [];
    public List<string> Chat { get; set; } = [];
    public HashSet<string> Known { get; set; } = [];
}

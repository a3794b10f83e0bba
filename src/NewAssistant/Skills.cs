/*
 * Loads the skill and profession definitions from profession-skills.json once, through
 * AppFiles.Read with an empty ProfessionDocument as the default, and keeps them in static fields.
 * SkillDefinition, ProfessionDefinition and ProfessionDocument give the shape of that JSON.
 * SkillCatalog uses the definitions to name skills with a rune-colour suffix and to add unlearned
 * entries to a Snapshot's skill list.
 */
using System.Text.Json.Serialization;

namespace NewAssistant;

public sealed class SkillDefinition {
    public int Id;
    public int Profession;
    public string Name = "";
    public int RuneColor;
    public int MaxLevel;
    public int Type;
    public bool DefinitionKnown;
}

public sealed class ProfessionDefinition { public int Id; public string Name = ""; }

public sealed class ProfessionDocument {
    public int Schema;
    public string ClientTextSha256 = "";
    public List<SkillDefinition> Skills = new();
    public List<ProfessionDefinition> Professions = new();
}

public static class SkillCatalog {
    static readonly ProfessionDocument data = AppFiles.Read(Path.Combine(AppFiles.Data, "profession-skills.json"), new ProfessionDocument());
    /// <summary>
    /// ToDictionary throws on a duplicate Id, so a file with a duplicate makes the catalog's static
    /// initialisation fail.
    /// </summary>
    static readonly Dictionary<int, SkillDefinition> byId = data.Skills.ToDictionary(x => x.Id);
    /// <summary>
    /// Colours 1 to 5 index the array; 0 or any other value gives an empty string, which Name
    /// treats as no rune.
    /// </summary>
    public static string RuneName(int color) => color is >= 1 and <= 5 ? new[] { "", "黄", "绿", "蓝", "红", "白" }[color] : "";
    public static SkillDefinition? Definition(int id) => byId.GetValueOrDefault(id);
    public static string BaseName(string name) {
        foreach (var suffix in new[] { "（黄）", "（黃）", "（绿）", "（綠）", "（蓝）", "（藍）", "（红）", "（紅）", "（白）" })
            if (name.EndsWith(suffix)) return name[..^suffix.Length];
        return name;
    }

    public static IEnumerable<SkillDefinition> ForProfession(int profession) => data.Skills.Where(x => x.Profession == profession && x.DefinitionKnown);
    public static string ProfessionName(int profession) => data.Professions.FirstOrDefault(x => x.Id == profession)?.Name ?? "职业 " + profession;

    public static string Name(int id, string? fallback = null) {
        var def = Definition(id);
        // A non-blank fallback wins over the catalog name, e.g. id 42 with no definition and no
        // fallback gives "技能 42" with no suffix.
        var baseName = !string.IsNullOrWhiteSpace(fallback) ? fallback! : def?.Name ?? "技能 " + id;
        var rune = RuneName(def?.RuneColor ?? 0);
        if (rune.Length == 0) return baseName;
        // Strips an existing colour suffix in either script, so the catalog colour replaces it
        // instead of being appended twice.
        foreach (var suffix in new[] { "（黄）", "（黃）", "（绿）", "（綠）", "（蓝）", "（藍）", "（红）", "（紅）", "（白）" })
            if (baseName.EndsWith(suffix)) baseName = baseName[..^suffix.Length];
        return $"{baseName}（{rune}）";
    }
    public static void Enrich(Snapshot state) {
        foreach (var skill in state.Skills) {
            skill.Name = Name(skill.Id, skill.Name);
            skill.RuneColor = Definition(skill.Id)?.RuneColor ?? 0;
        }
        var known = state.Skills.Select(x => x.Id).ToHashSet();
        // Adds every known definition for the character's profession or profession 258 that is not
        // already listed; known.Add returns false for an id already present, so nothing is
        // duplicated, and entries from 258 are marked Genie.
        foreach (var def in data.Skills.Where(x => (x.Profession == state.Profession || x.Profession == 258) && x.DefinitionKnown))
            if (known.Add(def.Id)) state.Skills.Add(new Ability { Id = def.Id, Name = Name(def.Id), Genie = def.Profession == 258, Learned = false, Level = 0, RuneColor = def.RuneColor });
        state.Known.Add("ProfessionSkills");
    }
    /// <summary>
    /// Maps a genie-call return code to a message; condition appears only for -7, and any unlisted
    /// code falls through to a generic text that shows the code.
    /// </summary>
    public static string GenieResult(int code, int condition = 0) => code switch {
        1 => "精灵调用已受理；待游戏状态确认", -2 => "角色死亡或处于NPC对话中", -4 => "当前装备的精灵未学习此技能",
        -6 => "精灵技能处于冷却或尚未就绪", -7 => $"精灵技能条件未满足（客户端条件码 {condition}；检查能量、体力及使用条件）",
        -8 => "精灵使用指令被客户端拒绝", -5 => "正在施法，当前动作不可用", _ => $"精灵调用未受理（返回码 {code}）"
    };
}

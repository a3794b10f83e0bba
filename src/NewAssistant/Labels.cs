/*
 * Turns setting enum values into Chinese display text by indexing a fixed array with the value's
 * integer, so each array position must match the enum's numeric value, and an out-of-range value
 * throws IndexOutOfRangeException.
 */
namespace NewAssistant;

/// <summary>Chinese display labels for the setting enums and feature modules.</summary>
public static class Labels {
    public static string Subject(SubjectType s) => new[] { "自身", "当前目标", "指定玩家" }[(int)s];

    public static string Target(TargetType s) => new[] { "自身", "当前目标", "指定玩家", "触发对象" }[(int)s];

    public static string Resource(ResourceType s) => new[] { "生命", "真气", "元气" }[(int)s];

    public static string Compare(CompareType s) => new[] { "小于", "小于等于", "大于", "大于等于" }[(int)s];

    public static string Response(ResponseType s) => new[] { "角色技能", "精灵技能", "背包物品", "普通攻击" }[(int)s];

    public static string Module(ModuleId m) => new[] { "保护反应", "状态反应", "自动挂机", "状态技能", "本机跟随", "定时动作", "自动喊话", "脚本" }[(int)m];

    /// <summary>
    /// Keyed by numeric state id, not by an enum; reading an id that is not listed with the indexer
    /// throws, so callers need TryGetValue.
    /// </summary>
    public static readonly Dictionary<int, string> States = new() { [5] = "昏迷", [8] = "封印", [6] = "睡眠", [7] = "定身", [45] = "冰冻", [117] = "瘫痪" };
}

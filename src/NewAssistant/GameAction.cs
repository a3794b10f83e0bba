namespace NewAssistant;

/// <summary>
/// Origin, MapId, NpcOnly and Critical have defaults, so callers may supply only the first four
/// values. Critical marks an action that must not be dropped once queued (the crafting workspace).
/// </summary>
public record GameAction(string Kind, string[] Args, string Session, long Deadline, string Origin = "", int MapId = 0,
    bool NpcOnly = false, bool Critical = false);

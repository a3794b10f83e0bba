namespace NewAssistant;

/// <summary>
/// Origin, MapId and NpcOnly have defaults, so callers may supply only the first four values.
/// </summary>
public record GameAction(string Kind, string[] Args, string Session, long Deadline, string Origin = "", int MapId = 0,
    bool NpcOnly = false);

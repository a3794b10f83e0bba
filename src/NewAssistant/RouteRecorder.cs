namespace NewAssistant;

/// <summary>Skill state captured during route recording.</summary>
internal readonly record struct RecordedSkillState(string Name,bool Genie,int RemainingMs);
/// <summary>Item quantity captured during route recording.</summary>
internal readonly record struct RecordedItemState(string Name,long Count);

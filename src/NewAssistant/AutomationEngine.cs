namespace NewAssistant;

/// <summary>The behaviour of one module page, ticked by its page loop.</summary>
internal sealed class AutomationEngine
{
    internal string Status { get; private set; } = "";
    internal void Reset() => Status = "";
    internal void Tick(ModuleId module, AssistantConfig config, Snapshot state, Func<string, string[], string, ActionResult> send, Action<string> log, long nowMs)
        => throw new NotImplementedException();
    internal static bool MatchFilter(Entity entity, FilterMode mode, List<string> names) => throw new NotImplementedException();
}

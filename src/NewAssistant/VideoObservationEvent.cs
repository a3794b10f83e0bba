namespace NewAssistant;

/// <summary>A confirmed visual observation from a potentially delayed local recording.</summary>
internal sealed record VideoObservationEvent(string Kind, long AtMs, long ConfirmedAtMs)
{
    /// <summary>
    /// Any Kind other than "target-panel" is described as the cast bar.
    /// </summary>
    internal string Description => Kind == "target-panel" ? "目标框可见" : "施法进度条可见";
}

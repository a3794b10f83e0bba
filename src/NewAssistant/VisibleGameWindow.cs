/*
 * Identifies a visible game window; SameWindow matches on handle, process id and start ticks,
 * ignoring title and flag.
 */
namespace NewAssistant;

internal sealed record VisibleGameWindow(
    nint Handle, int ProcessId, string Title, long StartedAtTicks, bool IsV1199 = false)
{
    public override string ToString() => $"{Title} · PID {ProcessId}";

    internal bool SameWindow(VisibleGameWindow? other)
        => other is not null
            && Handle == other.Handle && ProcessId == other.ProcessId
            && StartedAtTicks == other.StartedAtTicks;
}

namespace NewAssistant;

internal static class ObservationTimeline
{
    internal static IObservationReport Open(string path) => throw new NotImplementedException();
    internal static int Advance(IReadOnlyList<VideoObservationEvent> events, int previous, long elapsedMs) => throw new NotImplementedException();
}

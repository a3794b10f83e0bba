using System.Text.Json;

namespace NewAssistant;

/// <summary>Opens saved observation reports and steps through their events in recorded time.</summary>
internal static class ObservationTimeline
{
    /// <summary>
    /// Reads a report saved by the dialog. A video report carries VideoFile, a window report
    /// carries Source; anything else, another schema or another layout is refused.
    /// </summary>
    internal static IObservationReport Open(string path)
    {
        var info = new FileInfo(path);
        if (info.Length > 16 * 1024 * 1024) throw new InvalidDataException("观测记录过大");
        var text = File.ReadAllText(path);
        using var document = JsonDocument.Parse(text);
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("观测记录格式无效");
        bool Has(string name) => document.RootElement.EnumerateObject().Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        IObservationReport? report = Has("VideoFile") && !Has("Source") ? JsonSerializer.Deserialize<VideoObservationReport>(text, AppFiles.Json)
            : Has("Source") && !Has("VideoFile") ? JsonSerializer.Deserialize<WindowObservationReport>(text, AppFiles.Json)
            : throw new InvalidDataException("不是观测记录");
        if (report is null || report.SchemaVersion != 1 || report.Layout != VideoObservation.Layout || report.Events is null)
            throw new InvalidDataException("观测记录版本或版型不受支持");
        long last = 0;
        foreach (var item in report.Events)
        {
            if (item is null || item.AtMs < last || item.Kind is not ("target-panel" or "cast-bar")) throw new InvalidDataException("观测记录事件无效");
            last = item.AtMs;
        }
        return report;
    }

    /// <summary>The last event at or before elapsedMs, never going back before previous.</summary>
    internal static int Advance(IReadOnlyList<VideoObservationEvent> events, int previous, long elapsedMs)
    {
        var index = previous;
        while (index + 1 < events.Count && events[index + 1].AtMs <= elapsedMs) index++;
        return index;
    }
}

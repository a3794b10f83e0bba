/*
 * Builds white BGRA frames, paints a panel box near the top and a bordered bar lower down, and
 * feeds them to a video observation session. One fixed frame sequence gives the same two events to
 * every test. Those events are then checked through save and reopen, timeline advancing and the
 * dialog's replay.
 */
using System.Reflection;

namespace NewAssistant.Tests;

[Collection("desktop")]
public class ObservationTests
{
    const int Width = 996, Height = 560;

    static VideoFrame Frame(long at, bool panel, bool bar)
    {
        // Four bytes per pixel start at 255. Fill writes blue, green and red in that order and
        // leaves the fourth byte unchanged.
        var pixels = Enumerable.Repeat((byte)255, Width * Height * 4).ToArray();
        void Fill(int left, int top, int right, int bottom, byte r, byte g, byte b)
        {
            for (int y = top; y < bottom; y++)
                for (int x = left; x < right; x++)
                {
                    var i = (y * Width + x) * 4;
                    pixels[i] = b; pixels[i + 1] = g; pixels[i + 2] = r;
                }
        }
        if (panel) Fill(458, 8, 538, 26, 30, 60, 90);
        // Two dark one-pixel lines at y 409 and 416 span x 445–551, with a 28-pixel-wide fill
        // between them.
        if (bar) { Fill(445, 409, 552, 410, 20, 20, 20); Fill(445, 416, 552, 417, 20, 20, 20); Fill(484, 410, 512, 416, 200, 160, 40); }
        return new VideoFrame(at, Width, Height, pixels);
    }

    internal static VideoObservationEvent[] Events()
    {
        var session = new VideoObservation.Session();
        session.Observe(Frame(0, false, false), baseline: true);
        foreach (var at in new long[] { 100, 200, 300, 400 }) session.Observe(Frame(at, true, false));
        // Two frames are not enough for the bar; a gap over 300 ms drops the candidate too.
        session.Observe(Frame(500, true, true)); session.Observe(Frame(600, true, true)); session.Observe(Frame(1000, true, true));
        // The 600→1000 gap dropped the earlier bar candidate, so the run starting at 1000 is the
        // one reported.
        foreach (var at in new long[] { 1100, 1200 }) session.Observe(Frame(at, true, true));
        return session.GetEvents();
    }

    [Fact]
    public void TheSessionReportsAppearancesFromTheFirstDifferingFrame()
    {
        Assert.Equal([new VideoObservationEvent("target-panel", 100, 300), new VideoObservationEvent("cast-bar", 1000, 1200)], Events());
    }

    [Fact]
    public void SavedReportsOfBothKindsOpenAgain()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "observation-" + Guid.NewGuid().ToString("N"))).FullName;
        // Both report types carry the same events. Open must return the saved concrete type with
        // equal events.
        IObservationReport[] reports = [new VideoObservationReport(1, "a.mp4", VideoObservation.Layout, 100, 13, Events()),
            new WindowObservationReport(1, "foreground-window", VideoObservation.Layout, 100, 1300, 13, Events())];
        foreach (var report in reports)
        {
            var path = Path.Combine(folder, report.GetType().Name + ".json");
            AppFiles.Save<object>(path, report);
            var opened = ObservationTimeline.Open(path);
            Assert.IsType(report.GetType(), opened);
            Assert.Equal(report.Events, opened.Events);
        }
        File.WriteAllText(Path.Combine(folder, "other.json"), "{\"SchemaVersion\":1,\"Events\":[]}");
        // JSON holding a schema version and events but neither report's shape is refused.
        Assert.Throws<InvalidDataException>(() => ObservationTimeline.Open(Path.Combine(folder, "other.json")));
    }

    [Fact]
    public void AdvanceMovesToTheLastEventDueAndNeverBack()
    {
        var events = Events();
        // Advance takes events, the current index and a time. At 99 nothing is due, at 100 the
        // first event is, at 5000 the last is, and from index 1 a time of 0 stays at 1.
        Assert.Equal(-1, ObservationTimeline.Advance(events, -1, 99));
        Assert.Equal(0, ObservationTimeline.Advance(events, -1, 100));
        Assert.Equal(1, ObservationTimeline.Advance(events, -1, 5000));
        Assert.Equal(1, ObservationTimeline.Advance(events, 1, 0));
    }

    [Fact]
    public void TheDialogReplaysAnOpenedReport()
    {
        var path = Path.Combine(Path.GetTempPath(), "observation-" + Guid.NewGuid().ToString("N") + ".json");
        AppFiles.Save<object>(path, new WindowObservationReport(1, "foreground-window", VideoObservation.Layout, 100, 1300, 13, Events()));
        WinFormsHost.Run(() => new VideoObservationDialog(), async dialog =>
        {
            // The file picker cannot be driven here; the report goes in as 打开 JSON puts it.
            var type = typeof(VideoObservationDialog);
            // The report, a row per event and the button update are pushed through private
            // members.
            type.GetField("report", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(dialog, ObservationTimeline.Open(path));
            foreach (var row in Events()) type.GetMethod("AddRow", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(dialog, [row]);
            type.GetMethod("UpdateButtons", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(dialog, []);
            WinFormsHost.Find<Button>(dialog, b => b.Text == "回看时间轴").PerformClick();
            var notice = WinFormsHost.All(dialog).OfType<Label>().First(l => l.Text.StartsWith("正在回看") || l.Text.StartsWith("回看"));
            await WinFormsHost.Until(() => notice.Text.StartsWith("回看完成"), 10000);
            // The finished notice counts the two replayed events.
            Assert.Equal("回看完成 · 2 项画面证据。", notice.Text);
        });
    }
}

/*
 * Detects when a target panel and a cast bar become visible in 16:9 footage by testing pixel
 * colours in fixed regions of sampled frames. Scan passes each frame to a Session, which runs one
 * colour test per element and feeds each result to that element's own VisibilityInterval, which
 * debounces it. Only changes to visible produce events. Events are collected, passed to an
 * optional callback as they occur, and returned sorted by AtMs. Regions are given in 996×560
 * reference coordinates and scaled to the frame size on every lookup.
 */
using System.IO;

namespace NewAssistant;

/// <summary>录像画面观察纪录。</summary>
internal sealed record VideoObservationReport(
    int SchemaVersion,
    string VideoFile,
    string Layout,
    int SampleIntervalMs,
    int FramesExamined,
    IReadOnlyList<VideoObservationEvent> Events) : IObservationReport;

/// <summary>窗口画面观察纪录。</summary>
internal sealed record WindowObservationReport(
    int SchemaVersion,
    string Source,
    string Layout,
    int SampleIntervalMs,
    long DurationMs,
    int FramesExamined,
    IReadOnlyList<VideoObservationEvent> Events) : IObservationReport;

/// <summary>逐帧取样得到的画面观察。</summary>
internal static class VideoObservation
{
    internal const int SampleIntervalMs = 100;
    internal const string Layout = "V1199-16x9";
    const int ReferenceWidth = 996, ReferenceHeight = 560;

    /// <summary>只接受已核准版型；不吸收其他解析度或不同比例。</summary>
    internal static bool SupportsLayout(int width, int height)
    {
        // For example, 1920×1080 and 1280×720 both give about 1.778 and pass, while 1024×768 gives
        // 1.333 and fails.
        if (width < 960 || height <= 0) return false;
        var aspect = width / (double)height;
        // 允许 16:9 与四舍五入差异，排除同一版型不应吸收的 4:3 等比例。
        return aspect >= 1.74 && aspect <= 1.82;
    }

    /// <summary>
    /// Holds the debounce state for both elements and the event list, so one Session should be
    /// given frames in time order. FramesExamined counts baseline frames as well.
    /// </summary>
    internal sealed class Session
    {
        readonly List<VideoObservationEvent> events = new();
        readonly VisibilityInterval target;
        readonly VisibilityInterval cast;

        internal int FramesExamined { get; private set; }
        internal VideoObservationEvent[] GetEvents() =>
            events.OrderBy(e => e.AtMs).ToArray();

        public Session(Action<VideoObservationEvent>? observed = null)
        {
            onObserved = observed;
            target = new VisibilityInterval("target-panel");
            cast = new VisibilityInterval("cast-bar");
        }
        Action<VideoObservationEvent>? onObserved;

        internal void Observe(VideoFrame frame, bool baseline = false)
        {
            ++FramesExamined;
            var targetSample = HasTargetPanel(frame);
            var castSample = HasCastBar(frame);
            // A baseline frame sets each element's current visibility directly and clears any
            // pending run, so an element already on screen at that point produces no event.
            if (baseline) { target.Reset(targetSample, frame.Milliseconds); cast.Reset(castSample, frame.Milliseconds); return; }
            Publish(target.Observe(targetSample, frame.Milliseconds));
            Publish(cast.Observe(castSample, frame.Milliseconds));
        }

        void Publish(VideoObservationEvent? evt)
        {
            if (evt == null) return;
            events.Add(evt);
            // The event is stored before the callback runs, so it stays in the list even if the
            // callback throws.
            onObserved?.Invoke(evt);
        }
    }

    sealed class VisibilityInterval
    {
        readonly string kind;
        bool visible;
        int pendingCount;
        long pendingSince, previousTime = -1;

        public VisibilityInterval(string kind) => this.kind = kind;

        internal void Reset(bool sample, long atMs)
        {
            visible = sample;
            pendingCount = 0;
            previousTime = atMs;
        }

        /// <summary>
        /// Each sample that differs from the current state extends a pending run. Once the run is
        /// long enough the state flips, and only a flip to visible returns an event, spanning the
        /// run's first sample to the confirming one.
        /// </summary>
        internal VideoObservationEvent? Observe(bool sample, long atMs)
        {
            // 取样间隔超过 300ms 视为冲掉候选，避免跨停顿拼接。
            if (previousTime >= 0 && atMs - previousTime > 300) pendingCount = 0;
            previousTime = atMs;
            if (sample == visible) { pendingCount = 0; return null; }
            // At 100 ms sampling, differing samples at 1000, 1100 and 1200 ms make the element
            // visible and yield an event from 1000 to 1200.
            if (pendingCount++ == 0) pendingSince = atMs;
            // 出现需连续三次取样，消失需连续两次取样。
            if (pendingCount < (sample ? 3 : 2)) return null;
            visible = sample; pendingCount = 0;
            // Hiding returns null, so a disappearance changes the state but publishes nothing.
            return visible ? new VideoObservationEvent(kind, pendingSince, atMs) : null;
        }
    }

    /// <summary>扫描固定版型录像。</summary>
    internal static VideoObservationReport Scan(string path, CancellationToken token)
    {
        var session = new Session();
        VideoFrameReader.Read(path, SampleIntervalMs, frame =>
        {
            // The first frame outside the layout aborts the whole scan, and any events found so
            // far are discarded.
            if (!SupportsLayout(frame.Width, frame.Height))
                throw new InvalidDataException("请选择 V1199 全画面 16:9 录像（宽度至少 960 像素）。");
            session.Observe(frame);
        }, token);
        if (session.FramesExamined == 0) throw new InvalidDataException("没有取得可供核对的画面。");
        return new VideoObservationReport(1, Path.GetFileName(path), Layout,
            SampleIntervalMs, session.FramesExamined, session.GetEvents());
    }

    /// <summary>
    /// All three blue ratios must pass. The first region covers 80×17 = 1360 reference points.
    /// </summary>
    static bool HasTargetPanel(VideoFrame frame) =>
        Fraction(frame, 458, 8, 538, 25, IsPanelBlue) >= .46 &&
        Fraction(frame, 467, 12, 528, 20, IsPanelBlue) >= .47 &&
        Fraction(frame, 467, 20, 528, 26, IsPanelBlue) >= .32;

    static bool HasCastBar(VideoFrame frame)
    {
        // Tries vertical offsets of up to two reference rows. The bar needs dark lines above and
        // below plus a gold fill between them.
        for (var vertical = -2; vertical <= 2; vertical++)
        {
            if (Fraction(frame, 445, 409 + vertical, 552, 410 + vertical, IsBarDark) < .78) continue;
            if (Fraction(frame, 445, 416 + vertical, 552, 417 + vertical, IsBarDark) < .78) continue;
            // The gold band spans 28 points, so at least 17 must match (17/28 ≈ 0.607, while 16/28
            // ≈ 0.571 fails).
            if (Fraction(frame, 484, 412 + vertical, 512, 413 + vertical, IsBarGold) >= .60) return true;
        }
        return false;
    }

    static double Fraction(VideoFrame frame, int left, int top, int right, int bottom,
                           Func<int, int, int, bool> matches)
    {
        var total = (right - left) * (bottom - top);
        int good = 0;
        // 用 996×560 的相对位置取点，支援 1920×1080 与 1280×720 固定 16:9。
        for (var y = top; y < bottom; ++y)
        {
            // Takes the frame row under the centre of reference row y. For 1080 lines and y = 409
            // this gives 819×1080/1120 = 789 after integer division, and multiplying by width×4
            // turns it into a byte offset.
            var row = (2 * y + 1) * frame.Height / (ReferenceHeight << 1) * frame.Width * 4;
            for (var x = left; x < right; ++x)
            {
                var pixel = row + (2 * x + 1) * frame.Width / (ReferenceWidth << 1) * 4;
                // Pixels are stored as B, G, R, A bytes, so offsets +2, +1 and +0 give red, green
                // and blue.
                if (matches(frame.Bgra[pixel + 2], frame.Bgra[pixel + 1], frame.Bgra[pixel])) ++good;
            }
        }
        return good / (double)total;
    }

    static bool IsPanelBlue(int r, int g, int b) => r < 82 && g < 116 && b < 138 && g > r + 7 && b >= g + 2;
    static bool IsBarDark(int r, int g, int b) => r < 106 && g < 141 && b < 159;
    static bool IsBarGold(int r, int g, int b) => r > 77 && g > 64 && r >= b + 17 && g >= b + 5;
}

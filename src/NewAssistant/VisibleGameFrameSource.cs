/*
 * Captures the client area of a visible elementclient or elementclient_64 window straight from the
 * screen and feeds the frames into a VideoObservation session. FindWindows lists candidate
 * windows, and a VisibleGameFrameSource is bound to one of them. The source keeps that window's
 * process open to confirm identity and reuses one bitmap, graphics object and byte buffer across
 * captures. TryCapture checks identity, focus, layout, monitor placement and overlap both before
 * and after each screen copy, and it reports expected failures as a status instead of throwing.
 * WindowObservationRecorder calls TryCapture on a fixed timer until cancelled, then builds a
 * report from the session.
 */
namespace NewAssistant;

internal sealed class VisibleGameFrameSource : IDisposable
{
    private readonly VisibleGameWindow window;
    /// <summary>
    /// Held only when the process start time matches the one recorded for the window. It stays null
    /// otherwise, and then IsSameWindow fails, so every capture returns Unavailable.
    /// </summary>
    private readonly System.Diagnostics.Process? process;
    /// <summary>
    /// bitmap, graphics and pixels are created together by PrepareBuffer, reused while the client
    /// size is unchanged, and cleared together by ReleaseImage.
    /// </summary>
    private System.Drawing.Bitmap? bitmap;
    private System.Drawing.Graphics? graphics;
    private byte[]? pixels;

    /// <summary>
    /// The process start time, in UTC ticks, is compared with the value FindWindows recorded. This
    /// rejects a different process that now has the same id. On a mismatch, or when the start time
    /// can't be read, the handle is disposed.
    /// </summary>
    internal VisibleGameFrameSource(VisibleGameWindow window)
    {
        this.window = window;
        var opened = OpenGameProcess(window.ProcessId);
        if (opened is null)
            return;
        try
        {
            if (opened.StartTime.ToUniversalTime().Ticks == window.StartedAtTicks)
            {
                process = opened;
                return;
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
        opened.Dispose();
    }

    // Screen/client geometry is physical only inside this OS DPI boundary.
    private static readonly nint PerMonitorV2 = -4;

    /// <summary>
    /// Returns one entry per visible top-level window owned by a matching game process, sorted by
    /// process id.
    /// </summary>
    internal static IReadOnlyList<VisibleGameWindow> FindWindows()
    {
        var windows = new List<VisibleGameWindow>();
        var recordingImages = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // The callback returns true on every path, so a failure skips only the current window and
        // enumeration goes on.
        _ = EnumWindows((handle, _) =>
        {
            if (!IsWindowVisible(handle) ||
                GetWindowThreadProcessId(handle, out var processId) == 0)
                return true;

            // Each process handle is disposed when the callback returns; the entry keeps only the
            // process id and start time.
            using var process = OpenGameProcess((int)processId);
            if (process is null)
                return true;

            var titleBuffer = new System.Text.StringBuilder(256);
            _ = GetWindowText(handle, titleBuffer, titleBuffer.Capacity);
            try
            {
                // recordingImages is shared by every callback of this one enumeration and is
                // passed to FindPath on each call.
                var hasV1199Recording = V1199RecordingClient.FindPath(process, recordingImages) is not null;
                var title = titleBuffer.ToString();
                // An untitled window is kept only when a V1199 recording is found and its client
                // area has positive width and height. A titled window with a recording just gains
                // the V1199 prefix.
                if (title.Length == 0)
                {
                    if (!hasV1199Recording ||
                        !GetClientRect(handle, out var fallbackView) ||
                        fallbackView.Right <= fallbackView.Left ||
                        fallbackView.Bottom <= fallbackView.Top)
                        return true;
                    title = "V1199 游戏窗口";
                }
                else if (hasV1199Recording)
                {
                    title = "V1199 · " + title;
                }
                windows.Add(new VisibleGameWindow(
                    handle,
                    (int)processId,
                    title,
                    process.StartTime.ToUniversalTime().Ticks,
                    hasV1199Recording));
            }
            catch (InvalidOperationException)
            {
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Process metadata can disappear while it is being enumerated.
            }
            return true;
        }, nint.Zero);

        // OrderBy is stable, so windows of the same process keep their enumeration order.
        return windows.OrderBy(static candidate => candidate.ProcessId).ToArray();
    }

    /// <summary>
    /// The order matters: identity and focus are checked first, then the DPI context is switched,
    /// then bounds, layout, monitor and overlap are checked. After the copy every check is repeated
    /// before the pixels are read. Each failure maps to a status and leaves frame null.
    /// </summary>
    internal FrameCaptureStatus TryCapture(long milliseconds, out VideoFrame? frame)
    {
        frame = null;
        if (!IsSameWindow())
            return FrameCaptureStatus.Unavailable;
        if (!IsForeground())
            return FrameCaptureStatus.Background;

        // Switch to per-monitor DPI v2 before selecting coordinates, then
        // restore the caller's context after the screen copy.
        var previousContext = SetThreadDpiAwarenessContext(PerMonitorV2);
        // A zero return means the context was not changed, so there is nothing to restore.
        if (previousContext == nint.Zero)
            return FrameCaptureStatus.Unavailable;
        try
        {
            if (!TryGetClientBounds(out var bounds))
                return FrameCaptureStatus.Unavailable;
            // Runs before PrepareBuffer, so an unsupported size never allocates a bitmap.
            if (!VideoObservation.SupportsLayout(bounds.Width, bounds.Height))
                return FrameCaptureStatus.UnsupportedLayout;
            if (!IsOnOneMonitor(bounds) || !IsUnobstructed(bounds))
                return FrameCaptureStatus.Unavailable;
            PrepareBuffer(bounds.Size);
            // Focus is checked again right before the copy, after buffer preparation.
            if (!IsForeground())
                return FrameCaptureStatus.Background;

            graphics!.CopyFromScreen(
                bounds.Location,
                System.Drawing.Point.Empty,
                bounds.Size,
                System.Drawing.CopyPixelOperation.SourceCopy);

            // The screen buffer was readable when the copy completed. Reject
            // focus, identity, resize, move, or cover changes racing after it.
            if (!IsSameWindow())
                return FrameCaptureStatus.Unavailable;
            if (!IsForeground())
                return FrameCaptureStatus.Background;
            // Comparing finalBounds with bounds rejects a window that moved or resized during the
            // copy, even if it is still focused.
            if (!TryGetClientBounds(out var finalBounds) ||
                finalBounds != bounds ||
                !IsUnobstructed(bounds))
                return FrameCaptureStatus.Unavailable;

            ReadPixels();
            // A frame whose whole sample grid is near black is reported as Unavailable rather than
            // Captured.
            if (!HasVisiblePixels(bounds.Size))
                return FrameCaptureStatus.Unavailable;

            // The same pixels array is rewritten in place by later captures of the same size.
            frame = new VideoFrame(milliseconds, bounds.Width, bounds.Height, pixels!);
            return FrameCaptureStatus.Captured;
        }
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception or
            System.Runtime.InteropServices.ExternalException or
            ArgumentException)
        {
            return FrameCaptureStatus.Unavailable;
        }
        finally
        {
            // Runs on every exit from the try, including the early returns, so the caller's DPI
            // context is always restored once it was changed.
            _ = SetThreadDpiAwarenessContext(previousContext);
        }
    }

    /// <summary>
    /// GetProcessById throws ArgumentException when no process has that id. The name match ignores
    /// case and returns the process only for the two client names.
    /// </summary>
    private static System.Diagnostics.Process? OpenGameProcess(int pid)
    {
        System.Diagnostics.Process? process = null;
        try
        {
            process = System.Diagnostics.Process.GetProcessById(pid);
            var name = process.ProcessName;
            if (name.Equals("elementclient", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("elementclient_64", StringComparison.OrdinalIgnoreCase))
                return process;
        }
        catch (ArgumentException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }

        // Disposes a process that was opened but not returned, including one whose ProcessName
        // read threw.
        process?.Dispose();
        return null;
    }

    /// <summary>
    /// Passes only while the handle still belongs to the recorded process id and the opened process
    /// has not exited. A handle reused by another process fails the id check.
    /// </summary>
    private bool IsSameWindow()
    {
        if (process is null ||
            GetWindowThreadProcessId(window.Handle, out var currentProcessId) == 0 ||
            (int)currentProcessId != window.ProcessId)
            return false;
        try
        {
            return !process.HasExited;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The window must be the foreground window, visible and not minimized.
    /// </summary>
    private bool IsForeground()
    {
        return GetForegroundWindow() == window.Handle &&
            IsWindowVisible(window.Handle) &&
            !IsIconic(window.Handle);
    }

    /// <summary>
    /// GetClientRect reports client coordinates with the origin at zero, so both corners are
    /// converted to screen space. For example, a 1280x720 client whose origin maps to screen (100,
    /// 50) yields bounds at (100, 50) with size 1280x720.
    /// </summary>
    private bool TryGetClientBounds(out System.Drawing.Rectangle bounds)
    {
        bounds = System.Drawing.Rectangle.Empty;
        if (!GetClientRect(window.Handle, out var clientRect))
            return false;
        var topLeft = new NativePoint { X = clientRect.Left, Y = clientRect.Top };
        var bottomRight = new NativePoint { X = clientRect.Right, Y = clientRect.Bottom };
        if (!ClientToScreen(window.Handle, ref topLeft) ||
            !ClientToScreen(window.Handle, ref bottomRight))
            return false;
        bounds = System.Drawing.Rectangle.FromLTRB(
            topLeft.X,
            topLeft.Y,
            bottomRight.X,
            bottomRight.Y);
        return bounds.Width > 0 && bounds.Height > 0;
    }

    private bool IsOnOneMonitor(System.Drawing.Rectangle bounds)
    {
        // With this flag MonitorFromWindow returns zero when the window touches no monitor, and
        // that fails the check.
        const uint monitorDefaultToNull = 0;
        var monitor = MonitorFromWindow(window.Handle, monitorDefaultToNull);
        var information = new MonitorInfo
        {
            Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<MonitorInfo>()
        };
        return monitor != nint.Zero &&
            GetMonitorInfo(monitor, ref information) &&
            information.Monitor.AsRectangle().Contains(bounds);
    }

    /// <summary>
    /// Walks every window above this one in z-order. Windows that are hidden, minimized,
    /// non-overlapping or whose rectangle can't be read are ignored.
    /// </summary>
    private bool IsUnobstructed(System.Drawing.Rectangle bounds)
    {
        const uint getWindowPrevious = 3;
        const uint dwmCloaked = 14;

        var checkedWindows = new HashSet<nint>();
        for (var higher = GetWindow(window.Handle, getWindowPrevious);
            higher != nint.Zero;
            higher = GetWindow(higher, getWindowPrevious))
        {
            // A cyclic enumerable is external state. Failing closed keeps a
            // malicious or corrupted z-order from stalling the observer.
            if (!checkedWindows.Add(higher))
                return false;
            if (!IsWindowVisible(higher) ||
                IsIconic(higher) ||
                !GetWindowRect(higher, out var frame) ||
                !bounds.IntersectsWith(frame.AsRectangle()))
                continue;
            // An overlapping window is tolerated only when DWM reports it as cloaked; a failed
            // query counts as covering.
            if (DwmGetWindowAttribute(
                    higher,
                    dwmCloaked,
                    out var cloaked,
                    sizeof(uint)) != 0 ||
                cloaked == 0)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Rebuilds all three buffers together whenever the size changes or any of them is missing.
    /// </summary>
    private void PrepareBuffer(System.Drawing.Size size)
    {
        if (bitmap?.Size == size && pixels is not null && graphics is not null)
            return;
        ReleaseImage();
        bitmap = new System.Drawing.Bitmap(
            size.Width,
            size.Height,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        graphics = System.Drawing.Graphics.FromImage(bitmap);
        // Four bytes per pixel. checked throws OverflowException rather than allocating a wrapped
        // length.
        pixels = new byte[checked(size.Width * size.Height * 4)];
    }

    private void ReadPixels()
    {
        var rectangle = new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap!.Size);
        var data = bitmap.LockBits(
            rectangle,
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var rowBytes = rectangle.Width * 4;
            // When rows are packed, one copy moves the whole image.
            if (data.Stride == rowBytes)
            {
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels!, 0, pixels!.Length);
                return;
            }
            // Otherwise each row is copied from its stride offset into a packed position. For
            // example, width 3 gives rowBytes 12; with a stride of 16, row 2 is read from Scan0 +
            // 32 and written at 24.
            for (var row = 0; row < rectangle.Height; row++)
                System.Runtime.InteropServices.Marshal.Copy(
                    data.Scan0 + row * data.Stride,
                    pixels!,
                    row * rowBytes,
                    rowBytes);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// Samples an 8x8 grid at the interior ninths of the image. For example, at 1920x1080 the point
    /// at row 1 and column 1 is y 120, x 213, offset (120 * 1920 + 213) * 4 = 922452.
    /// </summary>
    private bool HasVisiblePixels(System.Drawing.Size size)
    {
        for (var row = 1; row <= 8; row++)
        for (var column = 1; column <= 8; column++)
        {
            var offset = ((row * size.Height / 9) * size.Width + column * size.Width / 9) * 4;
            // In Format32bppArgb memory the bytes are blue, green, red, alpha. Alpha is ignored,
            // and any colour channel above 16 counts as visible.
            if (pixels![offset] > 16 || pixels[offset + 1] > 16 || pixels[offset + 2] > 16)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Clearing the fields makes the next PrepareBuffer allocate fresh buffers.
    /// </summary>
    private void ReleaseImage()
    {
        graphics?.Dispose();
        bitmap?.Dispose();
        graphics = null;
        bitmap = null;
        pixels = null;
    }

    /// <summary>
    /// Frees the image buffers and the held process handle. The DPI context is not held here
    /// because TryCapture restores it itself.
    /// </summary>
    public void Dispose()
    {
        ReleaseImage();
        process?.Dispose();
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetWindowText(nint window, System.Text.StringBuilder title, int capacity);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumProc callback, nint argument);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsWindowVisible(nint window);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool IsIconic(nint window);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetClientRect(nint window, out NativeRect rect);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint window, ref NativePoint point);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint window, uint flags);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetWindow(nint window, uint command);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out NativeRect rect);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint window, uint attribute, out uint value, uint size);

    /// <summary>
    /// Field order matches the Win32 RECT layout used by the imported calls.
    /// </summary>
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public readonly System.Drawing.Rectangle AsRectangle() =>
            System.Drawing.Rectangle.FromLTRB(Left, Top, Right, Bottom);
    }

    /// <summary>
    /// Field order matches the Win32 MONITORINFO layout.
    /// </summary>
    private struct MonitorInfo
    {
        public uint Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public uint Flags;
    }

    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    private delegate bool EnumProc(nint window, nint argument);
}

internal static class WindowObservationRecorder
{
    /// <summary>
    /// Owns the frame source and timer for the whole recording and disposes both on return. It
    /// returns normally when token is cancelled.
    /// </summary>
    internal static async Task<WindowObservationReport> RecordAsync(
        VisibleGameWindow window,
        IProgress<FrameCaptureStatus> status,
        IProgress<VideoObservationEvent> evidence,
        CancellationToken token)
    {
        const int periodMilliseconds = 100;
        const int freeKillSampleMilliseconds = 300;
        using var source = new VisibleGameFrameSource(window);
        // PeriodicTimer does not queue missed ticks, so a slow capture delays the next one instead
        // of causing a burst.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(periodMilliseconds));
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var session = new VideoObservation.Session(evidence.Report);
        FrameCaptureStatus? previousStatus = null;
        var previousSample = -1L;
        (int Width, int Height) previousSize = default;
        try
        {
            // WaitForNextTickAsync throws OperationCanceledException once token is cancelled,
            // which ends the loop through the catch below.
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                // The token is checked before and after the capture, so a capture that finishes
                // after cancellation is not reported.
                token.ThrowIfCancellationRequested();
                var result = source.TryCapture(clock.ElapsedMilliseconds, out var frame);
                token.ThrowIfCancellationRequested();
                // Status is reported only when it changes. previousStatus starts null, so the
                // first result is always reported.
                if (result != previousStatus)
                    status.Report(result);
                if (result == FrameCaptureStatus.Captured)
                {
                    var size = (frame!.Width, frame.Height);
                    // sparse is true on the first captured frame after any other status, on a size
                    // change, or after a gap over 300 ms. For example, samples at 1000 and 1400 ms
                    // give 400 > 300, so true; 1000 and 1100 give false.
                    var sparse = previousStatus != FrameCaptureStatus.Captured ||
                                 size != previousSize ||
                                 frame.Milliseconds - previousSample > freeKillSampleMilliseconds;
                    session.Observe(frame, sparse);
                    previousSize = size;
                    previousSample = frame.Milliseconds;
                }
                previousStatus = result;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        // The report is built even after cancellation, with the elapsed time and the frames the
        // session examined.
        return new WindowObservationReport(
            1,
            "foreground-window",
            "V1199-16x9",
            periodMilliseconds,
            clock.ElapsedMilliseconds,
            session.FramesExamined,
            session.GetEvents());
    }
}

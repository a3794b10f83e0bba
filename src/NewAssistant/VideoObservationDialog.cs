/*
 * Fills a three-column grid with observation events from one of three sources: a live recording of
 * a chosen game window, a scanned MP4 file, or a saved JSON report. The user can then save the
 * report or replay it against a timer. A running job claims the single `operation` slot, either
 * through BeginOperation or directly for JSON, and EndOperation releases it. Progress callbacks
 * and results are dropped unless IsCurrent confirms that the slot still holds their token source.
 * UpdateButtons derives the state of the controls from `operation`, `recording`, `report` and
 * whether the replay stopwatch is running, so state changes are followed by a call to it.
 */
namespace NewAssistant;

using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

internal sealed class VideoObservationDialog : Form
{
    private readonly Button refresh;
    private readonly Button @record;
    private readonly Button open;
    private readonly Button export;
    private readonly Button openRecord;
    private readonly Button replay;
    /// <summary>
    /// Columns take, in order, the three values AddRow passes: event time, description and
    /// confirmation time.
    /// </summary>
    private readonly DataGridView grid = Ui.Grid(("录制时间", 25), ("画面证据", 50), ("确认时间", 25));
    private readonly Label notice = Ui.Note("");
    private readonly ComboBox windows = Ui.Combo([], 0, 350);
    /// <summary>
    /// Consulted by RefreshWindows only when no window was previously selected; it is matched by
    /// process id and start time.
    /// </summary>
    private readonly ClientProcessChoice? preferredWindow;
    /// <summary>
    /// Ticks every 40 ms only to poll AdvanceReplay; replayClock's elapsed time, not the tick
    /// count, decides which event is shown, so late ticks do not stretch the timeline.
    /// </summary>
    private readonly System.Windows.Forms.Timer replayTimer = new() { Interval = 40 };
    private readonly Stopwatch replayClock = new();
    /// <summary>
    /// Token source of the one running job, or null when idle; it is used to cancel on close and to
    /// recognise stale callbacks.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// True from the start of a recording until its finally block, which turns the record button
    /// into a stop button and turns a user close into a stop request.
    /// </summary>
    private bool recording;
    /// <summary>
    /// Last recorded, scanned or opened report; BeginOperation clears it, so a failed recording or
    /// scan leaves nothing to save or replay.
    /// </summary>
    private IObservationReport? report;
    /// <summary>
    /// Index of the highlighted event during replay; -1 means none is shown yet.
    /// </summary>
    private int replayIndex;

    internal VideoObservationDialog(ClientProcessChoice? preferredWindow = null)
    {
        this.preferredWindow = preferredWindow;
        Text = "独立录制";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(820, 500);
        MinimumSize = new Size(680, 400);
        MaximizeBox = false;
        BackColor = Ui.Background;
        Font = new Font("Microsoft YaHei UI", 10);
        Padding = new Padding(14);

        windows.AccessibleName = "游戏窗口";
        windows.SelectedIndexChanged += (_, _) => UpdateButtons();

        refresh = Ui.Button("刷新窗口", RefreshWindows, false);
        record = Ui.Button("开始录制", async () => await ToggleRecordingAsync(), true);
        open = Ui.Button("导入 MP4", async () => await OpenVideoAsync(), false);
        export = Ui.Button("保存观测记录", SaveReport, false);
        openRecord = Ui.Button("打开 JSON", async () => await OpenReportAsync(), false);
        replay = Ui.Button("回看时间轴", ToggleReplay, false);
        replayTimer.Tick += (_, _) => AdvanceReplay();
        Disposed += (_, _) => replayTimer.Dispose();

        Panel bar = Ui.Stack(
            Ui.Row(windows, refresh),
            Ui.Row(record, export, openRecord, replay, open),
            notice
        );
        bar.Dock = DockStyle.Top;
        grid.Dock = DockStyle.Fill;
        Controls.Add(grid);
        Controls.Add(bar);
        // The window list is filled once the dialog is visible, and again on each refresh.
        Shown += (_, _) => RefreshWindows();
        FormClosing += (_, e) =>
        {
            // A user close during recording is cancelled and turned into a stop; the user must
            // close again once the recording has ended. Other close reasons cancel any running job
            // and let the form close.
            if (recording && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                StopRecording();
            }
            else
            {
                operation?.Cancel();
            }
        };
        UpdateButtons();
    }

    private void RefreshWindows()
    {
        VisibleGameWindow? previous = windows.SelectedItem as VisibleGameWindow;
        IReadOnlyList<VisibleGameWindow> choices = VisibleGameFrameSource.FindWindows();
        windows.BeginUpdate();
        try
        {
            windows.Items.Clear();
            windows.Items.AddRange([.. choices]);
            var selected = -1;
            for (var index = 0; index < choices.Count; index++)
            {
                VisibleGameWindow choice = choices[index];
                // Priority: the previously selected window if it is still listed; otherwise, only
                // when nothing was selected, the preferred window with the same pid and start
                // ticks. Example: no previous selection and the preferred process at index 2 gives
                // selected = 2.
                if (!choice.SameWindow(previous)
                    && !(previous is null
                        && preferredWindow is { } preferred
                        && choice.ProcessId == preferred.Pid
                        && choice.StartedAtTicks == preferred.StartedAt))
                {
                    continue;
                }

                selected = index;
                break;
            }

            // With no match, a lone window is picked automatically; with several, none is selected
            // and the record button stays disabled.
            windows.SelectedIndex = selected >= 0
                ? selected
                : choices.Count == 1 ? 0 : -1;
        }
        finally
        {
            windows.EndUpdate();
        }

        notice.Text = choices.Count == 0
            ? "没有找到游戏窗口。打开 V1199 客户端后，点击刷新窗口。"
            : $"选定游戏窗口，开始录制后切回游戏操作。使用 16:9 窗口和默认 HUD，返回这里停止并保存。";
        UpdateButtons();
    }

    private async Task ToggleRecordingAsync()
    {
        if (recording)
        {
            StopRecording();
            return;
        }

        // Ignores a start while another job holds the slot or no window is selected.
        if (operation is not null || windows.SelectedItem is not VisibleGameWindow selected)
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        try
        {
            // Set before BeginOperation so that its UpdateButtons call already shows the stop
            // label and keeps the button enabled.
            recording = true;
            BeginOperation(cancellation, "等待游戏回到前台。开始操作前，请把选定的游戏窗口切到最前面。");
            // Both Progress objects are created on the UI thread, so their callbacks run there;
            // IsCurrent discards reports that arrive after a stop request or after the form is
            // disposed.
            var status = new Progress<FrameCaptureStatus>(value =>
            {
                if (!IsCurrent(cancellation))
                {
                    return;
                }

                notice.Text = value switch
                {
                    FrameCaptureStatus.Captured => "正在录制。操作完成后返回这里，点击停止录制。",
                    FrameCaptureStatus.Background => "录制等待中。切到选定的游戏窗口后继续取样。",
                    FrameCaptureStatus.UnsupportedLayout => "当前画面比例不适用。请使用宽度至少 960 像素的 16:9 游戏窗口。",
                    _ => "暂时读不到画面。请确认游戏窗口仍开启、完整显示，且没有被其他窗口遮住。"
                };
            });
            var evidence = new Progress<VideoObservationEvent>(row =>
            {
                if (IsCurrent(cancellation))
                {
                    AddRow(row);
                }
            });
            // Only the three exception types below are caught; any other exception, including a
            // cancellation exception, leaves this method after the finally block runs.
            WindowObservationReport observed = await Task.Run(
                () => WindowObservationRecorder.RecordAsync(selected, status, evidence, cancellation.Token)
            );
            if (IsDisposed)
            {
                return;
            }

            // Rows streamed during recording are replaced by the final report's events.
            grid.Rows.Clear();
            // With zero frames the report stays null, so saving and replay remain unavailable.
            if (observed.FramesExamined == 0)
            {
                notice.Text = "没有取得游戏画面。请使用完整可见的 16:9 窗口，再试一次。";
                return;
            }

            report = observed;
            foreach (VideoObservationEvent row in observed.Events)
            {
                AddRow(row);
            }

            notice.Text = $"已停止录制 · 取样 {observed.FramesExamined} 帧 · 确认 {observed.Events.Count} 项画面证据。";
        }
        catch (Exception exception) when (exception is ExternalException or ArgumentException or PlatformNotSupportedException)
        {
            if (!IsDisposed)
            {
                notice.Text = "未能完成录制。 " + exception.Message;
            }
        }
        finally
        {
            recording = false;
            EndOperation();
        }
    }

    private void StopRecording()
    {
        // Reached only while recording, when `operation` holds the recording's token source; once
        // cancelled, UpdateButtons disables the button so stop cannot be requested twice.
        operation!.Cancel();
        notice.Text = "正在结束录制…";
        UpdateButtons();
    }

    private async Task OpenVideoAsync()
    {
        using var picker = new OpenFileDialog
        {
            Filter = "MP4 录像|*.mp4",
            Title = "选择 V1199 回放录像",
            CheckFileExists = true,
            RestoreDirectory = true
        };
        if (picker.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        // Called after the picker, so dismissing the picker keeps the current report and rows.
        BeginOperation(cancellation, "正在读取录像并核对画面…");
        try
        {
            var path = picker.FileName;
            // The token passed to Task.Run only prevents a start that was already cancelled; Scan
            // receives the same token to stop midway.
            VideoObservationReport observed = await Task.Run(
                () => VideoObservation.Scan(path, cancellation.Token),
                cancellation.Token
            );
            // A close cancels the token, and the finished scan is then discarded.
            if (IsDisposed || cancellation.IsCancellationRequested)
            {
                return;
            }

            report = observed;
            foreach (VideoObservationEvent row in observed.Events)
            {
                AddRow(row);
            }

            notice.Text = $"{observed.VideoFile} · 取样 {observed.FramesExamined} 帧 · 确认 {observed.Events.Count} 项画面证据";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException
            or COMException or DllNotFoundException or EntryPointNotFoundException or PlatformNotSupportedException)
        {
            if (!IsDisposed)
            {
                notice.Text = "未能取得录像画面：" + exception.Message;
            }
        }
        finally
        {
            EndOperation();
        }
    }

    private async Task OpenReportAsync()
    {
        using var picker = new OpenFileDialog
        {
            Filter = "画面观测记录|*.json",
            Title = "打开观测记录",
            RestoreDirectory = true
        };
        if (picker.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        using var cancellation = new CancellationTokenSource();
        // Claims the slot without BeginOperation, so the current report and grid stay visible
        // while loading and remain if the load fails.
        operation = cancellation;
        UpdateButtons();
        try
        {
            var path = picker.FileName;
            IObservationReport opened = await Task.Run(() => ObservationTimeline.Open(path), cancellation.Token);
            // The load cannot be interrupted, so a result that arrives after a close or cancel is
            // dropped here.
            if (!IsCurrent(cancellation))
            {
                return;
            }

            report = opened;
            grid.Rows.Clear();
            foreach (VideoObservationEvent row in report.Events)
            {
                AddRow(row);
            }

            notice.Text = $"已打开记录 · {report.Events.Count} 项画面证据。点击回看时间轴，按录制时间逐项显示。";
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException
            or JsonException or UnauthorizedAccessException)
        {
            if (!IsDisposed)
            {
                notice.Text = "未能打开记录。 " + exception.Message;
            }
        }
        finally
        {
            EndOperation();
        }
    }

    private void ToggleReplay()
    {
        if (replayClock.IsRunning)
        {
            EndReplay("已停止回看。");
            return;
        }

        if (report is null || report.Events.Count == 0)
        {
            return;
        }

        // Starting at -1 lets the first AdvanceReplay call select index 0.
        replayIndex = -1;
        grid.CurrentCell = null;
        grid.ClearSelection();
        // Safe to scroll to row 0 because the check above guarantees at least one event and the
        // grid rows mirror report.Events.
        grid.FirstDisplayedScrollingRowIndex = 0;
        notice.Text = "正在回看时间轴。";
        replayClock.Restart();
        replayTimer.Start();
        UpdateButtons();
        // Called at once so that events at time zero appear without waiting for the first tick.
        AdvanceReplay();
    }

    private void AdvanceReplay()
    {
        var previous = replayIndex;
        // Returns the index to highlight for the elapsed time; an unchanged index means there is
        // nothing new to reveal.
        var next = ObservationTimeline.Advance(report!.Events, previous, replayClock.ElapsedMilliseconds);
        if (next != previous)
        {
            replayIndex = next;
            // Grid rows were added in report.Events order, so the event index is also the row
            // index.
            grid.CurrentCell = grid.Rows[next].Cells[0];
            grid.Rows[next].Selected = true;
            VideoObservationEvent reveal = report.Events[next];
            notice.Text = $"回看 {FormatTime(reveal.AtMs)} · {reveal.Description}";
        }

        // Replay ends as soon as the last event is shown, which stops the timer.
        if (next == report.Events.Count - 1)
        {
            EndReplay($"回看完成 · {report.Events.Count} 项画面证据。");
        }
    }

    private void EndReplay(string message)
    {
        replayTimer.Stop();
        // Reset stops and zeroes the stopwatch; its IsRunning is what UpdateButtons and
        // ToggleReplay treat as "playing".
        replayClock.Reset();
        notice.Text = message;
        UpdateButtons();
    }

    private void BeginOperation(CancellationTokenSource cancellation, string message)
    {
        operation = cancellation;
        report = null;
        grid.Rows.Clear();
        notice.Text = message;
        UpdateButtons();
    }

    private void EndOperation()
    {
        // The slot is released even after a close, but the controls are touched only while the
        // form still exists.
        operation = null;
        if (!IsDisposed)
        {
            UpdateButtons();
        }
    }

    /// <summary>
    /// A callback counts only if the form is alive, its token source still owns the slot and no
    /// cancel has been requested.
    /// </summary>
    private bool IsCurrent(CancellationTokenSource cancellation)
        => !IsDisposed && ReferenceEquals(operation, cancellation)
        && !cancellation.IsCancellationRequested;

    private void UpdateButtons()
    {
        var playing = replayClock.IsRunning;
        var idle = operation is null && !playing;
        windows.Enabled = refresh.Enabled = open.Enabled = openRecord.Enabled
            = idle;
        // Enabled either to start (idle with a window selected) or to stop (recording with no stop
        // requested yet).
        record.Enabled = idle && windows.SelectedItem is VisibleGameWindow
            || recording && operation is { IsCancellationRequested: false };
        record.Text = record.AccessibleName = recording ? "停止录制" : "开始录制";
        export.Enabled = idle && report is not null;
        // Stop replay stays available while playing; starting needs an idle dialog and a report
        // with at least one event.
        replay.Enabled = playing || idle && report?.Events.Count > 0;
        replay.Text = replay.AccessibleName = playing ? "停止回看" : "回看时间轴";
    }

    private void AddRow(VideoObservationEvent row)
        => grid.Rows.Add(FormatTime(row.AtMs), row.Description, FormatTime(row.ConfirmedAtMs));

    private void SaveReport()
    {
        if (report is null)
        {
            return;
        }

        using SaveFileDialog picker = new()
        {
            FileName = $"V1199-观测记录-{DateTime.Now:yyyyMMdd-HHmmss}.json",
            Filter = "画面观测记录|*.json",
            RestoreDirectory = true
        };
        if (picker.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Saves the report object as it stands; the default file name comes from local time.
        AppFiles.Save<object>(picker.FileName, report);
        notice.Text = "已保存观测记录。";
    }

    /// <summary>
    /// Minutes are not wrapped at the hour: 83456 ms gives 1, 83 % 60 = 23 and 456, shown as
    /// 01:23.456, while 3600000 ms shows 60:00.000.
    /// </summary>
    private static string FormatTime(long milliseconds)
        => $"{milliseconds / 60000:00}:{(milliseconds / 1000) % 60:00}.{milliseconds % 1000:000}";
}

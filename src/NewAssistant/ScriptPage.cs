/*
 * A WinForms page that binds the script editor to the config and the runtime. Every edit is copied
 * into config.ScriptText. Open loads a file from the library, upgrades its text, saves the config
 * and runs Check, which parses the text and lists the runtime's diagnostics. A window timer calls
 * Observe to show status and highlight the running line while keeping the user's selection and
 * scroll. Recording runs ToggleRecording, the 400 ms timer and Record; while a RouteRecorder
 * exists, Observe stays idle and Record appends observations.
 */
namespace NewAssistant;

/// <summary>
/// The 脚本 page: the script library, the editor with line numbers, run / pause / step / stop with
/// the running line highlighted, the check before a run, quick commands and route recording.
/// </summary>
internal sealed class ScriptPage : UserControl
{
    private readonly SessionRuntime runtime;
    private readonly AssistantConfig config;
    private readonly Action save;
    private readonly RecordingKeyboardInput keyboard;
    /// <summary>
    /// HideSelection false keeps the selection shown while focus is elsewhere.
    /// </summary>
    private readonly RichTextBox editor = new() { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10.5f), AcceptsTab = true, WordWrap = false, HideSelection = false };
    private readonly ListBox diagnostics = new() { Dock = DockStyle.Bottom, Height = 96, IntegralHeight = false, Font = Sport.Small };
    private readonly Label status = Ui.Label("已停止", 900);
    private readonly ComboBox quick = Ui.Combo(["延迟", "开启自动挂机", "关闭自动挂机", "检查战斗状态", "一键拾取", "普通拾取"], 0, 130);
    private readonly NumericUpDown seconds = Ui.Number(1, 0.1m, 3600, 70, 1);
    private readonly NumericUpDown repeat = Ui.Number(3, 1, 10000, 80);
    private readonly Button record;
    /// <summary>
    /// Ticks at the same 400 ms as KeySettleMs.
    /// </summary>
    private readonly System.Windows.Forms.Timer recorder = new() { Interval = 400 };
    /// <summary>
    /// On a tick, keys younger than this stay in the keyboard buffer and are taken by a later tick.
    /// </summary>
    private const int KeySettleMs = 400;
    /// <summary>
    /// Non-null exactly while recording; it decides what ToggleRecording does and stops Observe.
    /// </summary>
    private RouteRecorder? route;
    /// <summary>
    /// Zero-based editor line currently painted, or -1 for none.
    /// </summary>
    private int highlighted = -1;

    internal ScriptPage(SessionRuntime runtime, AssistantConfig config, Action save, RecordingKeyboardInput keyboard)
    {
        this.runtime = runtime; this.config = config; this.save = save; this.keyboard = keyboard; Dock = DockStyle.Fill;
        editor.Text = config.ScriptText;
        // An edit may shift lines, so the highlight index resets and the next Observe paints
        // afresh. The config is only updated in memory here.
        editor.TextChanged += (_, _) => { config.ScriptText = editor.Text; highlighted = -1; };
        var library = new ScriptLibraryPanel(config.ScriptFolder) { Dock = DockStyle.Left, Width = 280 };
        library.FolderChanged += folder => { config.ScriptFolder = folder; save(); };
        library.OpenRequested += Open;
        record = Ui.Button("开始录制", ToggleRecording);
        // Single step calls save before asking the runtime to step.
        var toolbar = Ui.Stack(
            Ui.Row(Ui.Button("检查", () => Check()), Ui.Button("单步", () => { save(); runtime.StepScript(); }), Ui.Button("暂停 / 继续", runtime.PauseScript),
                Ui.Button("保存到文件", SaveFile), record, Ui.Button("技巧", () => ScriptTips.Show(FindForm()))),
            Ui.Row(Ui.Label("快捷指令"), quick, Ui.Label("秒"), seconds, Ui.Button("插入", Insert), Ui.Label("循环次数"), repeat,
                Ui.Button("设为循环", () => editor.Text = ScriptQuickCommands.Repeat(editor.Text, (int)repeat.Value))),
            status);
        // The fill panel is added before the docked diagnostics and toolbar, and center before the
        // left library, so WinForms docks the edge controls first and the fill control takes the
        // remaining space.
        var center = new Panel { Dock = DockStyle.Fill };
        center.Controls.Add(new ScriptEditorPanel(editor));
        center.Controls.Add(diagnostics);
        center.Controls.Add(toolbar);
        Controls.Add(center);
        Controls.Add(library);
        recorder.Tick += (_, _) => Record(KeySettleMs);
    }

    internal RichTextBox Editor => editor;
    internal ListBox Diagnostics => diagnostics;

    internal void Open(string file)
    {
        // Assigning Text fires TextChanged, which copies the upgraded text into config.ScriptText
        // before save runs.
        editor.Text = ScriptQuickCommands.UpgradeRecordedPickup(ScriptQuickCommands.UpgradeTransport(AppFiles.Text(file)));
        config.ScriptFile = file;
        save();
        Check();
    }

    /// <summary>Shows the diagnostics the runtime would check before a run; true when none stops it.</summary>
    internal bool Check()
    {
        var found = runtime.CheckScript(ScriptDocument.Parse(editor.Text, config.ScriptFile));
        diagnostics.Items.Clear();
        foreach (var d in found) diagnostics.Items.Add($"第{d.Line}行 · {d.Level} · {d.Message}");
        if (found.Count == 0) diagnostics.Items.Add("检查通过，没有发现问题");
        // Only 错误 and 暂缓 block a run; other levels are listed but still return true.
        return !found.Any(d => d.Level is "错误" or "暂缓");
    }

    private void Insert()
    {
        var snippet = ScriptQuickCommands.Snippet((string)quick.SelectedItem!, seconds.Value);
        // The snippet goes above the caret's line; Math.Max guards a -1 index.
        var at = editor.GetFirstCharIndexOfCurrentLine();
        editor.SelectionStart = Math.Max(0, at);
        editor.SelectionLength = 0;
        editor.SelectedText = snippet + "\n";
    }

    private void SaveFile()
    {
        if (string.IsNullOrEmpty(config.ScriptFile)) throw new InvalidOperationException("请先从脚本库打开一个文件");
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(config.ScriptFile, editor.Text, new System.Text.UTF8Encoding(false));
        runtime.Log("脚本已保存：" + config.ScriptFile);
    }

    private void ToggleRecording()
    {
        if (route is null)
        {
            // Keys pressed before recording are cleared so they do not enter the route.
            runtime.BeginOperationRecording();
            keyboard.Clear();
            route = new RouteRecorder();
            record.Text = "结束录制";
            recorder.Start();
            return;
        }
        // The timer stops first so no tick runs after the final Record(0), which takes every
        // buffered key whatever its age.
        recorder.Stop();
        Record(0);
        runtime.EndOperationRecording();
        var segment = route.Text;
        route = null;
        record.Text = "开始录制";
        if (segment.Length == 0) return;
        // An editor holding an earlier route draft keeps it minus its generated loop, with the new
        // segment joined after; any other text is replaced by the segment.
        var existing = editor.Text.TrimStart('\uFEFF').StartsWith("// 路线录制 · 地图 ID ", StringComparison.Ordinal) ? RecordingDraft.WithoutGeneratedLoop(editor.Text) : "";
        editor.Text = RecordingDraft.Join(existing, segment, 1);
    }

    /// <summary>Keys are taken once the requests they may have caused (up to 350 ms after them) are captured; at the end, all of them.</summary>
    private void Record(int keySettleMs)
    {
        if (route is null) return;
        // IO, invalid-operation and not-supported failures show in the status and the next tick
        // tries again; other exceptions propagate.
        try
        {
            runtime.PulseOperationRecording();
            route.Observe(runtime.ReadRecordingState(), runtime.DrainFightRecordingTransitions(), keyboard.Drain(Environment.TickCount64 - keySettleMs));
            ControlText.Set(status, $"录制中 · 已记录 {route.Count} 行");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NotSupportedException) { ControlText.Set(status, "录制等待：" + ex.Message); }
    }

    /// <summary>Called by the window's timer: status, loop text and the running line.</summary>
    internal void Observe()
    {
        if (route is not null) return;
        var loop = runtime.ScriptLoopStatus;
        ControlText.Set(status, runtime.ModuleStatus(ModuleId.Scripts) + " · " + runtime.ScriptStatus + (loop.Length > 0 ? " · " + loop : ""));
        // ScriptLine is one-based; when the scripts module is inactive the highlight clears.
        var line = runtime.IsActive(ModuleId.Scripts) ? runtime.ScriptLine - 1 : -1;
        // Nothing happens when the line is unchanged or lies past the editor's end after an edit.
        if (line == highlighted || line >= editor.Lines.Length) return;
        var view = ScriptEditorViewport.Read(editor);
        // Painting moves the selection and scroll, so both are saved here and restored afterwards.
        var (start, length) = (editor.SelectionStart, editor.SelectionLength);
        // The previous line is unpainted with the editor's own background.
        if (highlighted >= 0 && highlighted < editor.Lines.Length) Paint(highlighted, editor.BackColor);
        if (line >= 0) Paint(line, Sport.Lime);
        highlighted = line;
        editor.Select(start, length);
        ScriptEditorViewport.Restore(editor, view);
    }

    private void Paint(int line, Color color)
    {
        var at = editor.GetFirstCharIndexFromLine(line);
        // A negative index means the line does not exist, so nothing is painted.
        if (at < 0) return;
        editor.Select(at, editor.Lines[line].Length);
        editor.SelectionBackColor = color;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) recorder.Dispose();
        base.Dispose(disposing);
    }
}

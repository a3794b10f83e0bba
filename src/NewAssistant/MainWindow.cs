/*
 * Hosts the assistant's main window. A left navigation list shows one of the page bodies stacked
 * in a single panel. Each module page pairs its editor with a start/stop toggle and a status
 * label, and the runtime's log fills the lower half of a split. Editors write into the shared
 * AssistantConfig, and Save commits pending editor values, normalizes the config, writes it to
 * disk, stores a copy for the loaded role and hands it to the runtime. A 500 ms timer runs
 * Observe, which swaps the regular and V1199 panels, feeds the runtime snapshot to the editors,
 * reloads role settings when the session changes and refreshes every label. Once the window handle
 * exists, WndProc routes hotkey and raw keyboard messages to their helpers.
 */
using System.Runtime.InteropServices;

namespace NewAssistant;

/// <summary>
/// The main window: navigation on the left, one page body per module, and the runtime's log at the
/// bottom. A UI timer pushes the runtime's snapshot to the editors and refreshes every status.
/// </summary>
internal sealed class MainWindow : Form
{
    /// <summary>
    /// These are the Windows message numbers for WM_HOTKEY and WM_INPUT, and WndProc matches
    /// incoming messages against them.
    /// </summary>
    private const int WmHotkey = 0x0312, WmInput = 0x00FF;
    private readonly SessionRuntime runtime;
    private readonly AssistantConfig config;
    private readonly StarAccount? account;
    /// <summary>
    /// Per-role copies of the settings live in a "roles" folder under the user directory and are
    /// keyed by RoleSettingsIdentity.
    /// </summary>
    private readonly RoleSettingsStore roles = new(Path.Combine(AppFiles.User, "roles"));
    private readonly SportNavigation navigation = new();
    private readonly Panel body = new() { Dock = DockStyle.Fill };
    private readonly RichTextBox log = new() { Dock = DockStyle.Fill, ReadOnly = true, Font = Sport.Small };
    /// <summary>
    /// Pages are kept in the order they are added, and the navigation items are added in the same
    /// order, so a navigation index can be used directly as a page index.
    /// </summary>
    private readonly List<(string Title, Control Page)> pages = [];
    /// <summary>
    /// This is a Windows Forms timer, so Observe runs on the UI thread about twice a second.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 500 };
    private readonly Label bindingStatus = Ui.Label("尚未绑定", 900);
    private readonly RoleDashboard dashboard = new();
    private readonly ComboBox clients = Ui.Combo([], 0, 380);
    private readonly ComboBox mode = Ui.Combo(["离线演练", "只读观察", "客户端执行"], 0, 130);
    /// <summary>
    /// Observe walks this map on every tick to set each module's toggle caption and status text.
    /// </summary>
    private readonly Dictionary<ModuleId, (Button Toggle, Label Status)> moduleControls = [];
    /// <summary>
    /// Filled by Transfer and read by Observe. It is cleared before role sections are rebuilt, so
    /// Observe only feeds editors that are still alive.
    /// </summary>
    private readonly List<RuleTransferEditor> transferEditors = [];
    private readonly RuleEditor timerEditor;
    private readonly ScriptPage scripts;
    /// <summary>
    /// These four fields are not readonly because the RoleSection builders assign them, and those
    /// builders run again whenever a role's settings load, so the fields always point at the
    /// current instances.
    /// </summary>
    private HangingEditor hanging;
    private PickupEditor pickup;
    private readonly FightHotkeyEditor hotkeyEditor;
    private V1199MonsterPanel v1199Monsters;
    private V1199PickupPanel v1199Pickup;
    /// <summary>
    /// Each entry is the Fill closure of one RoleSection host. Running an entry disposes that
    /// section's page and builds it again from the config.
    /// </summary>
    private readonly List<Action> roleSections = [];
    private readonly ListBox teammates = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    /// <summary>
    /// The paired controls come from Swap. Observe shows the regularOnly list or the v1199Only list
    /// according to runtime.V1199RoleOnly.
    /// </summary>
    private readonly List<Control> regularOnly = [], v1199Only = [];
    private readonly GameWindowHotkeys hotkeys;
    private readonly ForegroundChanges foreground;
    private readonly RecordingKeyboardInput keyboard = new();
    /// <summary>
    /// This holds the last session Observe has seen. A different session triggers LoadRoleSettings
    /// once.
    /// </summary>
    private string observedSession = "";
    /// <summary>
    /// Stays null until LoadRoleSettings succeeds. Once set, every Save also writes the settings
    /// under this role's identity.
    /// </summary>
    private RoleSettingsIdentity? loadedRole;

    internal MainWindow(SessionRuntime runtime, AssistantConfig config, StarAccount? account = null)
    {
        this.runtime = runtime; this.config = config; this.account = account;
        Text = "星枢助手"; Font = Sport.Body; BackColor = Sport.Paper; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1360, 860); MinimumSize = new Size(1100, 700);
        // Editors call this delegate to read the runtime's latest snapshot at the moment they need
        // it, rather than keeping a value taken at construction.
        Func<Snapshot> read = () => runtime.Current;
        // BoundWindowInFront is handed to the hotkey helper so that it can ask whether the bound
        // game window is currently the foreground window.
        hotkeys = new GameWindowHotkeys(config.FightHotkey, BoundWindowInFront);
        // The callback is posted through BeginInvokeIfAlive, so RefreshScope runs on the UI thread
        // and is skipped once the window is gone.
        foreground = new ForegroundChanges(() => BeginInvokeIfAlive(hotkeys.RefreshScope));

        // The role page is added first, so the index 0 selected below opens the binding page.
        AddPage("角色与设置", "绑定客户端角色或离线演练，所有分页共用此绑定。", RolePage());
        // Regular roles get a rule transfer editor and V1199 roles get the medicine panel. A
        // medicine change is written to the config and saved at once.
        AddModule(ModuleId.Protection, "生命、真气、元气低于或高于阈值时执行动作。", Swap(RoleSection(() => Transfer(config.Protection, TriggerType.Resource)),
            RoleSection(() => new V1199ProtectionPanel(config.V1199Medicine, runtime.SelectV1199Medicine, value => { config.V1199Medicine = value; Save(); }))));
        AddModule(ModuleId.States, "角色受到或解除控制状态时执行动作。", RoleSection(() => Transfer(config.States, TriggerType.State)));
        hotkeyEditor = new FightHotkeyEditor(config.FightHotkey, ApplyHotkey);
        var fightTabs = new SportTabs { Dock = DockStyle.Fill };
        // The V1199 pickup panel reads v1199Monsters.Value at call time, so after a rebuild it
        // sees the current monsters panel and not the one that existed when the tab was made.
        fightTabs.TabPages.AddRange(Tab("挂机设置", RoleSection(() => hanging = new HangingEditor(config.Fight, read, () => runtime.BoundGameRoot))),
            Tab("自动捡物", RoleSection(() => pickup = new PickupEditor(config.Pickup, read, () => runtime.BoundGameRoot))),
            Tab("V1199 怪物", Swap(Ui.Note("请先绑定 V1199 角色"), RoleSection(() => v1199Monsters = new V1199MonsterPanel(config.V1199Monsters, () => runtime.SurveyV1199Monsters()!, runtime.InspectV1199Target)))),
            Tab("V1199 捡物", Swap(Ui.Note("请先绑定 V1199 角色"), RoleSection(() => v1199Pickup = new V1199PickupPanel(config.V1199Pickup, () => runtime.SurveyV1199Pickup()!, () => v1199Monsters.Value)))));
        var fightBody = new Panel { Dock = DockStyle.Fill };
        fightBody.Controls.Add(fightTabs); fightBody.Controls.Add(hotkeyEditor);
        AddModule(ModuleId.Fight, "按怪物名单在范围内选怪、接近、施放技能或普攻，并拾取名单内掉落。", fightBody);
        AddModule(ModuleId.Buffs, "按间隔重复施放本职业的自用增益技能。", new BuffRowsEditor(config.Buffs, read, Save));
        AddModule(ModuleId.Follow, "与队长保持距离；V1199 角色使用原版跟随。", FollowPage());
        timerEditor = new RuleEditor(config.Timers, TriggerType.Timer, read, Save);
        AddModule(ModuleId.Timers, "按间隔执行所选动作。", timerEditor);
        AddModule(ModuleId.Chat, "每行一条消息，按间隔轮流发送。", ChatPage());
        // The scripts page shares the keyboard recorder that WndProc feeds with raw input.
        scripts = new ScriptPage(runtime, config, Save, keyboard);
        AddModule(ModuleId.Scripts, "打开脚本库中的脚本，在编辑器中修改后运行。", scripts);
        AddPage("装备工作区", "精炼、魂石融合与雕刻，需要客户端执行模式。", new CraftingPanel(config.Crafting, runtime, Save));
        // The account page exists only when an account was passed in, and SignInAgain relies on
        // that.
        if (account is not null) AddPage("账号与授权", "登录状态、授权到期、CDK 兑换与更新。", new AccountPage(account, SignInAgain));

        var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
        split.Panel1.Controls.Add(body);
        split.Panel2.Controls.Add(Sport.Card(log, "运行记录"));
        var side = new Panel { Dock = DockStyle.Left, Width = 230, BackColor = Sport.Dark };
        side.Controls.Add(navigation); side.Controls.Add(new SportBrand());
        Controls.Add(split); Controls.Add(side);
        foreach (var page in pages) navigation.Items.Add(page.Title);
        navigation.SelectedIndexChanged += (_, _) => ShowPage(navigation.SelectedIndex);
        // Selecting index 0 goes through the handler registered above, which shows the first page.
        navigation.SelectedIndex = 0;
        // The splitter is set on Load, once the split has its real height. The log pane gets about
        // 190 px, and the upper pane keeps at least 200 px.
        Load += (_, _) => { split.SplitterDistance = Math.Max(200, split.Height - 190); };
        Sport.Polish(this);
        // This subscription is removed in Dispose.
        runtime.Logged += OnLogged;
        timer.Tick += (_, _) => Observe();
        timer.Start();
        RefreshClients();
    }

    internal IReadOnlyList<(string Title, Control Page)> Pages => pages;
    internal RichTextBox LogBox => log;

    private static TabPage Tab(string title, Control content) { var page = new TabPage(title); content.Dock = DockStyle.Fill; page.Controls.Add(content); return page; }

    /// <summary>
    /// Every page starts hidden, and ShowPage makes one visible.
    /// </summary>
    private void AddPage(string title, string subtitle, Control content)
    {
        var page = Ui.Page(title, subtitle, content);
        page.Visible = false;
        pages.Add((title, page));
        body.Controls.Add(page);
    }

    /// <summary>
    /// The toggle stops the module if it is running. Otherwise it saves first so the runtime starts
    /// with the current editor values, and the Scripts module starts only when scripts.Check()
    /// passes.
    /// </summary>
    private void AddModule(ModuleId module, string subtitle, Control editor)
    {
        var status = Ui.Label("已停止", 700);
        var toggle = Ui.Button("启动", () =>
        {
            if (runtime.IsActive(module)) runtime.StopModule(module);
            else if (module != ModuleId.Scripts || scripts.Check()) { Save(); runtime.StartModule(module); }
        }, true);
        moduleControls[module] = (toggle, status);
        var content = new Panel { Dock = DockStyle.Fill };
        editor.Dock = DockStyle.Fill;
        content.Controls.Add(editor);
        content.Controls.Add(Ui.Row(toggle, Ui.Button("保存设置", Save), status));
        AddPage(Labels.Module(module), subtitle, content);
    }

    /// <summary>
    /// Registering the editor here is what lets Observe pass each snapshot to it.
    /// </summary>
    private RuleTransferEditor Transfer(List<Rule> rules, TriggerType trigger)
    {
        var editor = new RuleTransferEditor(rules, trigger, () => runtime.Current, Save);
        transferEditors.Add(editor);
        return editor;
    }

    /// <summary>A host for a page that edits a role section, built again from the config's objects after a role's settings load.</summary>
    private Panel RoleSection(Func<Control> build)
    {
        var host = new Panel { Dock = DockStyle.Fill };
        void Fill()
        {
            // The child list is copied first because disposing a control removes it from
            // host.Controls while the loop would still be walking it.
            foreach (var old in host.Controls.Cast<Control>().ToList()) old.Dispose();
            var page = build();
            page.Dock = DockStyle.Fill;
            host.Controls.Add(page);
            Sport.Polish(host);
        }
        // The section is built once now, and Fill is kept so LoadRoleSettings can rebuild it from
        // the config objects it has just replaced.
        Fill();
        roleSections.Add(Fill);
        return host;
    }

    /// <summary>
    /// The regular control is visible at first and the V1199 control is hidden. Both are registered
    /// so Observe can switch them on each tick.
    /// </summary>
    private Control Swap(Control regular, Control v1199)
    {
        var panel = new Panel { Dock = DockStyle.Fill };
        regular.Dock = v1199.Dock = DockStyle.Fill;
        v1199.Visible = false;
        panel.Controls.Add(regular); panel.Controls.Add(v1199);
        regularOnly.Add(regular); v1199Only.Add(v1199);
        return panel;
    }

    /// <summary>After signing out, the sign-in dialog comes back; the window closes when it is cancelled.</summary>
    private void SignInAgain()
    {
        // account is non-null here, because this method is only passed to AccountPage, which is
        // created only when an account exists.
        using var dialog = new AccountDialog(account!, false);
        if (dialog.ShowDialog(this) != DialogResult.OK) Close();
    }

    private void ShowPage(int index)
    {
        // Exactly one page is shown. An index of -1 or any out-of-range value hides all pages.
        for (int i = 0; i < pages.Count; i++) pages[i].Page.Visible = i == index;
    }

    private Control RolePage()
    {
        dashboard.Dock = DockStyle.Top;
        var stack = Ui.Stack(
            Ui.Row(Ui.Label("客户端"), clients, Ui.Button("刷新", RefreshClients), Ui.Label("模式"), mode),
            Ui.Row(Ui.Button("绑定", Bind, true), Ui.Button("解绑", runtime.Unbind), Ui.Button("切换模式", () => runtime.SetMode((RunMode)mode.SelectedIndex)),
                Ui.Button("全部停止", runtime.EmergencyStop), Ui.Button("独立录制", OpenRecording)),
            bindingStatus, dashboard);
        return Ui.Scroll(Sport.Section("绑定", stack));
    }

    private void RefreshClients()
    {
        // The previous choice is remembered so the same process stays selected after the list is
        // rebuilt.
        var selected = clients.SelectedItem as ClientProcessChoice;
        clients.Items.Clear();
        clients.Items.Add("离线演练（不连接客户端）");
        foreach (var choice in ClientRoleDiscovery.List()) clients.Items.Add(choice);
        // If the remembered process is gone, FindIndex returns -1 and Math.Max picks index 0, the
        // offline entry. If it is found at index 2, index 2 is selected again.
        clients.SelectedIndex = Math.Max(0, clients.Items.Cast<object>().ToList().FindIndex(item => item is ClientProcessChoice c && c.SameProcess(selected)));
    }

    private void Bind()
    {
        // Any item that is not a process choice, which means the offline entry, binds process 0 in
        // Replay mode with an empty root.
        if (clients.SelectedItem is ClientProcessChoice choice) runtime.BindSelected(choice, (RunMode)mode.SelectedIndex);
        else runtime.Bind(0, RunMode.Replay, "");
    }

    private void OpenRecording()
    {
        // The recording dialog is preselected with the bound process when that process is still in
        // the list, and gets null otherwise.
        var preferred = clients.Items.OfType<ClientProcessChoice>().FirstOrDefault(c => c.Pid == runtime.BoundPid);
        using var dialog = new VideoObservationDialog(preferred);
        dialog.ShowDialog(this);
    }

    private Control FollowPage()
    {
        var distance = Ui.Number((decimal)config.Follow.Distance, 1, 100, 80, 1);
        // The value goes straight into the config. It reaches disk and the runtime only on the
        // next Save.
        distance.ValueChanged += (_, _) => config.Follow.Distance = (double)distance.Value;
        var regular = Ui.Stack(Ui.Row(Ui.Label("与队长保持距离（米）"), distance));
        var v1199 = new Panel { Dock = DockStyle.Fill };
        v1199.Controls.Add(teammates);
        v1199.Controls.Add(Ui.Row(
            Ui.Button("读取队员", () => { teammates.Items.Clear(); teammates.Items.AddRange(runtime.ReadV1199Teammates()); }),
            Ui.Button("跟随所选队员", () => runtime.RequestV1199Follow(teammates.SelectedItem as V1199FollowSelection ?? throw new InvalidOperationException("请先读取并选择队员")), true)));
        return Swap(Ui.Scroll(Sport.Section("本机跟随", regular)), v1199);
    }

    private Control ChatPage()
    {
        var messages = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = Sport.Body, Text = config.Chat.Messages };
        var channel = Ui.Combo(["附近", "世界", "组队", "帮派"], 0, 100);
        channel.SelectedItem = config.Chat.Channel;
        // The config stores milliseconds and the box shows seconds, so 90000 ms is shown as 90.
        var interval = Ui.Number(config.Chat.IntervalMs / 1000m, 1, 3600, 90, 1);
        messages.TextChanged += (_, _) => config.Chat.Messages = messages.Text;
        channel.SelectedIndexChanged += (_, _) => config.Chat.Channel = (string)channel.SelectedItem!;
        // The value is converted back to milliseconds, so 2.5 s becomes 2500 ms.
        interval.ValueChanged += (_, _) => config.Chat.IntervalMs = (int)(interval.Value * 1000);
        var panel = new Panel { Dock = DockStyle.Fill };
        panel.Controls.Add(Sport.Card(messages, "喊话内容 · 每行一条"));
        panel.Controls.Add(Ui.Row(Ui.Label("频道"), channel, Ui.Label("间隔（秒）"), interval));
        return panel;
    }

    private void Save()
    {
        // Pending edits in the hanging and pickup editors are committed first, and the V1199 panel
        // values are copied in, so the written config includes them. The editors are null-checked
        // because they exist only after their sections are built.
        hanging?.Commit(); pickup?.Commit();
        if (v1199Monsters is not null) config.V1199Monsters = v1199Monsters.Value;
        if (v1199Pickup is not null) config.V1199Pickup = v1199Pickup.Value;
        // The config is normalized before it is written and before the runtime receives it, so
        // both see the same values.
        config.Normalize();
        AppFiles.Save(Program.ConfigPath, config);
        // The role copy is written only after a role's settings have been loaded. It carries the
        // role's current name from the snapshot.
        if (loadedRole is { } role) roles.Save(role, RoleSettings.Capture(config), runtime.Current.Name);
        runtime.Configure(config);
    }

    private void ApplyHotkey()
    {
        var value = hotkeyEditor.Value;
        // The config keeps the new hotkey and is saved only when registration succeeds. The editor
        // shows the helper's status either way.
        if (hotkeys.Fight.Apply(value)) { config.FightHotkey = value; Save(); }
        hotkeyEditor.Observation(hotkeys.Fight.Status);
    }

    private bool BoundWindowInFront()
    {
        // Returns false when there is no foreground window or its process id cannot be read.
        if (GetWindowThreadProcessId(GetForegroundWindow(), out var pid) == 0 || pid == 0) return false;
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById((int)pid);
            // Matching on the process start time in UTC ticks, and not on the pid alone, keeps a
            // new process that reuses the bound pid from counting as the bound window.
            return runtime.MatchesBoundProcess((int)pid, process.StartTime.ToUniversalTime().Ticks);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
    }

    /// <summary>What a fight hotkey asks for: ToggleFight starts or stops 自动挂机, Stop stops everything.</summary>
    internal void OnHotkey(GameWindowHotkeyAction action)
    {
        if (action == GameWindowHotkeyAction.ToggleFight) runtime.ToggleModule(ModuleId.Fight);
        else if (action == GameWindowHotkeyAction.Stop) runtime.EmergencyStop();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The hotkey and raw-input helpers need the window handle, so they attach here. This runs
        // again whenever the handle is recreated.
        hotkeys.Attach(Handle);
        keyboard.Attach(Handle);
        hotkeys.RefreshScope();
    }

    protected override void WndProc(ref Message m)
    {
        // For WM_HOTKEY, wParam carries the registered hotkey id and lParam the modifiers and key,
        // and the helper turns them into an action.
        if (m.Msg == WmHotkey) OnHotkey(hotkeys.Resolve((int)m.WParam, (long)m.LParam));
        else if (m.Msg == WmInput) keyboard.Observe(m.LParam, runtime.OperationRecordingActive, config.FightHotkey, runtime.IsActive(ModuleId.Fight));
        // Every message, including those handled above, still goes to the base procedure.
        base.WndProc(ref m);
    }

    private void OnLogged(string line) => BeginInvokeIfAlive(() =>
    {
        log.AppendText(line + Environment.NewLine);
        // Once the log passes 200,000 characters, the oldest text is cut so that 150,000 remain.
        // At 200,100 characters, the first 50,100 are removed.
        if (log.TextLength > 200_000) { log.Select(0, log.TextLength - 150_000); log.SelectedText = ""; }
    });

    private void BeginInvokeIfAlive(Action action)
    {
        // Calls that arrive before the handle exists or after disposal are dropped. An
        // InvalidOperationException raised when the handle is destroyed mid-call is swallowed.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(action); } catch (InvalidOperationException) { }
    }

    /// <summary>The UI timer: snapshot to the editors, role to the V1199 panels, statuses to their labels.</summary>
    private void Observe()
    {
        var current = runtime.Current;
        var role = runtime.ReadRoleForUi();
        var v1199 = runtime.V1199RoleOnly;
        // V1199 visibility is applied on every tick, so the panels follow the runtime whenever the
        // bound role changes.
        foreach (var control in regularOnly) control.Visible = !v1199;
        foreach (var control in v1199Only) control.Visible = v1199;
        foreach (var editor in transferEditors) { editor.Choices.Observe(current); editor.UpdateObservation(current); }
        timerEditor.Choices.Observe(current);
        // Role settings are loaded once per session change, not on every tick. When connected, the
        // fight editors also reload their lists.
        if (current.Session != observedSession)
        {
            observedSession = current.Session;
            LoadRoleSettings(current);
            if (current.Connected) { hanging.RefreshLists(); pickup.RefreshLists(); }
        }
        // Roles that are not V1199 send an empty snapshot, so the V1199 panels show no binding.
        var v1199Role = v1199 ? role : UiRoleSnapshot.Empty;
        v1199Monsters.ObserveBinding(v1199Role); v1199Pickup.ObserveBinding(v1199Role);
        dashboard.Display(role);
        ControlText.Set(bindingStatus, runtime.Status);
        foreach (var (module, (toggle, status)) in moduleControls)
        {
            ControlText.Set(toggle, runtime.IsActive(module) ? "停止" : "启动");
            ControlText.Set(status, runtime.ModuleStatus(module));
        }
        scripts.Observe();
        // The hotkey scope is refreshed on every tick as well as on foreground changes. The editor
        // then shows the fight hotkey status and the stop hotkey status joined by " · ".
        hotkeys.RefreshScope();
        hotkeyEditor.Observation(hotkeys.Fight.Status + " · " + hotkeys.StopStatus);
    }

    /// <summary>After a real role is bound, its own settings replace the shared ones (or start from them).</summary>
    private void LoadRoleSettings(Snapshot current)
    {
        // Only a connected, non-Replay binding with a positive role id and a known game root has
        // per-role settings.
        if (!current.Connected || runtime.Mode == RunMode.Replay || current.RoleId <= 0 || runtime.BoundGameRoot.Length == 0) return;
        try
        {
            var identity = RoleSettingsIdentity.Create(runtime.BoundGameRoot, current.RoleId);
            var stored = roles.Load(identity, out var found);
            if (found)
            {
                stored.ApplyTo(config);
                // The list is cleared first because each rebuild runs Transfer again and registers
                // fresh editors. Without the clear, the disposed editors would stay in the list.
                transferEditors.Clear();
                foreach (var rebuild in roleSections) rebuild();
                // The hotkey editor and the live registration follow the loaded config, not the
                // previous role's hotkey.
                hotkeyEditor.LoadValue(config.FightHotkey);
                hotkeys.Fight.Apply(config.FightHotkey);
            }
            else { roles.PreserveUnassigned(config); roles.Save(identity, RoleSettings.Capture(config), current.Name); }
            loadedRole = identity;
            // A storage or JSON failure is caught below and logged, and loadedRole keeps its
            // previous value.
            runtime.ConfigureRoleSettings(config, identity);
            runtime.Log(found ? "已载入角色专属设置：" + current.Name : "已为角色建立专属设置：" + current.Name);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Text.Json.JsonException)
        { runtime.Log("角色设置未载入：" + ex.Message); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is disposed first so no Observe tick runs against helpers that are being
            // torn down. Logged is then unhooked before the runtime is disposed.
            timer.Dispose();
            runtime.Logged -= OnLogged;
            foreground.Dispose(); hotkeys.Dispose(); keyboard.Dispose();
            runtime.Dispose();
            account?.Dispose();
        }
        base.Dispose(disposing);
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
}

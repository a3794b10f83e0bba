/*
 * A WinForms panel that drives three crafting jobs on a game session (refining, soul stone
 * embedding and engraving) through SessionRuntime. RefreshAsync reads a snapshot of inventory and
 * recipes into sample and refills every picker from it. The user builds embed and engrave orders,
 * which live in settings and are persisted through the save callback after each change. Run passes
 * settings to RunCraftingAsync, and the runtime reports progress back through ApplyProgress,
 * possibly from another thread. A 400 ms timer can also poll snapshots to infer one manual engrave
 * and store it as a reusable record; the reading flag keeps those polls and refreshes from
 * overlapping.
 */
namespace NewAssistant;
using DragonLauncher;

internal sealed class CraftingPanel : UserControl
{
    private readonly SessionRuntime runtime;
    private readonly CraftSettings settings;
    private readonly Action save;
    private readonly Label status = Ui.Label("请刷新背包与配方", 1000);
    private readonly CheckedListBox refineEquipment = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    private readonly ComboBox refineOrb = Ui.Combo([], width: 320);
    private readonly NumericUpDown refineTarget;
    private readonly NumericUpDown refineGap;
    private readonly ComboBox embedGear = Ui.Combo([], width: 420);
    private readonly ComboBox embedStone = Ui.Combo([], width: 420);
    private readonly NumericUpDown embedCount;
    private readonly DataGridView embedQueue = Ui.Grid(("装备／背包格", 45), ("魂石", 35), ("剩余次数", 20));
    private readonly ComboBox engraveGear = Ui.Combo([], width: 420);
    private readonly ComboBox recipeBox = Ui.Combo([], width: 420);
    private readonly NumericUpDown engraveGap;
    private readonly NumericUpDown engraveAttempts;
    private readonly DataGridView engraveQueue = Ui.Grid(("装备／配方", 60), ("进度", 20), ("状态", 20));
    /// <summary>
    /// Both arrays are filled in the constructor and share an index: keywords[i] pairs with
    /// minimums[i] to form one criterion.
    /// </summary>
    private readonly ComboBox[] keywords = new ComboBox[3];
    private readonly NumericUpDown[] minimums = new NumericUpDown[3];
    private readonly ListBox conditionRows = new() { Dock = DockStyle.Top, Height = 100, IntegralHeight = false };
    /// <summary>
    /// These are condition groups still being edited. They are not saved in settings directly and
    /// reach an order only when AddEngrave copies them in.
    /// </summary>
    private readonly List<CraftCondition> conditions = [];
    /// <summary>
    /// Every start button is listed here so Run can disable all of them while a job runs.
    /// </summary>
    private readonly List<Button> runningButtons = [];
    private readonly ListBox recordedRows = new() { Dock = DockStyle.Top, Height = 90, IntegralHeight = false };
    private readonly Button recordButton;
    private readonly System.Windows.Forms.Timer recorder = new() { Interval = 400 };
    private bool recording;
    /// <summary>
    /// RefreshAsync and ObserveRecord share this flag, so only one snapshot read is in flight at a
    /// time. A call that finds it set returns without reading.
    /// </summary>
    private bool reading;
    private bool running;
    /// <summary>
    /// Holds the last count and state reported for each order key. RenderQueues shows this in
    /// preference to the order's stored Attempts.
    /// </summary>
    private readonly Dictionary<Guid, (int Count, string State)> progress = [];
    /// <summary>
    /// SetStatus writes this from any thread. Run reads it back after its final refresh, which
    /// overwrites the label.
    /// </summary>
    private volatile string latestStatus = "请刷新背包与配方";
    /// <summary>
    /// Stays null until the first successful read.
    /// </summary>
    private CraftingSample? sample;
    /// <summary>
    /// The baseline snapshot that ObserveRecord compares against. It is replaced after each
    /// inferred engrave.
    /// </summary>
    private CraftingSample? recordBefore;

    internal CraftingPanel(CraftSettings value, SessionRuntime runtime, Action save)
    {
        settings = value; this.runtime = runtime; this.save = save; Dock = DockStyle.Fill;
        // Ranges: target level 0–20, both intervals 100–60000 ms, attempt and embed counts
        // 1–10000. The embed count always starts at 1 instead of coming from settings.
        refineTarget = Ui.Number(value.TargetLevel, 0, 20, 85);
        refineGap = Ui.Number(value.RefineIntervalMs, 100, 60000, 100);
        embedCount = Ui.Number(1, 1, 10000, 100);
        engraveGap = Ui.Number(value.EngraveIntervalMs, 100, 60000, 100);
        engraveAttempts = Ui.Number(value.Count, 1, 10000, 100);
        var tabs = new SportTabs { Dock = DockStyle.Fill };
        var refineTab = new TabPage("自动精炼");
        var embedTab = new TabPage("魂石融合");
        var engraveTab = new TabPage("装备雕刻");
        tabs.TabPages.AddRange(refineTab, embedTab, engraveTab);
        var refine = new Panel { Dock = DockStyle.Fill };
        refine.Controls.Add(refineEquipment);
        refine.Controls.Add(Ui.Stack(Ui.Row(Ui.Label("龙珠"), refineOrb, Ui.Label("目标 +"), refineTarget),
            Ui.Row(Ui.Label("精炼间隔 ms"), refineGap, Start("开始自动精炼", "精炼"), Ui.Button("停止", Stop, false))));
        refineTab.Controls.Add(refine);
        var embed = new Panel { Dock = DockStyle.Fill };
        embed.Controls.Add(embedQueue);
        embed.Controls.Add(Ui.Stack(Ui.Row(Ui.Label("目标装备"), embedGear),
            Ui.Row(Ui.Label("魂石"), embedStone, Ui.Label("融合次数"), embedCount),
            Ui.Row(Ui.Button("加入融合工作区", AddEmbed, false), Ui.Button("移除选中", RemoveEmbed, false),
                   Ui.Button("清空工作区", () => { RequireIdle(); settings.EmbedOrders.Clear(); RenderQueues(); save(); }, false),
                   Start("开始融合", "融合"), Ui.Button("停止", Stop, false))));
        embedTab.Controls.Add(embed);
        recordButton = Ui.Button("开始记录雕刻", () => ToggleRecord(), false);
        // ObserveRecord catches its own exceptions, so this async handler does not surface them to
        // the timer.
        recorder.Tick += async (_, _) => await ObserveRecord();
        var engrave = new Panel { Dock = DockStyle.Fill };
        engrave.Controls.Add(engraveQueue);
        var controls = new List<Control>
        {
            Ui.Row(recordButton, Ui.Button("使用选中记录", UseRecorded, false)),
            recordedRows,
            Ui.Row(Ui.Label("目标装备"), engraveGear),
            Ui.Row(Ui.Label("雕刻配方"), recipeBox),
            Ui.Row(Ui.Label("单件次数上限"), engraveAttempts, Ui.Label("重试间隔 ms"), engraveGap)
        };
        for (var i = 0; i < keywords.Length; i++)
        {
            keywords[i] = Ui.Combo([], width: 300);
            minimums[i] = Ui.Number(0, 0, 100000, 100, 3);
            controls.Add(Ui.Row(Ui.Label("属性 " + (i + 1)), keywords[i], Ui.Label("最低值（0任意）"), minimums[i]));
        }
        controls.Add(Ui.Row(Ui.Button("加入此条件组", AddCondition, false), Ui.Button("移除条件组", () =>
        {
            RequireIdle();
            if (conditionRows.SelectedIndex >= 0) { conditions.RemoveAt(conditionRows.SelectedIndex); RenderConditions(); }
        }, false)));
        controls.Add(conditionRows);
        controls.Add(Ui.Note("同组属性全部满足；多个条件组满足任意一组即停止。未设条件则按次数上限执行。"));
        controls.Add(Ui.Row(Ui.Button("加入雕刻工作区", AddEngrave, false), Ui.Button("移除选中", RemoveEngrave, false),
                            Start("开始自动雕刻", "雕刻"), Ui.Button("停止", Stop, false)));
        var configuration = Ui.Stack([.. controls]);
        // Adding engraveQueue to Panel2 moves it out of the engrave panel. After the clear, the
        // engrave panel holds only the split.
        var split = new SplitContainer { Size = new Size(900, 800), Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 480, Panel1MinSize = 180, Panel2MinSize = 80 };
        split.Panel1.Controls.Add(Ui.Scroll(configuration));
        split.Panel2.Controls.Add(engraveQueue);
        engrave.Controls.Clear(); engrave.Controls.Add(split);
        engraveTab.Controls.Add(engrave);
        // Changing the recipe rebuilds the keyword choices, because the available keywords depend
        // on the selected recipe.
        recipeBox.SelectedIndexChanged += (_, _) => FillKeywords();
        Controls.Add(tabs);
        Controls.Add(Ui.Stack(Ui.Row(Ui.Button("刷新背包与配方", async () => await RefreshAsync(), false),
            Ui.Button("保存装备设置", () => { Commit(); save(); })), status));
        // Draws the saved queues and records before any bag read, so they are visible even when no
        // inventory is loaded.
        RenderQueues(); RenderRecords();
    }

    /// <summary>
    /// The button runs Run with the given kind string. Run treats a click while already running as
    /// a stop.
    /// </summary>
    private Button Start(string title, string kind)
    {
        var button = Ui.Button(title, async () => await Run(kind));
        runningButtons.Add(button);
        return button;
    }
    /// <summary>
    /// Copies the numeric inputs into settings, then the refine equipment and orb choices.
    /// </summary>
    internal void Commit()
    {
        settings.TargetLevel = (int)refineTarget.Value;
        settings.RefineIntervalMs = (int)refineGap.Value;
        settings.EngraveIntervalMs = (int)engraveGap.Value;
        settings.Count = (int)engraveAttempts.Value;
        // Before the first bag read the lists are empty, so the saved refine choice stays.
        if (refineOrb.Items.Count == 0) return;
        settings.RefineEquipment = refineEquipment.CheckedItems.Cast<AssistantInventoryItem>().Select(CraftItemRef.From).ToList();
        // The "none" entry, or no selection at all, stores null.
        settings.RefineOrb = refineOrb.SelectedItem is AssistantInventoryItem orb && !orb.IsNone ? CraftItemRef.From(orb) : null;
    }
    internal async Task RefreshAsync()
    {
        // Skips the call when another read is already in flight, including a record poll.
        if (reading) return;
        reading = true;
        // IsDisposed is checked after the await because the panel may have closed while the read
        // was running.
        try { sample = await runtime.ReadCraftingAsync(CancellationToken.None); if (IsDisposed) return; FillInventory(); SetStatus($"已读取装备 {sample.Inventory.Equipment.Count} 件、魂石 {sample.Inventory.SoulStones.Count} 种、龙珠 {sample.Inventory.DragonOrbs.Count} 种、雕刻配方 {sample.Recipes.Count} 项"); }
        catch (Exception exception) { SetStatus(exception.Message); }
        finally { reading = false; }
    }
    private void FillInventory()
    {
        // Which items to check: if the list is already filled, the user's current checks; on the
        // first fill, the refs saved in settings. Each new item is checked when any of those refs
        // resolves against a one-item list holding it.
        var checkedRefs = refineEquipment.Items.Count > 0 ? refineEquipment.CheckedItems.Cast<AssistantInventoryItem>().Select(CraftItemRef.From).ToList() : [.. settings.RefineEquipment];
        refineEquipment.Items.Clear();
        foreach (var item in sample!.Inventory.Equipment) refineEquipment.Items.Add(item, checkedRefs.Any(r => r.Resolve([item]) is not null));
        // Prepends a "none" entry. It passes the saved orb id, or 0 when no orb is saved. In Fill,
        // prior 0 matches only the none entry, so with no saved orb, index 0 (none) is selected.
        Fill(refineOrb, new[] { new AssistantInventoryItem { IsNone = true, Name = "不使用龙珠" } }.Concat(sample.Inventory.DragonOrbs).Cast<object>(), settings.RefineOrb?.Id ?? 0);
        Fill(embedGear, sample.Inventory.Equipment.Cast<object>());
        Fill(embedStone, sample.Inventory.SoulStones.Cast<object>());
        Fill(engraveGear, sample.Inventory.Equipment.Cast<object>());
        Fill(recipeBox, sample.Recipes.Cast<object>());
        FillKeywords();
    }
    /// <summary>
    /// Reselects a matching item after refilling. With id &gt;= 0 it matches by that id; otherwise
    /// it uses the previous selection's Id. When both old and new are inventory items and no id is
    /// given, Position must match as well, so the same item in another slot is not treated as
    /// identical. With no match it selects index 0; an empty list leaves no selection.
    /// </summary>
    private static void Fill(ComboBox box, IEnumerable<object> options, int id = -1)
    {
        var old = box.SelectedItem;
        var prior = id >= 0 ? id : old is AssistantInventoryItem item ? item.Id : old is AssistantEngraveRecipe recipe ? recipe.Id : -1;
        box.BeginUpdate(); box.Items.Clear(); box.Items.AddRange(options.ToArray());
        var match = box.Items.Cast<object>().ToList().FindIndex(value => value is AssistantInventoryItem gear && old is AssistantInventoryItem oldGear && id < 0 ? gear.Id == oldGear.Id && gear.Position == oldGear.Position : value is AssistantInventoryItem optionItem ? (!optionItem.IsNone ? optionItem.Id == prior : prior == 0) : value is AssistantEngraveRecipe optionRecipe && optionRecipe.Id == prior);
        if (box.Items.Count > 0) box.SelectedIndex = match >= 0 ? match : 0;
        box.EndUpdate();
    }
    private void AddEmbed()
    {
        try
        {
            RequireIdle();
            // Any exception, including the one from RequireIdle, goes to the status label through
            // the catch below.
            if (embedGear.SelectedItem is not AssistantInventoryItem gear || embedStone.SelectedItem is not AssistantInventoryItem stone) throw new InvalidOperationException("先刷新并选择装备与魂石");
            var queued = settings.EmbedOrders.Where(o => o.Equipment.Id == gear.Id && o.Equipment.Slot == gear.Position).Sum(o => o.Count);
            // Free sockets = SocketCount − EmbeddedCount − counts already queued for the same Id
            // and slot. Example: 5 sockets, 2 embedded and 3 queued leaves 0, so a request for 1
            // is rejected.
            if (gear.SocketCount - gear.EmbeddedCount - queued < (int)embedCount.Value) throw new InvalidOperationException("装备剩余空洞不足（含已排入工作区的次数）");
            settings.EmbedOrders.Add(new CraftEmbedOrder { Equipment = CraftItemRef.From(gear), Stone = CraftItemRef.From(stone), Count = (int)embedCount.Value });
            RenderQueues(); save();
        }
        catch (Exception exception) { SetStatus(exception.Message); }
    }
    private void RemoveEmbed()
    {
        RequireIdle();
        // Rows carry their order's Key in Tag, set by RenderQueues. The order is removed by that
        // key, not by row index.
        foreach (DataGridViewRow row in embedQueue.SelectedRows) if (row.Tag is Guid key) settings.EmbedOrders.RemoveAll(o => o.Key == key);
        RenderQueues(); save();
    }
    private void RemoveEngrave()
    {
        RequireIdle();
        foreach (DataGridViewRow row in engraveQueue.SelectedRows)
            if (row.Tag is Guid key) settings.EngraveOrders.RemoveAll(o => o.Key == key);
        RenderQueues(); save();
    }
    private void FillKeywords()
    {
        // Returns while the constructor has not yet created the keyword boxes.
        if (keywords[0] is null) return;
        var values = DragonCraftingLogic.BuildEngraveKeywords(recipeBox.SelectedItem as AssistantEngraveRecipe).Select(k => k.Name).ToArray();
        foreach (var box in keywords)
        {
            // Each box keeps its previous choice if the new recipe still offers it. Otherwise it
            // falls back to the no-limit entry at index 0, which AddCondition skips by requiring
            // SelectedIndex > 0.
            var selected = box.SelectedItem?.ToString(); box.Items.Clear(); box.Items.Add("不限制"); box.Items.AddRange(values);
            box.SelectedItem = selected is not null && box.Items.Contains(selected) ? selected : "不限制";
        }
    }
    private void AddCondition()
    {
        try
        {
            // Builds one group whose criteria must all hold. A group with no chosen keyword is
            // rejected below.
            RequireIdle(); var all = new CraftCondition();
            for (var i = 0; i < keywords.Length; i++) if (keywords[i].SelectedIndex > 0) all.All.Add(new CraftCriterion { Keyword = keywords[i].SelectedItem!.ToString()!, Minimum = minimums[i].Value });
            if (all.All.Count == 0) throw new InvalidOperationException("至少选择一个属性");
            conditions.Add(all); RenderConditions();
        }
        catch (Exception exception) { SetStatus(exception.Message); }
    }
    private void RenderConditions() { conditionRows.Items.Clear(); conditionRows.Items.AddRange([.. conditions.Cast<object>()]); }
    private void AddEngrave()
    {
        try
        {
            RequireIdle();
            if (engraveGear.SelectedItem is not AssistantInventoryItem gear || recipeBox.SelectedItem is not AssistantEngraveRecipe recipe) throw new InvalidOperationException("先刷新并选择装备与配方");
            var order = new CraftEngraveOrder { Equipment = CraftItemRef.From(gear), RecipeId = recipe.Id, RecipeName = recipe.Name, MaximumAttempts = (int)engraveAttempts.Value, Conditions = AppFiles.Clone(conditions) };
            CraftingRunner.NativeConditions(order, recipe);
            settings.EngraveOrders.Add(order); RenderQueues(); save();
        }
        catch (Exception exception) { SetStatus(exception.Message); }
    }
    /// <summary>
    /// Rebuilds both grids from settings and tags each row with its order key. An engrave row uses
    /// reported progress when present; otherwise it shows the stored Attempts, and a null state
    /// displays the waiting label.
    /// </summary>
    private void RenderQueues()
    {
        embedQueue.Rows.Clear();
        foreach (var order in settings.EmbedOrders) { var row = embedQueue.Rows.Add(order.Equipment.ToString(), order.Stone.ToString(), order.Count); embedQueue.Rows[row].Tag = order.Key; }
        engraveQueue.Rows.Clear();
        foreach (var order in settings.EngraveOrders)
        {
            var item = progress.GetValueOrDefault(order.Key, (Count: order.Attempts, State: null));
            var row = engraveQueue.Rows.Add($"{order.Equipment} / {order.RecipeName}", $"{item.Count}/{order.MaximumAttempts}", item.State ?? "等待");
            engraveQueue.Rows[row].Tag = order.Key;
        }
    }
    private async Task Run(string kind)
    {
        // A second start click while running acts as a stop.
        if (running) { Stop(); return; }
        try
        {
            // Recording is stopped and the UI values are committed and saved first, so the runtime
            // works from the current settings.
            if (recording) StopRecord(); Commit(); save(); running = true;
            foreach (var button in runningButtons) button.Enabled = false;
            await runtime.RunCraftingAsync(kind, settings, SetStatus, (key, count, state) => ApplyProgress(kind, key, count, state));
        }
        catch (Exception exception) { SetStatus(exception.Message); }
        finally
        {
            running = false;
            if (!IsDisposed)
            {
                foreach (var button in runningButtons) button.Enabled = true;
                // The outcome is kept because RefreshAsync replaces the status with a read
                // summary. It is restored afterwards, while the refresh still updates the
                // inventory the job changed.
                var outcome = latestStatus;
                await RefreshAsync();
                SetStatus(outcome);
            }
        }
    }
    /// <summary>
    /// May be called off the UI thread. In that case it is re-posted with BeginInvoke, and dropped
    /// if no handle exists yet. For embedding, count is the remaining count and the order is
    /// removed at 0. For engraving, count is the attempts made and the order is removed when the
    /// state is "完成". The progress entry stays after removal. Every report saves settings.
    /// </summary>
    private void ApplyProgress(string kind, Guid key, int count, string state)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { if (IsHandleCreated) BeginInvoke(() => ApplyProgress(kind, key, count, state)); return; }
        progress[key] = (count, state);
        if (kind == "融合")
        {
            var order = settings.EmbedOrders.FirstOrDefault(o => o.Key == key);
            if (order is not null) { order.Count = count; if (count == 0) settings.EmbedOrders.Remove(order); }
        }
        else if (kind == "雕刻")
        {
            var order = settings.EngraveOrders.FirstOrDefault(o => o.Key == key);
            if (order is not null) { order.Attempts = count; if (state == "完成") settings.EngraveOrders.Remove(order); }
        }
        RenderQueues(); save();
    }
    /// <summary>
    /// Also ends recording. StopCrafting only signals the runtime; Run's finally block resets the
    /// flags and buttons.
    /// </summary>
    private void Stop()
    {
        StopRecord();
        runtime.StopCrafting();
        SetStatus("正在停止装备工作区");
    }
    private void SetStatus(string text)
    {
        // Recorded before the dispose and thread checks, so Run can read the latest text even when
        // the label cannot be updated.
        latestStatus = text;
        if (IsDisposed) return;
        if (InvokeRequired) { if (IsHandleCreated) BeginInvoke(() => SetStatus(text)); return; }
        status.Text = text;
    }
    private void RequireIdle()
    {
        // Checks the runtime's own activity flag as well as the local running flag.
        if (running || runtime.CraftingActive) throw new InvalidOperationException("请先停止装备操作再修改工作区");
    }
    private async void ToggleRecord()
    {
        if (recording) { StopRecord(); return; }
        try
        {
            // Takes the baseline snapshot before the timer starts, so the first poll has something
            // to compare with.
            RequireIdle(); recordBefore = await runtime.ReadCraftingAsync(CancellationToken.None);
            recording = true; recordButton.Text = "结束记录雕刻"; recorder.Start();
            SetStatus("请在游戏内手动雕刻一次；自动识别装备、配方与材料变化");
        }
        catch (Exception exception) { SetStatus(exception.Message); }
    }
    private async Task ObserveRecord()
    {
        // A tick that arrives while a read is still in flight is skipped, since reads can take
        // longer than the 400 ms interval.
        if (!recording || reading || IsDisposed) return;
        reading = true;
        try
        {
            var current = await runtime.ReadCraftingAsync(CancellationToken.None);
            // A different session or map makes the baseline meaningless, so recording ends.
            if (recordBefore!.State.Session != current.State.Session || recordBefore.State.MapId != current.State.MapId)
            {
                StopRecord(); throw new InvalidOperationException("角色或地图变化，已结束雕刻记录");
            }
            // If no engrave can be inferred yet, the baseline is kept and the next tick compares
            // again.
            if (!DragonCraftingLogic.TryInferRecordedEngrave(recordBefore.Inventory, current.Inventory, current.Recipes, out var gear, out var recipe)) return;
            settings.EngraveRecords.Add(new CraftEngraveOrder
            {
                Equipment = CraftItemRef.From(gear), RecipeId = recipe.Id, RecipeName = recipe.Name, Label = "手动雕刻记录", MaximumAttempts = 1
            });
            sample = current; RenderRecords(); save();
            SetStatus($"已记录雕刻：{gear.Name} / {recipe.Name}");
            // Moving the baseline forward means each manual engrave is recorded once, and later
            // ones are compared from this point.
            recordBefore = current;
        }
        catch (Exception exception) { StopRecord(); SetStatus(exception.Message); }
        finally { reading = false; }
    }
    private void StopRecord() { recording = false; recorder.Stop(); recordButton.Text = "开始记录雕刻"; }
    private void RenderRecords()
    {
        recordedRows.Items.Clear();
        recordedRows.Items.AddRange(settings.EngraveRecords.Select(order => (object)new RecordChoice(order)).ToArray());
    }
    /// <summary>
    /// Refreshes first so the selections point at items from a current snapshot. Equipment is
    /// matched by Id and slot, the recipe by Id, and the condition groups are replaced by the
    /// record's.
    /// </summary>
    private async void UseRecorded()
    {
        try
        {
            RequireIdle();
            if (recordedRows.SelectedItem is not RecordChoice picked) throw new InvalidOperationException("请选择雕刻记录");
            await RefreshAsync(); if (sample is null) return;
            engraveGear.SelectedItem = sample.Inventory.Equipment.FirstOrDefault(i => i.Id == picked.Order.Equipment!.Id && i.Position == picked.Order.Equipment!.Slot);
            recipeBox.SelectedItem = sample.Recipes.FirstOrDefault(r => r.Id == picked.Order.RecipeId);
            conditions.Clear(); conditions.AddRange(AppFiles.Clone(picked.Order.Conditions)); RenderConditions();
            SetStatus("已载入记录；设置条件与次数后加入雕刻工作区");
        }
        catch (Exception exception) { SetStatus(exception.Message); }
    }

    /// <summary>
    /// Wraps a record so the list box shows equipment and recipe name through ToString.
    /// </summary>
    private sealed record RecordChoice(CraftEngraveOrder Order)
    {
        public override string ToString() => $"{Order.Equipment} / {Order.RecipeName}";
    }

    protected override void Dispose(bool disposing)
    {
        // Closing the panel stops the polling timer and any crafting run.
        if (disposing) { recorder.Dispose(); runtime.StopCrafting(); }
        base.Dispose(disposing);
    }
}

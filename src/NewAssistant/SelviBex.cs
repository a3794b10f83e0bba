/*
 * Shows a Windows Forms panel for automatic pickup settings and turns a survey of ground drops and
 * backpack items into a pickup suggestion. ObserveBinding starts scans through the injected scan
 * delegate on a worker thread, throttled to one every 1.5 seconds. Results are discarded if the
 * bound session or map changed meanwhile. SetSurvey rebuilds the rows of the two checklists, which
 * share one selection set, and UpdateResult passes the panel's current settings to
 * V1199PickupSurvey.Plan. Plan first checks whether the selected target is an eligible monster.
 * V1199PickupPicker then filters drops by validity, name filter and radius and orders them nearest
 * first.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

[assembly: SupportedOSPlatform("windows")]

namespace NewAssistant;

internal sealed class V1199PickupPanel : Panel
{
    private readonly NamedChecklist ground;
    private readonly NamedChecklist bag;
    private readonly CheckBox enabled;
    private readonly CheckBox nearbyOnly;
    private readonly NumericUpDown radius;
    private readonly ComboBox mode;
    private readonly Label status = Ui.Label("等待读取地面掉落。", 760);
    private readonly Label result = Ui.Label("", 760);
    private readonly Func<V1199PickupSurvey> scan;
    private readonly Func<V1199MonsterSettings> monsterSettings;
    private readonly PickupSettings initial;
    private NamedOption[] groundRows = Array.Empty<NamedOption>();
    private NamedOption[] bagRows = Array.Empty<NamedOption>();
    private V1199PickupSurvey? survey;
    private bool scanning;
    private string? session;
    private int mapId;
    private long nextScan;
    internal V1199PickupPanel(PickupSettings settings, Func<V1199PickupSurvey> scan, Func<V1199MonsterSettings> monsterSettings)
    {
        Dock = DockStyle.Fill;
        this.scan = scan;
        this.monsterSettings = monsterSettings;
        initial = settings;
        enabled = Ui.Check("启用自动拾取", settings.Enabled);
        nearbyOnly = Ui.Check("仅近身（最多 3）", settings.LegacyNearbyOnly);
        radius = Ui.Number((decimal)settings.Radius, 1m, 5000m, 100, 1);
        mode = Ui.Combo(new[] { "全部掉落", "仅勾选", "排除勾选" }, (int)settings.Mode, 140);
        enabled.CheckedChanged += (_, _) => UpdateResult();
        nearbyOnly.CheckedChanged += (_, _) => UpdateResult();
        radius.ValueChanged += (_, _) => UpdateResult();
        mode.SelectedIndexChanged += (_, _) => UpdateResult();
        // Both checklists receive this same set, so ticking an item on either side selects it on
        // both; the SyncSelection calls in the handlers below redraw the other list.
        var selected = new HashSet<int>();
        // A name resolves from the current ground rows, then the backpack rows, then the saved
        // ItemNames, then a placeholder. The refresh button starts a scan without awaiting it.
        ground = new NamedChecklist(
            "地面掉落", "刷新地面",
            () => groundRows, settings.Names, id =>
                groundRows.Concat(bagRows).FirstOrDefault(row => row.Id == id)?.Name ?? settings.ItemNames?.GetValueOrDefault(id) ?? "物品名称待读取",
            selected, id => groundRows.Concat(bagRows).FirstOrDefault(row => row.Id == id)?.Name ?? settings.ItemNames?.GetValueOrDefault(id) ?? "物品名称待读取",
            () => _ = RefreshDrops());
        bag = new NamedChecklist(
            "背包物品", "刷新背包",
            () => bagRows, settings.Names, id =>
                groundRows.Concat(bagRows).FirstOrDefault(row => row.Id == id)?.Name ?? settings.ItemNames?.GetValueOrDefault(id) ?? "物品名称待读取",
            selected, id => groundRows.Concat(bagRows).FirstOrDefault(row => row.Id == id)?.Name ?? settings.ItemNames?.GetValueOrDefault(id) ?? "物品名称待读取",
            () => _ = RefreshDrops());
        ground.SelectionChanged += () =>
        {
            bag.SyncSelection();
            // Ticking any item while the mode is "all drops" switches it to "only checked" (index
            // 1), so a first selection takes effect without a separate mode change.
            if (mode.SelectedIndex == 0 && selected.Count > 0) mode.SelectedIndex = 1;
            UpdateResult();
        };
        bag.SelectionChanged += () =>
        {
            ground.SyncSelection();
            if (mode.SelectedIndex == 0 && selected.Count > 0) mode.SelectedIndex = 1;
            UpdateResult();
        };
        var controls = Ui.Stack(
            Ui.Row(enabled, nearbyOnly, Ui.Label("范围", 55), radius, mode),
            Ui.Row(status), Ui.Row(result));
        controls.Dock = DockStyle.Top;
        var picker = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        picker.ColumnStyles.Add(new(SizeType.Percent, 50));
        picker.ColumnStyles.Add(new(SizeType.Percent, 50));
        picker.RowStyles.Add(new(SizeType.Percent, 100));
        picker.Controls.Add(ground, 0, 0);
        picker.Controls.Add(bag, 1, 0);
        Controls.Add(picker);
        Controls.Add(controls);
    }
    /// <summary>
    /// Built fresh on each read. PreferBulk and IntervalMs pass through from the initial settings
    /// because the panel has no controls for them. Mode falls back to 0 when the combo has no
    /// selection (-1). When both lists report the same key, ItemNames keeps the first name.
    /// </summary>
    internal PickupSettings Value => new()
    {
        Enabled = enabled.Checked,
        PreferBulk = initial.PreferBulk,
        IntervalMs = initial.IntervalMs,
        LegacyNearbyOnly = nearbyOnly.Checked,
        Radius = (double)radius.Value,
        Mode = (FilterMode)Math.Max(0, mode.SelectedIndex),
        Names = ground.SelectedKeys.Union(bag.SelectedKeys, StringComparer.Ordinal).ToList(),
        ItemNames = ground.SelectedNames.Concat(bag.SelectedNames).GroupBy(item => item.Key)
            .ToDictionary(items => items.Key, items => items.First().Value),
    };
    internal void ObserveBinding(UiRoleSnapshot role)
    {
        // A disconnected role counts as session null and map 0, so disconnecting also clears the
        // survey below.
        var nextSession = role.Connected ? role.Session : null;
        var nextMap = role.Connected ? role.MapId : 0;
        if (nextSession != session || nextMap != mapId)
        {
            session = nextSession;
            mapId = nextMap;
            // Resetting the throttle lets the check below scan immediately for the new binding
            // instead of waiting out the previous delay.
            nextScan = 0;
            SetSurvey(null);
        }
        if (session != null && Visible && Environment.TickCount64 >= nextScan) _ = RefreshDrops();
    }
    private async Task RefreshDrops()
    {
        // The scanning flag stops a second scan from starting while one is still awaited, and
        // nothing is scanned while unbound.
        if (scanning || session == null) return;
        var requestedSession = session;
        var requestedMap = mapId;
        scanning = true;
        // The throttle is set before awaiting, so the next automatic scan comes no earlier than
        // 1500 ms after this one started, even if this one fails.
        nextScan = Environment.TickCount64 + 1500;
        try
        {
            var value = await Task.Run(scan);
            // Session and map were captured before the await. If either changed, or the panel was
            // hidden or disposed, the result is dropped, since ObserveBinding already reset the
            // survey for the new binding.
            if (IsDisposed || !Visible || requestedSession != session || requestedMap != mapId) return;
            var monsters = value?.MonsterSurvey;
            // A survey whose monster part reports a different session or map is treated as
            // unreadable and clears the lists.
            SetSurvey(monsters?.Session == session && monsters.MapId == mapId ? value : null);
        }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or Win32Exception or ArgumentException)
        {
            if (!IsDisposed && Visible && requestedSession == session && requestedMap == mapId) SetSurvey(null);
        }
        finally { scanning = false; }
    }
    private void SetSurvey(V1199PickupSurvey? value)
    {
        survey = value;
        // Drops are grouped by template id into one row each, named after the first drop. For
        // example, three drops of template 501 give a single row "地面 3 处".
        var nextGround = (value?.Drops ?? Array.Empty<Entity>())
            .GroupBy(drop => drop.TemplateId).OrderBy(group => group.Key)
            .Select(group => new NamedOption(group.Key, group.First().Name, $"地面 {group.Count()} 处", true)).ToArray();
        // Backpack entries without a name get no row, and entries that share a template id are not
        // merged here.
        var nextBag = (value?.Backpack ?? Array.Empty<V1199BackpackItem>())
            .Where(item => !string.IsNullOrWhiteSpace(item.Name)).OrderBy(item => item.TemplateId)
            .Select(item => new NamedOption(item.TemplateId, item.Name, $"背包 {item.Count} 个", true)).ToArray();
        // The checklists are rebuilt only when a row list differs by SequenceEqual, using
        // NamedOption's own equality.
        var groundChanged = !groundRows.SequenceEqual(nextGround);
        var bagChanged = !bagRows.SequenceEqual(nextBag);
        groundRows = nextGround;
        bagRows = nextBag;
        if (groundChanged || bagChanged)
        {
            ground.RefreshItems();
            bag.RefreshItems();
        }
        UpdateResult();
    }
    private void UpdateResult()
    {
        var surveyStatus = survey?.Drops is { } drops ? $"地面掉落 {drops.Length} 处" : "地面掉落暂不可读";
        // Compares named backpack rows with all backpack entries; for example, nine entries with
        // two unnamed show 7/9.
        var bagStatus = survey?.Backpack is { } backpack ? $"背包名称已核对 {bagRows.Length}/{backpack.Length} 种" : "背包暂不可读";
        ControlText.Set(status, surveyStatus + "  ·  " + bagStatus);
        if (survey == null)
        {
            ControlText.Set(result, session == null ? "请先绑定 V1199 角色。" : "等待读取范围和当前目标。");
            return;
        }
        var plan = survey.Plan(Value, monsterSettings());
        // Distance is measured from the monster survey's position, the same host position that
        // Plan passes to the picker.
        ControlText.Set(result, plan.Status + (plan.Preferred == null
            ? "" : $"  ·  距离 {plan.Preferred.Position.Distance(survey.MonsterSurvey.Position):0.0}  ·  符合条件 {plan.Candidates.Length} 处"));
    }
}

internal sealed record V1199BackpackItem(int TemplateId, string Name, int Count);

internal sealed record V1199PickupSurvey(
    V1199MonsterSurvey MonsterSurvey, Entity[] Drops, V1199BackpackItem[] Backpack)
{
    internal V1199PickupPlan Plan(PickupSettings pickup, V1199MonsterSettings monsters)
    {
        // A selected monster counts only if the monster picker also lists it as a candidate; in
        // that case pickup suggestions yield to it.
        var monsterPlan = V1199MonsterPicker.Build(MonsterSurvey, monsters);
        var selected = MonsterSurvey.Selected;
        var monsterTarget = selected.Kind == V1199TargetKind.Monster &&
            monsterPlan.Candidates.Any(candidate => candidate.Id == selected.Id);
        return V1199PickupPicker.Build(pickup, MonsterSurvey.Position, Drops, monsterTarget, selected.Kind);
    }
}

internal sealed record V1199PickupPlan(Entity[] Candidates, Entity? Preferred, string Status);

internal static class V1199PickupPicker
{
    internal static V1199PickupPlan Build(
        PickupSettings? settings, Vec? host, Entity?[]? drops,
        bool currentEligibleMonster, V1199TargetKind targetKind)
    {
        // The checks run in order and the first one that fails returns an empty plan with its
        // status. A player target, an unverified target kind, or an eligible monster all suppress
        // suggestions.
        if (settings == null || !settings.Enabled) return Empty("未启用捡物筛选。");
        if (targetKind == V1199TargetKind.Player) return Empty("当前目标为玩家，已暂停捡物建议。");
        if (targetKind is not (V1199TargetKind.None or V1199TargetKind.Monster))
            return Empty("当前目标尚未核对，已暂停捡物建议。");
        if (currentEligibleMonster) return Empty("优先处理当前怪物，暂缓捡物建议。");
        if (host is not { Valid: true } || drops == null) return Empty("地面物品或角色位置暂不可读。");
        if (!double.IsFinite(settings.Radius) || settings.Radius <= 0 || !Enum.IsDefined(settings.Mode))
            return Empty("捡物范围或名单设置无效。");
        // Nearby-only caps the radius at 3: a setting of 100 becomes 3, while 2 stays 2.
        var radius = settings.LegacyNearbyOnly ? Math.Min(settings.Radius, 3) : settings.Radius;
        var filters = settings.Names?.Where(name => !string.IsNullOrWhiteSpace(name)).ToList() ?? new();
        // Any Id that appears more than once in the survey is discarded entirely rather than one
        // copy being chosen. The survivors are sorted nearest first with ties broken by Id, so the
        // preferred drop is deterministic.
        var matches = drops.Where(drop => drop != null).GroupBy(drop => drop!.Id)
            .Where(group => group.Count() == 1).Select(group => group.Single()!)
            .Where(drop => drop.Kind == "掉落" && IsMatterId(drop.Id) &&
                drop.TemplateId > 0 && !drop.Dead && drop.Position is { Valid: true } &&
                !string.IsNullOrWhiteSpace(drop.Name) && AutomationEngine.MatchFilter(drop, settings.Mode, filters))
            .Select(drop => new { drop, distance = drop.Position.Distance(host) })
            .Where(candidate => candidate.distance <= radius)
            .OrderBy(candidate => candidate.distance).ThenBy(candidate => candidate.drop.Id)
            .Select(candidate => candidate.drop).ToArray();
        var preferred = matches.FirstOrDefault();
        return new(matches, preferred, preferred is { } drop ? "建议拾取：" + drop.Name : "范围内没有符合名单的地面掉落。");
    }
    /// <summary>
    /// Both top bits must be set: 0xC0001234 passes, while 0x80001234 fails.
    /// </summary>
    private static bool IsMatterId(int id) => (id & unchecked((int)0xC000_0000)) == unchecked((int)0xC000_0000);
    private static V1199PickupPlan Empty(string status) => new(Array.Empty<Entity>(), null, status);
}

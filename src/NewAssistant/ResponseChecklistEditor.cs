/*
 * Shows skills, genie abilities and inventory items from a Snapshot in three tabs, in one of two
 * modes: a checklist whose checkboxes build a selection, or a transfer mode where double-click or
 * Enter on a row raises TransferRequested. Snapshots arrive through the read delegate
 * (RefreshItems) or through Observe, and each one is cloned, enriched and then rendered. Render
 * rebuilds every list from the snapshot rows. It adds selected or returned actions that are no
 * longer detected, and while it does so the loading flag stops the ItemCheck handler from
 * rewriting the selection. The target combo and player number are stamped onto every action handed
 * out, through WithTarget.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NewAssistant;

public sealed class ResponseChecklistEditor : UserControl
{
    private readonly Func<Snapshot> read;
    private readonly bool transferMode;
    private readonly Label summary;
    /// <summary>
    /// Checklist selection keys. Every key added here is also in known, either from SetSelection or
    /// from a rendered row, so SelectedActions can always resolve it.
    /// </summary>
    private readonly HashSet<(ResponseType Type, int Id)> selected = [];
    /// <summary>
    /// Transfer mode only: keys hidden from the lists, replaced as a whole by SetExcludedActions.
    /// </summary>
    private readonly HashSet<(ResponseType Type, int Id)> excluded = [];
    private readonly Dictionary<(ResponseType Type, int Id), Response> known = [];
    /// <summary>
    /// Actions handed back through ReturnToPool, kept so they still appear, and can be transferred
    /// again, when the snapshot no longer lists them.
    /// </summary>
    private readonly Dictionary<(ResponseType Type, int Id), Response> returned = [];
    private readonly Dictionary<ResponseType, ListView> lists = [];
    private readonly ComboBox target = Ui.Combo(Enum.GetValues<TargetType>().Select(Labels.Target), width: 115);
    private readonly NumericUpDown player = Ui.Number(0, 0, int.MaxValue, 90);
    private readonly TextBox search = Ui.Text(width: 115);
    private readonly SportTabs tabs = new() { Dock = DockStyle.Fill, ItemSize = new(108, 32) };
    /// <summary>
    /// A returned key that was still excluded when it came back; it is revealed once
    /// SetExcludedActions drops it.
    /// </summary>
    private (ResponseType Type, int Id)? pendingReturn;
    private Snapshot snapshot = new();
    /// <summary>
    /// loading blocks ItemCheck during Render; settingTarget stops the change handlers from raising
    /// TargetContextChanged during SetActionTarget.
    /// </summary>
    private bool loading, settingTarget;
    /// <summary>
    /// Fingerprint of the last snapshot passed to Observe.
    /// </summary>
    private string observed = "";

    internal event Action<Response>? TransferRequested;
    internal event Action? TargetContextChanged;

    public ResponseChecklistEditor(Func<Snapshot> source, bool transferMode = false)
    {
        read = source;
        this.transferMode = transferMode;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Padding = new(12, 8, 12, 8);
        // ShowType selects tab index (int)type, so it relies on this tab order.
        foreach (var group in new[] { ResponseType.Skill, ResponseType.Genie, ResponseType.Item })
        {
            var list = new SportListView
            {
                Dock = DockStyle.Fill, View = View.Details, CheckBoxes = !transferMode,
                MultiSelect = !transferMode, FullRowSelect = true, HideSelection = false
            };
            list.Columns.Add(transferMode ? "可用动作" : "中文名称", 265); list.Columns.Add(transferMode ? "状态" : "当前情况", 165);
            lists[group] = list;
            var page = new TabPage(Labels.Response(group)) { Padding = Padding.Empty };
            page.Controls.Add(list);
            tabs.TabPages.Add(page);
            list.SizeChanged += (_, _) =>
            {
                if (list.ClientSize.Width < 50) return;
                // For a client width of 400, column 0 gets 244 and column 1 gets max(60, 400 - 244
                // - 5) = 151.
                list.Columns[0].Width = (int)(list.ClientSize.Width * .61);
                list.Columns[1].Width = Math.Max(60, list.ClientSize.Width - list.Columns[0].Width - 5);
            };
            if (transferMode)
            {
                list.MouseDoubleClick += (_, e) =>
                {
                    if (e.Button == MouseButtons.Left) RequestTransfer(list.HitTest(e.Location).Item);
                };
                list.KeyDown += (_, e) =>
                {
                    if (e.KeyCode != Keys.Enter || list.SelectedItems.Count != 1) return;
                    e.SuppressKeyPress = true;
                    RequestTransfer(list.SelectedItems[0]);
                };
                // Transfer lists have no checkboxes, so the check handlers below are skipped.
                continue;
            }
            list.HandleCreated += (_, _) =>
            {
                // The Value setter only scrolls when a handle exists, so the first checked row is
                // brought into view here once one is created.
                if (list.CheckedIndices.Count > 0) list.EnsureVisible(list.CheckedIndices[0]);
            };
            list.ItemCheck += (_, e) =>
            {
                if (loading) return;
                // Tag is the (type, id) tuple that RenderList sets.
                var id = ((ResponseType, int))list.Items[e.Index].Tag!;
                if (e.NewValue == CheckState.Checked) selected.Add(id); else selected.Remove(id);
                UpdateSummary();
            };
        }
        target.SelectedIndexChanged += (_, _) =>
        {
            UpdateTargetControls();
            if (!settingTarget) TargetContextChanged?.Invoke();
        };
        player.ValueChanged += (_, _) =>
        {
            // A player number change only matters while the target is a player.
            if (!settingTarget && ActionTarget.Kind == TargetType.Player) TargetContextChanged?.Invoke();
        };
        UpdateTargetControls();
        search.TextChanged += (_, _) => Render();
        Control toolbar;
        if (transferMode)
        {
            target.Width = 105; search.Width = 100;
            toolbar = Ui.Row([Ui.Label("动作目标"), target, player, Ui.Label("搜索"), search,
                Ui.Button("刷新", RefreshItems, false)]);
        }
        else
        {
            summary = Ui.Label("绑定角色后自动刷新"); summary.Font = Sport.Small;
            summary.AutoEllipsis = true; summary.AutoSize = false; summary.Height = 23;
            var filters = Ui.Row([Ui.Label("搜索"), search, Ui.Button("刷新", RefreshItems, false),
                Ui.Button("清空勾选", () => { selected.Clear(); Render(); }, false)]);
            toolbar = Ui.Stack([Ui.Row([Ui.Label("作用目标", width: 65), target, player]), filters, summary]);
        }
        Controls.Add(tabs);
        Controls.Add(toolbar);
        RefreshItems();
    }

    /// <summary>
    /// Combo index 2 is the player target; for any other target PlayerId is reported as 0.
    /// </summary>
    internal (TargetType Kind, int PlayerId) ActionTarget => ((TargetType)target.SelectedIndex,
        target.SelectedIndex == 2 ? (int)player.Value : 0);

    internal void SetActionTarget(TargetType value, int playerId)
    {
        var before = ActionTarget;
        // Handlers stay quiet during both assignments, and one event is raised afterwards only if
        // the effective target changed.
        settingTarget = true;
        try
        {
            target.SelectedIndex = Math.Clamp((int)value, 0, target.Items.Count - 1);
            player.Value = Math.Clamp(playerId, player.Minimum, player.Maximum);
        }
        finally { settingTarget = false; }
        if (before != ActionTarget) TargetContextChanged?.Invoke();
    }

    private void UpdateTargetControls()
    {
        var advanced = target.SelectedIndex == 2;
        player.Enabled = advanced;
        if (transferMode) player.Visible = advanced;
    }

    public List<Response> SelectedActions => selected.Select(key => WithTarget(known[key])).ToList();

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Response Value
    {
        // With nothing selected, the result is an empty Response that carries only the current
        // target.
        get => SelectedActions.FirstOrDefault()
            ?? new() { Target = (TargetType)target.SelectedIndex };
        set
        {
            SetSelection([value]);
            SetActionTarget(value.Target, value.PlayerId);
            if (!lists.TryGetValue(value.Type, out var list)) return;
            ShowType(value.Type);
            if (!transferMode && list.IsHandleCreated && list.CheckedIndices.Count > 0)
                list.EnsureVisible(list.CheckedIndices[0]);
        }
    }

    public void SetSelection(IEnumerable<Response> values)
    {
        selected.Clear();
        // Actions with Id ≤ 0 or a type outside Skill, Genie and Item are dropped; copies are
        // cached in known.
        foreach (var action in values.Where(IsPoolAction))
        {
            var key = (action.Type, action.Id);
            known[key] = action.Copy();
            selected.Add(key);
        }
        Render();
    }

    internal void SetExcludedActions(IEnumerable<Response> actions)
    {
        if (!transferMode) return;
        var next = actions.Where(IsPoolAction).Select(value => (value.Type, value.Id)).ToHashSet();
        // The lists are rebuilt only when the excluded set actually changed.
        if (!excluded.SetEquals(next))
        {
            excluded.Clear(); excluded.UnionWith(next); Render();
        }
        if (pendingReturn is not { } key || excluded.Contains(key)) return;
        pendingReturn = null;
        RevealReturned(key);
    }

    internal void ReturnToPool(Response action)
    {
        if (!transferMode || !IsPoolAction(action)) return;
        var key = (action.Type, action.Id);
        returned[key] = action.Copy();
        // A row that is still excluded would be hidden, so revealing it waits for
        // SetExcludedActions.
        if (excluded.Contains(key)) pendingReturn = key;
        else { Render(); RevealReturned(key); }
    }

    private void RevealReturned((ResponseType Type, int Id) key)
    {
        ShowType(key.Type);
        var list = lists[key.Type];
        var row = list.Items.Cast<ListViewItem>().FirstOrDefault(item => Equals(item.Tag, key));
        // If the search filter hid the row, clearing the text re-renders through TextChanged, and
        // the lookup is repeated.
        if (row is null && search.TextLength > 0) { search.Clear(); row = list.Items.Cast<ListViewItem>().FirstOrDefault(item => Equals(item.Tag, key)); }
        if (row is null) return;
        row.Selected = true;
        if (list.IsHandleCreated) row.EnsureVisible();
    }

    private static bool IsPoolAction(Response action) => action.Id > 0 &&
        action.Type is ResponseType.Skill or ResponseType.Genie or ResponseType.Item;

    private Response WithTarget(Response action)
    {
        var copy = action.Copy();
        copy.Target = (TargetType)target.SelectedIndex;
        // Transfer mode sends 0 unless the target is a player; checklist mode always sends the
        // number box value.
        copy.PlayerId = transferMode ? ActionTarget.PlayerId : (int)player.Value;
        return copy;
    }

    private void RequestTransfer(ListViewItem? item)
    {
        // Ignores rows that are excluded or unresolvable, falling back to returned when known
        // lacks the key; exceptions from handlers are shown as a message instead of propagating.
        if (item?.Tag is not ValueTuple<ResponseType, int> id || excluded.Contains(id) ||
            !(known.TryGetValue(id, out var action) || returned.TryGetValue(id, out action)) || !IsPoolAction(action)) return;
        try { TransferRequested?.Invoke(WithTarget(action)); }
        catch (Exception error) { MessageBox.Show(error.Message, "设置未完成", MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }

    public void RefreshItems() => UseSnapshot(read());
    internal void ShowType(ResponseType type)
    {
        if (lists.ContainsKey(type)) tabs.SelectedIndex = (int)type;
    }

    public void Observe(Snapshot state)
    {
        // Only session, profession and the skill and item counts are compared, so a change such as
        // a skill level that leaves these unchanged is not redrawn here; RefreshItems always
        // redraws.
        var next = state.Connected ? $"{state.Session}:{state.Profession}:{state.Skills.Count}:{state.Items.Count}" : "unbound";
        if (next == observed) return;
        observed = next;
        UseSnapshot(state);
    }

    private void UseSnapshot(Snapshot state)
    {
        snapshot = AppFiles.Clone(state);
        if (snapshot.Connected) SkillCatalog.Enrich(snapshot);
        Render();
    }

    private void UpdateSummary()
    {
        // summary is only created in checklist mode.
        if (summary is null) return;
        var profession = snapshot.Connected ? SkillCatalog.ProfessionName(snapshot.Profession) : "绑定后读取";
        summary.Text = $"已勾选 {selected.Count} 项 · {profession}";
    }

    private void Render()
    {
        loading = true;
        try
        {
            foreach (var (type, list) in lists) RenderList(type, list);
            UpdateSummary();
        }
        finally { loading = false; }
    }

    private void RenderList(ResponseType type, ListView list)
    {
        // In transfer mode the top visible row and a single selected row are remembered, so the
        // scroll position and selection survive the rebuild.
        var previous = transferMode && list.IsHandleCreated && list.Items.Count > 0 ? list.TopItem : null;
        var previousSelection = transferMode && list.SelectedItems.Count == 1 ? list.SelectedItems[0] : null;
        var previousIndex = previous?.Index ?? 0;
        var previousId = previous?.Tag;
        var selectedId = previousSelection?.Tag;
        list.BeginUpdate();
        try
        {
            list.Items.Clear();
            var rows = RowsFor(type);
            // known is refreshed with the snapshot's current version of each action.
            foreach (var row in rows) known[(type, row.Action.Id)] = row.Action;
            var available = rows.Select(row => row.Action.Id).ToHashSet();
            if (transferMode)
            {
                // Actions missing from the snapshot are appended as muted rows: returned ones in
                // transfer mode, selected ones in checklist mode, so they stay checked.
                foreach (var (key, action) in returned.Where(entry => entry.Key.Type == type))
                    if (!available.Contains(key.Id)) rows.Add((action, "当前未侦测", false));
            }
            else foreach (var key in selected.Where(key => key.Type == type && !available.Contains(key.Id)))
                    rows.Add((known[key], "已选 · 当前未侦测", false));
            var filter = search.Text;
            var shown = new HashSet<int>();
            foreach (var (action, status, owned) in rows)
            {
                var id = (type, action.Id);
                // Snapshot rows come first, so a returned duplicate with the same id is skipped;
                // excluded keys are hidden.
                if (transferMode && (!shown.Add(id.Id) || excluded.Contains(id))) continue;
                var name = !string.IsNullOrWhiteSpace(action.Name) ? action.Name : $"{Labels.Response(type)} {action.Id}";
                if (filter.Length > 0 && !name.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
                var item = new ListViewItem(name)
                {
                    Tag = id, Checked = !transferMode && selected.Contains(id),
                    ForeColor = owned ? Ui.Ink : Ui.Muted, ToolTipText = $"{name} · {status}"
                };
                item.SubItems.Add(status);
                list.Items.Add(item);
                if (Equals(selectedId, id)) item.Selected = true;
                // The old top row's new position is tracked; if it is gone, its old index is
                // reused, clamped to the item count.
                if (Equals(previousId, id)) previousIndex = item.Index;
            }
            if (transferMode && previous is not null && list.Items.Count > 0)
                list.TopItem = list.Items[Math.Min(previousIndex, list.Items.Count - 1)];
        }
        finally { list.EndUpdate(); }
    }

    private List<(Response Action, string Status, bool Owned)> RowsFor(ResponseType type)
    {
        // Stacks with a positive count are merged by id: stacks of 3 and 4 with id 5 become one
        // row reading 背包 7 个, named after the first stack.
        if (type == ResponseType.Item)
            return [.. snapshot.Items.Where(item => item.Count > 0).GroupBy(item => item.Id)
                .Select(group => (new Response { Type = type, Id = group.Key, Name = group.First().Name },
                    $"背包 {group.Sum(item => item.Count)} 个", true))];
        // Only abilities whose Genie flag matches the tab are listed; unlearned ones need a
        // non-blank name other than "*". Learned abilities sort first, then by name.
        return [.. snapshot.Skills.Where(ability => ability.Genie == (type == ResponseType.Genie) && (ability.Learned ||
                (!string.IsNullOrWhiteSpace(ability.Name) && ability.Name != "*")))
            .OrderByDescending(ability => ability.Learned).ThenBy(ability => ability.Name)
            .Select(ability => (new Response { Type = type, Id = ability.Id,
                Name = SkillCatalog.Name(ability.Id, ability.Name) }, ability.Learned ? $"已学习 · 等级 {ability.Level}" : "未学习 / 未激活",
                ability.Learned))];
    }
}

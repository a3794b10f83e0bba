/*
 * Hosts an editor that pairs one saved trigger condition with actions picked from a
 * ResponseChecklistEditor, adding each pair as a Rule to a shared list shown in a grid. The user
 * fills the condition controls and must press save; DraftChanged compares the live draft with the
 * saved snapshot, and only an unchanged saved condition may receive actions. Every change to the
 * list goes through Commit, which calls the save callback and undoes the change if saving throws.
 * The grid is then rebuilt, and the actions already used under the saved condition are passed back
 * to the chooser as excluded.
 */
using System.Windows.Forms;
using SD = System.Drawing;
using static System.Windows.Forms.SystemInformation;
namespace NewAssistant;
public sealed class RuleTransferEditor : UserControl
{
    /// <summary>
    /// Indexed by the CompareType value, both when building a condition from the combo and when
    /// describing a rule, so the order must match the enum.
    /// </summary>
    static readonly string[] Comparisons = ["低于", "不高于", "高于", "不低于"];
    readonly List<Rule> rules; readonly TriggerType trigger;
    readonly Action save; readonly ToolTip? statusObservation;
    /// <summary>
    /// savedCondition is the last validated snapshot and null until the first save. loadingDraft is
    /// set while code fills the controls, so their change events do not run DraftChanged.
    /// </summary>
    ConditionTemplate? savedCondition; bool loadingDraft;
    public ResponseChecklistEditor Choices { get; }
    readonly ComboBox subject = Ui.Combo(Enum.GetValues<SubjectType>().Select(Labels.Subject), 0, 104),
        resource = Ui.Combo(Enum.GetValues<ResourceType>().Select(Labels.Resource), 0, 79),
        comparison = Ui.Combo(Comparisons, 0, 90), unit = Ui.Combo(["%", "实际数值"], 0, 95),
        status = Ui.Combo(Labels.States.Values, 0, 115), presence = Ui.Combo(["受到", "没有"], 0, 86);
    readonly NumericUpDown player = Ui.Number(0, 0, int.MaxValue, 102),
        threshold = Ui.Number(50, 0, 9999999, 88, 1),
        interval = Ui.Number(.5m, .1m, 3600, 94, 3);
    readonly Label feedback = Ui.Note("保存条件后，双击左侧动作加入。");
    readonly DataGridView grid = Ui.Grid(("触发条件", 42), ("使用动作", 34), ("间隔", 14), ("状态", 10));
    readonly ContextMenuStrip rowOptions = new();

    public RuleTransferEditor(List<Rule> list, TriggerType type, Func<Snapshot> read, Action save)
    {
        // Only the Resource and State triggers have condition controls, so any other type is
        // rejected here.
        if (type is not (TriggerType.Resource or TriggerType.State)) throw new ArgumentOutOfRangeException(nameof(type));
        rules = list; trigger = type; this.save = save; Dock = DockStyle.Fill; BackColor = SD.Color.White;
        Choices = new(read, true);
        // Goes through HandleEdit, so a save failure inside Commit shows up as red feedback
        // instead of escaping the event.
        Choices.TransferRequested += action => HandleEdit(() => TryAddAction(action));
        Choices.TargetContextChanged += RefreshExcluded;
        feedback.Height = 25; feedback.Padding = new(3, 2, 3, 2); player.Visible = false;
        player.AccessibleName = "条件对象的玩家 ID";
        List<Control> conditionControls = [];
        if (trigger == TriggerType.State)
        {
            conditionControls.Add(Ui.Row(Ui.Label("当 自身"), presence, status, Ui.Label("时")));
            statusObservation = new(); statusObservation.SetToolTip(status, "当前状态：等待读取");
        }
        else
        {
            conditionControls.Add(Ui.Row(Ui.Label("当"), subject, player, Ui.Label("的")));
            conditionControls.Add(Ui.Row(resource, comparison, threshold, unit, Ui.Label("时")));
        }
        conditionControls.Add(Ui.Row(Ui.Label("触发间隔"), interval, Ui.Label("秒"),
            Ui.Button("保存条件", () => SaveCondition(), primary: true)));
        conditionControls.Add(feedback);
        var actionSource = new Panel { Dock = DockStyle.Fill, Margin = new(0, 8, 10, 0) };
        var detail = Sport.Section(null, new SportStack([.. conditionControls], 2));
        detail.Padding = new(10, 3, 10, 3);
        actionSource.Controls.Add(Choices); actionSource.Controls.Add(detail);
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.SizeChanged += (_, _) => FitRuleColumns();
        var rulePanel = Sport.Card(grid, "已加入规则 · 双击移回");
        rulePanel.Margin = new(0, 8, 0, 0);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        layout.ColumnStyles.Add(new(SizeType.Percent, 53));
        layout.ColumnStyles.Add(new(SizeType.Percent, 47));
        layout.RowStyles.Add(new(SizeType.Percent, 100));
        layout.Controls.Add(actionSource, 0, 0);
        layout.Controls.Add(rulePanel, 1, 0);
        Controls.Add(layout);
        subject.SelectedIndexChanged += (_, _) => DraftChanged();
        resource.SelectedIndexChanged += (_, _) => DraftChanged();
        comparison.SelectedIndexChanged += (_, _) => DraftChanged();
        unit.SelectedIndexChanged += (_, _) => DraftChanged();
        status.SelectedIndexChanged += (_, _) => DraftChanged();
        presence.SelectedIndexChanged += (_, _) => DraftChanged();
        player.ValueChanged += (_, _) => DraftChanged();
        threshold.ValueChanged += (_, _) => DraftChanged();
        interval.ValueChanged += (_, _) => DraftChanged();
        // A row index below zero is a header click and is ignored.
        grid.CellMouseDoubleClick += (_, e) => { if (e.Button == MouseButtons.Left && e.RowIndex >= 0) HandleEdit(() => RemoveAt(e.RowIndex)); };
        grid.KeyDown += (_, e) => { if (e.KeyCode != Keys.Delete) return; HandleEdit(() => RemoveAt(SelectedIndex)); e.Handled = e.SuppressKeyPress = true; };
        // Right-click moves the current cell to the clicked row, so the context menu acts on that
        // row. Math.Max maps the row header's column -1 to column 0.
        grid.CellMouseDown += (_, e) => { if (e.Button == MouseButtons.Right && e.RowIndex >= 0) grid.CurrentCell = grid.Rows[e.RowIndex].Cells[Math.Max(0, e.ColumnIndex)]; };
        rowOptions.Items.Add("载入这条条件", null, (_, _) => LoadSelectedCondition());
        rowOptions.Items.Add("用保存的条件更新这条", null, (_, _) => HandleEdit(ApplySavedConditionToSelected));
        rowOptions.Items.Add("启用／停用这条", null, (_, _) => HandleEdit(ToggleSelected));
        rowOptions.Items.Add("上移", null, (_, _) => HandleEdit(() => MoveSelected(-1)));
        rowOptions.Items.Add("下移", null, (_, _) => HandleEdit(() => MoveSelected(1)));
        rowOptions.Items.Add("移回左侧", null, (_, _) => HandleEdit(() => RemoveAt(SelectedIndex)));
        // With no current row, SelectedIndex is -1 and the menu does not open.
        rowOptions.Opening += (_, e) => e.Cancel = SelectedIndex < 0;
        grid.ContextMenuStrip = rowOptions; RefreshGrid();
    }
    /// <summary>
    /// Does nothing for Resource triggers, which never create the tooltip. The text is only
    /// reassigned when it differs from what is shown.
    /// </summary>
    public void UpdateObservation(Snapshot value)
    {
        if (statusObservation is null) return;
        string text = HostStates.Describe(value);
        if (statusObservation.GetToolTip(status) != text) statusObservation.SetToolTip(status, text);
    }
    int SelectedIndex => grid.CurrentRow?.Index ?? -1;
    void FitRuleColumns()
    {
        // Example: available 600 gives a condition width of 252, an interval width of max(60, 84)
        // = 84 and a state width of max(49, 60) = 60. The action column takes the rest, 204. Below
        // 300 the widths are left as they are.
        int available = grid.ClientSize.Width - VerticalScrollBarWidth - 1;
        if (available < 300) return;
        int condition = available * 42 / 100;
        int interval = Math.Max(60, available * 14 / 100);
        int state = Math.Max(49, available / 10);
        grid.Columns[0].Width = condition;
        grid.Columns[1].Width = available - condition - interval - state;
        grid.Columns[2].Width = interval;
        grid.Columns[3].Width = state;
    }
    /// <summary>
    /// Resource triggers fill the state fields with fixed values, and State triggers fill Self, Hp,
    /// Less and 0. Record equality therefore only depends on the fields the trigger uses. The
    /// player ID is kept only for subject index 2, otherwise 0. The interval is stored in
    /// milliseconds, so 0.5 s becomes 500.
    /// </summary>
    ConditionTemplate CurrentCondition() => trigger != TriggerType.State
        ? new((SubjectType)subject.SelectedIndex, subject.SelectedIndex == 2 ? (int)player.Value : 0,
            (ResourceType)resource.SelectedIndex, (CompareType)comparison.SelectedIndex, unit.SelectedIndex == 0,
            (double)threshold.Value, 5, true, (int)(interval.Value * 1000))
        : new(SubjectType.Self, 0, ResourceType.Hp, CompareType.Less, true, 0, Labels.States.Keys.ElementAt(status.SelectedIndex),
            presence.SelectedIndex == 0, (int)(interval.Value * 1000));
    void DraftChanged()
    {
        if (loadingDraft) return;
        NormalizeResourceControls();
        // Record == compares every field, IntervalMs included, so changing only the interval also
        // marks the saved condition as stale.
        if (savedCondition is not null)
            SetFeedback(savedCondition == CurrentCondition() ? SavedHint() : "条件已更改，请重新保存条件。");
    }
    void NormalizeResourceControls()
    {
        if (trigger != TriggerType.Resource) return;
        // The guard stops the SelectedIndex assignments below from re-entering DraftChanged.
        loadingDraft = true;
        try
        {
            var current = (SubjectType)subject.SelectedIndex;
            player.Visible = current == SubjectType.Player;
            resource.Enabled = current == SubjectType.Self;
            // Only SubjectType.Self may pick a resource. For other subjects the resource is forced
            // to index 0.
            if (!resource.Enabled) resource.SelectedIndex = 0;
            unit.Enabled = resource.SelectedIndex != 2;
            // Resource index 2 allows only the actual-value unit, index 1.
            if (!unit.Enabled) unit.SelectedIndex = 1;
        }
        finally { loadingDraft = false; }
    }
    internal bool SaveCondition()
    {
        var condition = CurrentCondition();
        // Validation failures keep the previous savedCondition.
        if (condition.Subject == SubjectType.Player && condition.PlayerId <= 0)
        { SetFeedback("请填写要监测的玩家 ID。", true); return false; }
        if (trigger == TriggerType.Resource && condition.Percent && condition.Threshold > 100)
        { SetFeedback("百分比请填写 0 到 100。", true); return false; }
        savedCondition = condition;
        RefreshExcluded(); SetFeedback(SavedHint()); return true;
    }
    string SavedHint() => $"已保存：{DescribeCondition(CreateRule(savedCondition!, new()))}。双击左侧动作加入。";
    bool HasCurrentSavedCondition()
    {
        // Also writes the error feedback as a side effect when it returns false.
        if (savedCondition is not null && savedCondition == CurrentCondition()) return true;
        SetFeedback(savedCondition is null ? "请先保存条件，再添加动作。" :
            "条件已更改，请重新保存后再添加动作。", true);
        return false;
    }
    internal bool TryAddAction(Response action)
    {
        if (!HasCurrentSavedCondition()) return false;
        // The action is copied, so the rule does not share an instance with the chooser.
        var rule = CreateRule(savedCondition!, action.Copy()); string? error = rule.Error();
        if (!string.IsNullOrEmpty(error)) { SetFeedback(error, true); return false; }
        // The duplicate test uses SameCondition, which ignores the interval. The same action under
        // an equal condition with another interval still counts as a duplicate.
        if (rules.Any(existing => SameCondition(existing) && SameAction(existing.Action, rule.Action)))
        { SetFeedback("这项动作已加入当前条件。", true); return false; }
        // Index is taken before the add, so the rollback removes exactly the appended rule.
        int index = rules.Count;
        Commit(() => rules.Add(rule), () => rules.RemoveAt(index), index);
        SetFeedback($"已加入 {ActionName(action)}。可继续双击左侧动作。");
        return true;
    }
    internal bool RemoveAt(int index)
    {
        if (index < 0 || index >= rules.Count) return false;
        var rule = rules[index];
        // The focus is computed before Commit runs, with the old count. Example: with 3 rules,
        // removing index 2 focuses min(2, 1) = 1, the new last row. Removing the only rule gives
        // -1, and RefreshGrid then sets no current cell.
        Commit(() => rules.RemoveAt(index), () => rules.Insert(index, rule), Math.Min(index, rules.Count - 2));
        // Only actions with a positive Id are handed back to the chooser's pool.
        if (rule.Action is { Id: > 0 } action) Choices.ReturnToPool(action);
        SetFeedback("已移除这条规则。左侧显示当前条件下可添加的动作。");
        return true;
    }
    void LoadSelectedCondition()
    {
        if (SelectedIndex < 0) { SetFeedback("请先选中右侧的一条规则。", true); return; }
        LoadConditionDraft(rules[SelectedIndex]);
    }
    /// <summary>
    /// Fills the controls only. savedCondition stays unchanged until the user saves again.
    /// Out-of-range stored values are clamped to the controls' limits.
    /// </summary>
    internal void LoadConditionDraft(Rule rule)
    {
        loadingDraft = true;
        try
        {
            subject.SelectedIndex = (int)rule.Subject;
            player.Value = Math.Clamp(rule.PlayerId, 0, int.MaxValue);
            resource.SelectedIndex = (int)rule.Resource;
            comparison.SelectedIndex = (int)rule.Compare;
            threshold.Value = (decimal)Math.Clamp(rule.Threshold, (double)threshold.Minimum, (double)threshold.Maximum);
            unit.SelectedIndex = rule.Percent ? 0 : 1;
            // An unknown StateBit gives an IndexOf of -1, which falls back to the first state.
            status.SelectedIndex = Math.Max(0, Labels.States.Keys.ToList().IndexOf(rule.StateBit));
            presence.SelectedIndex = rule.Exists ? 0 : 1;
            interval.Value = Math.Clamp(rule.IntervalMs / 1000m, interval.Minimum, interval.Maximum);
            // Also switches the chooser to the loaded action's target and player.
            if (rule.Action is not null) Choices.SetActionTarget(rule.Action.Target, rule.Action.PlayerId);
        }
        finally { loadingDraft = false; }
        // DraftChanged was suppressed while loading, so normalisation and feedback run explicitly
        // here.
        NormalizeResourceControls(); SetFeedback("已载入所选条件。修改后，点击保存条件。");
    }
    void ApplySavedConditionToSelected()
    {
        int index = SelectedIndex;
        if (index < 0 || !HasCurrentSavedCondition()) return;
        var previous = rules[index];
        var replacement = CreateRule(savedCondition!, previous.Action.Copy());
        // The replacement keeps the old rule's Id and enabled state, so only the condition
        // changes.
        replacement.Id = previous.Id; replacement.Enabled = previous.Enabled;
        string? error = replacement.Error();
        if (!string.IsNullOrEmpty(error)) { SetFeedback(error, true); return; }
        // The selected row itself is skipped, so re-applying an identical condition to it is not
        // reported as a duplicate.
        if (rules.Where((_, at) => at != index).Any(rule => SameCondition(rule) && SameAction(rule.Action, replacement.Action)))
        { SetFeedback("这项动作已加入当前条件。", true); return; }
        Commit(() => rules[index] = replacement, () => rules[index] = previous, index);
        SetFeedback("已更新所选规则的条件。");
    }
    void ToggleSelected()
    {
        int index = SelectedIndex; if (index < 0) return;
        var rule = rules[index]; bool previous = rule.Enabled;
        // The rule object and its old value are captured, so the rollback restores that exact
        // flag.
        Commit(() => rule.Enabled = !previous, () => rule.Enabled = previous, index);
    }
    void MoveSelected(int delta)
    {
        int index = SelectedIndex, destination = index + delta;
        if (index < 0 || destination < 0 || destination >= rules.Count) return;
        // The rollback calls Ui.Move from the destination with the opposite delta.
        Commit(() => Ui.Move(rules, index, delta), () => Ui.Move(rules, destination, -delta), destination);
    }
    void Commit(Action apply, Action rollback, int focus)
    { apply(); try { save(); } catch { rollback(); throw; } RefreshGrid(focus); RefreshExcluded(); }
    Rule CreateRule(ConditionTemplate condition, Response action) => new()
    {
        Trigger = trigger, Subject = condition.Subject, PlayerId = condition.PlayerId,
        Resource = condition.Resource, Compare = condition.Compare, Percent = condition.Percent,
        Threshold = condition.Threshold, StateBit = condition.StateBit, Exists = condition.Exists,
        IntervalMs = condition.IntervalMs, Action = action
    };
    /// <summary>
    /// Compares a rule with savedCondition, not with the live draft. It returns false when nothing
    /// is saved. The player ID matters only for player subjects, and only the fields of the current
    /// trigger are compared.
    /// </summary>
    bool SameCondition(Rule rule)
    {
        var condition = savedCondition;
        return condition is not null && rule.Trigger == trigger && rule.Subject == condition.Subject &&
            (rule.Subject != SubjectType.Player || rule.PlayerId == condition.PlayerId) &&
            (trigger != TriggerType.Resource || (rule.Resource == condition.Resource && rule.Compare == condition.Compare &&
                rule.Percent == condition.Percent && rule.Threshold == condition.Threshold)) &&
            (trigger != TriggerType.State || (rule.StateBit == condition.StateBit && rule.Exists == condition.Exists));
    }
    /// <summary>
    /// Matches on type, id and target. The player ID counts only when the target is a player.
    /// </summary>
    static bool SameAction(Response? left, Response? right) => left is not null && left.Type == right!.Type &&
        left.Id == right.Id && left.Target == right.Target && (left.Target != TargetType.Player || left.PlayerId == right.PlayerId);
    /// <summary>
    /// Runs after a condition save, after each commit and when the chooser's target changes. It
    /// passes the actions already paired with the saved condition and with the current target and
    /// player to the chooser.
    /// </summary>
    void RefreshExcluded()
    {
        var (target, playerId) = Choices.ActionTarget;
        Choices.SetExcludedActions(rules.Where(rule => SameCondition(rule) && rule.Action is { } action && action.Target == target &&
            (target != TargetType.Player || action.PlayerId == playerId)).Select(rule => rule.Action));
    }
    /// <summary>
    /// Rebuilds every row from the list. The focus is clamped into range, so -1 selects the first
    /// row.
    /// </summary>
    void RefreshGrid(int focus = -1)
    {
        grid.Rows.Clear();
        foreach (var rule in rules)
        {
            string condition = DescribeCondition(rule), action = DescribeAction(rule.Action);
            // Milliseconds are shown as seconds with up to three decimals, so 1500 shows as 1.5.
            int row = grid.Rows.Add(condition, action, $"{rule.IntervalMs / 1000m:0.###} 秒", rule.Enabled ? "启用" : "停用");
            grid.Rows[row].Cells[0].ToolTipText = condition; grid.Rows[row].Cells[1].ToolTipText = action;
        }
        if (grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[Math.Clamp(focus, 0, grid.Rows.Count - 1)].Cells[0];
    }
    static string DescribeCondition(Rule rule)
    {
        string subject = Labels.Subject(rule.Subject) + (rule.Subject == SubjectType.Player ? " " + rule.PlayerId : "");
        return rule.Trigger == TriggerType.State
            ? subject + (rule.Exists ? "受到" : "没有") + Labels.States.GetValueOrDefault(rule.StateBit, "未知状态")
            : $"{subject}{Labels.Resource(rule.Resource)}{Comparisons[(int)rule.Compare]} {rule.Threshold:0.##}{(rule.Percent ? "%" : "")}";
    }
    static string ActionName(Response action) =>
        string.IsNullOrWhiteSpace(action.Name) ? Labels.Response(action.Type) : action.Name;
    static string DescribeAction(Response? action) => action is null ? "—" :
        $"{ActionName(action)} → {Labels.Target(action.Target)}{(action.Target == TargetType.Player ? " " + action.PlayerId : "")}";
    /// <summary>
    /// Turns any exception from an edit into red feedback, so UI events never throw.
    /// </summary>
    void HandleEdit(Action operation)
    {
        try { operation(); }
        catch (Exception ex) { SetFeedback(ex.Message, true); }
    }
    void SetFeedback(string message, bool error = false)
    { ControlText.Set(feedback, message); feedback.ForeColor = error ? SD.Color.Firebrick : Ui.Muted; feedback.AccessibleDescription = message; }
    /// <summary>
    /// The context menu and the tooltip are not child controls, so they are disposed here.
    /// </summary>
    protected override void Dispose(bool disposing)
    { if (disposing) { rowOptions.Dispose(); statusObservation?.Dispose(); } base.Dispose(disposing); }
    /// <summary>
    /// A record, so == compares all nine values field by field.
    /// </summary>
    sealed record ConditionTemplate(SubjectType Subject, int PlayerId, ResourceType Resource, CompareType Compare,
        bool Percent, double Threshold, int StateBit, bool Exists, int IntervalMs);
}

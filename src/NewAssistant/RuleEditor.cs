/*
 * Edits a caller-owned list of rules for one trigger type, with a grid of the existing rules on
 * one side and the fields that build a rule on the other. Each add, update, delete, move or copy
 * changes the shared list in place, rebuilds the grid, then calls the save callback. Selecting a
 * row copies that rule back into the fields. Adding reads the fields once for each ticked action,
 * so one click can create several rules.
 */
using System.Runtime.InteropServices;

namespace NewAssistant;

public sealed class RuleEditor : UserControl
{
    /// <summary>
    /// The caller's list, not a copy. Grid row i always shows rules[i] because every change
    /// rebuilds the grid from this list.
    /// </summary>
    private readonly List<Rule> rules;
    private readonly TriggerType trigger;
    private readonly Action changed;
    private readonly Func<Snapshot> snapshot;
    /// <summary>
    /// Carried over from the last rule loaded by LoadSelected, or set by AddRuleForTest. ReadEditor
    /// copies it into each new or updated rule.
    /// </summary>
    private int incomingId;
    private readonly ResponseChecklistEditor action;
    public ResponseChecklistEditor Choices => action;
    private readonly Label observation = Ui.Note("当前状态：等待读取");
    private readonly ComboBox subject = Ui.Combo(Enum.GetValues<SubjectType>().Select(Labels.Subject), 0, 130);
    private readonly ComboBox resource = Ui.Combo(Enum.GetValues<ResourceType>().Select(Labels.Resource), 0, 130);
    private readonly ComboBox compare = Ui.Combo(Enum.GetValues<CompareType>().Select(Labels.Compare), 0, 130);
    private readonly ComboBox unit = Ui.Combo(["百分比 %", "绝对值"], 0, 110);
    private readonly ComboBox state = Ui.Combo(Labels.States.Values, 0, 130);
    private readonly ComboBox exists = Ui.Combo(["存在", "不存在"], 0, 95);
    private readonly NumericUpDown player = Ui.Number(0, 0, int.MaxValue, 105);
    private readonly NumericUpDown threshold = Ui.Number(50, 0, 9999999, 100, 1);
    private readonly NumericUpDown interval = Ui.Number(500, 100, 3600000, 100);
    private readonly CheckBox enabled = Ui.Check("规则启用", true);
    private readonly TextBox incoming = Ui.Text("尚未选择", 240);
    private string incomingName = "";
    private readonly DataGridView grid = Ui.Grid(("序号",6),("启用",7),("触发条件",31),("执行动作",43),("间隔 ms",10));
    /// <summary>
    /// The trigger type decides which condition fields appear and stays fixed for this editor's
    /// lifetime. The closing RefreshGrid loads the first existing rule into the fields.
    /// </summary>
    public RuleEditor(List<Rule> list, TriggerType type, Func<Snapshot> read, Action save)
    {
        rules = list; trigger = type; changed = save; snapshot = read; Dock = DockStyle.Fill; BackColor = Color.White;
        action = new ResponseChecklistEditor(read, false);
        observation.Height = 26;
        Control condition = type == TriggerType.Resource ? Ui.Row(Ui.Label("资源条件", 72), resource, compare, threshold, unit)
            : type == TriggerType.State ? Ui.Stack(Ui.Row(Ui.Label("状态条件", 72), state, exists), observation)
            : Ui.Note("定时规则按间隔执行动作；所有规则由新版调度器统一执行。");
        // Delete reselects the previous row, and row 0 stays at 0. Copy gives the clone a fresh Id
        // so two rules never share one.
        var buttons = Ui.Row(Ui.Button("添加规则", AddFromEditor, true), Ui.Button("更新所选", UpdateSelected), Ui.Button("删除", () => { var deletedIndex = Index; if (deletedIndex >= 0) { rules.RemoveAt(deletedIndex); RefreshGrid(Math.Max(0, deletedIndex - 1)); changed(); } }), Ui.Button("上移", () => MoveRow(-1)), Ui.Button("下移", () => MoveRow(1)), Ui.Button("复制", () => { if (Index >= 0) { var copy = AppFiles.Clone(rules[Index]); copy.Id = Guid.NewGuid(); rules.Add(copy); RefreshGrid(rules.Count - 1); changed(); } }));
        var ruleSettings = Ui.Stack(Ui.Row(Ui.Label("监测对象", 72), subject, player, enabled, Ui.Label(type == TriggerType.Timer ? "每隔 ms" : "触发间隔 ms"), interval), condition);
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        action.Margin = new Padding(0,8,10,0); var rightColumn = new Panel { Dock=DockStyle.Fill, Margin=new Padding(0,8,0,0) };
        var settingsSection = Sport.Section(null,ruleSettings); settingsSection.Padding = new Padding(12,6,12,6);
        rightColumn.Controls.Add(Sport.Card(grid,"已添加规则"));rightColumn.Controls.Add(settingsSection);
        main.Controls.Add(action,0,0); main.Controls.Add(rightColumn,1,0);
        var buttonSection = Sport.Section(null,buttons); buttonSection.Padding = new Padding(12,3,12,3);
        Controls.Add(main); Controls.Add(buttonSection);
        // The player number only applies when the subject is Player, so it starts disabled to
        // match the default subject at index 0.
        subject.SelectedIndexChanged += (_,_) => player.Enabled = subject.SelectedIndex == (int)SubjectType.Player;player.Enabled = false;
        if (type == TriggerType.State) { subject.SelectedIndex = (int)SubjectType.Self; subject.Enabled = false; }
        if (type == TriggerType.Timer) { subject.Enabled = false; player.Visible = false; }
        grid.SelectionChanged += (_,_) => LoadSelected(); RefreshGrid();
    }
    /// <summary>
    /// Only state rules show a live reading, so other trigger types ignore the snapshot.
    /// </summary>
    public void UpdateObservation(Snapshot value) { if (trigger == TriggerType.State) observation.Text = HostStates.Describe(value); }
    private int Index => grid.CurrentRow?.Index ?? -1;
    /// <summary>
    /// Passing no response uses the checklist's whole value. If Rule.Error reports a problem, it
    /// throws instead of returning a rule.
    /// </summary>
    private Rule ReadEditor(Response? response=null)
    {
        // If no state is selected, the index is -1, which becomes 0, so the first state key is
        // used.
        var value = new Rule { Trigger = trigger, Enabled = enabled.Checked, Subject = (SubjectType)subject.SelectedIndex, PlayerId = (int)player.Value,
            Resource = (ResourceType)resource.SelectedIndex, Compare = (CompareType)compare.SelectedIndex, Percent = unit.SelectedIndex == 0,
            Threshold = (double)threshold.Value, StateBit = Labels.States.Keys.ElementAt(Math.Max(0, state.SelectedIndex)), Exists = exists.SelectedIndex == 0,
            IncomingSkillId = incomingId, IncomingSkillName = incomingName,
            IntervalMs = (int)interval.Value, Action = response ?? action.Value };
        var error = value.Error(); if (error.Length > 0) throw new InvalidDataException(error);
        return value;
    }
    public void AddFromEditor()
    {
        var actions = action.SelectedActions;
        if (actions.Count == 0) throw new InvalidDataException("请先勾选技能、精灵技能或背包物品");
        // ToList validates every rule before AddRange runs. If one action fails, the list is left
        // unchanged.
        var added = actions.Select(a => ReadEditor(a)).ToList();
        rules.AddRange(added);
        // Selects the first new rule. With 3 rules and 2 ticked actions, the list grows to 5 and
        // row 3 is selected.
        RefreshGrid(rules.Count - added.Count);
        changed();
    }
    public void AddRuleForTest(Rule rule)
    {
        action.Value = rule.Action; subject.SelectedIndex = (int)rule.Subject; player.Value = rule.PlayerId;
        resource.SelectedIndex = (int)rule.Resource; compare.SelectedIndex = (int)rule.Compare;
        unit.SelectedIndex = rule.Percent ? 0 : 1; threshold.Value = (decimal)rule.Threshold;
        exists.SelectedIndex = rule.Exists ? 0 : 1; enabled.Checked = rule.Enabled;
        // A state bit that is not in the table gives -1 and clears the box. ReadEditor then falls
        // back to the first key.
        state.SelectedIndex = Labels.States.Keys.ToList().IndexOf(rule.StateBit); interval.Value = rule.IntervalMs;
        incomingId = rule.IncomingSkillId; incomingName = rule.IncomingSkillName; AddFromEditor();
    }
    public void UpdateSelected()
    {
        var i = Index; if (i < 0) throw new InvalidOperationException("请先选择规则");
        // Exactly one ticked action must be present, but ReadEditor below takes the checklist's
        // full value, not that single selection.
        if (action.SelectedActions.Count != 1) throw new InvalidDataException("更新单条规则时请只勾选一个动作；批量新增请使用添加规则。");
        var edited = ReadEditor();
        // Keeping the old Id makes this an edit of the same rule rather than a new one.
        edited.Id = rules[i].Id;
        rules[i] = edited;
        RefreshGrid(i); changed();
    }
    private void MoveRow(int delta)
    {
        // Moving past either end does nothing. For example, moving up at row 0 or down at the last
        // row returns at once.
        var i = Index; if (i < 0 || i + delta < 0 || i + delta >= rules.Count) return;
        Ui.Move(rules, i, delta); RefreshGrid(i + delta); changed();
    }
    public void RefreshGrid(int selected=-1)
    {
        // Clearing rows can raise SelectionChanged while the grid and list disagree.
        // LoadSelected's bounds check covers that case.
        grid.Rows.Clear();
        for (int i = 0; i < rules.Count; i++)
        {
            var entry = rules[i];
            grid.Rows.Add(i + 1, entry.Enabled ? "是" : "否", entry.Condition, entry.Action.ToString(), entry.IntervalMs);
        }
        // -1 means the first row, and an index past the end picks the last row. For example, 7
        // with 5 rows gives row 4. LoadSelected is called explicitly so the fields match even if
        // the current cell did not change.
        if (grid.Rows.Count > 0) { grid.CurrentCell = grid.Rows[Math.Clamp(selected < 0 ? 0 : selected, 0, grid.Rows.Count - 1)].Cells[0]; LoadSelected(); }
    }
    private void LoadSelected()
    {
        // Also guards the moments during a rebuild when the grid has fewer rows than the list.
        if (Index < 0 || Index >= rules.Count) return;
        var selected = rules[Index];
        subject.SelectedIndex = (int)selected.Subject; player.Value = selected.PlayerId; enabled.Checked = selected.Enabled;
        resource.SelectedIndex = (int)selected.Resource; compare.SelectedIndex = (int)selected.Compare;
        unit.SelectedIndex = selected.Percent ? 0 : 1; threshold.Value = (decimal)selected.Threshold;
        // An unknown state bit falls back to the first entry here instead of clearing the box.
        state.SelectedIndex = Math.Max(0, Labels.States.Keys.ToList().IndexOf(selected.StateBit)); exists.SelectedIndex = selected.Exists ? 0 : 1;
        interval.Value = selected.IntervalMs; incomingId = selected.IncomingSkillId; incomingName = selected.IncomingSkillName; incoming.Text = $"{incomingName} [{incomingId}]";action.Value=selected.Action;
    }
}

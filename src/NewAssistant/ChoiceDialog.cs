/*
 * Modal picker that returns an id and a name for an item, a skill or a genie skill. The
 * constructor builds two lists from the snapshot, and RefreshList shows one of them filtered by
 * the search box. Accept is reached from OK, from a double click or from the manual id row; it
 * stores SelectedId and SelectedName and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace NewAssistant;

public sealed class ChoiceDialog : Form
{
    private readonly ListBox results;
    private readonly TextBox query;
    private readonly ComboBox source;
    private readonly List<Choice> learned;
    private readonly List<Choice> catalog;
    private readonly NumericUpDown id;
    private readonly TextBox name;
    public int SelectedId { get; private set; }
    public string SelectedName { get; private set; } = "";

    public ChoiceDialog(ResponseType type, Snapshot state)
    {
        // Bag and equipment entries with a positive id and count are merged per id with their
        // counts summed, so stacks of 3 and 2 of id 5 show as one entry with 5.
        var items = state.Items.Concat(state.Equipment).Where(item => item.Id > 0 && item.Count > 0).GroupBy(item => item.Id)
            .Select(group => new Choice(group.Key, group.First().Name, $"{group.First().Name}  [{group.Key}] · {group.Sum(item => item.Count)} 个")).ToList();
        // For items both sources are this same list; for skills, only learned ones whose genie
        // flag matches the requested type are kept.
        learned = type == ResponseType.Item ? items
            : state.Skills.Where(skill => skill.Learned && skill.Genie == (type == ResponseType.Genie))
                .Select(skill => new Choice(skill.Id, SkillCatalog.Name(skill.Id, skill.Name), $"{SkillCatalog.Name(skill.Id, skill.Name)}  [{skill.Id}] · 等级 {skill.Level}")).ToList();
        catalog = type == ResponseType.Item ? items
            : SkillCatalog.ForProfession(type == ResponseType.Genie ? 258 : state.Profession)
                .Select(skill => new Choice(skill.Id, SkillCatalog.Name(skill.Id), $"{SkillCatalog.Name(skill.Id)}  [{skill.Id}]")).ToList();
        Text = "选择" + Labels.Response(type);
        StartPosition = FormStartPosition.CenterParent;
        Font = Sport.Body;
        ClientSize = new Size(520, 560);
        MinimizeBox = MaximizeBox = false;
        source = Ui.Combo([type == ResponseType.Item ? "背包物品" : "已学习", type == ResponseType.Item ? "背包与装备" : "职业技能目录"], 0, 150);
        query = Ui.Text("", 220);
        results = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Font = Sport.Body };
        id = Ui.Number(0, 0, int.MaxValue, 110);
        name = Ui.Text("", 160);
        var ok = Ui.Button("确定", () => { if (results.SelectedItem is Choice choice) Accept(choice.Id, choice.Name); }, true);
        var manual = Ui.Button("使用手动 ID", () =>
        {
            // The thrown message reaches the user through the handler that Ui.Button wraps around
            // every action.
            if (id.Value <= 0) throw new InvalidDataException("请填写大于 0 的 ID");
            Accept((int)id.Value, name.Text);
        });
        var cancel = Ui.Button("取消", () => DialogResult = DialogResult.Cancel);
        Controls.Add(results);
        Controls.Add(Ui.Stack(Ui.Row(Ui.Label("来源"), source, Ui.Label("搜索"), query)));
        var bottom = Ui.Stack(Ui.Row(Ui.Label("手动 ID"), id, Ui.Label("名称"), name, manual), Ui.Row(ok, cancel));
        bottom.Dock = DockStyle.Bottom;
        Controls.Add(bottom);
        source.SelectedIndexChanged += (_, _) => RefreshList();
        query.TextChanged += (_, _) => RefreshList();
        results.DoubleClick += (_, _) => { if (results.SelectedItem is Choice choice) Accept(choice.Id, choice.Name); };
        RefreshList();
    }

    private void RefreshList()
    {
        results.BeginUpdate(); results.Items.Clear();
        var items = source.SelectedIndex == 0 ? learned : catalog;
        string filter = query.Text.Trim();
        // Matches the name case-insensitively or any digits of the id, so the filter 12 also finds
        // id 312; at most 400 rows are shown and the first is preselected.
        results.Items.AddRange(items.Where(x => filter.Length == 0 || x.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
            || x.Id.ToString().Contains(filter)).Take(400).Cast<object>().ToArray());
        results.EndUpdate();
        if (results.Items.Count > 0) results.SelectedIndex = 0;
    }

    private void Accept(int value, string text)
    {
        SelectedId = value;
        // A blank name falls back to a generated one, so id 77 becomes ID 77.
        SelectedName = string.IsNullOrWhiteSpace(text) ? "ID " + value : text.Trim();
        DialogResult = DialogResult.OK;
    }

    private record Choice(int Id, string Name, string Label)
    {
        /// <summary>
        /// The ListBox shows each entry through ToString, so the display label stays separate from
        /// the returned name.
        /// </summary>
        public override string ToString() => Label;
    }
}

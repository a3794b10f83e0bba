/*
 * Edits the buff list it is given, in place. Add, Toggle and Remove change rows, call save and
 * then Render, which rebuilds the grid from the list. The grid's current row index is used
 * directly as the list index; this holds because Render adds the rows in list order.
 */
namespace NewAssistant;

/// <summary>状态技能: the buff rows, each an action cast again after its interval.</summary>
internal sealed class BuffRowsEditor : UserControl
{
    private readonly List<ActionRow> rows;
    private readonly Action save;
    private readonly ActionEditor action;
    private readonly NumericUpDown interval = Ui.Number(60, 1, 3600, 90);
    private readonly DataGridView grid = Ui.Grid(("启用", 10), ("动作", 60), ("间隔（秒）", 30));

    internal BuffRowsEditor(List<ActionRow> list, Func<Snapshot> read, Action save)
    {
        rows = list; this.save = save; Dock = DockStyle.Fill;
        // The picker offers skills, genie skills and items, and its target starts as the character
        // itself.
        action = new ActionEditor(read, new Response { Target = TargetType.Self }, [ResponseType.Skill, ResponseType.Genie, ResponseType.Item]);
        var buttons = Ui.Row(Ui.Label("间隔（秒）"), interval, Ui.Button("添加", Add, true), Ui.Button("启用／停用", Toggle), Ui.Button("删除", Remove));
        Controls.Add(Sport.Card(grid, "状态技能 · 只有本职业的自用增益技能会施放"));
        Controls.Add(Ui.Stack(action, buttons));
        Render();
    }

    private int Index => grid.CurrentRow?.Index ?? -1;

    internal void Add()
    {
        var value = action.Value;
        // Nothing is added while no skill or item is chosen; the exception carries the message.
        if (value.Id <= 0) throw new InvalidDataException("请先选择技能或物品");
        // The box is in seconds and the row stores milliseconds, so 90 becomes 90000.
        rows.Add(new ActionRow { Action = value, IntervalMs = (int)interval.Value * 1000 });
        save(); Render();
    }

    private void Toggle() { if (Index >= 0) { rows[Index].Enabled = !rows[Index].Enabled; save(); Render(); } }
    private void Remove() { if (Index >= 0) { rows.RemoveAt(Index); save(); Render(); } }

    private void Render()
    {
        grid.Rows.Clear();
        // Converts back to seconds for display, so 90000 ms shows as 90.
        foreach (var row in rows) grid.Rows.Add(row.Enabled ? "是" : "否", row.Action.ToString(), row.IntervalMs / 1000m);
    }
}

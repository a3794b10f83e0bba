/*
 * Edits one Response: the user picks an action type, then a skill or item for it through
 * ChoiceDialog, then a target with an optional player id. The constructor builds the type list
 * from the allowed types. The Value setter loads a Response into the controls. ShowChoice redraws
 * the chosen entry whenever the type, the selection or the loaded value changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NewAssistant;

public sealed class ActionEditor : UserControl
{
    private readonly Func<Snapshot> snapshot;
    /// <summary>
    /// Allowed types in combo order; the type combo's SelectedIndex is an index into this array.
    /// </summary>
    private readonly ResponseType[] types;
    private readonly ComboBox type = Ui.Combo(Enum.GetValues<ResponseType>().Select(Labels.Response), 0, 120);
    private readonly ComboBox target = Ui.Combo(Enum.GetValues<TargetType>().Select(Labels.Target), 0, 120);
    private readonly TextBox choice = Ui.Text("尚未选择", 245);
    private readonly NumericUpDown player = Ui.Number(0, 0, int.MaxValue, 105);
    private int selectedId;
    private string selectedName = "";

    public ActionEditor(Func<Snapshot> read, Response? initial = null,
        IEnumerable<ResponseType>? allowed = null)
    {
        snapshot = read;
        types = (allowed ?? Enum.GetValues<ResponseType>()).ToArray();
        type.Items.Clear();
        type.Items.AddRange(types.Select(Labels.Response).Cast<object>().ToArray());
        type.SelectedIndex = 0;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Height = 1;
        Dock = DockStyle.Top;
        choice.ReadOnly = true;
        choice.BackColor = Color.White;
        Controls.Add(Ui.Row(Ui.Label("执行动作", 72), type, choice,
            Ui.Button("选择…", Choose), Ui.Label("作用目标"), target, player));
        // An id picked for one type means nothing for another, so switching type drops it.
        type.SelectedIndexChanged += (_, _) => { selectedId = 0; selectedName = ""; ShowChoice(); };
        target.SelectedIndexChanged += (_, _) => player.Enabled = target.SelectedIndex == (int)TargetType.Player;
        Value = initial ?? new Response();
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Response Value
    {
        // Builds a fresh Response on each read; Target is cast straight from the combo index,
        // which works because that combo lists TargetType values in enum order.
        get => new()
        {
            Type = types[type.SelectedIndex],
            Id = selectedId,
            Name = selectedName,
            Target = (TargetType)target.SelectedIndex,
            PlayerId = (int)player.Value,
        };
        set
        {
            // A type outside the allowed list falls back to the first entry and drops its id and
            // name. The selection fields are set after SelectedIndex because the type change
            // handler would clear them.
            int index = Array.IndexOf(types, value.Type);
            type.SelectedIndex = Math.Max(0, index);
            selectedId = index >= 0 ? value.Id : 0;
            selectedName = index >= 0 ? value.Name : "";
            target.SelectedIndex = (int)value.Target;
            player.Value = value.PlayerId;
            player.Enabled = value.Target == TargetType.Player;
            ShowChoice();
        }
    }

    private void Choose()
    {
        var type = types[this.type.SelectedIndex];
        if (type == ResponseType.Attack) return;
        // The snapshot is read at click time, so the dialog lists the current state.
        using var dialog = new ChoiceDialog(type, snapshot());
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        selectedId = dialog.SelectedId;
        selectedName = dialog.SelectedName;
        ShowChoice();
    }

    private void ShowChoice()
    {
        // Attack shows fixed text and disables the box, an id of 0 or less shows the placeholder,
        // items show the stored name and skills resolve their name through SkillCatalog, so id 12
        // reads as its name followed by [12].
        choice.Text = types[type.SelectedIndex] == ResponseType.Attack ? "普通攻击"
            : selectedId <= 0 ? "尚未选择"
            : $"{(types[type.SelectedIndex] == ResponseType.Item ? selectedName : SkillCatalog.Name(selectedId, selectedName))}  [{selectedId}]";
        choice.Enabled = types[type.SelectedIndex] != ResponseType.Attack;
    }
}

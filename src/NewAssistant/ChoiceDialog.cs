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

    private void RefreshList()
    {
        results.BeginUpdate(); results.Items.Clear();
        // Source index 0 lists learned entries, and any other index lists the whole catalog.
        var items = source.SelectedIndex == 0 ? learned : catalog;
        string filter = query.Text.Trim();
        // An empty filter matches everything. Otherwise the name matches case-insensitively or the
        // id digits match, and at most 400 entries are shown.
        results.Items.AddRange(items.Where(x => filter.Length == 0 || x.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)
            || x.Id.ToString().Contains(filter)).Take(400).Cast<object>().ToArray());
        results.EndUpdate();
        if (results.Items.Count > 0) results.SelectedIndex = 0;
    }

    private void Accept(int value, string text)
    {
        SelectedId = value;
        // A blank name becomes "ID " plus the id, so 1203 gives "ID 1203". Setting DialogResult
        // closes the modal dialog.
        SelectedName = string.IsNullOrWhiteSpace(text) ? "ID " + value : text.Trim();
        DialogResult = DialogResult.OK;
    }

    private record Choice(int Id, string Name, string Label)
    {
        /// <summary>
        /// ListBox shows ToString, so each row displays its Label.
        /// </summary>
        public override string ToString() => Label;
    }
}

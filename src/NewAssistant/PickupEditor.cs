/*
 * Builds the pickup-settings panel: a ground list and a bag list of items side by side, with
 * switches, filter mode, range and interval above them. Both lists draw rows from the Snapshot
 * returned by read and share one selection set and the saved name list, so a choice in either
 * counts for both. Nothing is written back until Commit copies every control into the settings
 * object given to the constructor.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace NewAssistant;

public sealed class PickupEditor : UserControl {
  readonly PickupSettings settings;
  readonly NamedChecklist ground, bag;
  readonly CheckBox enabled, preferBulk;
  readonly ComboBox mode;
  readonly NumericUpDown radius, gap;

  public NamedChecklist Ground => ground;
  public NamedChecklist Bag => bag;

  public PickupEditor(PickupSettings value, Func<Snapshot> read, string root)
    : this(value, read, () => root) {
  }

  internal PickupEditor(PickupSettings value, Func<Snapshot> read, Func<string?> catalogRoot) {
    settings = value;
    Dock = DockStyle.Fill;
    var catalog = new CatalogCache<DragonLauncher.AssistantCatalogEntry>(
      catalogRoot, DragonLauncher.AssistantElementsCatalog.LoadTimedItemCatalog);
    var selected = new HashSet<int>();
    ground = new NamedChecklist(
      "地面道具 · 勾选要加入名单的物品", "刷新地面",
      () => read().Entities.Where(e => e.Kind == "掉落")
        .GroupBy(e => e.TemplateId).Select(g => new NamedOption(
          g.Key, g.First().Name, $"地面 {g.Count()} 件", true)),
      value.Names,
      id => settings.ItemNames.GetValueOrDefault(id) ?? catalog.Find(id)?.Name ?? "物品名称待读取",
      selected, id => catalog.Find(id)?.Name);
    bag = new NamedChecklist(
      "背包道具 · 勾选同名物品加入名单", "刷新背包",
      () => read().Items.GroupBy(i => i.Id).Select(g => new NamedOption(
        g.Key, g.First().Name,
        $"背包 {g.Sum(i => i.Count)} 个", true)),
      value.Names,
      id => settings.ItemNames.GetValueOrDefault(id) ?? catalog.Find(id)?.Name ?? "物品名称待读取",
      selected, id => catalog.Find(id)?.Name);
    // Each list's changes are passed to the other through SyncSelection, since both work on the
    // same selected set.
    ground.SelectionChanged += () => bag.SyncSelection();
    bag.SelectionChanged += () => ground.SyncSelection();
    preferBulk = Ui.Check("符合条件时优先一键拾取（随自动挂机启停）", value.PreferBulk);
    enabled = Ui.Check("启用自动捡物", value.Enabled);
    // The index order is 0 Include, 1 All, 2 Exclude. Commit maps it back the same way, so change
    // both together.
    mode = Ui.Combo(["只捡勾选物品", "范围内全部物品", "不捡勾选物品"],
      value.Mode == FilterMode.All ? 1 : value.Mode == FilterMode.Exclude ? 2 : 0, 170);
    // A tick made while the mode is index 1 (all items) moves it to index 0 (only ticked items).
    ground.SelectionChanged += () => {
      if (ground.SelectedIds.Length > 0
          && mode.SelectedIndex == 1) mode.SelectedIndex = 0;
    };
    bag.SelectionChanged += () => {
      if (bag.SelectedIds.Length > 0
          && mode.SelectedIndex == 1) mode.SelectedIndex = 0;
    };
    // Range is limited to 1–500 and the interval to 100–60000 ms.
    radius = Ui.Number((decimal)value.Radius, 1, 500, 75);
    gap = Ui.Number(value.IntervalMs, 100, 60000, 90);
    var pickers = new TableLayoutPanel {
      Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
      Padding = new Padding(0, 8, 0, 0)
    };
    pickers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
    pickers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
    pickers.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
    ground.Margin = new Padding(0, 0, 10, 0);
    bag.Margin = Padding.Empty;
    pickers.Controls.Add(ground, 0, 0);
    pickers.Controls.Add(bag, 1, 0);
    Controls.Add(pickers);
    Controls.Add(Ui.Stack(
      Ui.Row(enabled, mode, Ui.Label("拾取范围"), radius, Ui.Label("米 · 间隔 ms"), gap),
      Ui.Row(preferBulk)));
  }

  public void RefreshLists() {
    ground.RefreshItems();
    bag.RefreshItems();
  }

  public void Commit() {
    settings.PreferBulk = preferBulk.Checked;
    settings.Enabled = enabled.Checked;
    settings.Mode = mode.SelectedIndex == 1 ? FilterMode.All
      : mode.SelectedIndex == 2 ? FilterMode.Exclude : FilterMode.Include;
    settings.Radius = (double)radius.Value;
    settings.IntervalMs = (int)gap.Value;
    // Keys from both lists are merged without duplicates; for an id named in both, the ground
    // list's name wins because GroupBy keeps first-seen order.
    settings.Names = ground.SelectedKeys.Concat(bag.SelectedKeys).Distinct().ToList();
    settings.ItemNames = ground.SelectedNames.Concat(bag.SelectedNames)
      .GroupBy(x => x.Key).ToDictionary(g => g.Key, g => g.First().Value);
  }
}

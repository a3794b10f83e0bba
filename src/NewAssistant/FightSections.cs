/*
 * Builds an editor for fight settings: a monster checklist fed by nearby entities in a snapshot, a
 * skill checklist fed by learned non-genie skills, and controls for filter mode, range, attack
 * distance, skill interval and an anchor point. Edits stay in the controls until Commit copies
 * them into the FightSettings given to the constructor. Monster names fall back from saved names
 * to a catalog cache that rereads its root on every lookup. The anchor's Y and Z are swapped
 * between the Vec and the fields.
 */
#nullable disable
namespace NewAssistant;

/// <summary>
/// Holds one id-to-entry map and reloads it only when the trimmed root differs, ignoring case, from
/// the last loaded root; an empty root or a loader that throws leaves an empty map, so Find then
/// returns null.
/// </summary>
internal sealed class CatalogCache<T> where T:class
{
    Func<string> readRoot;
    Func<string,Dictionary<int,T>> loadEntries;
    string loadedRoot; Dictionary<int,T> entries;
    public CatalogCache(Func<string> getRoot,Func<string,Dictionary<int,T>> load){readRoot=getRoot;loadEntries=load;loadedRoot="";entries=new();}
    internal T Find(int id)
    {
        string root=readRoot()?.Trim()??"";
        if(!string.Equals(loadedRoot,root,StringComparison.OrdinalIgnoreCase))
        {
            // The root is recorded before loading, so a failed load is not retried until the root
            // changes.
            loadedRoot=root;entries=new();
            if(root.Length>0)try{entries=loadEntries(root);}catch{}
        }
        return entries.GetValueOrDefault(id);
    }
}
public sealed class HangingEditor : UserControl
{
    FightSettings settings; NamedChecklist monsters,skills;
    ComboBox filter; CheckBox normal,approach,fixedPoint,back;
    NumericUpDown radius,distance,gap,x,y,z; Func<Snapshot> snapshot;
    public NamedChecklist Monsters { get { return monsters; } }
    public NamedChecklist Skills { get { return skills; } }
    public HangingEditor(FightSettings value,Func<Snapshot> read,string root) : this(value,read,() => root) { }
    internal HangingEditor(FightSettings value, Func<Snapshot> read, Func<string> catalogRoot)
    {
        settings = value;snapshot = read;Dock = DockStyle.Fill;
        var monsterNames=new CatalogCache<string>(catalogRoot,DragonLauncher.AssistantElementsCatalog.LoadMonsterNames);
        // Monsters of one template become one option; e.g. three at 12.4, 30 and 8.6 m give count
        // 3 and nearest "9" through the {:0} format. Names resolve from saved names, then the
        // catalog, then a placeholder, and the catalog lookup is also passed in for explicit
        // refreshes.
        monsters = new NamedChecklist("选择挂机怪物", "刷新怪物", delegate
        {
            Snapshot s = read();
            return s.Entities.Where(e => e.Kind == "怪物").GroupBy(e => e.TemplateId).Select(g => new NamedOption
                (g.Key, g.First().Name, $"附近 {g.Count()} 只 · 最近 {g.Min(e => e.Position.Distance(s.Position)):0} 米", true));
        }, value.Monsters, delegate(int id) { return value.MonsterNames.GetValueOrDefault(id)??monsterNames.Find(id)??"怪物名称待读取"; },
        null,monsterNames.Find);
        // Only enabled saved actions start as checked skills.
        skills = new NamedChecklist("选择攻击技能", "刷新技能", delegate
        {
            return read().Skills.Where(a => !a.Genie && a.Learned).Select(a => new NamedOption
                (a.Id, SkillCatalog.Name(a.Id, a.Name), "已学习 · 等级 " + a.Level, true));
        }, value.Skills.Actions.Where(a => a.Enabled).Select(a => a.Action.Id.ToString()), delegate(int id)
        { return SkillCatalog.Name(id, value.Skills.Actions.FirstOrDefault(a => a.Action.Id == id)?.Action.Name); });
        // Index 0 is Include, 1 All and 2 Exclude, the same mapping Commit reads back.
        filter = Ui.Combo(new[] { "只打勾选怪物", "范围内全部怪物", "排除勾选怪物" },
            value.Mode == FilterMode.All ? 1 : value.Mode == FilterMode.Exclude ? 2 : 0, 160);
        // Checking monsters while the filter is on all monsters in range moves it to index 0, so
        // the ticks take effect.
        monsters.SelectionChanged += delegate { if (monsters.SelectedIds.Length != 0 && filter.SelectedIndex==1)filter.SelectedIndex=0; };
        normal = Ui.Check("技能不可用时普攻", value.NormalAttack); approach = Ui.Check("自动接近", value.Approach);
        // The interval comes from the first saved action, or 500 if there is none; Commit writes
        // it to every action.
        radius = Ui.Number((decimal)value.Radius, 1, 500, 70); distance = Ui.Number((decimal)value.AttackDistance, 1, 60, 70); gap = Ui.Number(value.Skills.Actions.FirstOrDefault()?.IntervalMs ?? 500, 100, 60000, 85);
        fixedPoint = Ui.Check("固定挂机中心", value.UseAnchor); back = Ui.Check("无怪时返回中心", value.ReturnToAnchor);
        // Field x shows Anchor.X, field y shows Anchor.Z and field z shows Anchor.Y; Commit swaps
        // them back.
        x = Ui.Number((decimal)value.Anchor.X, -100000, 100000, 85,1); y = Ui.Number((decimal)value.Anchor.Z, -100000, 100000, 85,1); z = Ui.Number((decimal)value.Anchor.Y, -100000, 100000, 80,1);
        var pickers = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1,
                                             Padding = new Padding(0, 8, 0, 0) };
        pickers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
        pickers.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
        pickers.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        monsters.Margin=new Padding(0,0,10,0); skills.Margin=Padding.Empty;
        pickers.Controls.Add(monsters, 0, 0); pickers.Controls.Add(skills, 1, 0);
        // The button copies the snapshot position with the same axis swap and throws if no
        // character is connected.
        var anchorRow=Ui.Row(Ui.Label("中心 X",0),x,Ui.Label("地图 Y",0),y,Ui.Label("高度",0),z,
                                     Ui.Button("取当前位置",delegate{Snapshot s=read();if(!s.Connected)throw new InvalidOperationException("请先绑定角色");x.Value=(decimal)s.Position.X;y.Value=(decimal)s.Position.Z;z.Value=(decimal)s.Position.Y;},false));
        anchorRow.Visible=fixedPoint.Checked;
        var options = Ui.Stack(Ui.Row(filter,Ui.Label("挂机范围",0),radius,Ui.Label("米",0),approach,Ui.Label("攻击距离",0),distance),
                                     Ui.Row(normal,Ui.Label("技能间隔 ms",0),gap,fixedPoint,back),anchorRow);
        // The stack is laid out again so hiding or showing the anchor row reflows the options.
        fixedPoint.CheckedChanged+=delegate{anchorRow.Visible=fixedPoint.Checked;options.PerformLayout();};
        var optionSection=Sport.Section(null,options); optionSection.Padding=new Padding(12,6,12,6);
        Controls.Add(pickers);Controls.Add(optionSection);
    }
    public void RefreshLists() { monsters.RefreshItems();skills.RefreshItems(); }
    public void Commit()
    {
        // Committing always enables both the fight settings and the skill list.
        settings.Enabled=true;
        settings.Mode = filter.SelectedIndex==1 ? FilterMode.All : filter.SelectedIndex==2 ? FilterMode.Exclude : FilterMode.Include;
        settings.Monsters = monsters.SelectedKeys; settings.MonsterNames = monsters.SelectedNames;
        settings.NormalAttack = normal.Checked; settings.Approach = approach.Checked;
        settings.Radius = (double)radius.Value; settings.AttackDistance = (double)distance.Value;
        settings.UseAnchor = fixedPoint.Checked; settings.ReturnToAnchor = back.Checked;
        settings.Anchor = new Vec((double)x.Value, (double)z.Value, (double)y.Value);
        var existing=settings.Skills.Actions;var ids=skills.SelectedIds.ToHashSet();
        // Skills that are still selected keep their saved order and newly checked ones follow;
        // e.g. saved [5,9,3] with {3,7} checked gives [3,7].
        var order=existing.Where(a=>ids.Contains(a.Action.Id)).Select(a=>a.Action.Id).Concat(ids).Distinct();
        settings.Skills.Enabled=true;
        // Every row is rebuilt with the shared interval and the current-target skill type, so
        // per-row intervals or other fields are not kept.
        settings.Skills.Actions=order.Select(id=>new ActionRow{Enabled=true,IntervalMs=(int)gap.Value,Action=new Response{Id=id,Name=skills.SelectedNames[id],Type=ResponseType.Skill,Target=TargetType.CurrentTarget}}).ToList();
        settings.UseFirstSkill=false;
    }
}

/*
 * Shows a searchable, checkable list of id and name options with refresh and clear buttons and a
 * count line. Selection lives in a set of ids, which a caller may share, plus saved non-numeric
 * entries kept as legacy names until a detected row with the same name turns them into its id.
 * Refreshing pulls rows from the source delegate, and Render rebuilds the list from those rows
 * plus selected ids that were not detected. A loading flag keeps the rebuild from changing the
 * selection.
 */
#nullable disable
namespace NewAssistant;

public sealed class NamedChecklist:UserControl
{
    readonly Func<IEnumerable<NamedOption>> source; readonly Func<int,string> lookup;
    readonly Func<int,string> currentCatalogName;
    bool loading;
    public event Action SelectionChanged;
    public int[] SelectedIds{get{return selected.ToArray();}}
    /// <summary>
    /// Returns ids as strings plus unresolved legacy names, so saved values round-trip through the
    /// constructor's parsing.
    /// </summary>
    public List<string> SelectedKeys{get{return selected.Select(x=>x.ToString()).Concat(legacyNames).Distinct().ToList();}}
    /// <summary>
    /// Each name comes from the last known option for that id, else from the resolve delegate.
    /// </summary>
    public Dictionary<int,string> SelectedNames{get{return selected.ToDictionary(x=>x,x=>names.GetValueOrDefault(x)?.Name??lookup(x));}}
    readonly ListView list=new SportListView{Dock=DockStyle.Fill,View=View.Details,CheckBoxes=true,FullRowSelect=true,HideSelection=false,MultiSelect=false,BorderStyle=BorderStyle.None};
    public ListView List=>list;
    readonly TextBox search=Ui.Text("",110); readonly Label summary=Ui.Label("",400);
    readonly HashSet<int> selected=new(); readonly HashSet<string> legacyNames=new(); readonly Dictionary<int,NamedOption> names=new();
    List<NamedOption> fresh=new();
    public NamedChecklist(string title,string refreshText,Func<IEnumerable<NamedOption>> read,IEnumerable<string> saved,Func<int,string> resolve,HashSet<int> sharedSelection=null):this(title,refreshText,read,saved,resolve,sharedSelection,null){}
    internal NamedChecklist(string title,string refreshText,Func<IEnumerable<NamedOption>> read,IEnumerable<string> saved,
                                   Func<int,string> resolve,HashSet<int> sharedSelection,Func<int,string> resolveCurrentCatalog,
                                   Action requestRefresh=null)
    {
        // A shared selection set is used as-is, so changes here are seen by every holder of that
        // set.
        source=read;lookup=resolve;currentCatalogName=resolveCurrentCatalog;selected=sharedSelection??new HashSet<int>();Dock=DockStyle.Fill;BackColor=Color.White;Padding=new Padding(14,10,14,10);
        // E.g. saved ["123","abc","0"] selects 123 and keeps "abc" and "0" as legacy names,
        // because 0 fails the id>0 test.
        foreach(var item in saved??Array.Empty<string>())
            if(int.TryParse(item,out int id)&&id>0)selected.Add(id);else if(!string.IsNullOrWhiteSpace(item))legacyNames.Add(item);
        // Preselected ids get placeholder rows marked unavailable until a refresh detects them.
        foreach(int id in selected)names[id]=new(id,lookup(id),"已选 · 等待读取",false);
        list.Columns.Add("中文名称",250);list.Columns.Add("当前情况",190);
        summary.Height=25;summary.AutoEllipsis=true;summary.Font=Sport.Small;
        // The refresh button runs requestRefresh when given, else a refresh that also reloads
        // catalog names; Clear empties both sets and raises SelectionChanged.
        var header=new SportStack(new Control[]{new Label{Text=title,Font=new("Microsoft YaHei UI",12,FontStyle.Bold),Height=29},
                               Ui.Row(Ui.Label("搜索",0),search,Ui.Button(refreshText,requestRefresh??new Action(RefreshItems),false),
                                     Ui.Button("清空",()=>{selected.Clear();legacyNames.Clear();Render();SelectionChanged?.Invoke();},false)),summary},2);
        Controls.Add(list);Controls.Add(header);
        search.TextChanged+=(_,_)=>Render();
        list.SizeChanged += delegate
        {
            if(list.ClientSize.Width > 40)
            {
                // E.g. a width of 400 gives 228 to the first column and 168 to the second, which
                // never drops below 70.
                list.Columns[0].Width = (int)(list.ClientSize.Width * 0.57);
                list.Columns[1].Width=Math.Max(70, list.ClientSize.Width-list.Columns[0].Width-4);
            }
        };
        list.ItemCheck += delegate(object _,ItemCheckEventArgs e)
        {
            // Checks raised while Render rebuilds the items are ignored.
            if(loading)return;int id=(int)list.Items[e.Index].Tag;
            // ItemCheck fires before the box changes, so the new state is read from e.NewValue.
            if(e.NewValue==CheckState.Checked)selected.Add(id);else selected.Remove(id);
            summary.Text=$"本次侦测 {fresh.Count} 种 · 已勾选 {selected.Count+legacyNames.Count} 种";
            SelectionChanged?.Invoke();
        };
        // The first load passes false, so remembered names are not replaced by catalog names.
        RefreshItems(false);
    }
    public void RefreshItems() { RefreshItems(true); }
    void RefreshItems(bool refreshCatalogNames)
    {
        // Drops ids of zero or below, keeps the first row per id and sorts by name.
        fresh=source().Where(x=>x.Id>0).GroupBy(x=>x.Id).Select(g=>g.First()).OrderBy(x=>x.Name).ToList();
        // A legacy name becomes selected only on an exact, case-sensitive match with a detected
        // row's name.
        foreach(var row in fresh){names[row.Id]=row;if(legacyNames.Remove(row.Name))selected.Add(row.Id);}
        // Only an explicit catalog refresh may replace remembered names.
        if(refreshCatalogNames && currentCatalogName!=null && selected.Count>0)
        {
            var selectedNow=fresh.Select(row=>row.Id).ToHashSet();
            foreach(int id in selected)
                if(!selectedNow.Contains(id))
                {
                    string title=currentCatalogName(id);
                    if(!string.IsNullOrWhiteSpace(title))names[id]=new(id,title,"已选 · 当前未侦测",false);
                }
        }
        Render();
    }
    public void SyncSelection() { Render(); }
    void Render()
    {
        loading=true;list.BeginUpdate();list.Items.Clear();
        // Selected ids with no detected row are listed after the detected ones.
        var missing=selected.Where(id=>fresh.All(x=>x.Id!=id)).Select(id=>new NamedOption(id,names.GetValueOrDefault(id)?.Name??lookup(id),"已选 · 当前未侦测",false));
        // Search is a case-insensitive substring match, and rows hidden by it stay selected.
        foreach(var row in fresh.Concat(missing).Where(x=>search.Text.Length==0||x.Name.Contains(search.Text,StringComparison.OrdinalIgnoreCase)))
        {
            var item=new ListViewItem(row.Name){Tag=row.Id,Checked=selected.Contains(row.Id),ForeColor=row.Available?Ui.Ink:Ui.Muted};
            item.ToolTipText=row.Name+" · "+row.Detail;item.SubItems.Add(row.Detail);list.Items.Add(item);
        }
        // The checked count includes legacy names that have no id yet.
        summary.Text=$"本次侦测 {fresh.Count} 种 · 已勾选 {selected.Count+legacyNames.Count} 种";list.EndUpdate();loading=false;
    }
}

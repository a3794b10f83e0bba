/*
 * Shows every .txt script under a chosen folder as a tree that mirrors its subfolders, filtered by
 * file name as the user types. Picking a folder rebuilds the tree and raises FolderChanged;
 * double-click or Enter on a file node raises OpenRequested with its full path.
 */
namespace NewAssistant;

internal sealed class ScriptLibraryPanel:UserControl
{string folder;
 readonly TreeView tree=new(){Dock=DockStyle.Fill,HideSelection=false,ShowNodeToolTips=true};
 readonly TextBox search=new(){Dock=DockStyle.Top,PlaceholderText="搜索脚本文件名"};readonly Label summary=new(){Dock=DockStyle.Bottom,Height=42,AutoEllipsis=true,Font=Sport.Small};
 internal event Action<string>? OpenRequested;internal event Action<string>? FolderChanged;
 internal ScriptLibraryPanel(string current)
 {Dock=DockStyle.Fill;folder=Directory.Exists(current)?current:Path.Combine(AppFiles.Data,"scripts");
  var choose=Ui.Button("选择目录",()=>{using var dialog=new FolderBrowserDialog{Description="选择古叶脚本目录（直接读取原TXT）",InitialDirectory=Directory.Exists(folder)?folder:AppFiles.Data};if(dialog.ShowDialog()==DialogResult.OK){folder=dialog.SelectedPath;RefreshFiles();FolderChanged?.Invoke(folder);}},false);choose.Width=96;
  var refresh=Ui.Button("刷新",RefreshFiles,false);refresh.Width=64;
  // The Fill tree is added first, so docking gives it whatever the top search box, the button row
  // and the bottom summary leave.
  var row=Ui.Row(choose,refresh);Controls.Add(tree);Controls.Add(search);Controls.Add(row);Controls.Add(summary);
  // Each keystroke in the search box rescans the folder from disk.
  search.TextChanged+=(_,_)=>RefreshFiles();tree.NodeMouseDoubleClick+=(_,e)=>Open(e.Node);
  tree.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Enter){Open(tree.SelectedNode);e.Handled=true;}};RefreshFiles();}
 /// <summary>
 /// Only file nodes carry a path in Tag; folder nodes and files deleted since the scan do nothing.
 /// </summary>
 void Open(TreeNode? node){if(node?.Tag is string file&&File.Exists(file))OpenRequested?.Invoke(file);}
 internal void RefreshFiles()
 {tree.BeginUpdate();
  try
  {tree.Nodes.Clear();if(!Directory.Exists(folder)){summary.Text="选择原有古叶脚本目录即可使用";return;}
   var directories=new Dictionary<string,TreeNode>(StringComparer.OrdinalIgnoreCase);int count=0;
   // Files are sorted case-insensitively before the name filter and the 5000-node cap, and sorting
   // reads the whole listing first, so an enumeration error is raised before any node is added.
   foreach(var file in Directory.EnumerateFiles(folder,"*.txt",SearchOption.AllDirectories).OrderBy(f=>f,StringComparer.OrdinalIgnoreCase).Where(f=>Path.GetFileName(f).Contains(search.Text,StringComparison.OrdinalIgnoreCase)).Take(5000))
   {var relative=Path.GetRelativePath(folder,file);var relativeFolder=Path.GetDirectoryName(relative)??"";
    // Folder nodes are keyed by relative path and created once, so a/b/x.txt makes or reuses a and
    // a\b before the file goes under b.
    TreeNode? parent=null;var key="";foreach(var part in relativeFolder.Split(Path.DirectorySeparatorChar,StringSplitOptions.RemoveEmptyEntries)){key=Path.Combine(key,part);if(!directories.TryGetValue(key,out var node)){node=new TreeNode(part);directories[key]=node;if(parent==null)tree.Nodes.Add(node);else parent.Nodes.Add(node);}parent=node;}
    var fileNode=new TreeNode(Path.GetFileName(file)){Tag=file,ToolTipText=relative};if(parent==null)tree.Nodes.Add(fileNode);else parent.Nodes.Add(fileNode);count++;}
   summary.Text=$"{count} 个TXT · 双击打开\n{folder}";if(search.Text.Length>0)tree.ExpandAll();
  }catch(Exception error){summary.Text="目录读取失败："+error.Message;}
  finally{tree.EndUpdate();}}
}

/*
 * Parses script text into a list of instructions, a label table and diagnostics, and resolves jump
 * targets against them at run time. Parse keeps going after a bad line, so one pass reports every
 * problem; each diagnostic carries its source line. Split cuts a line into command and arguments,
 * and ResolveAbsolute and Resolve turn line numbers, relative offsets or labels into indexes in
 * Code.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
namespace NewAssistant;
public sealed class ScriptDocument{public string Name="",Text="";public List<Instruction> Code=[];public Dictionary<string,int> Labels=new(StringComparer.Ordinal);public List<ScriptDiagnostic> Diagnostics=[];
 public static ScriptDocument Parse(string text,string name="未命名"){var d=new ScriptDocument{Name=name,Text=text};
  // The placeholder instruction stands in for the blocked line with no arguments, so the error
  // marks it and none of its parameters are kept.
  void BlockRawPacket(int line){d.Code.Add(new Instruction(line,"脚本发包",[],"脚本发包"));d.Diagnostics.Add(new ScriptDiagnostic(line,"错误","不支持脚本原始发包。请用已接通的明确指令重写，原始参数不会解析或执行。"));}
  // Strips a BOM and folds every line-ending style into '\n', so source line numbers stay the same
  // whichever endings the file used.
  var raw=text.TrimStart('\uFEFF').Replace("\r\r\n","\n").Replace("\r\n","\n").Replace('\r','\n').Split('\n');
  for(int i=0;i<raw.Length;i++){var s=raw[i].Trim();if(s.Length==0||s.StartsWith("//")||s.StartsWith(';')||s.StartsWith('-')||Regex.IsMatch(s,"^[-=]{3,}"))continue;
   // A label maps to the index of the next instruction that gets added; on a duplicate the first
   // one stays and an error is recorded.
   if((s.StartsWith('[')&&s.EndsWith(']'))||(s.StartsWith('【')&&s.EndsWith('】'))){var l=s[1..^1];if(!d.Labels.TryAdd(l,d.Code.Count))d.Diagnostics.Add(new(i+1,"错误","标签重复："+l));continue;}
   // Raw-packet commands are caught from the text before the first slash, ahead of Split, so an
   // unclosed quote cannot keep such a line out of the check.
   var slash=s.IndexOf('/');if(CommandRouter.IsRawPacketCommand((slash<0?s:s[..slash]).Trim())){BlockRawPacket(i+1);continue;}
   // A line Split rejects becomes a diagnostic and adds no instruction.
   string[] p;try{p=Split(s);}catch(Exception e){d.Diagnostics.Add(new(i+1,"错误",e.Message));continue;}var c=p[0].Trim();if(CommandRouter.IsRawPacketCommand(c)){BlockRawPacket(i+1);continue;}if(CommandRouter.Aliases.TryGetValue(c,out var canonical)){d.Diagnostics.Add(new(i+1,"提示",c+" 按别名解析为 "+canonical));c=canonical;}
   d.Code.Add(new(i+1,c,p.Skip(1).ToArray(),s));
   if(CommandRouter.Removed(c)&&!LegacyScriptCommands.SafeDisabled(c,p.Skip(1).ToArray()))d.Diagnostics.Add(new(i+1,"错误","功能已取消："+c));
   // Validate reads d.Code[^1], so the instruction has to be added first.
   if(!CommandRouter.Known(c)&&!LegacyScriptCommands.Known(c))d.Diagnostics.Add(new(i+1,"错误","尚未适配的古叶命令："+c));d.Diagnostics.AddRange(LegacyScriptCommands.Validate(d.Code[^1]));if(CommandRouter.Deferred(c)&&!LegacyScriptCommands.SafeDisabled(c,p.Skip(1).ToArray()))d.Diagnostics.Add(new(i+1,"暂缓","登录或角色切换功能按要求暂缓"));}
  // Targets holding # or < are left unchecked here.
  foreach(var x in d.Code)if(x.Name is "标记跳转" or "标记调用" or "临时跳转" or "跳到标记"){var l=x.Args.FirstOrDefault()?.Trim('[',']','【','】');if(l is not null&&!l.Contains('#')&&!l.Contains('<')&&!d.Labels.ContainsKey(l))d.Diagnostics.Add(new(x.Line,"错误","未定义标签："+l));}
  LegacySyntax.ValidateBranches(d);
  return d;}
 public int ResolveAbsolute(string target,int current){if(!int.TryParse(target,out var line))return Resolve(target,current);if(line<1)throw new InvalidDataException("脚本绝对行号必须从1开始");var absolute=Code.FindIndex(i=>i.Line>=line);if(absolute>=0)return absolute;throw new InvalidDataException("行号超出文件："+target);}
 public static string[] Split(string line){var result=new List<string>();var sb=new StringBuilder();var nesting=new Stack<char>();char quote='\0';
  for(int i=0;i<line.Length;i++){char ch=line[i];
   if(quote!='\0'){if(ch=='\\'&&i+1<line.Length&&line[i+1]==quote){sb.Append(quote);i++;continue;}if(ch==quote){quote='\0';continue;}sb.Append(ch);continue;}
   if((ch=='"'||ch=='\'')&&sb.Length==0){quote=ch;continue;}
   // '<' opens a group only when followed by a non-space character other than '/' or '=' and a '>'
   // comes later, so <= and a lone < do not stop splitting.
   if(ch=='['||ch=='【'){nesting.Push(ch);}else if(ch=='<'&&i+1<line.Length&&line[i+1]!='/'&&line[i+1]!='='&&!char.IsWhiteSpace(line[i+1])&&line.IndexOf('>',i+1)>i){nesting.Push(ch);}
   else if(nesting.Count>0&&((ch==']'&&nesting.Peek()=='[')||(ch=='】'&&nesting.Peek()=='【')||(ch=='>'&&nesting.Peek()=='<')))nesting.Pop();
   // Only a slash outside every group ends a field; [a/b] stays one argument, brackets included.
   if(ch=='/'&&nesting.Count==0){result.Add(sb.ToString());sb.Clear();continue;}sb.Append(ch);}
  if(quote!='\0')throw new InvalidDataException("引号没有闭合");result.Add(sb.ToString());return result.ToArray();}
 public int Resolve(string target,int current){target=target.Trim();
  if(int.TryParse(LegacyScriptCommands.NumericArgument(target),NumberStyles.Integer,CultureInfo.InvariantCulture,out var offset)){var absolute=(current<Code.Count?(long)Code[current].Line:0)+offset;var index=absolute<1?-1:Code.FindIndex(x=>x.Line>=absolute);if(index<0)throw new InvalidDataException("跳转超出文件："+target);return index;}
  target=target.Trim('[',']','【','】');if(!Labels.TryGetValue(target,out var idx))throw new InvalidDataException("标签不存在："+target);return idx;}}

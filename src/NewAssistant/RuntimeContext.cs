/*
 * Holds what one script or module step works against (adapter, snapshot, config, log, token) and
 * sends game actions through a policy check before the adapter. Entity, skill and item lookups
 * read only the current Snapshot.
 */
using System.Globalization;
using System.Text.RegularExpressions;
namespace NewAssistant;
public sealed class RuntimeContext{public required IGameAdapter Adapter;public required Snapshot State;public required AssistantConfig Config;public required Action<string> Log;public CancellationToken Token;
 public Action<ModuleId,bool>? ToggleModule;public Func<ModuleId,bool>? ModuleStopped;public Func<ModuleId,bool>? ModuleActive;public Func<string,string[],string,ActionResult>? Dispatch;public Action<AssistantConfig>? ApplyConfig;
 /// <summary>
 /// Cancellation is checked first, then PvePolicy; a non-null policy result is returned and nothing
 /// is sent. When Dispatch is set it takes the whole call, with no support check and no log line.
 /// </summary>
 public ActionResult Send(string kind,string[] args,string origin=""){Token.ThrowIfCancellationRequested();
  var policy=PvePolicy.Check(new(kind,args,State.Session,0,origin,State.MapId),State,Adapter.IsReplay);if(policy!=null)return policy;
  if(Dispatch!=null)return Dispatch(kind,args,origin);if(!Adapter.Supports(kind))return ActionResult.Missing("当前适配尚缺 "+kind+"；没有执行");
  // Execute gets Environment.TickCount64 plus 1000 where the policy check got 0, and each executed
  // result is logged with its origin.
  var result=Adapter.Execute(new(kind,args,State.Session,Environment.TickCount64+1000,origin,State.MapId),Token);Log($"{origin} {kind} → {result.Code} · {result.Message}");return result;}
 public ActionResult Send(string kind,params string[] args)=>Send(kind,args,"");
 /// <summary>
 /// Picks only live entities of the given kind (any kind when null) that pass Match, nearest to the
 /// role first.
 /// </summary>
 public Entity? FindEntity(string name,string? kind=null)=>State.Entities.Where(e=>(kind==null||e.Kind==kind)&&!e.Dead&&Match(e.Name,name,e.Id,e.TemplateId)).OrderBy(e=>e.Position.Distance(State.Position)).FirstOrDefault();
 /// <summary>
 /// A blank pattern matches everything, and a whole-number pattern is compared only with id and
 /// template id, never with the name.
 /// </summary>
 public static bool Match(string name,string pattern,int id=0,int templateId=0){if(string.IsNullOrWhiteSpace(pattern))return true;if(int.TryParse(pattern,out var number))return number==id||number==templateId;
  // Brackets mean exact equality; a pattern without wildcards becomes a substring test, so 狼 is
  // tried as *狼* and matches 灰狼王.
  var exactBracketed=pattern.StartsWith('[')&&pattern.EndsWith(']');pattern=pattern.Trim('[',']');if(exactBracketed)return name==pattern;if(!pattern.Contains('*')&&!pattern.Contains('?'))pattern="*"+pattern+"*";
  return Regex.IsMatch(name??"","^"+Regex.Escape(pattern).Replace("\\*",".*").Replace("\\?",".")+"$",RegexOptions.Singleline,TimeSpan.FromMilliseconds(100));}
 /// <summary>
 /// A number selects by id, a name by full or base name; two or more learned hits throw instead of
 /// picking one.
 /// </summary>
 public Ability? Skill(string name){var matches=State.Skills.Where(s=>s.Learned&&(int.TryParse(name,out var id)?s.Id==id:s.Name==name||SkillCatalog.BaseName(s.Name)==name)).ToList();
  if(matches.Count>1)throw new InvalidDataException("同名技能请使用符文颜色昵称或明确ID："+name);return matches.FirstOrDefault();}
 public Item? Item(string name)=>State.Items.FirstOrDefault(s=>s.Count>0&&(int.TryParse(name,out var id)?s.Id==id:s.Name==name));
 /// <summary>
 /// Invariant culture keeps '.' as the decimal mark on any locale.
 /// </summary>
 public static string Number(double n)=>n.ToString(CultureInfo.InvariantCulture);}

/*
 * Binds one game client process, or a replay, and runs per-module automation pages, crafting and
 * one-off actions against it. Binding, mode changes and module starts are queued as actions that
 * ReadLoop runs one at a time, and the same loop refreshes the shared Snapshot under snapshotSync.
 * Each Page has its own long-running PageLoop that reacts to Epoch changes and Enabled flags set
 * under the page's Gate, while GuardLoop clears player targets whenever Fight or Scripts is
 * enabled. All game access goes through WithAdapter under the adapterGate read lock, and
 * ReplaceAdapter or CloseBinding take the write lock to swap the adapter and its lease together.
 * Dispose cancels the shared life token, waits for workers and tracked manual operations, then
 * closes the binding.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Linq;
namespace NewAssistant;

public sealed class SessionRuntime:IDisposable{
 /// <summary>
 /// Owner id passed to UseOwner and CancelPeriodicQueued so queued crafting UI work can be
 /// cancelled apart from single actions (-1), the guard (-100) and page stop-moves (-10 minus the
 /// page id).
 /// </summary>
 private const int CraftingOwner=-2;
 private readonly object craftingGate=new();
 private CancellationTokenSource? craftingToken;
 private Task? craftingTask;
 /// <summary>
 /// Read under craftingGate so it sees the task assigned in RunCraftingAsync; false both before any
 /// run and after the last one completes.
 /// </summary>
 internal bool CraftingActive{get{lock(craftingGate)return craftingTask is{IsCompleted:false};}}
 /// <summary>
 /// The token is checked before authorization; only a LiveAdapter can read crafting, any other
 /// adapter raises NotSupportedException, and a missing adapter raises WithAdapter's IOException.
 /// </summary>
 internal Task<CraftingSample> ReadCraftingAsync(CancellationToken token)=>Task.Run(()=>{
  token.ThrowIfCancellationRequested();RequireAuthorization();
  return WithAdapter(a=>a is LiveAdapter live?live.ReadCrafting():throw new NotSupportedException("请先绑定支持装备功能的x64角色"));},token);
 /// <summary>
 /// Preconditions run in order: authorization, Live mode, not V1199 role-only, Fight and Scripts
 /// both stopped; the lock then allows only one unfinished crafting task at a time.
 /// </summary>
 internal Task RunCraftingAsync(string kind,CraftSettings settings,Action<string>status,Action<Guid,int,string>? progress=null){
  RequireAuthorization();
  if(Mode!=RunMode.Live)throw new InvalidOperationException("请先切换客户端执行模式");
  if(V1199RoleOnly)throw new NotSupportedException("当前客户端装备操作尚未接入");
  if(IsActive(ModuleId.Fight)||IsActive(ModuleId.Scripts))throw new InvalidOperationException("请先停止自动挂机与脚本，再执行装备工作区");
  lock(craftingGate){
   if(craftingTask is{IsCompleted:false})throw new InvalidOperationException("装备工作区已有操作正在执行");
   // The previous source belongs to a task already known to be complete, so disposing it cannot
   // cancel running work.
   craftingToken?.Dispose();
   // Linked to life so Dispose's life.Cancel also stops a running crafting operation.
   craftingToken=CancellationTokenSource.CreateLinkedTokenSource(life.Token);
   var token=craftingToken.Token;
   var options=AppFiles.Clone(settings);
   var backend=new RuntimeCraftBackend(this);
   // The task handles its own cancellation and errors by reporting through status and Log, so
   // awaiting it normally completes without throwing unless the token was cancelled before the
   // delegate started.
   craftingTask=Task.Run(async()=>{
    try{await new CraftingRunner(backend,a=>{Log("装备工作区 · "+a);status(a);},progress).Run(kind,options,token);}
    catch(OperationCanceledException){status("已停止");Log("装备工作区已停止");}
    catch(Exception ex){status($"{kind}停止："+ex.Message);Log("装备工作区 · "+ex.Message);}},token);
   // Tracked so Dispose waits for this run before closing the binding.
   TrackManual(craftingTask);
   return craftingTask;}}
 /// <summary>
 /// Cancels the current crafting token, doing nothing when none exists, and for a real non-V1199
 /// process also drops UI invocations queued under CraftingOwner.
 /// </summary>
 internal void StopCrafting(){
  lock(craftingGate)craftingToken?.Cancel();
  if(BoundPid>0&&!V1199RoleOnly)DragonLauncher.AssistantUiInvocation.CancelPeriodicQueued(BoundPid,CraftingOwner);
 }
 internal bool HasFightRecordingTransitions=>!fightRecordingTransitions.IsEmpty;
 /// <summary>
 /// Crafting or any enabled page other than Fight; BeginOperationRecording refuses to start while
 /// this is true.
 /// </summary>
 internal bool ActiveExceptFight=>CraftingActive||pages.Values.Any(p=>p.Enabled&&p.Id!=ModuleId.Fight);
 /// <summary>
 /// Empties the queue in FIFO order; a transition enqueued during the drain lands either in this
 /// result or the next one.
 /// </summary>
 internal FightRecordingTransition[] DrainFightRecordingTransitions(){
  var values=new List<FightRecordingTransition>();
  while(fightRecordingTransitions.TryDequeue(out var value))values.Add(value);
  return values.ToArray();
 }
 public event Action<string>? Logged;
 public string Status{get;private set;}="尚未绑定";
 /// <summary>
 /// Unbound wins first, then the V1199 role-only label regardless of Mode, then the label for the
 /// current Mode.
 /// </summary>
 public string AdapterName=>hasBinding?V1199RoleOnly?"V1199 角色读取／原生挂机":Mode switch
 {RunMode.Replay=>"离线演练",RunMode.Observe=>"只读观察",_=>"客户端执行"}:"未绑定";
 public int BoundPid{get;private set;}
 public RunMode Mode{get;private set;}
 public bool HasBinding=>hasBinding;
 internal bool V1199RoleOnly=>localV1199Role is not null;
 internal void RequestV1199Radar(bool requested)=>v1199RadarRequested=requested;
 // The 游戏文件 root of the bound client, or "" when none is bound.
 internal string BoundGameRoot=>hasBinding?boundRoot:"";
 /// <summary>
 /// Empty until the loop counter is above zero; the total is appended only when LoopProgress knows
 /// one.
 /// </summary>
 public string ScriptLoopStatus=>script.LoopProgress is{Current:>0}p?"当前已循环第 "+p.Current+" 次"+(p.Total is{} total?" / 共 "+total+" 次":""):"";
 public string ScriptStatus=>script.Status;
 public int ScriptLine=>script.CurrentLine;
 /// <summary>
 /// Returns an empty Snapshot when authorization is revoked; otherwise a clone taken under
 /// snapshotSync, so ReadLoop replacing current cannot change what the caller holds.
 /// </summary>
 public Snapshot Current{get{if(authorized?.Invoke()==false)return new();lock(snapshotSync)return AppFiles.Clone(current);}}
 internal UiRoleSnapshot ReadRoleForUi(){
  if(authorized?.Invoke()==false)return UiRoleSnapshot.Empty;
  // All fields come from one lock hold so HP, position and map belong to the same read; the last
  // two flags tell whether Mp and Chi appear in Known.
  lock(snapshotSync)return new(current.Connected,current.Pid,current.Session,current.RoleId,current.Name,current.MapId,
   current.Position,current.Hp,current.MaxHp,current.Mp,current.MaxMp,current.Chi,current.TargetId,current.AtMs,
   current.MapName,current.Known.Contains(nameof(current.Mp)),current.Known.Contains(nameof(current.Chi)));
 }
 internal ScriptRecordingState ReadRecordingState(){
  // Empty when unauthorized or in V1199 role-only mode; in Live mode the result also drains the
  // LiveAdapter's captured requests and carries the observed snapshot, other modes return only the
  // state built from the snapshot.
  if(authorized?.Invoke()==false||V1199RoleOnly)return ScriptRecordingState.Empty;
  Snapshot snapshot;
  lock(snapshotSync)snapshot=AppFiles.Clone(current);
  var state=ScriptRecordingState.From(snapshot,Mode==RunMode.Replay);
  return Mode==RunMode.Live?state with{Operations=WithAdapter(a=>a is LiveAdapter live?live.DrainOperationRecording():Array.Empty<CapturedClientRequest>()),Observed=snapshot}:state;
 }
 internal void BeginOperationRecording(){
  RequireAuthorization();
  // Refused while crafting or any non-Fight page runs, because their actions would mix into the
  // recording.
  if(ActiveExceptFight)throw new InvalidOperationException("请先停止挂机以外的运行分页再录制");
  // Drops transitions left over from an earlier recording.
  while(fightRecordingTransitions.TryDequeue(out _)){}
  // A replay adapter accepts the start without recording anything; any other adapter that is not a
  // LiveAdapter throws, leaving operationRecordingActive unset.
  WithAdapter(a=>{if(a is LiveAdapter live)live.BeginOperationRecording();else if(!a.IsReplay)throw new NotSupportedException("此客户端尚未接通操作事件录制");return true;});
  operationRecordingActive=true;
  // When Fight is already running, the recording opens with an enabled transition so its Fight
  // state is known from the start.
  if(IsActive(ModuleId.Fight))RecordFightTransition(true);
 }
 internal void EndOperationRecording(){
  // Cleared first so RecordFightTransition stops enqueueing; only a read lock is needed because
  // the adapter itself is not replaced.
  operationRecordingActive=false;
  adapterGate.EnterReadLock();
  try{if(adapter is LiveAdapter live)live.EndOperationRecording();}
  finally{adapterGate.ExitReadLock();}
 }
 internal void PulseOperationRecording(){
  // No-op unless recording; unlike EndOperationRecording it goes through WithAdapter, so a missing
  // adapter throws IOException here.
  if(!operationRecordingActive)return;
  RequireAuthorization();
  WithAdapter(a=>{if(a is LiveAdapter live)live.PulseOperationRecording();return true;});
 }
 internal bool OperationRecordingActive=>operationRecordingActive;
 public bool Active=>pages.Values.Any(x=>x.Enabled);
 /// <summary>
 /// pages holds every defined ModuleId, so the indexer finds any valid module.
 /// </summary>
 public bool IsActive(ModuleId m)=>pages[m].Enabled;
 public string ModuleStatus(ModuleId m)=>pages[m].Status;
 internal V1199Potion? SelectV1199Medicine(int key)
 {
  RequireAuthorization();
  // Returns null when the adapter is not a V1199RoleAdapter; like the other V1199 queries below,
  // it throws IOException when no adapter is open.
  return WithAdapter(a=>a is V1199RoleAdapter v?v.ObserveMedicine(key).Potion:null);
 }
 internal V1199TargetInspection InspectV1199Target()
 {
  RequireAuthorization();
  // Non-V1199 adapters get an Unknown inspection with zero id and empty name instead of null.
  return WithAdapter(a=>a is V1199RoleAdapter v?v.InspectTarget():new(V1199TargetKind.Unknown,0,"",null,null));
 }
 internal V1199MonsterSurvey? SurveyV1199Monsters()
 {
  RequireAuthorization();
  return WithAdapter(a=>a is V1199RoleAdapter v?v.SurveyMonsters():null);
 }
 internal V1199PickupSurvey? SurveyV1199Pickup()
 {
  RequireAuthorization();
  return WithAdapter(a=>a is V1199RoleAdapter v?v.SurveyPickup():null);
 }
 internal V1199FollowSelection[] ReadV1199Teammates()
 {
  RequireAuthorization();
  return WithAdapter(a=>a is V1199RoleAdapter v
   ?v.ObserveFollow().Rows.Select(row=>new V1199FollowSelection(row.RoleId,row.Name)).ToArray()
   :Array.Empty<V1199FollowSelection>());
 }
 internal void RequestV1199Follow(V1199FollowSelection selection)
 {
  // The intent is captured at call time; the queued action discards itself if StopModule bumped
  // IntentVersion in the meantime.
  var page=pages[ModuleId.Follow];
  var intent=page.IntentVersion;
  queue.Enqueue(()=>{
   RequireAuthorization();
   // Runs later on ReadLoop, so these checks see the binding as it is then; a throw becomes the
   // runtime Status through ReadLoop's catch.
   if(!V1199RoleOnly||!hasBinding||selection is not{RoleId:>0}||string.IsNullOrWhiteSpace(selection.Name))
    throw new InvalidOperationException("请先绑定 V1199 并选择已核对的队员");
   var team=WithAdapter(a=>a is V1199RoleAdapter v?v.ObserveFollow(selection.RoleId):null);
   // The team is read again for the selected role and must contain the exact RoleId and Name pair,
   // so a choice from a stale list is rejected.
   if(team?.Team is null||!team.Rows.Any(row=>row.RoleId==selection.RoleId&&row.Name==selection.Name))
    throw new InvalidOperationException("请打开原版队伍名单并重新读取队员");
   lock(page.Gate){
    if(page.IntentVersion!=intent)return;
    // The old token is cancelled before disposal so any in-flight work stops; the Epoch bump makes
    // PageLoop build a new follow cycle from NativeFollow.
    page.Token.Cancel();page.Token.Dispose();page.Token=new();
    page.NativeFollow=new(selection,team.Session,team.MapId);
    page.Epoch++;
    page.Enabled=true;
    page.Status="等待绑定的游戏窗口切到前台";
   }
  });
 }
 private readonly object configSync=new();
 private readonly ConcurrentQueue<Action> queue=new();
 private readonly CancellationTokenSource life=new();
 private readonly ConcurrentQueue<FightRecordingTransition> fightRecordingTransitions=new();
 /// <summary>
 /// Used as a concurrent set of running manual tasks; the bool value carries no meaning.
 /// </summary>
 private readonly ConcurrentDictionary<Task,bool> manualOperations=new();
 /// <summary>Dispose waits for a manual operation that is still running; a finished one leaves the set.</summary>
 private void TrackManual(Task task){manualOperations[task]=true;task.ContinueWith(done=>manualOperations.TryRemove(done,out _));}
 private readonly object snapshotSync=new(),logSync=new();
 private readonly ReaderWriterLockSlim adapterGate=new();
 /// <summary>
 /// One Page per ModuleId is created eagerly, before the constructor starts their workers.
 /// </summary>
 private readonly Dictionary<ModuleId,Page>pages=Enum.GetValues<ModuleId>().ToDictionary(x=>x,x=>new Page(x));
 private readonly RetryGate readRetry=new(2000);
 private readonly ScriptEngine script=new();
 private Snapshot current=new();
 private string boundIdentity="";
 private string boundRoot="";
 private string lastReadError="";
 /// <summary>
 /// Holds (int)ModuleId of the page whose last Move succeeded, or -1; a page may stop movement only
 /// after reclaiming it with CompareExchange.
 /// </summary>
 private int movementOwner=-1;
 /// <summary>
 /// Non-null exactly when the binding is a V1199 role; volatile because page threads read it.
 /// </summary>
 private volatile V1199RoleIdentity? localV1199Role;
 private volatile bool v1199RadarRequested;
 private IGameAdapter? adapter;
 private AssistantConfig config;
 private readonly Task reader;
 private readonly Task guardian;
 private readonly Func<int,RunMode,string,IGameAdapter> factory;
 private readonly Func<int,string> identity;
 private readonly Func<long> clock;
 private readonly Func<bool>? authorized;
 private readonly bool nativePathAvailable;
 private readonly bool usesProcessLease;
 private GameBindingLease? bindingLease;
 private volatile BoundProcess? activeProcess;
 private volatile bool hasBinding;
 /// <summary>
 /// Set once from 0 to 1 by Dispose; RequireOpenRuntime refuses work after that.
 /// </summary>
 private int disposalStarted;
 private volatile bool operationRecordingActive;
 private volatile RoleSettingsIdentity? settingsRole;
 private volatile bool requireRoleSettings;
 private SessionRuntime(AssistantConfig c,StarAccount? account,Func<int,RunMode,string,IGameAdapter>?adapterFactory,Func<int,string>?processIdentity,Func<long>?monotonicClock,Func<bool>? isAuthorized){
  authorized=isAuthorized;
  // An account turns on the role-settings requirement, native client modes and process leases
  // together.
  requireRoleSettings=account is not null;
  nativePathAvailable=account is not null||adapterFactory is not null;
  usesProcessLease=account is not null;
  config=AppFiles.Clone(c);
  // With no factory, Replay gets a ReplayAdapter and other modes a LiveAdapter whose last argument
  // is true only in Live mode.
  factory=adapterFactory??((p,m,r)=>m==RunMode.Replay?new ReplayAdapter():new LiveAdapter(account!,p,r,m==RunMode.Live));
  // Default identity is the process start time in UTC ticks plus the main module path joined by
  // "|", so a reused PID with a different start time no longer matches the bound identity.
  identity=processIdentity??(p=>{using var pr=Process.GetProcessById(p);return pr.StartTime.ToUniversalTime().Ticks+"|"+pr.MainModule?.FileName;});
  clock=monotonicClock??(()=>Environment.TickCount64);
  reader=Task.Run(ReadLoop);
  // GuardLoop and PageLoop block on WaitOne, so LongRunning gives them dedicated threads rather
  // than pool threads.
  guardian=Task.Factory.StartNew(GuardLoop,CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
  foreach(var p in pages.Values)p.Worker=Task.Factory.StartNew(()=>PageLoop(p),CancellationToken.None,TaskCreationOptions.LongRunning,TaskScheduler.Default);
 }
 /// <summary>
 /// Authorization follows account.HasGrant on every check, so a revoked grant takes effect without
 /// rebinding.
 /// </summary>
 internal SessionRuntime(AssistantConfig c,StarAccount account):this(c,account,null,null,null,()=>account.HasGrant){}
 public SessionRuntime(AssistantConfig c,Func<int,RunMode,string,IGameAdapter>? adapterFactory=null,Func<int,string>? processIdentity=null,Func<long>? monotonicClock=null,Func<bool>? isAuthorized=null):this(c,null,adapterFactory,processIdentity,monotonicClock,isAuthorized){}
 private AssistantConfig ConfigSnapshot(){lock(configSync)return AppFiles.Clone(config);}
 /// <summary>
 /// TickMs is clamped to 100..2000 ms; for example 50 becomes 100 and 5000 becomes 2000.
 /// </summary>
 private int PollDelay(){lock(configSync)return Math.Clamp(config.TickMs,100,2000);}
 private void ApplyConfig(AssistantConfig c){lock(configSync)config=AppFiles.Clone(c);}
 public void Configure(AssistantConfig c)
 {
  var medicinePlanChanged=false;
  // The old and new medicine settings are compared with != inside the same lock that replaces
  // config, so no other update can slip between them.
  lock(configSync){medicinePlanChanged=config.V1199Medicine!=c.V1199Medicine;config=AppFiles.Clone(c);}
  // A running V1199 protection page holds the medicine settings captured at start, so a changed
  // plan stops it instead of letting it use the old item.
  if(V1199RoleOnly&&medicinePlanChanged&&IsActive(ModuleId.Protection))
  {
   StopModule(ModuleId.Protection);
   Log("已保存新版用药设置，请重新启动保护反应");
  }
  else Log("设置已保存；绑定与各分页运行状态保留");
 }
 /// <summary>
 /// The read lock lets pages share the adapter while ReplaceAdapter and CloseBinding wait; nesting
 /// WithAdapter or taking the write lock inside action throws LockRecursionException under
 /// ReaderWriterLockSlim's default no-recursion policy.
 /// </summary>
 private T WithAdapter<T>(Func<IGameAdapter,T>action)
 {
  adapterGate.EnterReadLock();
  try{return adapter is null?throw new IOException("角色适配尚未就绪，等待重试"):action(adapter);}
  finally{adapterGate.ExitReadLock();}
 }
 private void ReplaceAdapter(Action change)
 {
  adapterGate.EnterWriteLock();
  // Recording is turned off because its captures belong to the old adapter; if OpenLocked throws,
  // adapter stays null and ReadLoop's TryOpen retries on later passes.
  try{RequireOpenRuntime();operationRecordingActive=false;adapter?.Dispose();adapter=null;change();OpenLocked();}
  finally{adapterGate.ExitWriteLock();}
 }
 private void OpenLocked()
 {
  // Callers hold the write lock; this is a no-op when unbound or already open.
  if(!hasBinding||adapter is not null)return;
  RequireOpenRuntime();
  RequireModeAuthorization(Mode);
  if(localV1199Role is{} localRole)
  {
   // A V1199 role opens only in Observe mode with a lease held.
   if(Mode!=RunMode.Observe||bindingLease is null)throw new IOException("请重新绑定 V1199 角色");
   adapter=new V1199RoleAdapter(localRole,()=>v1199RadarRequested);
   return;
  }
  if(Mode!=RunMode.Replay)
  {
   if(usesProcessLease&&bindingLease is null)throw new IOException("请重新绑定角色以确认该窗口的使用权。");
   // A PID reused by another process fails here while the binding fields stay, so the user must
   // rebind rather than attach to a different window.
   if(!string.Equals(identity(BoundPid),boundIdentity,StringComparison.OrdinalIgnoreCase))throw new IOException("绑定进程身份已改变，绑定保留，请手动选择角色");
  }
  adapter=factory(BoundPid,Mode,boundRoot);
 }
 private void RequireOpenRuntime()
 {
  if(Volatile.Read(ref disposalStarted)!=0)throw new ObjectDisposedException(nameof(SessionRuntime));
 }
 internal bool MatchesBoundProcess(int pid,long startedAt)
 {
  var bound=activeProcess;
  return bound is not null&&bound.Pid==pid&&bound.StartedAt==startedAt;
 }
 private GameBindingLease? ReserveTarget(int pid,RunMode mode,string selected,bool roleOnly=false)
 {
  // By operator precedence this reads (no leases and not role-only) or Replay; in those cases no
  // lease is taken.
  if(!usesProcessLease&&!roleOnly||mode==RunMode.Replay)return null;
  // Returning null here means the current matching lease stays in use.
  if(bindingLease?.Matches(pid,selected)==true)return null;
  return GameBindingLease.Acquire(pid,GameBindingLease.ParseStartTime(selected));
 }
 private void InstallTargetLease(ref GameBindingLease? replacement,int pid,string selected)
 {
  // A null replacement while the existing lease matches pid and identity keeps that lease
  // unchanged.
  if(replacement is null&&pid>0&&(bindingLease?.Matches(pid,selected)??false))return;
  activeProcess=null;
  var previous=bindingLease;
  // Movement ownership belonged to the old window, so a lease change resets it to -1.
  if(usesProcessLease&&!ReferenceEquals(previous,replacement))Interlocked.Exchange(ref movementOwner,-1);
  // The caller's reference is nulled so its finally block does not dispose the lease just
  // installed.
  bindingLease=replacement;replacement=null;
  previous?.Dispose();
 }
 private void PublishBoundProcess()
  =>activeProcess=hasBinding&&Mode!=RunMode.Replay&&bindingLease is not null?new(bindingLease.Pid,bindingLease.StartedAt):null;
 private void TryOpen()
 {
  // Fast path that skips the write lock when an adapter is already open.
  if(adapter is not null)return;
  adapterGate.EnterWriteLock();
  try{OpenLocked();}finally{adapterGate.ExitWriteLock();}
 }
 /// <summary>
 /// Runs later on ReadLoop; failures appear only as Status and in the log.
 /// </summary>
 public void Bind(int pid,RunMode mode,string root)=>queue.Enqueue(()=>BindCore(pid,mode,root,null));
 internal void BindSelected(ClientProcessChoice choice,RunMode mode)
 {
  // Checked on the caller's thread so an unsupported client is refused immediately.
  if(!choice.CanBind)throw new InvalidOperationException("该客户端版本尚无角色读取支援");
  queue.Enqueue(()=>BindCore(choice.Pid,mode,choice.Root,choice));
 }
 private void BindCore
  (int pid,RunMode mode,string root,ClientProcessChoice? expected)
 {
  // V1199 role choices always bind in Observe, whatever mode was requested.
  if(expected?.LocalV1199Role is not null)mode=RunMode.Observe;
  RequireOpenRuntime();
  RequireModeAuthorization(mode);
  // A V1199 role uses the choice's own Identity, a positive pid reads the live identity, and pid 0
  // is "replay"; comparing it with the choice catches a client that changed since listing.
  var selected=expected?.LocalV1199Role is not null?expected.Identity:pid>0?identity(pid):"replay";
  if(expected is not null&&!string.Equals(expected.Identity,selected,StringComparison.OrdinalIgnoreCase))
   throw new IOException("客户端已变更，请重新刷新角色。");
  var localRole=expected?.LocalV1199Role;
  // The lease is reserved before anything is stopped, so a failed reservation leaves the current
  // binding running.
  var pending=ReserveTarget(pid,mode,selected,localRole is not null);
  try
  {
   if(expected is not null)
   {
    ClientRoleDiscovery.VerifySelectedRole(expected,()=>authorized?.Invoke()??true);
    // Selecting the exact target that is already bound returns without stopping pages or reopening
    // the adapter.
    if(hasBinding&&BoundPid==pid&&Mode==mode&&localV1199Role==localRole
     &&string.Equals(boundIdentity,selected,StringComparison.OrdinalIgnoreCase))return;
   }
   // The checks repeat after role verification so a disposal or authorization loss during it stops
   // the bind; StopAllCore then bumps every page's intent before the switch.
   RequireOpenRuntime();RequireModeAuthorization(mode);StopAllCore();
   ReplaceAdapter(()=>
   {
    InstallTargetLease(ref pending,pid,selected);
    localV1199Role=localRole;
    BoundPid=pid;Mode=mode;boundIdentity=selected;boundRoot=root;hasBinding=true;readRetry.Reset();
    // A fresh snapshot keeps pages from acting on the previous process's data until ReadLoop reads
    // the new one.
    lock(snapshotSync)current=new();
    PublishBoundProcess();
   });
   Log("绑定记录已建立："+AdapterName+" PID "+BoundPid);
  }finally
  {
   // pending is non-null only if it was never installed, so a failed bind releases the lease it
   // reserved.
   pending?.Dispose();
  }
 }
 public void SetMode(RunMode mode)=>queue.Enqueue(()=>
 {
  // Leaving the mode unchanged or having no binding makes this a no-op.
  if(!hasBinding||mode==Mode)return;
  if(V1199RoleOnly)throw new InvalidOperationException("V1199 当前仅支持只读角色绑定");
  RequireOpenRuntime();
  RequireModeAuthorization(mode);
  if(mode!=RunMode.Replay)
  {
   // A replay binding has BoundPid 0 and cannot become a client mode without a real bind.
   if(BoundPid==0)throw new InvalidOperationException("当前绑定为演练；请手动选择实际角色进行绑定");
   if(!string.Equals(identity(BoundPid),boundIdentity,StringComparison.OrdinalIgnoreCase))throw new IOException("绑定进程身份已改变，请手动选择角色");
  }
  var pending=ReserveTarget(BoundPid,mode,boundIdentity);
  try
  {
   // CancelWork(false) cancels page tokens but keeps Enabled, so pages resume under the new mode.
   CancelWork(false);
   // RenewPages runs even when ReplaceAdapter throws, giving every page a fresh token and Epoch;
   // clearing Connected and Known makes pages wait for a new read.
   try{ReplaceAdapter(()=>{InstallTargetLease(ref pending,BoundPid,boundIdentity);Mode=mode;readRetry.Reset();lock(snapshotSync){current.Connected=false;current.Known.Clear();}PublishBoundProcess();});}
   finally{RenewPages();}
   Log("模式已切换；绑定与分页启用状态保留");
  }finally
  {
   pending?.Dispose();
  }
 });
 private void RenewPages()
 {
  foreach(var p in pages.Values)
  {
   lock(p.Gate)
   {
    // Replaces tokens cancelled by CancelWork without touching Enabled; the Epoch bump makes each
    // PageLoop rebuild its per-epoch state.
    p.Token.Dispose();p.Token=new();p.Epoch++;
   }
  }
 }
 public void Unbind()
 {
  // Work stops at once on the caller's thread; the binding itself closes later on ReadLoop.
  EmergencyStop();
  queue.Enqueue(()=>{CloseBinding();Status="已手动解绑";Log(Status);});
 }
 private void CloseBinding()
 {
  // Crafting is cancelled before the write lock so its read-locked calls can drain.
  StopCrafting();
  adapterGate.EnterWriteLock();
  try
  {
   activeProcess=null;operationRecordingActive=false;
   try{adapter?.Dispose();}
   finally
   {
    // These resets sit in finally so the binding is cleared even if the adapter's Dispose throws.
    adapter=null;localV1199Role=null;hasBinding=false;BoundPid=0;boundIdentity="";boundRoot="";
    lock(snapshotSync)current=new();
    // pid 0 skips the keep-existing branch, so the previous lease is always disposed.
    GameBindingLease? released=null;InstallTargetLease(ref released,0,"");
   }
  }finally{adapterGate.ExitWriteLock();}
 }
 /// <summary>
 /// The captured intent lets a later StopModule cancel this queued start; refused receives the
 /// message and the rethrow also sets Status through ReadLoop.
 /// </summary>
 public void StartModule(ModuleId m,Action<string>? refused=null){var page=pages[m];var intent=page.IntentVersion;queue.Enqueue(()=>{try{StartCore(m,intent);}catch(Exception ex){refused?.Invoke(ex.Message);throw;}});}
 public void ToggleModule(ModuleId m)
 {
  var page=pages[m];var intent=page.IntentVersion;
  // The decision uses Enabled as it is when the action runs; stopping through StopPage(false)
  // keeps IntentVersion, so earlier queued requests stay valid.
  queue.Enqueue(()=>{if(page.IntentVersion!=intent)return;if(page.Enabled)StopPage(m,false);else StartCore(m,intent);});
 }
 private void StartCore(ModuleId m,int? expectedIntent=null)
 {
  // Crafting excludes only Fight and Scripts; the checks that follow throw before any page state
  // changes.
  if(CraftingActive&&(m is ModuleId.Fight or ModuleId.Scripts))throw new InvalidOperationException("请先停止装备工作区");
  RequireAuthorization();
  if(!hasBinding)throw new InvalidOperationException("请先绑定角色或演练");
  RequireRoleSettings(m);
  V1199MedicineSettings? medicine=null;
  if(V1199RoleOnly&&m==ModuleId.Protection)
  {
   medicine=ConfigSnapshot().V1199Medicine;
   // The saved item must still be in the saved quickbar key; otherwise protection would watch the
   // wrong item.
   if(medicine?.HasSelection!=true||SelectV1199Medicine(medicine.Key)?.ItemId!=medicine.ItemId)
    throw new InvalidOperationException("请先在当前快捷栏放入自用回血药，点击读取快捷栏并保存");
  }
  else if(V1199RoleOnly&&m is not(ModuleId.Scripts or ModuleId.Fight))throw new InvalidOperationException("V1199 尚未接入此分页的原版操作");
  if(m==ModuleId.Fight&&V1199RoleOnly)
  {
   var monsters=ConfigSnapshot().V1199Monsters;
   // Include mode with an empty name list would match no monster, so it is refused.
   if(monsters.Mode==FilterMode.Include&&monsters.Names.Count==0)throw new InvalidOperationException("请勾选146挂机怪物");
   if(!monsters.NormalAttack&&monsters.SkillIds.Count==0)throw new InvalidOperationException("请勾选146技能或开启普通攻击");
  }
  if(m==ModuleId.Fight&&!V1199RoleOnly)
  {
   var fight=ConfigSnapshot().Fight;
   if(fight.Mode==FilterMode.Include&&fight.Monsters.Count==0)throw new InvalidDataException("请先勾选挂机怪物");
   if(!fight.NormalAttack&&fight.Skills.Actions.Count==0)throw new InvalidDataException("请先勾选挂机技能或启用普通攻击");
  }
  ScriptDocument?doc=null;IReadOnlySet<string>? observationFields=null;
  if(m==ModuleId.Scripts)
  {
   var c=ConfigSnapshot();
   doc=ScriptDocument.Parse(c.ScriptText,c.ScriptFile);
   // Only errors and deferred items block the start, and at most three of them are shown with
   // their line numbers.
   var prerequisite=CheckScript(doc).Where(d=>d.Level is"错误"or"暂缓").Take(3).ToArray();
   if(prerequisite.Length>0)throw new InvalidDataException(string.Join("；",prerequisite.Select(d=>$"第{d.Line}行：{d.Message}")));
   // A non-null field set later makes Context hand the script a read-only adapter.
   if(V1199RoleOnly)observationFields=V1199ObservationScript.RequiredFields(doc);
  }
  // This establishes Fight as a finite recording owner instead of relying on a
  // UI event arriving while an unrelated action happens to be queued. A later
  // recording start discards this unread UI-only transition.
  if(operationRecordingActive&&m!=ModuleId.Fight)EndOperationRecording();
  var page=pages[m];
  lock(page.Gate)
  {
   // A null expectedIntent, as from StepScript, starts unconditionally.
   if(expectedIntent is int expected&&page.IntentVersion!=expected)return;
   // The old token is cancelled so in-flight work stops; PendingScript is loaded by PageLoop on
   // the Epoch change, and NativeFollow is cleared so a start never resumes a follow.
   page.Token.Cancel();page.Token.Dispose();page.Token=new();page.PendingScript=doc;page.ObservationFields=observationFields;page.Medicine=medicine;page.NativeFollow=null;page.Epoch++;page.Enabled=true;page.Status="运行中";
  }
  if(m==ModuleId.Fight)RecordFightTransition(true);
  Log(medicine is null?Labels.Module(m)+" 已独立启动；暂时失败自动重试":"V1199 保护反应已启动 · 只监测所选自用回血药");
 }
 private void RecordFightTransition(bool enabled)
 {
  // Recorded only during operation recording; Current is an empty snapshot when authorization is
  // revoked.
  if(operationRecordingActive)fightRecordingTransitions.Enqueue(new(enabled,Environment.TickCount64,Current));
 }
 public void StopModule(ModuleId m)=>StopPage(m,true);
 private void StopPage(ModuleId m,bool invalidateIntent)
 {
  var page=pages[m];bool wasEnabled;
  // StopMovement=1 asks PageLoop to stop this page's movement; the token is cancelled here and
  // disposed at the next start.
  lock(page.Gate){wasEnabled=page.Enabled;if(invalidateIntent)page.IntentVersion++;page.Enabled=false;page.Epoch++;page.PendingScript=null;page.Token.Cancel();page.Status="已停止";page.StopMovement=1;}
  if(m==ModuleId.Fight&&wasEnabled)RecordFightTransition(false);
  // Drops UI invocations this page queued under its own owner id.
  if(BoundPid>0&&!V1199RoleOnly)DragonLauncher.AssistantUiInvocation.CancelPeriodicQueued(BoundPid,(int)m);
 }
 /// <summary>
 /// Going through StopModule bumps every IntentVersion, so starts queued before this are discarded.
 /// </summary>
 private void StopAllCore(){foreach(var m in pages.Keys)StopModule(m);Status=hasBinding?"全部功能已停止，绑定保留":"尚未绑定";}
 private void CancelWork(bool clearEnabled)
 {
  StopCrafting();
  // With clearEnabled this mirrors StopPage for every page but records no Fight transition;
  // without it only tokens are cancelled.
  foreach(var page in pages.Values)lock(page.Gate){if(clearEnabled){page.IntentVersion++;page.Enabled=false;page.Epoch++;page.PendingScript=null;page.Status="已停止";page.StopMovement=1;}page.Token.Cancel();}
  // No owner id is given, so queued invocations for the bound process are cancelled for every
  // owner.
  if(BoundPid>0&&!V1199RoleOnly)DragonLauncher.AssistantUiInvocation.CancelPeriodicQueued(BoundPid);
 }
 public void EmergencyStop(){CancelWork(true);Status=hasBinding?"全部功能已停止，绑定保留":"尚未绑定";}
 private void StopOwnedMovement(Page p)
 {
  // Marked while stopping so ModuleStopped reports false until the stop attempt ends.
  System.Threading.Volatile.Write(ref p.StoppingMovement,1);
  try
  {
   if(V1199RoleOnly&&p.Id==ModuleId.Fight)
   {
    // V1199 Fight sends StopCombat whenever a stop was requested, regardless of movementOwner or
    // Mode.
    if(Interlocked.Exchange(ref p.StopMovement,0)!=0)try{WithAdapter(a=>{if(a is V1199RoleAdapter role)role.StopCombat();return true;});}catch(Exception ex){Log("146停止操作："+ex.Message);}
    return;
   }
   // Captured before taking the adapter lock so a rebind in between can be detected below.
   var target=activeProcess;
   // The request flag is consumed first; if another page owns movement or the mode is not Live,
   // the request is dropped without sending anything.
   if(Interlocked.Exchange(ref p.StopMovement,0)==0||Interlocked.CompareExchange(ref movementOwner,-1,(int)p.Id)!=(int)p.Id||Mode!=RunMode.Live)return;
   // The owner id -10 minus the page id keeps this stop apart from the page's own Send
   // invocations.
   try{using(DragonLauncher.AssistantUiInvocation.UseOwner(-10-(int)p.Id))
    {var result=WithAdapter(a=>
    {
     // A binding that moved between reading this page's history and executing
     // cannot be identified by PID alone. Cancel rather than clear another
     // window's route; the next successful move remains in the current owner.
     if(usesProcessLease&&(target is null||!ReferenceEquals(target,activeProcess)))throw new OperationCanceledException();
     // CancellationToken.None keeps the already-cancelled page token from aborting the stop; the
     // deadline is one second ahead.
     var snap=a.Read();return a.Execute(new GameAction("StopMove",[],snap.Session,System.Environment.TickCount64+1000,"停止本页移动",snap.MapId),CancellationToken.None);});
    Log(result.Message);}}catch(OperationCanceledException){}
   catch(Exception ex){Log("停止本页移动未确认："+ex.Message);}
  }finally{System.Threading.Volatile.Write(ref p.StoppingMovement,0);}
 }
 public void Once(string kind,string[] args)
 {
  // Fire-and-forget on the pool; every failure is logged, never thrown, and the life token lets
  // Dispose cancel it.
  var task=Task.Run(()=>
  {
   try
   {
    RequireAuthorization();
    if(Mode==RunMode.Observe)throw new InvalidOperationException("只读模式不执行动作");
    using(DragonLauncher.AssistantUiInvocation.UseOwner(-1,life.Token))
    {var result=WithAdapter(a=>{var s=a.Read();return a.Execute(new GameAction(kind,args,s.Session,System.Environment.TickCount64+2000,"单次操作",s.MapId,ProtectPlayers),life.Token);});Log("单次操作："+result.Message);}
   }catch(Exception ex){Log("单次操作未完成："+ex.Message);}
  });
  TrackManual(task);
 }
 /// <summary>
 /// Runs on PageLoop through Commands; a changed Epoch drops it, and while a manual UI step is
 /// pending it confirms that step instead of toggling pause.
 /// </summary>
 public void PauseScript(){var p=pages[ModuleId.Scripts];var epoch=p.Epoch;p.Commands.Enqueue(()=>{if(epoch!=p.Epoch||!script.Running)return;if(script.AwaitingManualUiStep){ConfirmScriptManualStep();return;}script.Paused=!script.Paused;p.Status=script.Paused?"已手动暂停":"运行中";});}
 public void ConfirmScriptManualStep()
 {
  var p=pages[ModuleId.Scripts];var epoch=p.Epoch;
  p.Commands.Enqueue(()=>
  {
   if(epoch!=p.Epoch||!p.Enabled||!script.AwaitingManualUiStep)return;
   var state=Current;
   // Confirmation needs authorization and a snapshot at most 1500 ms old; for example AtMs 10000
   // read at 11600 is 1600 ms old and refused.
   if(authorized?.Invoke()==false||!state.Connected||Environment.TickCount64-state.AtMs>1500||!script.ConfirmManualUiStep(state))
   {Log("未确认手动步骤：请等待原角色与地图资料恢复");return;}
   p.Status=script.Status;
  });
 }
 public void StepScript()
 {
  var p=pages[ModuleId.Scripts];
  queue.Enqueue(()=>
  {
   RequireAuthorization();
   // Observe mode is allowed only for V1199 role-only bindings, whose scripts are read-only.
   if(!hasBinding||Mode==RunMode.Observe&&!V1199RoleOnly)throw new InvalidOperationException("请先绑定角色或演练");
   if(!p.Enabled)StartCore(ModuleId.Scripts);
   // The epoch is read after any start so the queued step belongs to the script that start loads.
   var epoch=p.Epoch;
   p.Commands.Enqueue(()=>
   {
    if(epoch!=p.Epoch||!p.Enabled)return;
    var state=Current;
    if(p.ObservationFields is{}fields&&!V1199ObservationScript.Ready(state,fields))
    {Publish(p,epoch,"等待脚本所需的角色资料");return;}
    // A ticked step leaves the script paused if it is still running, so each call advances one
    // step.
    script.Tick(Context(p,state,ConfigSnapshot(),epoch),true);script.Paused=script.Running;p.Status=script.Status;
    // A finished script disables the page and requests a movement stop.
    if(!script.Running){p.Enabled=false;p.StopMovement=1;}
   });
  });
 }
 internal IReadOnlyList<ScriptDiagnostic> CheckScript(ScriptDocument doc)
  => V1199RoleOnly?V1199ObservationScript.Check(doc):ScriptCompatibility.Check(doc,Mode!=RunMode.Replay||!HasBinding);
 private RuntimeContext Context(Page p,Snapshot s,AssistantConfig c,int epoch)=>
  p.ObservationFields is null
  ?new RuntimeContext{Adapter=new RuntimeAdapter(this),State=s,Config=c,Log=Log,Token=TokenFor(p,epoch),
   ModuleActive=IsActive,
   ModuleStopped=m=>!pages[m].Enabled&&System.Threading.Volatile.Read(ref pages[m].StopMovement)==0&&System.Threading.Volatile.Read(ref pages[m].StoppingMovement)==0,
   ToggleModule=(m,on)=>{var line=script.CurrentLine;if(on)StartModule(m,why=>p.Commands.Enqueue(()=>{if(epoch==p.Epoch&&script.Running)script.Stop($"第{line}行：{why}");}));else StopModule(m);},ApplyConfig=ApplyConfig,Dispatch=(kind,args,origin)=>Send(p,epoch,s,kind,args,origin)}
  // Observation scripts get only the read adapter: no ApplyConfig and no Dispatch.
  :new RuntimeContext{Adapter=new ScriptObservationAdapter(s),State=s,Config=c,Log=Log,Token=TokenFor(p,epoch)};
 /// <summary>
 /// Returns the snapshot captured for this tick and supports no action, so observation scripts
 /// cannot act on the game.
 /// </summary>
 private sealed class ScriptObservationAdapter(Snapshot sample):IGameAdapter
 {
  public string Name=>"V1199 脚本观察";
  public string Detail=>Name;
  public bool IsReplay=>false;
  public Snapshot Read()=>sample;
  public bool Supports(string kind)=>false;
  public ActionResult Execute(GameAction a,CancellationToken token)=>ActionResult.Missing("V1199 观察脚本不执行游戏动作");
  public void Dispose(){}
 }
 private CancellationToken TokenFor(Page p,int epoch)
 {
  lock(p.Gate)
  {
   // Throws once the page is disabled or its Epoch moves on, so stale work never obtains the newer
   // token.
   if(!p.Enabled||p.Epoch!=epoch)throw new OperationCanceledException();
   return p.Token.Token;
  }
 }
 private ActionResult Send(Page p,int epoch,Snapshot s,string kind,string[] args,string origin)
 {
  RequireAuthorization();
  RequireRoleSettings(p.Id,s);
  var token=TokenFor(p,epoch);token.ThrowIfCancellationRequested();
  // Observe mode cancels quietly instead of reporting an action failure.
  if(Mode==RunMode.Observe)throw new OperationCanceledException();
  using(DragonLauncher.AssistantUiInvocation.UseOwner((int)p.Id,token))
  {
   var result=WithAdapter(a=>{token.ThrowIfCancellationRequested();return a.Execute(new GameAction(kind,args,s.Session,System.Environment.TickCount64+2000,origin,
    s.MapId,p.Id is ModuleId.Fight or ModuleId.Scripts||ProtectPlayers),token);});
   // A success clears the page's retry backoff.
   if(result.Ok)p.Retry.Reset();
   // A successful Move claims movementOwner; if the page was stopped meanwhile, StopMovement is
   // set so PageLoop stops the move just started.
   if(kind=="Move"&&result.Ok){Interlocked.Exchange(ref movementOwner,(int)p.Id);if(!p.Enabled||epoch!=p.Epoch)p.StopMovement=1;}
   Log(Labels.Module(p.Id)+" · "+origin+"："+result.Message);return result;
  }
 }
 private void RequireAuthorization(){if(authorized?.Invoke()==false)throw new InvalidOperationException("星枢账号未获得有效授权");}
 private void RequireModeAuthorization(RunMode mode)
 {RequireAuthorization();if(mode!=RunMode.Replay&&!nativePathAvailable)throw new InvalidOperationException("实际客户端模式需要已授权的账号会话");}
 /// <summary>
 /// Status changes only if the page is still enabled in the same epoch, so a late tick cannot
 /// overwrite "stopped".
 /// </summary>
 private void Publish(Page p,int epoch,string status){lock(p.Gate)if(p.Enabled&&p.Epoch==epoch)p.Status=status;}
 /// <summary>
 /// Logs the first failure, a changed reason, and every tenth failure (1, 10, 20, ...); the delay
 /// is shown in whole seconds by integer division.
 /// </summary>
 private void WaitPage(Page p,int epoch,string reason){if(!p.Enabled||p.Epoch!=epoch)return;var firstOrChanged=p.Retry.Reason!=reason;var delay=p.Retry.Fail(clock(),reason);Publish(p,epoch,p.Retry.Status(clock()));if(firstOrChanged||p.Retry.Failures==1||p.Retry.Failures%10==0)Log(Labels.Module(p.Id)+$" 本次未完成，保持运行，{delay/1000}秒后重新判断条件："+reason);}
 /// <summary>
 /// One thread per page: on an Epoch change it rebuilds per-epoch state, then stops owned movement,
 /// runs queued commands and performs one tick of the branch matching the binding.
 /// </summary>
 private void PageLoop(Page p)
 {
  int lastEpoch=-1;V1199MedicineSettings? medicine=null;V1199ProtectionCycle? medicineCycle=null;V1199FollowRequest? nativeFollow=null;V1199FollowCycle? followCycle=null;V1199FightCycle? fightCycle=null;
  while(!life.IsCancellationRequested)
  {
   var epoch=p.Epoch;
   try
   {
    if(lastEpoch!=epoch)
    {
     // Epoch is re-read under Gate so the pending script and settings belong to exactly that
     // epoch; PendingScript is consumed so it loads only once.
     ScriptDocument?pending;lock(p.Gate){epoch=p.Epoch;pending=p.PendingScript;p.PendingScript=null;medicine=p.Enabled?p.Medicine:null;nativeFollow=p.Enabled?p.NativeFollow:null;}
     medicineCycle=medicine is null?null:new V1199ProtectionCycle(medicine);
     followCycle=nativeFollow is null?null:new V1199FollowCycle(nativeFollow,Environment.TickCount64);
     fightCycle=p.Enabled&&V1199RoleOnly&&p.Id==ModuleId.Fight?new V1199FightCycle():null;
     // Engine state and backoff never carry across epochs.
     lastEpoch=epoch;p.Engine.Reset();p.Retry.Reset();
     if(p.Id==ModuleId.Scripts)
     {if(!p.Enabled)script.Stop("已停止");else if(pending is not null){script.Load(pending);script.Start();}}
    }
    StopOwnedMovement(p);
    // Commands wait until a start queued meanwhile has loaded its script (the StepScript race).
    if(p.Epoch==lastEpoch)while(p.Commands.TryDequeue(out var command))command();
    if(p.Enabled)
    {
     // Throws while role settings are still loading; the catch turns it into a retry wait.
     RequireRoleSettings(p.Id);
     if(V1199RoleOnly&&fightCycle is not null)
     {
      RequireAuthorization();
      var token=TokenFor(p,epoch);var config=ConfigSnapshot();var displayed=ReadRoleForUi();
      if(!displayed.Connected)Publish(p,epoch,"等待146角色读取恢复");
      else if(displayed.Hp<=0){StopPage(p.Id,false);p.Status="146角色死亡，挂机已停止";}
      else
      {
       var action=WithAdapter(a=>
       {
        if(a is not V1199RoleAdapter role)return "等待146角色";
        var sample=role.SurveyPickup();
        return fightCycle.Tick(sample,config.V1199Monsters,config.V1199Pickup,Environment.TickCount64,
         (kind,target,skill,point)=>role.FightAction(kind,target,skill,point,sample.MonsterSurvey.MapId,token,()=>!token.IsCancellationRequested&&(authorized?.Invoke()??true)&&p.Enabled&&p.Epoch==epoch));
       });
       Publish(p,epoch,action);if(fightCycle.Finished){StopPage(p.Id,false);p.Status=action;}
      }
     }
     else if(Mode==RunMode.Observe&&medicineCycle is not null)
     {
      RequireAuthorization();var token=TokenFor(p,epoch);var role=ReadRoleForUi();
      var action=WithAdapter(a=>a is V1199RoleAdapter v?medicineCycle.Tick(role,Environment.TickCount64,()=>v.ObserveMedicine(medicine!.Key,medicine.ItemId),before=>v.TryUseMedicine(medicine,before,token,()=>!token.IsCancellationRequested&&(authorized?.Invoke()??true)&&p.Enabled&&p.Epoch==epoch),Log):"等待 V1199 角色");
      Publish(p,epoch,action);
     }
     else if(Mode==RunMode.Observe&&followCycle is not null)
     {
      RequireAuthorization();var token=TokenFor(p,epoch);
      var action=WithAdapter(a=>a is V1199RoleAdapter v?followCycle.Tick(v.ObserveFollow(nativeFollow!.Selection.RoleId),Environment.TickCount64,sample=>v.TryStartFollow(nativeFollow,sample,token,()=>!token.IsCancellationRequested&&(authorized?.Invoke()??true)&&p.Enabled&&p.Epoch==epoch)):"等待 V1199 角色");
      Publish(p,epoch,action);
      // Finishing disables the page only if its epoch is unchanged, so a restart in between stays
      // running.
      if(followCycle.Finished){lock(p.Gate)if(p.Epoch==epoch){p.Enabled=false;p.Status=action;}Log(action);}
     }
     else if(Mode==RunMode.Observe&&p.Id==ModuleId.Scripts&&p.ObservationFields is{}scriptFields)
     {
      RequireAuthorization();var state=Current;
      if(!V1199ObservationScript.Ready(state,scriptFields))Publish(p,epoch,"等待脚本所需的角色资料");
      else RunScriptTick(p,epoch,state);
     }
     else if(Mode==RunMode.Observe)Publish(p,epoch,"已启用 · 只读模式等待");
     else
     {
      var state=Current;
      // Client ticks need a connected snapshot at most 1500 ms old and a ready retry gate.
      if(!state.Connected||Environment.TickCount64-state.AtMs>1500)Publish(p,epoch,"运行中 · 等待角色读取恢复");
      else if(!p.Retry.Ready(clock()))Publish(p,epoch,p.Retry.Status(clock()));
      else if(p.Id==ModuleId.Scripts)RunScriptTick(p,epoch,state);
      else
      {
       p.Engine.Tick(p.Id,ConfigSnapshot(),state,(kind,args,origin)=>Send(p,epoch,state,kind,args,origin),Log,Environment.TickCount64);
       Publish(p,epoch,"运行中 · "+p.Engine.Status);
      }
     }
    }
   }catch(Exception ex){WaitPage(p,epoch,ex.Message);}
   // An enabled Scripts page polls every 50 ms, others use PollDelay; WaitOne returns early when
   // life is cancelled.
   var interval=p.Id==ModuleId.Scripts&&p.Enabled?50:PollDelay();
   life.Token.WaitHandle.WaitOne(interval);
  }
  // A final stop on shutdown so this page leaves no movement running.
  StopOwnedMovement(p);
 }
 private void RunScriptTick(Page p,int epoch,Snapshot state)
 {
  script.Tick(Context(p,state,ConfigSnapshot(),epoch),false);
  Publish(p,epoch,script.AwaitingManualUiStep?"完成手动步骤后点击暂停 / 继续":script.Paused?"已手动暂停":script.Status);
  // A finished script disables the page only if its epoch is unchanged and requests a movement
  // stop.
  if(!script.Running)lock(p.Gate)if(p.Epoch==epoch){p.Enabled=false;p.Status=script.Status;p.StopMovement=1;}
 }
 /// <summary>
 /// True while Fight or Scripts is enabled; also decides the protection flag on actions from other
 /// pages.
 /// </summary>
 private bool ProtectPlayers=>pages[ModuleId.Fight].Enabled||pages[ModuleId.Scripts].Enabled;
 /// <summary>
 /// Every 100 ms, while authorized, bound, not in Observe, and with a fresh snapshot whose target
 /// PvePolicy reports as a player, sends Select with "0"; message holds "cleared" or the last error
 /// so each state is logged once.
 /// </summary>
 private void GuardLoop()
 {
  var message="";
  while(!life.IsCancellationRequested)
  {
   try
   {
    if((authorized?.Invoke()??true)&&hasBinding&&ProtectPlayers&&Mode!=RunMode.Observe)
    {
     var s=Current;
     if(s.Connected&&Environment.TickCount64-s.AtMs<1500&&PvePolicy.Player(s,s.TargetId,Mode==RunMode.Replay))
     {
      using DragonLauncher.InvocationScope guard=new(-100,life.Token,true,0,0);
      // Re-checked inside the invocation scope because the pages may have stopped since the first
      // check.
      if(ProtectPlayers)
      {
       var result=WithAdapter(a=>a.Execute(new GameAction("Select",["0"],s.Session,System.Environment.TickCount64+1000,"防误伤清除玩家目标",s.MapId,true),life.Token));
       if(result.Ok){if(message!="cleared")Log("防误伤：已提交取消玩家目标");message="cleared";}
       else if(message!=result.Message){message=result.Message;Log("防误伤：等待取消玩家目标；"+result.Message);}
      }
     }
     else message="";
    }
   }catch(Exception ex){if(message!=ex.Message&&!life.IsCancellationRequested){message=ex.Message;Log("防误伤保护等待重试："+ex.Message);}}
   life.Token.WaitHandle.WaitOne(100);
  }
 }
 /// <summary>
 /// Each pass drains the whole queue, so queued commands run one at a time on this loop, then reads
 /// a snapshot when authorized, bound and the retry gate allows.
 /// </summary>
 private async Task ReadLoop()
 {
  while(!life.IsCancellationRequested)
  {
   while(!life.IsCancellationRequested&&queue.TryDequeue(out var command))
   {
    // A failing command only sets Status; later commands still run.
    try{command();}catch(Exception ex){Status=ex.Message+(hasBinding?"；绑定保留":"");Log(Status);}
   }
   // Reads are blocked while authorization is missing, but local pages and
   // bindings are retained rather than silently torn down by a background
   // decision.
   if((authorized?.Invoke()??true)&&hasBinding&&readRetry.Ready(clock()))
   {
    try
    {
     TryOpen();
     var s=WithAdapter(a=>a.Read());
     // A disconnected snapshot or one older than 1500 ms counts as a failed read.
     if(!s.Connected||Environment.TickCount64-s.AtMs>1500)throw new IOException("角色快照尚未就绪或已过期");
     lock(snapshotSync)current=AppFiles.Clone(s);
     if(lastReadError.Length>0)Log("角色读取已恢复，已启用分页自动继续");
     lastReadError="";readRetry.Reset();Status="已绑定 · "+AdapterName+" · "+s.Name;
    }
    catch(Exception ex)
    {
     // The shared snapshot is marked disconnected in place so pages wait, and the retry gate
     // delays the next attempt.
     lock(snapshotSync){current.Connected=false;current.Known.Clear();}
     readRetry.Fail(clock(),ex.Message);Status="绑定保留，等待读取恢复："+ex.Message;
     if(lastReadError!=ex.Message){lastReadError=ex.Message;Log(Status+"；各分页保持启用");}
    }
   }
   // Cancellation ends the delay early and the loop condition then exits.
   try{await Task.Delay(PollDelay(),life.Token);}catch(OperationCanceledException){}
  }
 }
 public void Log(string message)
 {
  var line=DateTime.Now.ToString("HH:mm:ss")+"  "+message;
  // The lock keeps handler calls and file appends in order across threads.
  lock(logSync)
  {
   Logged?.Invoke(line);
   try{var folder=Path.Combine(AppFiles.User,"logs");Directory.CreateDirectory(folder);
    // One file per day; only file errors are ignored, so an exception from a Logged handler still
    // reaches the caller.
    File.AppendAllText(Path.Combine(folder,DateTime.Today.ToString("yyyyMMdd")+".log"),line+Environment.NewLine);}
   catch{}
  }
 }
 public void Dispose()
 {
  // Only the first call proceeds; the flag also makes RequireOpenRuntime refuse new binds and
  // adapter opens.
  if(Interlocked.Exchange(ref disposalStarted,1)!=0)return;
  try{EmergencyStop();}
  finally
  {
   life.Cancel();
   try
   {
    // Waits up to 7000 ms for page workers, ReadLoop, GuardLoop and tracked manual operations
    // before closing the binding.
    Task.WhenAll([.. pages.Values.Select(p=>p.Worker),reader,guardian,.. manualOperations.Keys]).Wait(7000);
   }catch
   {
    // Background operations may end cancelled or faulted; Dispose still
    // closes the binding.
   }
   CloseBinding();
  }
 }
 internal void ConfigureRoleSettings(AssistantConfig c,RoleSettingsIdentity role)
 {
  // From here on Protection and Fight refuse to start or act until the snapshot's role and client
  // root match this identity.
  ApplyConfig(c);
  settingsRole=role;
  requireRoleSettings=true;
 }
 private void RequireRoleSettings(ModuleId module,Snapshot? state=null)
 {
  // Applies only to Protection and Fight outside Replay, and only once an account or
  // ConfigureRoleSettings turned it on.
  if(!requireRoleSettings||Mode==RunMode.Replay||module is not(ModuleId.Protection or ModuleId.Fight))return;
  var role=settingsRole;var sample=state??Current;
  // The live role id and the normalized bound root must both match the settings identity; an
  // unbound runtime always fails.
  if(role is null||sample.RoleId!=role.RoleId||string.IsNullOrEmpty(BoundGameRoot)||RoleSettingsIdentity.NormalizeRoot(BoundGameRoot)!=role.ClientRoot)
   throw new InvalidOperationException("正在载入此角色的专属设置，请稍后再启动");
 }
 /// <summary>
 /// Gate guards Token, Epoch and Enabled transitions; Epoch changes tell PageLoop to rebuild,
 /// IntentVersion discards queued requests, and StopMovement and StoppingMovement are 0/1 flags
 /// used with Interlocked and Volatile.
 /// </summary>
 private sealed class Page(ModuleId id)
 {
  internal readonly ModuleId Id=id;internal readonly object Gate=new();internal readonly AutomationEngine Engine=new();
  internal readonly RetryGate Retry=new(10000);internal readonly ConcurrentQueue<Action>Commands=new();
  internal CancellationTokenSource Token=new();internal ScriptDocument? PendingScript;
  internal V1199MedicineSettings? Medicine;internal IReadOnlySet<string>? ObservationFields;
  internal V1199FollowRequest? NativeFollow;
  internal volatile bool Enabled;internal volatile string Status="已停止";
  internal int Epoch;internal int StopMovement;internal int StoppingMovement;
  internal volatile int IntentVersion;internal Task? Worker;
 }
 private sealed record BoundProcess(int Pid,long StartedAt);
 /// <summary>
 /// Lets CraftingRunner read and act only through the runtime: sends require authorization and Live
 /// mode, run under CraftingOwner, and are marked Critical with a five-second deadline.
 /// </summary>
 private sealed class RuntimeCraftBackend(SessionRuntime owner):ICraftingBackend
 {
  public Task<CraftingSample> Read(CancellationToken token)=>owner.ReadCraftingAsync(token);
  public Task Delay(int ms,CancellationToken token)=>Task.Delay(ms,token);
  public Task<ActionResult> Send(string kind,string[] args,CraftingSample expected,CancellationToken token)
   =>Task.Run(()=>
   {
    owner.RequireAuthorization();token.ThrowIfCancellationRequested();
    if(owner.Mode!=RunMode.Live)throw new OperationCanceledException();
    using(DragonLauncher.AssistantUiInvocation.UseOwner(CraftingOwner,token))
     return owner.WithAdapter(a=>
     {
      token.ThrowIfCancellationRequested();
      return a.Execute(new GameAction(kind,args,expected.State.Session,Environment.TickCount64+5000,
       "装备工作区",expected.State.MapId,Critical:true),token);
     });
   },token);
 }
 /// <summary>
 /// Reads come from the shared snapshot rather than the adapter, and Execute re-checks
 /// authorization before every action.
 /// </summary>
 private sealed class RuntimeAdapter(SessionRuntime owner):IGameAdapter
 {public string Name=>owner.AdapterName;public bool IsReplay=>owner.Mode==RunMode.Replay;public string Detail=>"独立分页运行";public Snapshot Read()=>owner.Current;
  public bool Supports(string kind)=>owner.WithAdapter(a=>a.Supports(kind));
  public ActionResult Execute(GameAction a,CancellationToken t){owner.RequireAuthorization();return owner.WithAdapter(x=>x.Execute(a,t));}
  public void Dispose(){}
 }
}

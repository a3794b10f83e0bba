/*
 * Defines the shared vocabulary for assistant configuration and game control: modules, trigger,
 * comparison, subject, response and target kinds, run modes and result codes, plus HUD and hotkey
 * enums. Most public enums carry JSON member names, so configuration text uses short lower-case
 * words or operator symbols rather than C# names. IGameAdapter is the contract a game backend
 * implements: it reports a Snapshot, executes a GameAction under a cancellation token, and answers
 * which action kinds it supports.
 */
namespace NewAssistant;

using System;
using System.Text.Json.Serialization;
using System.Threading;

/// <summary>
/// With a string enum converter, System.Text.Json writes and reads the attribute text, so "fight"
/// maps to Fight; renaming a member keeps the JSON stable, but changing an attribute breaks saved
/// files.
/// </summary>
public enum ModuleId
{
    [JsonStringEnumMemberName("protection")]
    Protection,
    [JsonStringEnumMemberName("states")]
    States,
    [JsonStringEnumMemberName("fight")]
    Fight,
    [JsonStringEnumMemberName("buffs")]
    Buffs,
    [JsonStringEnumMemberName("follow")]
    Follow,
    [JsonStringEnumMemberName("timers")]
    Timers,
    [JsonStringEnumMemberName("chat")]
    Chat,
    [JsonStringEnumMemberName("scripts")]
    Scripts
}
public enum TriggerType
{
    [JsonStringEnumMemberName("resource")]
    Resource,
    [JsonStringEnumMemberName("state")]
    State,
    [JsonStringEnumMemberName("incomingSkill")]
    IncomingSkill,
    [JsonStringEnumMemberName("timer")]
    Timer
}
public enum ResourceType
{
    [JsonStringEnumMemberName("hp")]
    Hp,
    [JsonStringEnumMemberName("mp")]
    Mp,
    [JsonStringEnumMemberName("chi")]
    Chi
}
/// <summary>
/// JSON uses the operator symbols themselves, so a stored "&lt;=" becomes LessOrEqual.
/// </summary>
public enum CompareType
{
    [JsonStringEnumMemberName("<")]
    Less,
    [JsonStringEnumMemberName("<=")]
    LessOrEqual,
    [JsonStringEnumMemberName(">")]
    Greater,
    [JsonStringEnumMemberName(">=")]
    GreaterOrEqual
}
public enum SubjectType
{
    [JsonStringEnumMemberName("self")]
    Self,
    [JsonStringEnumMemberName("currentTarget")]
    CurrentTarget,
    [JsonStringEnumMemberName("player")]
    Player
}
public enum GuildRelation
{
    [JsonStringEnumMemberName("unknown")]
    Unknown,
    [JsonStringEnumMemberName("other")]
    Other,
    [JsonStringEnumMemberName("own")]
    Own,
    [JsonStringEnumMemberName("ally")]
    Ally,
    [JsonStringEnumMemberName("enemy")]
    Enemy
}
public enum ResponseType
{
    [JsonStringEnumMemberName("skill")]
    Skill,
    [JsonStringEnumMemberName("genie")]
    Genie,
    [JsonStringEnumMemberName("item")]
    Item,
    [JsonStringEnumMemberName("attack")]
    Attack
}
/// <summary>
/// Matches SubjectType but adds TriggerSubject, letting a response aim at whoever caused the
/// trigger.
/// </summary>
public enum TargetType
{
    [JsonStringEnumMemberName("self")]
    Self,
    [JsonStringEnumMemberName("currentTarget")]
    CurrentTarget,
    [JsonStringEnumMemberName("player")]
    Player,
    [JsonStringEnumMemberName("triggerSubject")]
    TriggerSubject
}
public enum RunMode
{
    [JsonStringEnumMemberName("replay")]
    Replay,
    [JsonStringEnumMemberName("observe")]
    Observe,
    [JsonStringEnumMemberName("live")]
    Live
}
/// <summary>
/// Outcomes an action can report, from Completed through Canceled, each serialized by its
/// lower-case name.
/// </summary>
public enum ResultCode
{
    [JsonStringEnumMemberName("completed")]
    Completed,
    [JsonStringEnumMemberName("submitted")]
    Submitted,
    [JsonStringEnumMemberName("waiting")]
    Waiting,
    [JsonStringEnumMemberName("rejected")]
    Rejected,
    [JsonStringEnumMemberName("unsupported")]
    Unsupported,
    [JsonStringEnumMemberName("deferred")]
    Deferred,
    [JsonStringEnumMemberName("canceled")]
    Canceled
}
public enum FilterMode
{
    [JsonStringEnumMemberName("all")]
    All,
    [JsonStringEnumMemberName("include")]
    Include,
    [JsonStringEnumMemberName("exclude")]
    Exclude
}
/// <summary>
/// These HUD enums carry no JSON names, so string serialization would use the C# member names.
/// </summary>
public enum RadarHudLayout
{
    Card,
    Strip,
    Mini
}
public enum RadarHudDock
{
    TopCenter,
    TopLeft,
    Custom
}
internal enum FrameCaptureStatus
{
    Captured,
    Background,
    UnsupportedLayout,
    Unavailable
}
internal enum GameWindowHotkeyAction
{
    None,
    ToggleFight,
    Stop
}
/// <summary>
/// Disposable, so whoever creates an adapter must dispose it.
/// </summary>
public interface IGameAdapter : IDisposable
{
    string Name { get; }

    bool IsReplay { get; }

    Snapshot Read();

    /// <summary>
    /// The token lets a caller abandon a running action; the ActionResult reports what happened.
    /// </summary>
    ActionResult Execute(GameAction action, CancellationToken token);

    bool Supports(string kind);

    string Detail { get; }
}

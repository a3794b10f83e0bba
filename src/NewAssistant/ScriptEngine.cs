namespace NewAssistant;

/// <summary>Runs one script document line by line for the 脚本 page.</summary>
internal sealed class ScriptEngine
{
    internal static TimeSpan Duration(string text) => throw new NotImplementedException();
    internal bool Paused { get; set; }
    internal bool Running { get; private set; }
    internal string Status { get; private set; } = "已停止";
    internal int CurrentLine { get; private set; }
    internal ScriptLoopProgress? LoopProgress { get; private set; }
    internal bool AwaitingManualUiStep { get; private set; }
    internal void Load(ScriptDocument document) => throw new NotImplementedException();
    internal void Start() => throw new NotImplementedException();
    internal void Stop(string status) { Running = false; Status = status; }
    internal void Tick(RuntimeContext context, bool step) => throw new NotImplementedException();
    internal bool ConfirmManualUiStep(Snapshot state) => throw new NotImplementedException();
}

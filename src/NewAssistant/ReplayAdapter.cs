namespace NewAssistant;

/// <summary>离线演练: the program's own offline world.</summary>
internal sealed class ReplayAdapter : IGameAdapter
{
    public string Name => "离线演练";
    public string Detail => Name;
    public bool IsReplay => true;
    public Snapshot Read() => throw new NotImplementedException();
    public bool Supports(string kind) => throw new NotImplementedException();
    public ActionResult Execute(GameAction action, CancellationToken token) => throw new NotImplementedException();
    public void Dispose() { }
}

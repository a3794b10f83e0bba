namespace NewAssistant;

/// <summary>只读观察 / 客户端执行: a running game client.</summary>
internal sealed class LiveAdapter : IGameAdapter
{
    internal LiveAdapter(StarAccount account, int pid, string root, bool live) => throw new NotImplementedException();
    public string Name => "客户端";
    public string Detail => Name;
    public bool IsReplay => false;
    public Snapshot Read() => throw new NotImplementedException();
    public bool Supports(string kind) => throw new NotImplementedException();
    public ActionResult Execute(GameAction action, CancellationToken token) => throw new NotImplementedException();
    internal CraftingSample ReadCrafting() => throw new NotImplementedException();
    internal void BeginOperationRecording() => throw new NotImplementedException();
    internal void PulseOperationRecording() => throw new NotImplementedException();
    internal void EndOperationRecording() => throw new NotImplementedException();
    internal CapturedClientRequest[] DrainOperationRecording() => throw new NotImplementedException();
    public void Dispose() { }
}

internal static class ClientRoleDiscovery
{
    internal static void VerifySelectedRole(ClientProcessChoice choice, Func<bool> authorized) => throw new NotImplementedException();
}

internal static class ClientRoots
{
    internal static string FromExecutable(string path) => throw new NotImplementedException();
}

internal static class V1199RecordingClient
{
    internal static string? FindPath(System.Diagnostics.Process process, Dictionary<string, bool> images) => throw new NotImplementedException();
}

internal static class V1199MapNames
{
    internal static byte[] ReadEntry(string archive, string wanted) => throw new NotImplementedException();
}

internal static partial class ClientMapNames
{
    internal static string FindElement(string element, int id) => throw new NotImplementedException();
}

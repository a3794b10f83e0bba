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

/// <summary>Lists the running game clients with their role, and checks a choice again before binding.</summary>
internal static class ClientRoleDiscovery
{
    internal static readonly string[] ProcessNames = ["elementclient", "elementclient_64"];

    internal static ClientProcessChoice[] List()
    {
        var images = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var choices = new List<ClientProcessChoice>();
        foreach (var name in ProcessNames)
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
                using (process)
                    try { choices.Add(Describe(process, images)); }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException) { }
        return [.. choices.OrderBy(choice => choice.Pid)];
    }

    private static ClientProcessChoice Describe(System.Diagnostics.Process process, Dictionary<string, bool> images)
    {
        var path = process.MainModule?.FileName ?? throw new InvalidOperationException("无法读取客户端路径");
        var started = process.StartTime.ToUniversalTime().Ticks;
        if (V1199RecordingClient.FindPath(process, images) is not null)
        {
            var probe = new V1199RoleIdentity(process.Id, started, path, 0, "");
            try
            {
                using var client = V1199RoleAdapter.Connect(probe);
                var sample = client.Read();
                if (sample.RoleId > 0)
                    return new(process.Id, started, path, "", sample.RoleId, sample.Name, LocalV1199Role: probe with { RoleId = sample.RoleId, Name = sample.Name });
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidOperationException) { }
            return new(process.Id, started, path, "", RecordingOnly: true);
        }
        var root = ClientRoots.FromExecutable(path);
        ClientAddressProfile profile;
        AssistantClientLayout layout;
        try { layout = AssistantClientLayoutResolver.Load(path); profile = ClientAddressProfile.ForPath(path); }
        catch (NotSupportedException) { return new(process.Id, started, path, ""); }
        var image = (ulong)process.MainModule!.BaseAddress.ToInt64();
        using var memory = new AssistantProcessMemory(process.Id);
        var role = ClientRoleIdentity.Read(memory, image, layout, profile);
        return role is { } found
            ? new(process.Id, started, path, root, found.RoleId, found.ReadName(memory))
            : new(process.Id, started, path, root, NotInWorld: true);
    }

    /// <summary>Throws when the chosen process or its role is no longer the one that was listed.</summary>
    internal static void VerifySelectedRole(ClientProcessChoice choice, Func<bool> authorized)
    {
        if (!authorized()) throw new InvalidOperationException("星枢账号未获得有效授权");
        System.Diagnostics.Process process;
        try { process = System.Diagnostics.Process.GetProcessById(choice.Pid); }
        catch (ArgumentException) { throw new IOException("客户端已关闭，请重新刷新角色。"); }
        using (process)
        {
            if (process.StartTime.ToUniversalTime().Ticks != choice.StartedAt
                || !string.Equals(process.MainModule?.FileName, choice.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                throw new IOException("客户端已变更，请重新刷新角色。");
            if (choice.LocalV1199Role is { } role)
            {
                using var client = V1199RoleAdapter.Connect(role);
                if (client.Read().RoleId != role.RoleId) throw new IOException("所选角色已变化，请重新刷新角色。");
                return;
            }
            var now = Describe(process, new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase));
            if (now.RoleId != choice.RoleId || !now.CanBind) throw new IOException("所选角色已变化，请重新刷新角色。");
        }
    }
}

internal static class ClientRoots
{
    /// <summary>The game root holds element/: the exe sits in element/ itself or beside it. "" when neither.</summary>
    internal static string FromExecutable(string path)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        if (string.Equals(Path.GetFileName(folder), "element", StringComparison.OrdinalIgnoreCase))
            return Directory.GetParent(folder)?.FullName ?? "";
        return Directory.Exists(Path.Combine(folder, "element")) ? folder : "";
    }
}

/// <summary>Tells V1199 clients apart: builds the table marks V1199, checked once per image file.</summary>
internal static class V1199RecordingClient
{
    internal static string? FindPath(System.Diagnostics.Process process, Dictionary<string, bool> images)
    {
        var path = process.MainModule?.FileName;
        if (string.IsNullOrEmpty(path)) return null;
        if (!images.TryGetValue(path!, out var v1199))
            images[path!] = v1199 = AssistantClientBuilds.Find(AssistantClientBuilds.HashFile(path!))?.V1199 == true;
        return v1199 ? path : null;
    }
}

internal static class V1199MapNames
{
    internal static byte[] ReadEntry(string archive, string wanted) => throw new NotImplementedException();
}

internal static partial class ClientMapNames
{
    internal static string FindElement(string element, int id) => throw new NotImplementedException();
}

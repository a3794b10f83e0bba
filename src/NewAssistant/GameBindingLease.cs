namespace NewAssistant;

/// <summary>
/// One assistant copy per game window: a lock file named by the game's process id and start time,
/// held open without sharing for as long as the binding lasts.
/// </summary>
internal sealed class GameBindingLease : IDisposable
{
    private readonly FileStream slot;
    private GameBindingLease(int pid, long startedAt, FileStream slot) { Pid = pid; StartedAt = startedAt; this.slot = slot; }
    internal int Pid { get; }
    internal long StartedAt { get; }

    internal static string Folder => Path.Combine(Path.GetTempPath(), "xingshu-bindings");

    internal static GameBindingLease Acquire(int pid, long startTicks)
    {
        if (pid <= 0 || startTicks <= 0) throw new IOException("游戏窗口身份无效，请重新选择角色");
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, $"{pid}-{startTicks}.lock");
        try { return new(pid, startTicks, new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); }
        catch (IOException ex) { throw new IOException("该游戏窗口已由另一个助手绑定", ex); }
    }

    /// <summary>The start ticks of an identity "ticks|path"; 0 when it has none.</summary>
    internal static long ParseStartTime(string identity)
    {
        var head = (identity ?? "").Split('|')[0];
        return long.TryParse(head, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var ticks) ? ticks : 0;
    }

    internal bool Matches(int pid, string identity) => Pid == pid && StartedAt == ParseStartTime(identity);

    public void Dispose() => slot.Dispose();
}

/*
 * Runs a SessionRuntime against a ReplayAdapter over the replay world file and gathers every
 * logged line in a thread-safe queue. By default it binds in replay mode and blocks until the
 * snapshot is connected.
 */
using System.Collections.Concurrent;

namespace NewAssistant.Tests;

/// <summary>A SessionRuntime behind the test constructor, bound to the offline drill, with its log collected.</summary>
internal sealed class Drill : IDisposable
{
    internal readonly SessionRuntime Runtime;
    internal readonly ConcurrentQueue<string> Log = new();

    internal Drill(AssistantConfig? config = null, Func<bool>? authorized = null, Action<ReplayWorld>? change = null, bool bind = true)
    {
        var world = World();
        // The change callback edits the world before the adapter factory captures it, so each test
        // can shape its own scenario.
        change?.Invoke(world);
        config ??= new AssistantConfig();
        config.TickMs = 100;
        Runtime = new SessionRuntime(config, (_, _, _) => new ReplayAdapter(world), isAuthorized: authorized);
        Runtime.Logged += Log.Enqueue;
        if (bind) { Runtime.Bind(0, RunMode.Replay, ""); Until(() => Runtime.Current.Connected); }
    }

    internal static ReplayWorld World() => AppFiles.Read<ReplayWorld?>(ReplayAdapter.WorldPath, null) ?? throw new FileNotFoundException(ReplayAdapter.WorldPath);

    internal void Until(Func<bool> condition, int timeoutMs = 15000)
    {
        var end = Environment.TickCount + timeoutMs;
        while (!condition())
        {
            // On timeout the exception carries the runtime status and the whole log, so a failing
            // wait shows what the drill did.
            if (Environment.TickCount > end) throw new TimeoutException("condition not met; status " + Runtime.Status + "; log:\n" + string.Join("\n", Log));
            Thread.Sleep(50);
        }
    }

    internal bool Logged(string text) => Log.Any(line => line.Contains(text));

    public void Dispose() => Runtime.Dispose();
}

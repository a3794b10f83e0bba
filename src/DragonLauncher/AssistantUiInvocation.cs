using System;
using System.Collections.Generic;
using System.Threading;

namespace DragonLauncher;

/// <summary>
/// The owner of the calls made on this thread of work: a module page (0-7), a single action (-1),
/// the crafting workspace (-2), a page's stop movement (-10-id) or the player guard (-100).
/// Scopes nest; disposing one restores the owner before it.
/// </summary>
internal sealed class InvocationScope : IDisposable
{
    private static readonly AsyncLocal<InvocationScope?> current = new();
    private readonly InvocationScope? previous;
    private bool disposed;

    /// <param name="urgent">Calls in this scope go ahead of the queued periodic calls.</param>
    /// <param name="processId">The one game process the scope may call into; 0 for any.</param>
    /// <param name="timeoutMs">How long a call may wait for its turn; 0 for the default.</param>
    internal InvocationScope(int owner, CancellationToken token, bool urgent, int processId, int timeoutMs)
    {
        Owner = owner; Token = token; Urgent = urgent; ProcessId = processId; TimeoutMs = timeoutMs;
        previous = current.Value;
        current.Value = this;
    }

    internal int Owner { get; }
    internal CancellationToken Token { get; }
    internal bool Urgent { get; }
    internal int ProcessId { get; }
    internal int TimeoutMs { get; }
    internal static InvocationScope? Current => current.Value;

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (ReferenceEquals(current.Value, this)) current.Value = previous;
    }
}

/// <summary>
/// A call into the game process, tagged with the owner of the scope it was made in, so that
/// CancelPeriodicQueued stops every queued call of one page or of a whole process.
/// </summary>
internal sealed class AssistantUiInvocation : IDisposable
{
    private static readonly object Sync = new();
    private static readonly List<AssistantUiInvocation> queued = new();
    private readonly CancellationTokenSource cancel;

    internal AssistantUiInvocation(int processId, int codeLength, int count)
    {
        if (processId <= 0 || codeLength <= 0 || count <= 0) throw new ArgumentOutOfRangeException(nameof(processId));
        var scope = InvocationScope.Current;
        ProcessId = processId; CodeLength = codeLength; Count = count;
        Owner = scope?.Owner ?? int.MinValue;
        cancel = CancellationTokenSource.CreateLinkedTokenSource(scope?.Token ?? CancellationToken.None);
        lock (Sync) queued.Add(this);
    }

    internal int ProcessId { get; }
    internal int Owner { get; }
    internal int CodeLength { get; }
    internal int Count { get; }
    internal CancellationToken Token => cancel.Token;

    internal static IDisposable UseOwner(int owner, CancellationToken token = default) => new InvocationScope(owner, token, false, 0, 0);

    /// <summary>Cancels the queued calls into the process, of one owner or of all.</summary>
    internal static void CancelPeriodicQueued(int processId, int? owner = null)
    {
        lock (Sync)
            foreach (var call in queued)
                if (call.ProcessId == processId && (owner is null || call.Owner == owner)) call.cancel.Cancel();
    }

    /// <summary>Runs code inside the game process with the parameter block; waits at most timeoutSeconds.</summary>
    internal void Run(byte[] parameterBlock, byte[] code, int timeoutSeconds)
    {
        Token.ThrowIfCancellationRequested();
        throw new NotImplementedException("游戏内调用尚未接通");
    }

    public void Dispose()
    {
        lock (Sync) queued.Remove(this);
        cancel.Dispose();
    }
}

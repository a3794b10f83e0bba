using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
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

    /// <summary>
    /// Runs code inside the game process on a thread of its own, with the parameter block's address
    /// as its argument, and waits at most timeoutSeconds. A call cancelled before it starts is not
    /// made; once started it runs to its end, and only the wait is given up.
    /// </summary>
    internal void Run(byte[] parameterBlock, byte[] code, int timeoutSeconds)
    {
        Token.ThrowIfCancellationRequested();
        using (var target = System.Diagnostics.Process.GetProcessById(ProcessId))
            AssistantPeriodicNative.RequireGuards(ProcessId, target.MainModule?.FileName ?? throw new InvalidOperationException("无法读取游戏主程序模块。"));
        IntPtr process = OpenProcess(0x0002 | 0x0008 | 0x0010 | 0x0020 | 0x0400, false, ProcessId);
        if (process == IntPtr.Zero) throw new InvalidOperationException("無法開啟遊戲程序（錯誤 " + Marshal.GetLastWin32Error() + "）。");
        try
        {
            int size = parameterBlock.Length + code.Length;
            IntPtr memory = VirtualAllocEx(process, IntPtr.Zero, (UIntPtr)(uint)size, 0x3000, 0x40);
            if (memory == IntPtr.Zero) throw new InvalidOperationException("無法在遊戲程序配置記憶體。");
            bool finished = false;
            try
            {
                IntPtr entry = IntPtr.Add(memory, parameterBlock.Length);
                if (!WriteProcessMemory(process, memory, parameterBlock, (UIntPtr)(uint)parameterBlock.Length, out _)
                    || !WriteProcessMemory(process, entry, code, (UIntPtr)(uint)code.Length, out _))
                    throw new InvalidOperationException("無法寫入遊戲程序。");
                Token.ThrowIfCancellationRequested();
                IntPtr thread = CreateRemoteThread(process, IntPtr.Zero, UIntPtr.Zero, entry, memory, 0, out _);
                if (thread == IntPtr.Zero) throw new InvalidOperationException("無法在遊戲程序執行呼叫。");
                try
                {
                    for (int waited = 0; ; waited += 100)
                    {
                        if (WaitForSingleObject(thread, 100) == 0) { finished = true; return; }
                        if (waited >= timeoutSeconds * 1000) throw new TimeoutException("遊戲內呼叫逾時。");
                        Token.ThrowIfCancellationRequested();
                    }
                }
                finally { CloseHandle(thread); }
            }
            finally
            {
                // Memory a call may still be using is left to the game process.
                if (finished || !Token.IsCancellationRequested) VirtualFreeEx(process, memory, UIntPtr.Zero, 0x8000);
            }
        }
        finally { CloseHandle(process); }
    }

    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr VirtualAllocEx(IntPtr process, IntPtr address, UIntPtr size, uint type, uint protect);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool VirtualFreeEx(IntPtr process, IntPtr address, UIntPtr size, uint type);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool WriteProcessMemory(IntPtr process, IntPtr address, byte[] buffer, UIntPtr size, out UIntPtr written);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr CreateRemoteThread(IntPtr process, IntPtr attributes, UIntPtr stack, IntPtr start, IntPtr parameter, uint flags, out uint threadId);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    public void Dispose()
    {
        lock (Sync) queued.Remove(this);
        cancel.Dispose();
    }
}

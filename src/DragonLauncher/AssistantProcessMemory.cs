/*
 * Wraps a Win32 process handle for reading, and optionally writing, another process's memory
 * through kernel32. The constructor opens the handle with read and query rights, adding write and
 * operation rights when writable, and Dispose closes it. The typed readers all go through
 * ReadBytes, which treats a short read as a failure.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DragonLauncher;

/// <summary>
/// A separate type lets callers tell a failed or partial memory read apart from other IO errors.
/// </summary>
internal sealed class AssistantProcessReadException : IOException
{
    internal AssistantProcessReadException() : base("遊戲即時資料暫時無法讀取。") { }
}

internal sealed class AssistantProcessMemory : IDisposable
{
    private IntPtr handle;
    private readonly bool writable;
    private const uint ProcessVmRead = 0x0010, ProcessVmWrite = 0x0020, ProcessVmOperation = 0x0008, ProcessQueryInformation = 0x0400;
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(IntPtr process, UIntPtr address, byte[] buffer, UIntPtr size, out UIntPtr bytesRead);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteProcessMemory(IntPtr process, UIntPtr address, byte[] buffer, UIntPtr size, out UIntPtr bytesWritten);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    internal AssistantProcessMemory(int processId) : this(processId, false) { }

    internal AssistantProcessMemory(int processId, bool writable)
    {
        this.writable = writable;
        uint access = ProcessVmRead | ProcessQueryInformation;
        if (writable) access |= ProcessVmWrite | ProcessVmOperation;
        handle = OpenProcess(access, false, processId);
        // The Win32 error code is appended to the message.
        if (handle == IntPtr.Zero) throw new InvalidOperationException("無法讀取遊戲程序（錯誤 " + Marshal.GetLastWin32Error() + "）。");
    }

    /// <summary>
    /// Values are decoded in host byte order, matching the target on the same machine.
    /// </summary>
    internal ulong ReadUInt64(ulong address) { return BitConverter.ToUInt64(ReadBytes(address, 8), 0); }
    internal int ReadInt32(ulong address) { return BitConverter.ToInt32(ReadBytes(address, 4), 0); }
    internal float ReadSingle(ulong address) { return BitConverter.ToSingle(ReadBytes(address, 4), 0); }
    internal void WriteInt32(ulong address, int value)
    {
        // Writing is refused unless the handle was opened writable, and a partial write counts as
        // a failure.
        if (!writable) throw new InvalidOperationException("遊戲即時資料未以寫入模式開啟。");
        byte[] bytes = BitConverter.GetBytes(value);
        UIntPtr written;
        if (!WriteProcessMemory(handle, new UIntPtr(address), bytes, new UIntPtr(4u), out written)
            || written.ToUInt64() != 4UL)
            throw new InvalidOperationException("遊戲即時資料暫時無法寫入。");
    }

    internal byte[] ReadBytes(ulong address, int length)
    {
        // A zero address is rejected before any system call, so a null pointer read from the
        // target surfaces as InvalidDataException.
        if (address == 0UL || length <= 0) throw new InvalidDataException("遊戲記憶體位置無效。");
        byte[] buffer = new byte[length];
        UIntPtr read;
        if (!ReadProcessMemory(handle, new UIntPtr(address), buffer, new UIntPtr((uint)length), out read)
            || (long)read.ToUInt64() != length)
        {
            throw new AssistantProcessReadException();
        }
        return buffer;
    }

    public void Dispose()
    {
        // Calling Dispose twice is harmless. After disposal, reads fail with
        // AssistantProcessReadException.
        if (handle == IntPtr.Zero) return;
        CloseHandle(handle);
        handle = IntPtr.Zero;
    }
}

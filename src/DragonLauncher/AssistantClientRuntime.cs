using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using NewAssistant;

namespace DragonLauncher;

/// <summary>A bound game process with its client root and role.</summary>
internal sealed class AssistantGameBinding
{
    public Process Process { get; set; } = null!;
    public int ProcessId { get; set; }
    public string GameRoot { get; set; } = "";
    public int RoleId { get; set; }
}

internal sealed class AssistantSkillRuntime
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

internal sealed class AssistantPeSection
{
    public string Name { get; set; } = "";
    public uint VirtualSize { get; set; }
    public uint VirtualAddress { get; set; }
    public int RawSize { get; set; }
    public int RawOffset { get; set; }
}

/// <summary>
/// The addresses and offsets of one client build. They come only from the build table
/// (data/client-builds.json); ClientInspector lists these fields by reflection.
/// </summary>
internal sealed class AssistantClientLayout
{
    internal ulong GlobalPointerRva;
    internal ulong InventoryVtableRva;
    internal ulong SendGameDataFunctionRva;
    internal ulong NpcManagerVtableRva;
    internal int GameRunOffset;
    internal int HostPlayerOffset;
    internal int GameSessionOffset;
}

/// <summary>One entry of data/client-builds.json, keyed by the client's SHA-256.</summary>
internal sealed class AssistantClientBuild
{
    public string Sha256 { get; set; } = "";
    public string Name { get; set; } = "";
    public string SkillHash { get; set; } = "";
    public bool New10703 { get; set; }
    /// <summary>A V1199 build, bound read-only through V1199RoleAdapter.</summary>
    public bool V1199 { get; set; }
    public long AddressShift { get; set; }
    public ulong GlobalPointerRva { get; set; }
    public ulong InventoryVtableRva { get; set; }
    public ulong SendGameDataFunctionRva { get; set; }
    public ulong NpcManagerVtableRva { get; set; }
    public int GameRunOffset { get; set; }
    public int HostPlayerOffset { get; set; }
    public int GameSessionOffset { get; set; }
    /// <summary>Code bytes (hex) expected at an RVA of the build, checked before any call into it.</summary>
    public Dictionary<string, string> Guards { get; set; } = new Dictionary<string, string>();
}

internal static class AssistantClientBuilds
{
    internal const string NotAdapted = "客户端未适配";
    private static readonly object Sync = new object();
    private static Dictionary<string, AssistantClientBuild>? table;
    private static readonly Dictionary<string, (long Length, DateTime Written, string Hash)> hashes = new(StringComparer.OrdinalIgnoreCase);

    internal static string TablePath => Path.Combine(AppFiles.Data, "client-builds.json");

    internal static AssistantClientBuild? Find(string sha256)
    {
        lock (Sync)
        {
            table ??= AppFiles.Read(TablePath, new List<AssistantClientBuild>())
                .Where(entry => entry.Sha256.Length == 64)
                .GroupBy(entry => entry.Sha256, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            return table.TryGetValue(sha256 ?? "", out var build) ? build : null;
        }
    }

    internal static string HashFile(string path)
    {
        var info = new FileInfo(path);
        lock (Sync)
            if (hashes.TryGetValue(info.FullName, out var cached) && cached.Length == info.Length && cached.Written == info.LastWriteTimeUtc)
                return cached.Hash;
        string hash;
        using (var stream = File.OpenRead(info.FullName)) hash = Convert.ToHexString(SHA256.Create().ComputeHash(stream));
        lock (Sync) hashes[info.FullName] = (info.Length, info.LastWriteTimeUtc, hash);
        return hash;
    }

    internal static AssistantClientBuild Require(string exePath)
        => Find(HashFile(exePath)) ?? throw new NotSupportedException(NotAdapted);
}

internal static class AssistantClientLayoutResolver
{
    /// <summary>A build the table does not list throws 未适配.</summary>
    internal static AssistantClientLayout Load(string exePath)
    {
        var build = AssistantClientBuilds.Require(exePath);
        return new AssistantClientLayout
        {
            GlobalPointerRva = build.GlobalPointerRva, InventoryVtableRva = build.InventoryVtableRva,
            SendGameDataFunctionRva = build.SendGameDataFunctionRva, NpcManagerVtableRva = build.NpcManagerVtableRva,
            GameRunOffset = build.GameRunOffset, HostPlayerOffset = build.HostPlayerOffset, GameSessionOffset = build.GameSessionOffset
        };
    }
}

/// <summary>How addresses of the reference build map into one listed build.</summary>
internal sealed class ClientAddressProfile
{
    private readonly long shift;
    private ClientAddressProfile(string hash, AssistantClientBuild build)
    {
        Name = build.Name; SkillHash = build.SkillHash; New10703 = build.New10703; shift = build.AddressShift;
        Primary4678 = AssistantClientCompatibility.Is4678Hash(hash);
    }
    internal string Name { get; }
    internal string SkillHash { get; }
    internal bool Primary4678 { get; }
    internal bool New10703 { get; }
    internal ulong Map(ulong address) => unchecked((ulong)((long)address + shift));
    internal static ClientAddressProfile ForHash(string hash)
        => new(hash, AssistantClientBuilds.Find(hash) ?? throw new NotSupportedException(AssistantClientBuilds.NotAdapted));
    internal static ClientAddressProfile ForPath(string exePath) => ForHash(AssistantClientBuilds.HashFile(exePath));
}

internal static class AssistantTaskRuntime
{
    /// <summary>
    /// The bucket counts of the client's hash tables: the prime sizes such a table grows through,
    /// up to 24593, the largest table WorldReader accepts.
    /// </summary>
    private static readonly int[] BucketSizes = { 53, 97, 193, 389, 769, 1543, 3079, 6151, 12289, 24593 };

    internal static bool IsBucketSize(int count) => Array.IndexOf(BucketSizes, count) >= 0;

    internal static void Resolve(AssistantGameBinding binding, out ProcessModule module, out AssistantClientLayout layout, out ulong imageBase)
    {
        if (binding?.Process == null) throw new InvalidOperationException("角色程序尚未绑定。");
        module = binding.Process.MainModule ?? throw new InvalidOperationException("无法读取游戏主程序模块。");
        layout = AssistantClientLayoutResolver.Load(module.FileName);
        imageBase = (ulong)module.BaseAddress.ToInt64();
    }

    /// <summary>
    /// The object of the given type (its first word is vtable) held at root + offset, either
    /// directly or in one of the first 16 words of the object found there; 0 when there is none.
    /// </summary>
    internal static ulong FindNestedPointer(AssistantProcessMemory memory, ulong root, int offset, ulong vtable)
        => FindNestedPointer(memory.ReadUInt64, root, offset, vtable);

    /// <summary>The same walk over any reader of 8-byte words; unreadable words count as 0.</summary>
    internal static ulong FindNestedPointer(Func<ulong, ulong> readWord, ulong root, int offset, ulong vtable)
    {
        ulong Read(ulong address)
        {
            try { return address == 0 ? 0 : readWord(address); }
            catch (IOException) { return 0; }
        }
        ulong holder = Read(checked(root + (ulong)offset));
        if (holder == 0) return 0;
        if (Read(holder) == vtable) return holder;
        for (ulong slot = 0; slot < 16 * 8; slot += 8)
        {
            ulong candidate = Read(holder + slot);
            if (candidate != 0 && Read(candidate) == vtable) return candidate;
        }
        return 0;
    }
}

internal static class AssistantPeriodicNative
{
    private static readonly HashSet<string> Guarded = new HashSet<string>();

    /// <summary>The guards of the process's build, checked before a call into it: once per process and build.</summary>
    internal static void RequireGuards(int processId, string executablePath)
    {
        var key = processId + "|" + AssistantClientBuilds.HashFile(executablePath);
        lock (Guarded) if (Guarded.Contains(key)) return;
        var executable = File.ReadAllBytes(executablePath);
        ValidateGuards(executable, new AssistantPeImage(executable));
        lock (Guarded) Guarded.Add(key);
    }

    /// <summary>Checks the code the program calls into against the guards the build table lists.</summary>
    private static void ValidateGuards(byte[] executable, AssistantPeImage image)
    {
        var hash = Convert.ToHexString(SHA256.Create().ComputeHash(executable));
        var build = AssistantClientBuilds.Find(hash) ?? throw new NotSupportedException(AssistantClientBuilds.NotAdapted);
        if (build.Guards.Count == 0) throw new InvalidDataException("客户端代码校验资料缺失");
        foreach (var guard in build.Guards)
        {
            var expected = Convert.FromHexString(guard.Value);
            int offset = image.RvaToOffset(Convert.ToUInt32(guard.Key, 16));
            if (offset < 0 || offset + expected.Length > executable.Length
                || !executable.AsSpan(offset, expected.Length).SequenceEqual(expected))
                throw new InvalidDataException("客户端代码校验不符：" + guard.Key);
        }
    }
}

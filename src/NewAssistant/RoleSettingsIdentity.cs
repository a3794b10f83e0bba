/*
 * RetryGate tracks consecutive failures and spaces retries with a capped doubling delay.
 * RoleSettingsIdentity normalizes a client root folder and role id into a record and derives a hex
 * SHA-256 key from them.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NewAssistant;

internal sealed class RetryGate(int maximumMs = 10000)
{
    internal int Failures { get; private set; }
    internal long DueAt { get; private set; }
    internal string Reason { get; private set; } = "";

    internal bool Ready(long now) => now >= DueAt;

    internal int Fail(long now, string reason)
    {
        Failures = Math.Min(Failures + 1, 30);
        Reason = reason;
        // With the default cap, failures 1 to 4 wait 1, 2, 4 and 8 seconds; from the fifth on the
        // wait is 16 seconds, capped to 10.
        var delay = Math.Min(maximumMs, 1000 << Math.Min(Failures - 1, 4));
        DueAt = now + delay;
        return delay;
    }

    internal void Reset()
    {
        Failures = 0;
        DueAt = 0;
        Reason = "";
    }

    /// <summary>
    /// Remaining seconds are rounded up and never go below zero.
    /// </summary>
    internal string Status(long now) =>
        $"运行中 · {Math.Max(0L, (DueAt - now + 999) / 1000)}秒后重试：{Reason}";
}

internal sealed record RoleSettingsIdentity(string ClientRoot, int RoleId)
{
    /// <summary>
    /// Upper-casing maps differently cased spellings of one folder to the same identity.
    /// </summary>
    internal static string NormalizeRoot(string root) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)).ToUpperInvariant();

    internal static RoleSettingsIdentity Create(string root, int roleId) =>
        roleId <= 0 || string.IsNullOrWhiteSpace(root)
            ? throw new InvalidDataException("角色身份尚未确认，不能读取角色设置")
            : new(NormalizeRoot(root), roleId);

    /// <summary>
    /// The newline separates root and role id before hashing.
    /// </summary>
    internal string Key => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(ClientRoot + "\n" + RoleId)));
}

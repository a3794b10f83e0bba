using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NewAssistant;

/// <summary>The account service's profile reply; StarAccount keeps it without Token and Lease.</summary>
internal sealed record AccountStatus(string Username, string Status, string? Token = null, PilotLease? Lease = null,
    DateTimeOffset? ExpiresAt = null, DateTimeOffset? ServerTime = null);

internal sealed record RememberedCredentials(string Username, string Password);

/// <summary>
/// The remembered sign-in of the current OS user, kept in the user's own data folder and encrypted
/// with ProtectedData for that user.
/// </summary>
internal sealed class RememberedAccount(string path)
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("XingshuAssistant.RememberedAccount.v1");
    internal string Path => path;

    internal static RememberedAccount ForCurrentUser() => new(System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "XingshuAssistant", "remembered-account.bin"));

    internal RememberedCredentials? Read()
    {
        if (!File.Exists(path)) return null;
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        try
        {
            var saved = JsonSerializer.Deserialize<RememberedCredentials>(plain);
            return saved is { Username.Length: > 0, Password.Length: > 0 } ? saved : null;
        }
        catch (JsonException) { return null; }
        finally { Array.Clear(plain, 0, plain.Length); }
    }

    internal void Write(string username, string password)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(new RememberedCredentials(username, password));
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
            File.Move(tmp, path, true);
        }
        finally { Array.Clear(plain, 0, plain.Length); }
    }

    internal void Remove() { if (File.Exists(path)) File.Delete(path); }
}

internal static class ReleaseUpdate
{
    internal static Version CurrentVersion { get; } = typeof(ReleaseUpdate).Assembly.GetName().Version ?? new Version(1, 0, 0);
}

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

/// <summary>
/// The update offer: the channel's signed release, read from the account service's address at
/// api/releases/{channel} as a ReleaseEnvelope, verified with CloudReleaseSettings.PublicKey, and its
/// package at api/releases/{channel}/{version}, checked for Size and Sha256.
/// </summary>
internal static class ReleaseUpdate
{
    private const long MaximumPackage = 512L * 1024 * 1024;
    internal static Version CurrentVersion { get; } = typeof(ReleaseUpdate).Assembly.GetName().Version ?? new Version(1, 0, 0);
    internal static string ReleasePath => "api/releases/" + CloudReleaseSettings.Channel;

    /// <summary>The release the envelope carries, when its signature holds; otherwise InvalidDataException.</summary>
    internal static ReleaseInfo Verify(ReleaseEnvelope envelope, string publicKey)
    {
        try
        {
            var payload = FromBase64Url(envelope.Payload);
            var signature = FromBase64Url(envelope.Signature);
            using var key = ECDsa.Create() ?? throw new PlatformNotSupportedException();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            if (signature.Length != 64 || !key.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                throw new InvalidDataException("更新签名无法验证，已忽略此更新。");
            var info = JsonSerializer.Deserialize<ReleaseInfo>(payload, AppFiles.Json) ?? throw new InvalidDataException("更新资料无效。");
            if (info.SchemaVersion != 1 || info.Channel != CloudReleaseSettings.Channel || !Version.TryParse(info.Version, out _)
                || info.Size <= 0 || info.Size > MaximumPackage || info.Sha256 is not { Length: 64 })
                throw new InvalidDataException("更新资料无效。");
            return info;
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or NotImplementedException)
        { throw new InvalidDataException("此系统不能验证更新签名，已跳过更新检查。", ex); }
        catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException)
        { throw new InvalidDataException("更新签名无法验证，已忽略此更新。", ex); }
    }

    private static byte[] FromBase64Url(string value)
        => Convert.FromBase64String((value ?? "").Replace('-', '+').Replace('_', '/') + new string('=', (4 - (value ?? "").Length % 4) % 4));

    /// <summary>The verified release when it is newer than this copy; null when this copy is current.</summary>
    internal static async Task<ReleaseInfo?> CheckAsync(StarAccount account, CancellationToken token)
    {
        using var response = await account.SendRawAsync(HttpMethod.Get, ReleasePath, cancellation: token);
        var text = await response.Content.ReadAsStringAsync();
        var envelope = JsonSerializer.Deserialize<ReleaseEnvelope>(text, AppFiles.Json) ?? throw new InvalidDataException("更新资料无效。");
        var info = Verify(envelope, CloudReleaseSettings.PublicKey);
        return Version.Parse(info.Version) > CurrentVersion ? info : null;
    }

    /// <summary>Downloads the package while holding the update gate, and keeps it only when Size and Sha256 match.</summary>
    internal static async Task<string> InstallAsync(StarAccount account, ReleaseInfo info, string installation, CancellationToken token)
    {
        using var gate = InstallationInstance.AcquireUpdate(installation, AppFiles.InstanceNumber);
        using var response = await account.SendRawAsync(HttpMethod.Get, ReleasePath + "/" + Uri.EscapeDataString(info.Version), cancellation: token);
        if (response.Content.Headers.ContentLength is { } declared && declared != info.Size) throw new InvalidDataException("更新包大小不符。");
        var bytes = await response.Content.ReadAsByteArrayAsync();
        if (bytes.LongLength != info.Size) throw new InvalidDataException("更新包大小不符。");
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), info.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("更新包校验不符。");
        var folder = Directory.CreateDirectory(System.IO.Path.Combine(installation, "user-data", "updates")).FullName;
        var path = System.IO.Path.Combine(folder, $"NewAssistant-{info.Version}.zip");
        File.WriteAllBytes(path, bytes);
        return "更新包已下载并校验：" + path + "。关闭助手后解压覆盖即可完成更新。";
    }
}

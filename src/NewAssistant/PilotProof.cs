/*
 * Signs requests with a per-user device key and checks signed leases for cloud authorization. The
 * device key is a non-exportable P-256 signing key in the Windows software key store, and it signs
 * a canonical newline-joined text of each request. PilotDevice.Sign adds the device header and
 * returns a fresh nonce. LeaseDeadline expects that same nonce, bearer, version, username and
 * device id, verifies the lease signature against a given public key, and turns the lease's
 * remaining lifetime into a local deadline. Base64url text is decoded strictly, and every failure
 * becomes one PilotLeaseException.
 */
using System;         
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing; 
using Microsoft.Win32;

namespace NewAssistant {
internal static class PilotProof {
    internal const string VersionHeader = "X-Prisafen-Version";
    internal const string DeviceHeader = "X-Prisafen-Device-Proof";
    /// <summary>
    /// A lease may cover at most 120,000 ms, which is two minutes from issue to expiry.
    /// </summary>
    internal const int MaximumLeaseMilliseconds = 120_000;
    /// <summary>
    /// This is the largest DateTimeOffset in Unix milliseconds. Bounding every timestamp by it
    /// keeps the subtractions below from overflowing.
    /// </summary>
    private const long MaximumUnixTime = 253_402_300_799_999;
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching when reading the lease
    /// claims.
    /// </summary>
    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);
    internal static string Digest(string value) { return Digest(Encoding.UTF8.GetBytes(value)); }
    internal static string Digest(ReadOnlySpan<byte> value) { return Base64Url(SHA256.HashData(value)); }
    /// <summary>
    /// Produces unpadded URL-safe Base64, so 32 bytes become 43 characters.
    /// </summary>
    internal static string Base64Url(ReadOnlySpan<byte> value) { return Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    /// <summary>
    /// An empty string fails this check, and so does any character outside letters, digits, '-' and
    /// '_'.
    /// </summary>
    private static bool IsBase64Url(string value){ return !string.IsNullOrEmpty(value)&&value.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c=='_'); }
    internal static bool ValidBearer(string value){ return value!=null&&value.Length>=32&&value.Length<=256&&IsBase64Url(value); }
    private static byte[] Decode(string value,int maximumLength){
        if(value==null||value.Length>maximumLength||!IsBase64Url(value)) throw new FormatException();
        // The padding is restored from the length. 43 characters get one '=', and 44 get none. A
        // length that is 1 mod 4 gets three '=', which Base64 decoding rejects with a
        // FormatException.
        var data=Convert.FromBase64String(value.Replace('-','+').Replace('_','/')+new string('=',(4-value.Length%4)%4));
        // Re-encoding and comparing rejects non-canonical text, such as set padding bits or stray
        // '=', so each byte string has exactly one accepted form.
        if(Base64Url(data)!=value) throw new FormatException();
        return data;
    }
    /// <summary>
    /// The signed text is a fixed tag, the method, the scheme, authority, path and query (with any
    /// fragment dropped), the version, the issue time, the nonce, the digest of the bearer (or "-"
    /// when it is null) and the body digest, joined by '\n'.
    /// </summary>
    internal static byte[] SignedRequest(HttpMethod method,Uri uri,string version,
        string issued,string nonce,string bearer,ReadOnlySpan<byte> body) {
        var encoding=Encoding.UTF8;
        var parts=new []{
            "prisafen-pilot-proof-v1",method.Method,uri.GetLeftPart(UriPartial.Authority)+uri.PathAndQuery,
            version,issued,nonce,bearer==null?"-":Digest(bearer),Digest(body)
        };
        return encoding.GetBytes(string.Join('\n',parts));
    }
    internal static long LeaseDeadline(PilotLease lease,string publicKey,string username,
        string deviceId,string bearer,string version,string requestNonce,
        long serverTime,long? accountExpiry,long startedAt,long now) {
        if(lease==null||string.IsNullOrEmpty(username)||!ValidBearer(bearer)) throw InvalidLease();
        PilotLeaseClaims claims;
        try{
            // Length caps on the payload, signature and key text are checked before any decoding
            // work is done.
            var payload=Decode(lease.Payload,4096);
            // A 64-byte P1363 signature is 86 unpadded characters.
            var signature=Decode(lease.Signature,86);
            var keyData=Decode(publicKey,180);
            using(var key=ECDsa.Create()){
                key.ImportSubjectPublicKeyInfo(keyData,out var read);
                // Rejecting trailing bytes after the key structure, and any size other than 256,
                // pins the key to P-256.
                if(read!=keyData.Length||key.KeySize!=256||signature.Length!=64||
                    !key.VerifyData(payload,signature,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    throw InvalidLease();
                // A JSON null payload deserializes to null and is rejected.
                claims=JsonSerializer.Deserialize<PilotLeaseClaims>(payload,json)
                    ?? throw InvalidLease();
            }
        }catch(Exception exception)when(exception is FormatException or CryptographicException or JsonException)
        { throw InvalidLease(); }
        // The nonce must be 22 characters, which is 16 bytes as produced by Sign. An issue time up
        // to 1000 ms ahead of the server time is tolerated.
        if(claims.Scope!="prisafen-pilot-lease-v1"||claims.Username!=username||
            claims.DeviceId!=deviceId||claims.SessionHash!=Digest(bearer)||
            claims.Version!=version||claims.Nonce!=requestNonce||requestNonce==null||
            requestNonce.Length!=22||!IsBase64Url(requestNonce)||claims.IssuedAtMs<=0||
            claims.IssuedAtMs>MaximumUnixTime||claims.ExpiresAtMs<=0||
            claims.ExpiresAtMs>MaximumUnixTime||
            claims.ExpiresAtMs<=claims.IssuedAtMs||
            claims.ExpiresAtMs-claims.IssuedAtMs>MaximumLeaseMilliseconds||
            serverTime<=0||serverTime>MaximumUnixTime||
            claims.IssuedAtMs>serverTime+1000||
            claims.ExpiresAtMs<=serverTime||now<startedAt)
            throw InvalidLease();
        // Worked example with no account expiry: issued 1000, expires 61000, server 2000 gives
        // 59000; min(59000, 60000) minus 300 ms elapsed locally gives a deadline of now+58700.
        // Only local elapsed time is used, so local clock offset does not matter.
        var availableByServerTime=Math.Min(accountExpiry??claims.ExpiresAtMs,
            claims.ExpiresAtMs)-serverTime;
        var remainingLifetime=Math.Min(availableByServerTime,
            claims.ExpiresAtMs-claims.IssuedAtMs)-(now-startedAt);
        // An account expiry at or before server time makes this non-positive and rejects the
        // lease.
        if(remainingLifetime<=0) throw InvalidLease();
        // The deadline is on the caller's local clock, the same clock that supplied now and
        // startedAt.
        return now+remainingLifetime;
    }
    internal static PilotLeaseException InvalidLease(){
        return new("云端授权签名不可用，请重新登录或刷新授权。");
    }
}
internal sealed record PilotLease(string Payload,string Signature);
internal sealed record PilotLeaseClaims(string Scope,string Username,string DeviceId,
    string SessionHash,long IssuedAtMs,long ExpiresAtMs,string Version,string Nonce);
internal sealed class PilotLeaseException:IOException{
    public PilotLeaseException(string message):base(message){}
}
internal sealed class PilotDevice:IDisposable{
    /// <summary>
    /// The key is found by this fixed name in the current user's software key store.
    /// </summary>
    private const string KeyName="SelviBex.Pilot.Device.v1";
    private readonly ECDsaCng signer;
    /// <summary>
    /// Sign and Dispose both lock on this object.
    /// </summary>
    private readonly object signGate=new();
    internal PilotDevice(){
        try{
            using var key=OpenKey();
            // An existing key opened by name may have been made with other settings, so the same
            // rules as creation are enforced.
            if(key.ExportPolicy!=CngExportPolicies.None||key.KeySize!=256||
                key.AlgorithmGroup!=CngAlgorithmGroup.ECDsa||
                !key.KeyUsage.HasFlag(CngKeyUsages.Signing))
                throw new CryptographicException();
            signer=new ECDsaCng(key);
            // Id is the digest of the public key bytes, so the same stored key always gives the
            // same Id.
            var publicKey=signer.ExportSubjectPublicKeyInfo();
            PublicKey=PilotProof.Base64Url(publicKey);
            Id=PilotProof.Digest(publicKey);
        }catch(Exception exception)when(exception is CryptographicException or PlatformNotSupportedException or NotImplementedException){
            throw new IOException("无法打开当前 Windows 用户的 Prisafen 设备密钥，请联系管理员。",exception);
        }
    }
    internal string PublicKey {get;}
    internal string Id {get;}
    internal string Sign(HttpRequestMessage request,string version,string bearer,
        ReadOnlySpan<byte> body,long issuedAtSeconds){
        // The invariant culture keeps the seconds value as plain digits on every locale.
        var issued=issuedAtSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The nonce is 16 random bytes, which is 22 characters, the length LeaseDeadline demands.
        var nonce=PilotProof.Base64Url(RandomNumberGenerator.GetBytes(16));
        var signed=PilotProof.SignedRequest(request.Method,request.RequestUri!,
            version,issued,nonce,bearer,body);
        byte[] signature;
        // Dispose takes the same lock, so the key is not released mid-signature.
        lock(signGate) signature=signer.SignData(signed,HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The header value is the issue time, the nonce and the signature, joined by dots.
        request.Headers.Add(PilotProof.DeviceHeader,
            $"{issued}.{nonce}.{PilotProof.Base64Url(signature)}");
        // The caller matches this against the lease's Nonce.
        return nonce;
    }
    private static CngKey OpenKey(){
        var provider=CngProvider.MicrosoftSoftwareKeyStorageProvider;
        if(CngKey.Exists(KeyName,provider))
            return CngKey.Open(KeyName,provider);
        var creation=new CngKeyCreationParameters{
            Provider=provider,
            ExportPolicy=CngExportPolicies.None,
            KeyUsage=CngKeyUsages.Signing
        };
        // If creation fails because the key now exists, for example because another process
        // created it first, the existing key is opened instead.
        try{return CngKey.Create(CngAlgorithm.ECDsaP256,KeyName,creation);}
        catch(CryptographicException)when(CngKey.Exists(KeyName,provider)){
            return CngKey.Open(KeyName,provider);
        }
    }
    public void Dispose(){
        lock(signGate) signer.Dispose();
    }
}
internal sealed record ReleaseEnvelope(string Payload,string Signature);
internal sealed record ReleaseInfo(int SchemaVersion,
    string Channel,string Version,string Sha256,long Size,DateTimeOffset PublishedAt);
}

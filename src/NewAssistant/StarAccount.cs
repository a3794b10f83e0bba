/*
 * Manages one cloud account session on this device: registration, sign-in, status refresh,
 * sign-out, CDK redemption and a locally enforced grant deadline. Every call funnels into
 * SendRequestAsync, which confines the URL to the base authority, adds version and bearer headers,
 * and can sign the request with the device key using a clock taken from the server's health reply.
 * Token, status and deadlines are written only while holding sessionGate, and the generation and
 * refreshNumber counters let replies that arrive after a newer sign-in, sign-out or refresh be
 * dropped. Deadlines are Environment.TickCount64 milliseconds, so changing the wall clock does not
 * move them.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NewAssistant;

internal sealed class StarAccount : IDisposable {
    /// <summary>
    /// Three-part version string, sent in every request header and also passed into request signing
    /// and lease verification.
    /// </summary>
    private readonly string version = ReleaseUpdate.CurrentVersion.ToString(3);
    /// <summary>
    /// With redirects off, a 3xx reply is a non-success status, so SendRequestAsync fails on it
    /// instead of following it elsewhere.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) {
        BaseAddress = new Uri(CloudReleaseSettings.Endpoint),
        Timeout = TimeSpan.FromSeconds(15)
    };
    /// <summary>
    /// Created on first use of the public key, id or signing; Dispose releases it only if it was
    /// created.
    /// </summary>
    private readonly Lazy<PilotDevice> device = new(() => new PilotDevice());
    private readonly object sessionGate = new();
    /// <summary>
    /// Cached server-time sample; volatile because it is read and replaced without taking
    /// sessionGate.
    /// </summary>
    private volatile ClockSample? clock;
    private volatile AccountStatus? status;
    private volatile string? token;
    private volatile string? expiredUsername;
    /// <summary>
    /// Incremented by every ClearLocked; SignInAsync compares it before and after its network call
    /// and discards its result if it changed.
    /// </summary>
    private int generation;
    /// <summary>
    /// Each RefreshAsync takes the next number, and only the most recent refresh may apply its
    /// reply.
    /// </summary>
    private int refreshNumber;
    /// <summary>
    /// Tick deadline of the verified lease, 0 when there is none; HasGrant reads it with
    /// Interlocked.Read and no lock.
    /// </summary>
    private long usableUntil;
    /// <summary>
    /// Tick at which the account period ends, 0 when the last status was not active.
    /// </summary>
    private long accountUntil;

    private static readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);

    internal AccountStatus? Status => status;

    /// <summary>Whether an already-proven grant remains locally usable.</summary>
    internal bool HasGrant => Environment.TickCount64 < Interlocked.Read(in usableUntil);
    internal bool SignedIn => token is not null;
    internal string? ExpiredUsername => expiredUsername;

    /// <summary>
    /// Succeeds only if the server echoes the normalized name as pending with no token, lease or
    /// expiry; session state is left untouched.
    /// </summary>
    internal async Task RegisterAsync(string username, string password) {
        string name = NormalizeName(username);
        var reply = await RequestProfileAsync(HttpMethod.Post, "api/register",
            new { username = name, password, publicKey = device.Value.PublicKey },
            bearer: null, proof: true);
        if (reply.Profile.Username != name || reply.Profile.Status != "pending" ||
            reply.Profile.Token is not null || reply.Profile.Lease is not null ||
            reply.Profile.ExpiresAt is not null) throw InvalidProfile();
    }

    internal async Task SignInAsync(string username, string password) {
        int requested;
        // Ends any previous session first and bumps generation, so late results for the old token
        // are ignored.
        lock (sessionGate) {
            ClearLocked();
            requested = generation;
        }
        string name = NormalizeName(username);
        var reply = await RequestProfileAsync(HttpMethod.Post, "api/login", new {
            username = name,
            password,
            publicKey = device.Value.PublicKey
        }, bearer: null, proof: true);
        string? bearer = reply.Profile.Token;
        if (!PilotProof.ValidBearer(bearer)) throw InvalidProfile();
        var grant = ReadGrant(reply, name, bearer);
        lock (sessionGate) {
            // A sign-out or another sign-in during the await changed generation, so this reply is
            // dropped without error.
            if (requested != generation) return;
            token = bearer;
            AcceptLocked(reply.Profile, grant);
        }
    }

    internal async Task RefreshAsync() {
        string? bearer;
        string? name;
        int attempt;
        lock (sessionGate) {
            bearer = token;
            name = status?.Username;
            // Example: refreshes numbered 3 and 4 overlap; if 3 finishes last, attempt 3 !=
            // refreshNumber 4 and its reply is ignored.
            attempt = ++refreshNumber;
        }
        if (bearer is null) return;

        try {
            var reply = await RequestProfileAsync(HttpMethod.Get, "api/status",
                body: null, bearer, proof: true);
            // The status reply may omit the token, but if it carries one it must be the current
            // bearer.
            if (reply.Profile.Token is not null && reply.Profile.Token != bearer) throw InvalidProfile();
            var grant = ReadGrant(reply, name, bearer);
            string? expiredBearer = null;
            lock (sessionGate) {
                if (token != bearer || attempt != refreshNumber) return;
                // Expired ends the session only when an account window was established earlier;
                // otherwise the reply is stored with zero deadlines.
                if (accountUntil > 0 && reply.Profile.Status == "expired") {
                    expiredBearer = ExpireLocked(name!);
                } else {
                    AcceptLocked(reply.Profile, grant);
                }
            }
            // The server logout runs after the lock is released because it awaits the network.
            if (expiredBearer is not null) RetireExpiredSessionAsync(expiredBearer);
        }
        catch (PilotLeaseException) {
            ClearIfCurrent(bearer);
            throw;
        }
    }

    internal async Task SignOutAsync() {
        string? bearer;
        lock (sessionGate) {
            bearer = token;
            // Local state is cleared before the server is told, so sign-out holds even if the
            // logout request throws.
            ClearLocked();
        }
        if (bearer is not null) await EndSessionAsync(bearer);
    }

    /// <summary>
    /// Synchronous local boundary that cannot wait for network status.
    /// </summary>
    internal void EnforceGrantExpiry() {
        string? bearer;
        lock (sessionGate) {
            // Nothing happens unless signed in, an account window exists and its tick deadline has
            // passed.
            if (token is null || accountUntil <= 0 ||
                Environment.TickCount64 < accountUntil) return;
            // Status is non-null here because AcceptLocked sets it together with accountUntil and
            // ClearLocked resets both.
            bearer = ExpireLocked(status!.Username);
        }
        RetireExpiredSessionAsync(bearer);
    }

    /// <summary>Redeems a CDK for the signed-in account.</summary>
    internal async Task RedeemAsync(string code) {
        string bearer = token
            ?? throw new CdkException("请先登录星枢账号。");
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try {
            using var reply = (await SendRequestAsync(HttpMethod.Post, "api/redeem",
                new { code }, bearer, proof: true, timeout.Token, clearOnForbidden: false)).Response;
            // Only 204 counts as success; any other 2xx reply is treated as unverifiable.
            if (reply.StatusCode != HttpStatusCode.NoContent)
                throw InvalidProfile();
        } catch (CloudRequestException ex)
        when (ex.StatusCode == HttpStatusCode.Forbidden) {
            throw new CdkException("CDK 无效、已使用，或当前账号无法兑换。");
        }
    }

    private async Task RetireExpiredSessionAsync(string bearer) {
        // Network, timeout, cancellation and invalid-operation errors are swallowed; anything else
        // faults the returned task.
        try { await EndSessionAsync(bearer); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or
            OperationCanceledException or InvalidOperationException) { }
    }

    private async Task EndSessionAsync(string bearer) {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        (await SendRequestAsync(HttpMethod.Post, "api/logout", body: null,
            bearer, proof: true, timeout.Token, clearOnForbidden: true)).Response.Dispose();
    }

    /// <summary>
    /// "  Alice " and "alice" map to the same account, and replies must echo this normalized form.
    /// </summary>
    private static string NormalizeName(string name) => name.Trim().ToLowerInvariant();

    private GrantWindow ReadGrant(ProfileReply reply, string username, string bearer) {
        AccountStatus p = reply.Profile;
        // The reply must name the requested user and use one of the four known statuses.
        bool envelope = p.Username != username || p.Status is not
            ("pending" or "active" or "expired" or "revoked");
        if (envelope) throw InvalidProfile();
        // Non-active statuses give a zero window: no usable lease and no account deadline.
        if (p.Status != "active") return default;
        if (p.ServerTime is not { } issued || p.ExpiresAt is not { } expires)
            throw InvalidProfile();
        long untilTicks = PilotProof.LeaseDeadline(p.Lease,
            CloudReleaseSettings.LeasePublicKey,
            username, device.Value.Id, bearer, version, reply.Nonce,
            issued.ToUnixTimeMilliseconds(), expires.ToUnixTimeMilliseconds(),
            reply.StartedAt, Environment.TickCount64);
        // Example: issued at 1,000,000 ms and expiring at 1,600,000 gives 600,000; with the
        // request started at tick 50,000, AccountUntil is 650,000. Counting from the request start
        // keeps network delay from lengthening the window.
        long duration = expires.ToUnixTimeMilliseconds() - issued.ToUnixTimeMilliseconds();
        return new(untilTicks, reply.StartedAt + duration);
    }

    private void AcceptLocked(AccountStatus profile, GrantWindow grant) {
        // Token and lease are stripped, so Status never exposes them.
        status = profile with { Token = null, Lease = null };
        accountUntil = grant.AccountUntil;
        Interlocked.Exchange(ref usableUntil, grant.LeaseUntil);
    }

    private void ClearLocked() {
        Interlocked.Exchange(ref usableUntil, 0L);
        accountUntil = 0;
        token = null;
        status = null;
        expiredUsername = null;
        generation++;
    }

    private string? ExpireLocked(string username) {
        string? bearer = token;
        ClearLocked();
        // Set after ClearLocked because ClearLocked resets it.
        expiredUsername = username;
        return bearer;
    }

    private void ClearIfCurrent(string? bearer) {
        if (bearer is null) return;
        // Compares against the current token so a failing old request cannot end a newer session.
        lock (sessionGate) if (token == bearer) ClearLocked();
    }

    /// <summary>
    /// A compatible health response establishes the server clock used for
    /// request proofs. Device-supplied time is never trusted.
    /// </summary>
    private async Task<long> RequestTimeAsync(CancellationToken cancellation) {
        var cached = clock;
        long now = Environment.TickCount64;
        if (cached is not null) {
            long age = now - cached.ReceivedAt;
            // Reuse a sample younger than five minutes.
            if (age is >= 0 and < 300_000) {
                // Example: server time 2,000,000,000,000 sampled at tick 10,000, read at tick
                // 70,000, gives 2,000,000,060,000 ms, returned as 2,000,000,060 seconds.
                return (cached.ServerTime + now - cached.ReceivedAt) / 1000;
            }
        }

        using var response = await http.GetAsync("health",
            HttpCompletionOption.ResponseHeadersRead, cancellation);
        if (!response.IsSuccessStatusCode)
            throw new CloudRequestException(response.StatusCode);
        using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        // Read one byte past the bound; an oversized health body is rejected.
        byte[] body = new byte[1025];
        // Stops at end of stream without throwing; a full 1025 bytes leaves reply null and fails
        // the check below.
        int length = await stream.ReadAtLeastAsync(body, body.Length,
            throwOnEndOfStream: false, cancellation);
        HealthReply? reply;
        try {
            reply = length < body.Length
                ? JsonSerializer.Deserialize<HealthReply>(body.AsSpan(0, length), json)
                : null;
        } catch (JsonException) {
            throw InvalidProfile();
        }
        // The server time must be in milliseconds within the fixed range; anything else is
        // rejected rather than cached.
        bool compatible = reply?.Ok == true && reply.Service == "xingshu-assistant" &&
            reply.Channel == "pilot" && reply.ServerTime is
                >= 1_700_000_000_000L and <= 253402300799999L;
        if (!compatible) throw InvalidProfile();
        clock = new(reply!.ServerTime, Environment.TickCount64);
        return reply.ServerTime / 1000;
    }

    private async Task<ProfileReply> RequestProfileAsync(
        HttpMethod method, string path, object? body, string? bearer, bool proof) {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        long startedAt = Environment.TickCount64;
        var sent = await SendRequestAsync(method, path, body, bearer, proof, timeout.Token);
        using var response = sent.Response;
        try {
            // A declared length over 12288 is rejected before any body is read.
            if (response.Content.Headers.ContentLength is > 12288)
                throw InvalidProfile();
            using var profileStream = await response.Content.ReadAsStreamAsync(timeout.Token);
            // Same bounded window: absent or false Content-Length metadata
            // cannot force allocation of an unbounded JSON body.
            byte[] profileBytes = new byte[12289];
            int profileLength = await profileStream.ReadAtLeastAsync(profileBytes,
                profileBytes.Length, throwOnEndOfStream: false, timeout.Token);
            if (profileLength > 12288) throw InvalidProfile();
            var profile = JsonSerializer.Deserialize<AccountStatus>(
                profileBytes.AsSpan(0, profileLength), json) ?? throw InvalidProfile();
            // StartedAt is the tick taken before sending, used later for AccountUntil.
            return new(profile, sent.Nonce, startedAt);
        } catch (JsonException) { throw InvalidProfile(); }
    }

    internal async Task<HttpResponseMessage> SendRawAsync(
        HttpMethod method, string path, object? body = null,
        bool authenticated = false, CancellationToken cancellation = default) {
        // Authenticated requests get both the bearer header and a signature; the caller owns and
        // must dispose the returned response.
        string? bearer = authenticated
            ? token ?? throw new InvalidOperationException("请先登录星枢账号。") : null;
        return (await SendRequestAsync(method, path, body, bearer, authenticated,
            cancellation)).Response;
    }

    private async Task<(HttpResponseMessage Response, string? Nonce)> SendRequestAsync(
        HttpMethod method, string path, object? body, string? bearer, bool proof,
        CancellationToken cancellation, bool clearOnForbidden = true) {
        // Relative paths only in effect: the resolved URL must be HTTPS on the base authority,
        // with no user info or fragment.
        if (!Uri.TryCreate(http.BaseAddress, path, out var endpoint) ||
            endpoint.Scheme != Uri.UriSchemeHttps ||
            endpoint.GetLeftPart(UriPartial.Authority) !=
                http.BaseAddress!.GetLeftPart(UriPartial.Authority) ||
            endpoint.UserInfo.Length != 0 || endpoint.Fragment.Length != 0)
            throw new InvalidOperationException("星枢云端请求地址无效。");
        var request = new HttpRequestMessage(method, endpoint);
        try {
            request.Headers.Add("X-Xingshu-Version", version);
            if (bearer is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            // These same bytes are sent and signed, so the signature covers exactly the
            // transmitted body.
            byte[] bytes = body is null ? [] : JsonSerializer.SerializeToUtf8Bytes(body, json);
            if (body is not null) {
                request.Content = new ByteArrayContent(bytes) {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/json") }
                };
            }
            string? nonce = null;
            if (proof) {
                // May trigger a health request first when the cached clock is missing or five
                // minutes old.
                long now = await RequestTimeAsync(cancellation);
                // Signs after headers and content are attached; the nonce is later bound into
                // lease verification.
                nonce = device.Value.Sign(request, version, bearer, bytes, now);
            }
            var response = await http.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, cancellation);
            if (response.IsSuccessStatusCode) return (response, nonce);
            var failure = response.StatusCode;
            response.Dispose();
            // 401 and 426 always clear the session for this bearer, 403 only when
            // clearOnForbidden; a null bearer clears nothing.
            if (failure is HttpStatusCode.Unauthorized or HttpStatusCode.UpgradeRequired
                || clearOnForbidden && failure == HttpStatusCode.Forbidden) ClearIfCurrent(bearer);
            throw new CloudRequestException(failure);
        } finally { request.Dispose(); }
    }

    /// <summary>
    /// Every unverifiable reply becomes this exception type, which RefreshAsync treats as ending
    /// the session.
    /// </summary>
    private static PilotLeaseException InvalidProfile() =>
        new("账号服务响应无法验证，请重新登录或查询授权。");

    public void Dispose() {
        // Cleared under the lock so concurrent readers stop seeing a session.
        lock (sessionGate) ClearLocked();
        http.Dispose();
        if (device.IsValueCreated) device.Value.Dispose();
    }

    private sealed record ProfileReply(AccountStatus Profile, string? Nonce, long StartedAt);

    private readonly record struct GrantWindow(long LeaseUntil, long AccountUntil);

    private sealed record ClockSample(long ServerTime, long ReceivedAt);

    private sealed record HealthReply(bool Ok, string? Service, string? Channel, long ServerTime);
}

/// <summary>
/// Carries the user-facing message for redemption failures.
/// </summary>
internal sealed class CdkException(string message)
    : IOException(message) { }

/// <summary>
/// Carries the status of a non-success reply so callers such as RedeemAsync can map specific codes.
/// </summary>
internal sealed class CloudRequestException(HttpStatusCode statusCode)
    : IOException { internal HttpStatusCode StatusCode { get; } = statusCode; }

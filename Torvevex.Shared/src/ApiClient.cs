/*
 * Sends the launcher's and the guard's requests as JSON over the given HttpClient. Each request is
 * built by CreateRequest, which joins a relative path onto ApiBaseUrl and adds the attestation
 * token read from the session file, and then SendAsync checks the status and turns the body into
 * the expected type or null. Report-style posts all end in PostEventAsync, so the server gets one
 * event shape at /guard/events. Downloads skip SendAsync and stream straight to disk. Because the
 * token is read again for each request, a token written after construction is picked up without
 * building a new client.
 */
using System.Text;
using System.Text.Json;

namespace Torvevex.Shared;

/// <summary>
/// The launcher's and the guard's requests to the game's server. A failed status throws
/// HttpRequestException, which every caller catches and shows or logs.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Comes from the caller; nothing in this class disposes it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ClientConfig _config;
    /// <summary>
    /// Used only to find the session file, whose token is read again for every request.
    /// </summary>
    private readonly string _installRoot;

    public ApiClient(HttpClient http, ClientConfig config, string installRoot)
    {
        _http = http;
        _config = config;
        _installRoot = installRoot;
    }

    /// <summary>
    /// A JSON null answer gives null, which the launcher reports as no response from the server.
    /// </summary>
    public Task<UpdateManifest?> CheckUpdatesAsync(string launcherSha256, CancellationToken ct, string features = "") =>
        GetJsonAsync<UpdateManifest>(
            "/client-update/manifest.json?launcherSha256=" + Uri.EscapeDataString(launcherSha256 ?? "") +
            "&features=" + Uri.EscapeDataString(features ?? ""),
            ct);

    public Task<CacheSyncManifest?> GetCacheSyncManifestAsync(CancellationToken ct) =>
        GetJsonAsync<CacheSyncManifest>("/client-update/cache-manifest.json", ct);

    public Task<BadgesSwfMeta?> GetBadgesSwfMetaAsync(CancellationToken ct) =>
        GetJsonAsync<BadgesSwfMeta>("/client-update/badges-swf.json", ct);

    /// <summary>
    /// Streams the body into the destination. Progress is the fraction done, or a negative value
    /// when the server sends no length, which the launcher shows as indeterminate.
    /// </summary>
    public async Task DownloadUpdateFileAsync(string url, string destinationPath, CancellationToken ct, IProgress<double>? progress = null)
    {
        using var request = CreateRequest(HttpMethod.Get, url, null);
        // ResponseHeadersRead returns once the headers arrive, so the body is read in chunks below
        // instead of being buffered whole in memory first.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // GetFullPath makes sure a bare file name still has a directory; GetDirectoryName of a
        // bare relative name is empty, and CreateDirectory rejects an empty path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destinationPath))!);
        // Null when the server sends no Content-Length; a zero length also falls into the
        // negative-progress case below, because length > 0 is false.
        var length = response.Content.Headers.ContentLength;
        using var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // File.Create overwrites any file already at the path; whatever was written before a
        // cancellation or error stays on disk.
        using var file = File.Create(destinationPath);
        var buffer = new byte[81920];
        long done = 0;
        int read;
        while ((read = await body.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
        {
            await file.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
            done += read;
            // For example, with a length of 200000 the first 81920-byte chunk reports 0.4096. With
            // no length, every chunk reports -1.
            progress?.Report(length > 0 ? (double)done / length.Value : -1);
        }
    }

    /// <summary>
    /// Never returns null: a null answer becomes a default AttestResponse with Accepted false and
    /// an empty token.
    /// </summary>
    public async Task<AttestResponse> AttestAsync(
        string hwidHash,
        string launcherSha256,
        string runtimeSha256,
        string guardSha256,
        CancellationToken ct)
    {
        // Serialized with the shared options, so the property names the server sees are camelCase,
        // for example launcherBuild.
        var body = new
        {
            hwidHash,
            launcherSha256,
            runtimeSha256,
            guardSha256,
            launcherBuild = _config.LauncherBuild,
            guardBuild = _config.GuardBuild
        };
        return await PostJsonAsync<AttestResponse>("/launcher/attest", body, ct).ConfigureAwait(false) ?? new AttestResponse();
    }

    /// <summary>
    /// The answer is read as a plain object and thrown away; only the status check matters, so a
    /// failed status still throws.
    /// </summary>
    public Task PostGuardReadyAsync(string hwidHash, string guardSha256, CancellationToken ct) =>
        PostJsonAsync<object>("/guard/ready", new { hwidHash, guardSha256, guardBuild = _config.GuardBuild }, ct);

    /// <summary>
    /// A null or empty answer gives a response with an empty WrapKey and Nonce instead of null.
    /// </summary>
    public async Task<GuardHeartbeatResponse> PostGuardHeartbeatAsync(string hwidHash, string attestationToken, CancellationToken ct) =>
        await PostJsonAsync<GuardHeartbeatResponse>("/guard/heartbeat", new { hwidHash, attestationToken }, ct).ConfigureAwait(false)
        ?? new GuardHeartbeatResponse();

    /// <summary>
    /// The summary is sent twice: as the text message and as the structured evidence, with severity
    /// info and score 0.
    /// </summary>
    public Task PostProcessScanSummaryAsync(string hwidHash, ProcessScanSummaryEvidence summary, string context, CancellationToken ct) =>
        PostEventAsync(hwidHash, "process.scan-summary", "info", 0, summary.ToMessage(), "", context, summary, ct);

    public Task PostRuntimeIntegrityAsync(string hwidHash, ProgramSnapshot snapshot, string context, CancellationToken ct) =>
        PostEventAsync(
            hwidHash,
            "runtime.integrity",
            "info",
            0,
            $"runtime.integrity name={snapshot.ProcessName} sha256={snapshot.ProcessSha256}",
            "",
            context,
            snapshot,
            ct);

    /// <summary>
    /// The classification chooses the event type, so the same call covers every kind of threat it
    /// can name.
    /// </summary>
    public Task PostSuspiciousProcessAsync(
        string hwidHash,
        ProgramSnapshot snapshot,
        ProcessThreatClassification classification,
        string context,
        CancellationToken ct) =>
        PostFindingAsync(hwidHash, classification.EventType, snapshot, classification, context, ct);

    /// <summary>
    /// A finding kept out of the reports but still worth seeing on the server.
    /// </summary>
    public Task PostProcessObservedAsync(
        string hwidHash,
        ProgramSnapshot snapshot,
        ProcessThreatClassification classification,
        string context,
        CancellationToken ct) =>
        PostFindingAsync(hwidHash, "process.observed", snapshot, classification, context, ct);

    /// <summary>
    /// Input reports always go out as high severity with score 0 and no detail; a null correlation
    /// is sent as a null evidence value.
    /// </summary>
    public Task PostInputBehaviorAsync(
        string hwidHash,
        string eventType,
        string message,
        InjectCorrelatedProcessSnapshot? correlation,
        string context,
        CancellationToken ct) =>
        PostEventAsync(hwidHash, eventType, "high", 0, message, "", context, correlation, ct);

    /// <summary>
    /// The classification supplies severity, score, message and detail, and the process snapshot
    /// becomes the evidence.
    /// </summary>
    private Task PostFindingAsync(
        string hwidHash,
        string eventType,
        ProgramSnapshot snapshot,
        ProcessThreatClassification classification,
        string context,
        CancellationToken ct) =>
        PostEventAsync(
            hwidHash,
            eventType,
            classification.Severity,
            classification.Score,
            classification.Message,
            classification.Detail,
            context,
            snapshot,
            ct);

    /// <summary>
    /// Every event goes to one endpoint with the same eight properties; only the evidence object
    /// changes shape from one event type to another.
    /// </summary>
    private Task PostEventAsync(
        string hwidHash,
        string eventType,
        string severity,
        int score,
        string message,
        string detail,
        string context,
        object? evidence,
        CancellationToken ct) =>
        PostJsonAsync<object>(
            "/guard/events",
            new { hwidHash, eventType, severity, score, message, detail, context, evidence },
            ct);

    /// <summary>
    /// The class constraint lets null stand for an empty or JSON-null answer.
    /// </summary>
    private async Task<T?> GetJsonAsync<T>(string url, CancellationToken ct)
        where T : class
    {
        using var request = CreateRequest(HttpMethod.Get, url, null);
        return await SendAsync<T>(request, ct).ConfigureAwait(false);
    }

    private async Task<T?> PostJsonAsync<T>(string url, object body, CancellationToken ct)
        where T : class
    {
        // Disposing the request once the answer has been read also disposes its JSON content.
        using var request = CreateRequest(HttpMethod.Post, url, body);
        return await SendAsync<T>(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// An empty body (such as 204 No Content) gives null, like a JSON null.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
        where T : class
    {
        // Without ResponseHeadersRead the whole body is buffered first, which is fine for the
        // small JSON answers that pass through here.
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // A body made only of whitespace also gives null; a literal JSON null gives null through
        // Deserialize.
        return string.IsNullOrWhiteSpace(json) ? null : JsonSerializer.Deserialize<T>(json, ClientConfig.JsonOptions());
    }

    /// <summary>
    /// A relative URL is taken from the configured server; the session's attestation token rides
    /// along on every request once the launcher has one.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string url, object? body)
    {
        // Only these two prefixes count as absolute, compared without regard to case; any other
        // string is joined onto the configured server.
        var absolute = url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        // Trimming both sides leaves exactly one slash at the join, so a base ending in "/" and
        // the path "/guard/ready" give ".../guard/ready".
        var request = new HttpRequestMessage(method, absolute ? url : _config.ApiBaseUrl.TrimEnd('/') + "/" + url.TrimStart('/'));
        // Absolute URLs, such as download links, get the token as well; with no session file or an
        // empty token, no header is sent.
        var token = SessionState.TryRead(_installRoot)?.AttestationToken;
        if (!string.IsNullOrEmpty(token))
        {
            request.Headers.Add("X-Attestation-Token", token);
        }

        if (body is not null)
        {
            // GET requests pass a null body, so they carry no content and no content type.
            request.Content = new StringContent(JsonSerializer.Serialize(body, ClientConfig.JsonOptions()), Encoding.UTF8, "application/json");
        }

        return request;
    }
}

/// <summary>
/// Without a files property in the JSON, Files stays an empty list.
/// </summary>
public sealed class UpdateManifest
{
    public bool Enabled { get; set; }
    public string Reason { get; set; } = "";
    public List<UpdateFileEntry> Files { get; set; } = new();
}

public sealed class CacheSyncManifest
{
    public List<CacheSyncFile> Files { get; set; } = new();
}

public sealed class CacheSyncFile
{
    public string Path { get; set; } = "";
    public string Md5 { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class BadgesSwfMeta
{
    public bool Available { get; set; }
    public string Md5 { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>
/// This is also the shape AttestAsync returns on a null answer: not accepted, and no token.
/// </summary>
public sealed class AttestResponse
{
    public bool Accepted { get; set; }
    public string Message { get; set; } = "";
    public string AttestationToken { get; set; } = "";
    /// <summary>
    /// Kept as the server's string; nothing here parses it.
    /// </summary>
    public string AttestationExpiresAt { get; set; } = "";
}

public sealed class GuardHeartbeatResponse
{
    /// <summary>
    /// The guard joins WrapKey and then Nonce into its diagnostic data, as the heartbeat test's
    /// "wrapn1" shows.
    /// </summary>
    public string WrapKey { get; set; } = "";
    public string Nonce { get; set; } = "";
}

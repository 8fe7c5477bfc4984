using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Torvevex.Shared;

namespace Torvevex.Tests;

/// <summary>
/// A fresh install root in the temp folder, removed when the test ends.
/// </summary>
internal sealed class TempInstallRoot : IDisposable
{
    public TempInstallRoot()
    {
        Directory.CreateDirectory(Path);
    }

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "torvevex-tests-" + Guid.NewGuid().ToString("N"));

    public string File(params string[] parts) => System.IO.Path.Combine(new[] { Path }.Concat(parts).ToArray());

    /// <summary>
    /// Puts a file into the pending-update folder with its "&lt;file&gt;.json" naming the hash.
    /// </summary>
    public string Stage(string fileName, string text, string sha256)
    {
        var pending = PendingLauncherUpdate.PendingDirectory(Path);
        Directory.CreateDirectory(pending);
        var staged = System.IO.Path.Combine(pending, fileName);
        System.IO.File.WriteAllText(staged, text);
        System.IO.File.WriteAllText(staged + ".json", JsonSerializer.Serialize(new UpdateFileEntry { Sha256 = sha256 }, ClientConfig.JsonOptions()));
        return staged;
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Path, recursive: true);
        }
        catch
        {
            // best effort
        }
    }

    public static string Sha256(string text) => HashUtil.Sha256HexUtf8(text);

    public static string Md5(byte[] bytes)
    {
        using var md5 = MD5.Create();
        return Convert.ToHexString(md5.ComputeHash(bytes)).ToLowerInvariant();
    }
}

/// <summary>
/// Stands where the game's server would: answers the routes a test sets (anything else with 204,
/// as the server answers reports) and keeps every request it saw.
/// </summary>
internal sealed class FakeServer : HttpMessageHandler
{
    public const string BaseUrl = "http://127.0.0.1:5080";

    private readonly Dictionary<string, Func<HttpContent>> _routes = new();

    public ConcurrentQueue<(string Path, string Body, string? Token)> Requests { get; } = new();

    /// <summary>Requests to this path are kept and answered 503, as by a server that is down.</summary>
    public string? FailingPath { get; set; }

    public FakeServer Json(string path, object value)
    {
        _routes[path] = () => new StringContent(JsonSerializer.Serialize(value, ClientConfig.JsonOptions()), Encoding.UTF8, "application/json");
        return this;
    }

    public FakeServer Text(string path, string text)
    {
        _routes[path] = () => new ByteArrayContent(Encoding.UTF8.GetBytes(text));
        return this;
    }

    public ApiClient Client(ClientConfig config, string installRoot)
    {
        config.ApiBaseUrl = BaseUrl;
        return new ApiClient(new HttpClient(this), config, installRoot);
    }

    public List<string> EventTypes() => Requests
        .Where(request => request.Path == "/guard/events")
        .Select(request => JsonDocument.Parse(request.Body).RootElement.GetProperty("eventType").GetString()!)
        .ToList();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync().ConfigureAwait(false);
        var token = request.Headers.TryGetValues("X-Attestation-Token", out var values) ? values.First() : null;
        var path = request.RequestUri!.AbsolutePath;
        Requests.Enqueue((path, body, token));
        if (path == FailingPath)
        {
            return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        }

        return _routes.TryGetValue(path, out var content)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = content() }
            : new HttpResponseMessage(HttpStatusCode.NoContent) { Content = new ByteArrayContent(Array.Empty<byte>()) };
    }
}

/// <summary>
/// Starts the built TorvevexLauncherApply.exe as a player's machine would (through mono here).
/// </summary>
internal static class ApplyTool
{
    public static Process Start(string installRoot)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "TorvevexLauncherApply.exe");
        var onMono = Type.GetType("Mono.Runtime") is not null;
        var startInfo = new ProcessStartInfo(onMono ? "mono" : exe) { UseShellExecute = false };
        if (onMono)
        {
            startInfo.ArgumentList.Add(exe);
        }

        startInfo.ArgumentList.Add("--install-root");
        startInfo.ArgumentList.Add(installRoot);
        return Process.Start(startInfo)!;
    }
}

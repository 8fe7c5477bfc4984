// Stand-in for the game's server, which can't be had here: a small minimal API that answers the
// launcher's and the guard's requests (README, "Server API") from a content folder, read at the
// time of each request. Start it bound to this machine:
//   dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080 --content <folder>
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

// Each route rebuilds its answer from the content folder on every request, hashing published
// update files with SHA-256 and cache files with MD5. Attestation checks the posted launcher,
// guard and runtime hashes against the published update files and keeps each accepted token in
// memory. A heartbeat gets a random key only for a token issued since this process started, and
// every report is appended to events.jsonl.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var content = Path.GetFullPath(app.Configuration["content"] ?? "content");
var updatesDir = Path.Combine(content, "updates");
var cacheDir = Path.Combine(content, "cache");
var badgesPath = Path.Combine(cacheDir, "badges", "badges.swf");
var issuedTokens = new ConcurrentDictionary<string, DateTime>();
var logGate = new object();
Directory.CreateDirectory(updatesDir);
Directory.CreateDirectory(cacheDir);

app.MapGet("/client-update/manifest.json", () =>
{
    var files = PublishedUpdates().Select(file => new
    {
        target = file.Target,
        sha256 = Sha256(file.Path),
        url = $"/client-update/files/{file.Target}/{Path.GetFileName(file.Path)}"
    }).ToList();
    return Results.Json(new { enabled = files.Count > 0, reason = files.Count > 0 ? "" : "no updates published", files });
});

app.MapGet("/client-update/files/{target}/{file}", (string target, string file) =>
    ServeFile(Path.Combine(updatesDir, target, file)));

app.MapGet("/client-update/cache-manifest.json", () => Results.Json(new
{
    files = Directory.EnumerateFiles(cacheDir, "*", SearchOption.AllDirectories)
        .Where(path => path != badgesPath)
        .Select(path => Path.GetRelativePath(content, path).Replace('\\', '/'))
        .Select(relative => new { path = relative, md5 = Md5(Path.Combine(content, relative)), url = "/" + relative })
}));

app.MapGet("/client-update/badges-swf.json", () => File.Exists(badgesPath)
    ? Results.Json(new { available = true, md5 = Md5(badgesPath), url = "/cache/badges/badges.swf" })
    : Results.Json(new { available = false, md5 = "", url = "" }));

app.MapGet("/cache/{**path}", (string path) => ServeFile(Path.Combine(cacheDir, path)));

app.MapGet("/client-update/guard-rules.json", () =>
{
    var rulesPath = Path.Combine(content, "guard-rules.json");
    return File.Exists(rulesPath) ? Results.Text(File.ReadAllText(rulesPath), "application/json") : Results.NotFound();
});

app.MapPost("/launcher/attest", (JsonObject body) =>
{
    var published = PublishedUpdates().ToLookup(file => file.Target, file => Sha256(file.Path));
    var problems = new List<string>();
    CheckHash("launcherSha256", published["launcher"]);
    CheckHash("guardSha256", published["guard"]);
    CheckHash("runtimeSha256", published["standard-runtime"].Concat(published["stabilized-runtime"]));
    var accepted = problems.Count == 0;
    var token = accepted ? RandomHex(32) : "";
    var expiresAt = DateTime.UtcNow.AddHours(1);
    if (accepted)
    {
        issuedTokens[token] = expiresAt;
    }

    Log("/launcher/attest", new JsonObject { ["request"] = body.DeepClone(), ["accepted"] = accepted, ["problems"] = string.Join("; ", problems) });
    return Results.Json(new
    {
        accepted,
        message = accepted ? "accepted" : string.Join("; ", problems),
        attestationToken = token,
        attestationExpiresAt = accepted ? expiresAt.ToString("o") : ""
    });

    // A hash must be 64 hex digits and, where the stand-in publishes files for its target, one of theirs.
    void CheckHash(string field, IEnumerable<string> publishedHashes)
    {
        var value = (string?)body[field] ?? "";
        var allowed = publishedHashes.ToList();
        if (value.Length != 64 || !value.All(Uri.IsHexDigit))
        {
            problems.Add($"{field} is not a SHA-256");
        }
        else if (allowed.Count > 0 && !allowed.Contains(value, StringComparer.OrdinalIgnoreCase))
        {
            problems.Add($"{field} does not match the published file");
        }
    }
});

app.MapPost("/guard/heartbeat", (JsonObject body) =>
{
    var token = (string?)body["attestationToken"] ?? "";
    var known = issuedTokens.ContainsKey(token);
    Log("/guard/heartbeat", new JsonObject { ["hwidHash"] = (string?)body["hwidHash"], ["tokenKnown"] = known });
    return known ? Results.Json(new { wrapKey = RandomHex(32), nonce = RandomHex(12) }) : Results.Unauthorized();
});

app.MapPost("/guard/ready", (JsonObject body) =>
{
    Log("/guard/ready", body);
    return Results.NoContent();
});

app.MapPost("/guard/events", (JsonObject body) =>
{
    Log("/guard/events", body);
    return Results.NoContent();
});

app.Run();

// Each file <content>/updates/<target>/<file> is one published update for that target.
IEnumerable<(string Target, string Path)> PublishedUpdates() =>
    Directory.EnumerateDirectories(updatesDir)
        .SelectMany(dir => Directory.EnumerateFiles(dir).Select(path => (Path.GetFileName(dir), path)));

// Only files inside the content folder are served.
IResult ServeFile(string path)
{
    var full = Path.GetFullPath(path);
    return full.StartsWith(content + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full)
        ? Results.File(full, "application/octet-stream")
        : Results.NotFound();
}

// One JSON line on stdout and in <content>/events.jsonl, so a run shows what the programs reported.
void Log(string path, JsonNode body)
{
    var line = new JsonObject { ["at"] = DateTime.UtcNow.ToString("o"), ["path"] = path, ["body"] = body.DeepClone() }
        .ToJsonString();
    lock (logGate)
    {
        Console.WriteLine(line);
        File.AppendAllText(Path.Combine(content, "events.jsonl"), line + Environment.NewLine);
    }
}

static string Sha256(string path)
{
    using var stream = File.OpenRead(path);
    return Convert.ToHexStringLower(SHA256.HashData(stream));
}

static string Md5(string path)
{
    using var stream = File.OpenRead(path);
    return Convert.ToHexStringLower(MD5.HashData(stream));
}

static string RandomHex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

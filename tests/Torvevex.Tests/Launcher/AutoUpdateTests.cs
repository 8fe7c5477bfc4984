/*
 * Drives LauncherWorkflow.RunAutoUpdatesAsync against a FakeServer that serves an update manifest,
 * its files and a cache manifest, then inspects the install root and the recorded requests. The
 * first test checks that a changed file is replaced and progress reaches 1.0. It also checks that
 * a cache entry inside the root is fetched and one that climbs out of it is not. The second checks
 * that a download whose SHA-256 differs from the manifest throws and leaves the old file. The
 * third checks that disabled updates send nothing.
 */
using System.Collections.Concurrent;
using System.Text;
using Torvevex.Launcher;
using Torvevex.Shared;

namespace Torvevex.Tests.Launcher;

/// <summary>
/// The launcher's update job, through a real ApiClient against the test's server.
/// </summary>
public sealed class AutoUpdateTests
{
    [Fact]
    public async Task ChangedFileIsReplacedInPlaceAndCacheSyncKeepsInsideTheRoot()
    {
        using var root = new TempInstallRoot();
        File.WriteAllText(root.File("newuserform.swf"), "old form");
        var good = Encoding.UTF8.GetBytes("cache file");
        // Both cache entries carry the MD5 of the same bytes, so only their paths differ;
        // "../escaped.txt" resolves outside the root and must not be fetched.
        var server = new FakeServer()
            .Json("/client-update/manifest.json", Manifest(TempInstallRoot.Sha256("new form")))
            .Text("/files/newuserform.swf", "new form")
            .Json("/client-update/cache-manifest.json", new
            {
                files = new[]
                {
                    new { path = "../escaped.txt", md5 = TempInstallRoot.Md5(good), url = "/c/escaped.txt" },
                    new { path = "cache/good.txt", md5 = TempInstallRoot.Md5(good), url = "/c/good.txt" }
                }
            })
            .Text("/c/escaped.txt", "cache file")
            .Text("/c/good.txt", "cache file");
        var progress = new ConcurrentQueue<LauncherProgress>();

        await Workflow(root, server, new ClientConfig(), progress.Enqueue).RunAutoUpdatesAsync(CancellationToken.None);

        Assert.Equal("new form", File.ReadAllText(root.File("newuserform.swf")));
        // No ".download" file may remain beside the target once the replacement is done.
        Assert.False(File.Exists(root.File("newuserform.swf.download")));
        // Fraction is nullable; nulls count as 0 here, and the largest reported value must reach
        // exactly 1.0.
        Assert.Equal(1.0, progress.Max(p => p.Fraction ?? 0));
        Assert.Equal(good, File.ReadAllBytes(root.File("cache", "good.txt")));
        // The escaped entry is checked by the absence of its request, so the path must be refused
        // before any download starts, not merely skipped when writing.
        Assert.DoesNotContain(server.Requests, request => request.Path == "/c/escaped.txt");
    }

    [Fact]
    public async Task DownloadThatDoesNotMatchTheManifestStopsTheRun()
    {
        using var root = new TempInstallRoot();
        File.WriteAllText(root.File("newuserform.swf"), "old form");
        var server = new FakeServer()
            .Json("/client-update/manifest.json", Manifest(TempInstallRoot.Sha256("new form")))
            .Text("/files/newuserform.swf", "tampered form");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Workflow(root, server, new ClientConfig(), null).RunAutoUpdatesAsync(CancellationToken.None));

        Assert.Contains("Update hash mismatch", error.Message);
        // The mismatch must throw before the installed file is overwritten.
        Assert.Equal("old form", File.ReadAllText(root.File("newuserform.swf")));
    }

    [Fact]
    public async Task DisabledUpdatesAskNothingOfTheServer()
    {
        using var root = new TempInstallRoot();
        var server = new FakeServer();

        await Workflow(root, server, new ClientConfig { EnableUpdates = false }, null).RunAutoUpdatesAsync(CancellationToken.None);

        // Requests holds every call, including ones answered 204, so an empty queue means not even
        // the manifest was fetched.
        Assert.Empty(server.Requests);
    }

    private static object Manifest(string sha256) => new
    {
        enabled = true,
        files = new[] { new UpdateFileEntry { Target = "newuserform-swf", Sha256 = sha256, Url = "/files/newuserform.swf" } }
    };

    private static LauncherWorkflow Workflow(TempInstallRoot root, FakeServer server, ClientConfig config, Action<LauncherProgress>? progress) =>
        new(config, root.Path, server.Client(config, root.Path), _ => { }, progress);
}

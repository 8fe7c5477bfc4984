/*
 * Runs the guard through GuardWorker.RunAsync against a FakeServer, using a temporary install
 * root. The session file is prepared first, and the results are checked in the session state, in
 * the marker files and in the requests the server recorded. The live-game tests use the test's own
 * process id as the game id, so the guard keeps running until the test cancels it and the run ends
 * in OperationCanceledException.
 */
using System.Diagnostics;
using System.Text.Json;
using LanvoVia;
using Torvevex.Shared;

namespace Torvevex.Tests.Guard;

/// <summary>
/// The guard's run through GuardWorker.RunAsync, with its reports going to the test's server.
/// </summary>
public sealed class GuardWorkerTests
{
    [Fact]
    public async Task GameThatHasExitedShutsTheGuardDown()
    {
        using var root = new TempInstallRoot();
        // A process that has already exited gives an id that belongs to no running game.
        using var exited = ApplyTool.Start(root.Path);
        exited.WaitForExit();
        // The key, the nonce and the diagnostic data are filled in so the test can see that
        // shutdown clears them.
        SessionState.Write(root.Path, new SessionState { GameProcessId = exited.Id, WrapKey = "key", Nonce = "nonce" });
        SessionState.WriteDiagnosticData(root.Path, "keynonce");
        var server = new FakeServer();

        // Without a token this only returns if the guard stops on its own, so a guard that does
        // not stop hangs the test.
        await Worker(root, server).RunAsync(CancellationToken.None);

        var session = SessionState.TryRead(root.Path)!;
        Assert.Equal(0, session.GameProcessId);
        Assert.Equal("", session.WrapKey);
        Assert.False(File.Exists(TorvevexPaths.GuardReadyPath(root.Path)));
        Assert.False(File.Exists(TorvevexPaths.DiagnosticDataPath(root.Path)));
        // The guard posts ready even though the game had already ended.
        Assert.Contains(server.Requests, request => request.Path == "/guard/ready");
    }

    [Fact]
    public async Task HeartbeatKeyForLiveGameLandsInSessionAndDiagnosticData()
    {
        using var root = new TempInstallRoot();
        // The test's own process stays alive for the whole test, so the game counts as running.
        using var self = Process.GetCurrentProcess();
        SessionState.Write(root.Path, new SessionState { AttestationToken = "token-1", GameProcessId = self.Id });
        var server = new FakeServer().Json("/guard/heartbeat", new { wrapKey = "wrap", nonce = "n1" });
        using var cts = new CancellationTokenSource();

        var run = Worker(root, server).RunAsync(cts.Token);
        // Waits at most 300 × 100 ms, which is 30 s, for the heartbeat to write the diagnostic
        // data.
        for (var i = 0; i < 300 && !File.Exists(TorvevexPaths.DiagnosticDataPath(root.Path)); i++)
        {
            await Task.Delay(100);
        }

        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        // The diagnostic data is the wrap key directly followed by the nonce.
        Assert.Equal("wrapn1", File.ReadAllText(TorvevexPaths.DiagnosticDataPath(root.Path)));
        Assert.Equal("wrap", SessionState.TryRead(root.Path)!.WrapKey);
        // The token comes from the session file and reaches the server as a header through
        // CreateRequest.
        Assert.Contains(server.Requests, request => request.Path == "/guard/heartbeat" && request.Token == "token-1");
    }

    [Fact]
    public async Task ReportsThatFailedAreSentOnTheNextScanWhileTheGuardRunsOn()
    {
        using var root = new TempInstallRoot();
        using var self = Process.GetCurrentProcess();
        SessionState.Write(root.Path, new SessionState { GameProcessId = self.Id });
        var server = new FakeServer { FailingPath = "/guard/events" };
        using var cts = new CancellationTokenSource();

        // With 15-second scans, each polling loop of 400 × 100 ms, which is 40 s, leaves room for
        // one more scan.
        var run = Worker(root, server, new ClientConfig { GuardScanSeconds = 15 }).RunAsync(cts.Token);
        // Checking run.IsCompleted ends the wait early, so a guard that quits after a failed post
        // fails the assertion below instead of timing out.
        for (var i = 0; i < 400 && !run.IsCompleted && !server.EventTypes().Contains("process.scan-summary"); i++)
        {
            await Task.Delay(100);
        }

        // From here on, posts to /guard/events succeed.
        server.FailingPath = null;
        for (var i = 0; i < 400 && !run.IsCompleted && server.EventTypes().Count(type => type == "process.scan-summary") < 2; i++)
        {
            await Task.Delay(100);
        }

        // The guard must still be running, which shows that the failed posts did not stop it.
        Assert.False(run.IsCompleted);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        // Only suspicious reports whose evidence pid is the test's own process are counted, so
        // reports about other processes are left out.
        var reportsOfTheGame = server.Requests.Count(request => request.Path == "/guard/events"
            && JsonDocument.Parse(request.Body).RootElement is var body
            && body.GetProperty("eventType").GetString() == "process.suspicious"
            && body.GetProperty("evidence").GetProperty("pid").GetInt32() == self.Id);
        Assert.Equal(2, reportsOfTheGame);
    }

    /// <summary>
    /// Without a config the defaults are used; the client gets the same root, so it reads the
    /// session token the test wrote.
    /// </summary>
    private static GuardWorker Worker(TempInstallRoot root, FakeServer server, ClientConfig? config = null)
    {
        config ??= new ClientConfig();
        var options = new GuardOptions { InstallRoot = root.Path, HwidHash = "hwid" };
        return new GuardWorker(config, options, server.Client(config, root.Path), GuardRules.CreateDefault());
    }
}

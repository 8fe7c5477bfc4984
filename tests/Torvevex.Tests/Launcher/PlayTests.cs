/*
 * Runs RunPlayAsync with updates off and reads back the session state and the guard's ready file
 * from the install root. An accepted attestation must leave its token in the session, with the
 * game process and the guard both running. A rejected one must throw with the server's message and
 * start no client. Each test ends whatever processes it finds in a finally block, so a failed
 * assertion leaves none running.
 */
using System.Diagnostics;
using System.Text.Json;
using Torvevex.Launcher;
using Torvevex.Shared;

namespace Torvevex.Tests.Launcher;

/// <summary>
/// Play as the launcher joins it: the built guard and the stand-in client in a temporary install
/// root, the attestation answered by the test's server. The guard's own reports find no server.
/// </summary>
public sealed class PlayTests
{
    [Fact]
    public async Task AcceptedAttestationStartsTheGuardAndTheClientWithTheToken()
    {
        using var root = InstallRoot();
        var server = new FakeServer().Json("/launcher/attest", new { accepted = true, attestationToken = "token-1" });
        try
        {
            await Workflow(root, server).RunPlayAsync(GameRuntimes.StandardExecutable, CancellationToken.None);

            // The ! asserts that a session exists after success; a null here fails with an
            // exception rather than an assertion.
            var session = SessionState.TryRead(root.Path)!;
            Assert.Equal("token-1", session.AttestationToken);
            Assert.True(ProcessLifecycle.IsProcessRunning(session.GameProcessId));
            Assert.NotEqual(0, GuardPid(root));
        }
        finally
        {
            // Both ids are read again because the try may have failed before they were written; a
            // missing one becomes 0 and End returns early unless IsProcessRunning reports it
            // running.
            End(SessionState.TryRead(root.Path)?.GameProcessId ?? 0);
            End(GuardPid(root));
        }
    }

    [Fact]
    public async Task RejectedAttestationStartsNoClient()
    {
        using var root = InstallRoot();
        var server = new FakeServer().Json("/launcher/attest", new { accepted = false, message = "unknown launcher" });
        try
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                Workflow(root, server).RunPlayAsync(GameRuntimes.StandardExecutable, CancellationToken.None));

            Assert.Contains("unknown launcher", error.Message);
            // Either no session at all or a session with process id 0 counts as no client started.
            Assert.Equal(0, SessionState.TryRead(root.Path)?.GameProcessId ?? 0);
            Assert.False(File.Exists(root.File(".torvevex", "game-client.log")));
        }
        finally
        {
            // Only the guard is ended here, since the test asserts that no game process exists.
            End(GuardPid(root));
        }
    }

    /// <summary>
    /// The guard with the libraries beside it, and the stand-in client under the standard name.
    /// </summary>
    private static TempInstallRoot InstallRoot()
    {
        var root = new TempInstallRoot();
        // Every DLL from the test output folder and every file whose name starts with
        // "LanvoVia.exe" are copied, so the guard runs from the root with its libraries beside it.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Concat(Directory.GetFiles(AppContext.BaseDirectory, "LanvoVia.exe*")))
        {
            File.Copy(file, root.File(Path.GetFileName(file)));
        }

        File.Copy(Path.Combine(AppContext.BaseDirectory, "GameClient.exe"), root.File(GameRuntimes.StandardExecutable));
        return root;
    }

    private static LauncherWorkflow Workflow(TempInstallRoot root, FakeServer server)
    {
        var config = new ClientConfig { EnableUpdates = false };
        return new LauncherWorkflow(config, root.Path, server.Client(config, root.Path), _ => { });
    }

    private static int GuardPid(TempInstallRoot root)
    {
        var ready = TorvevexPaths.GuardReadyPath(root.Path);
        // The ready file is JSON with a numeric "guardPid"; a missing file gives 0.
        return File.Exists(ready) ? JsonDocument.Parse(File.ReadAllText(ready)).RootElement.GetProperty("guardPid").GetInt32() : 0;
    }

    private static void End(int processId)
    {
        if (!ProcessLifecycle.IsProcessRunning(processId))
        {
            return;
        }

        using var process = Process.GetProcessById(processId);
        process.Kill();
        // The wait of up to five seconds gives the killed process time to exit before the temp
        // root is deleted; its result is not checked.
        process.WaitForExit(5000);
    }
}

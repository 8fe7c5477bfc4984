/*
 * Runs a background guard that heartbeats to an API, scans processes and reports findings while a
 * game runs, until cancelled or the game session ends. Main turns command-line flags into
 * GuardOptions, then either only applies a staged launcher update, or loads config and rules and
 * hands one shared HttpClient to GuardWorker. GuardWorker.RunAsync writes a ready marker and then
 * loops: it stops when the game process recorded in session state has exited, and otherwise posts
 * heartbeats and runs ScanProcessesAsync on separate schedules. A scan flushes input-behavior
 * reports, posts runtime integrity for game processes and reports non-benign processes,
 * deduplicated through in-memory sets that last as long as the worker.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using Torvevex.Shared;

namespace LanvoVia;

internal static class Program
{
    /// <summary>
    /// Ctrl+C and the end of the process cancel the worker, and a cancelled run ends with 0.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static async Task<int> Main(string[] args)
    {
        // Parse also reads the config file when it exists, so the options already carry its API
        // base URL as their default.
        var options = GuardOptions.Parse(args);
        // GuardProcess starts the guard in this mode when TorvevexLauncherApply.exe is missing.
        if (options.ApplyPendingLauncherOnly)
        {
            // Returns 1 when the apply reports false; no worker, config load or network setup
            // happens on this path.
            return await PendingLauncherUpdate.ApplyWhenLauncherClosedAsync(options.InstallRoot).ConfigureAwait(false) ? 0 : 1;
        }

        var config = ClientConfig.LoadOrCreate(options.InstallRoot);
        // A non-blank --api-base, or the value Parse took from config, replaces the configured URL
        // for this run; a blank value leaves the config as loaded.
        if (!string.IsNullOrWhiteSpace(options.ApiBaseUrl))
        {
            config.ApiBaseUrl = options.ApiBaseUrl;
        }

        var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel keeps Ctrl+C from terminating the process, so the worker unwinds
            // through cancellation and Main returns normally.
            e.Cancel = true;
            cts.Cancel();
        };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => cts.Cancel();
        // One HttpClient serves both the rules download and every ApiClient post, and is disposed
        // when Main returns.
        using var http = new HttpClient();
        try
        {
            // Rules are loaded before the worker exists; an exception here other than cancellation
            // is not caught in Main.
            var rules = await GuardRules.LoadAsync(http, config.ApiBaseUrl, cts.Token).ConfigureAwait(false);
            var api = new ApiClient(http, config, options.InstallRoot);
            // RunAsync also returns normally when the game session ends, and that path likewise
            // reaches the return of 0.
            await new GuardWorker(config, options, api, rules).RunAsync(cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }

        return 0;
    }
}

internal sealed class GuardOptions
{
    public string InstallRoot { get; init; } = TorvevexPaths.InstallRoot();
    public string ApiBaseUrl { get; init; } = "";
    public string HwidHash { get; init; } = "";
    public bool ApplyPendingLauncherOnly { get; init; }

    /// <summary>
    /// Flags start with "--"; a flag takes the next argument as its value unless that one also
    /// starts with "--", otherwise its value is "true". Example: --install-root D:\G
    /// --apply-pending-launcher gives install-root=D:\G and apply-pending-launcher=true. Keys are
    /// case-insensitive, a repeated flag keeps its last value, and arguments that do not follow a
    /// flag are skipped.
    /// </summary>
    public static GuardOptions Parse(string[] args)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal)) continue;
            var key = args[i][2..];
            var value = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                ? args[++i]
                : "true";
            // Surrounding double quotes are stripped, so a quoted value is stored bare.
            map[key] = value.Trim('"');
        }

        // GetValueOrDefault evaluates its default argument first, so the default install root here
        // and the HWID hash below are computed even when the flag is given.
        var installRoot = map.GetValueOrDefault("install-root", TorvevexPaths.InstallRoot());
        // The config is read only if its file exists; when it is missing the API base stays empty
        // unless --api-base is passed.
        var config = File.Exists(TorvevexPaths.ConfigPath(installRoot))
            ? ClientConfig.LoadOrCreate(installRoot)
            : null;
        return new GuardOptions
        {
            InstallRoot = installRoot,
            ApiBaseUrl = map.GetValueOrDefault("api-base", config?.ApiBaseUrl ?? ""),
            HwidHash = map.GetValueOrDefault("hwid", HwidUtil.ComputeHwidHash()),
            ApplyPendingLauncherOnly = map.ContainsKey("apply-pending-launcher"),
        };
    }
}

/// <summary>
/// The dedup sets are never cleared, so each one spans the whole life of this instance.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class GuardWorker
{
    /// <summary>
    /// Minimum gap between integrity posts for hashes already seen: a last post 130 s ago allows
    /// another, one 60 s ago does not.
    /// </summary>
    private static readonly TimeSpan RuntimeIntegrityReEmitInterval = TimeSpan.FromSeconds(120);

    private readonly ClientConfig _config;
    private readonly GuardOptions _options;
    private readonly ApiClient _api;
    private readonly GuardRules _rules;
    private readonly InputBehaviorMonitor _inputMonitor;
    /// <summary>
    /// Pids already reported or suppressed; see ReportIfNewAsync for when a pid is added.
    /// </summary>
    private readonly HashSet<int> _reportedPids = new();
    private readonly HashSet<string> _observedProcessKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _reportedRuntimeShas = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first interval check pass; this one timestamp is shared by all game
    /// processes.
    /// </summary>
    private DateTime _lastRuntimeIntegrityUtc = DateTime.MinValue;

    public GuardWorker(ClientConfig config, GuardOptions options, ApiClient api, GuardRules rules)
    {
        _config = config;
        _options = options;
        _api = api;
        _rules = rules;
        // The monitor is only built here; it is started by the first scan that finds the game
        // running.
        _inputMonitor = new InputBehaviorMonitor(config, rules);
    }

    /// <summary>Periodically applies a staged launcher update once the launcher is not running.</summary>
    private static async Task RunPendingLauncherApplyLoopAsync(string installRoot, CancellationToken ct)
    {
        // The first tick comes two seconds after start, which is why RunAsync attempts the apply
        // once before starting this loop.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            // Cancelling the token makes WaitForNextTickAsync throw, and the catch below turns
            // that into a quiet exit.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                if (!PendingLauncherUpdate.HasStagedLauncher(installRoot))
                {
                    continue;
                }

                PendingLauncherUpdate.TryApplyWhenLauncherNotRunning(installRoot);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // Covers the two seconds before the apply loop's first tick.
        PendingLauncherUpdate.TryApplyWhenLauncherNotRunning(_options.InstallRoot);

        using var launcherApplyCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Started without awaiting, so it runs beside the main loop on the linked token.
        _ = RunPendingLauncherApplyLoopAsync(_options.InstallRoot, launcherApplyCts.Token);

        var guardSha = HashUtil.Sha256Hex(Environment.ProcessPath);
        // The marker is written before the ready post, so it exists even when the post fails; an
        // error writing it is not caught and ends RunAsync.
        WriteReadyMarker(guardSha);
        try
        {
            await _api.PostGuardReadyAsync(_options.HwidHash, guardSha, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"guard.ready report failed: {ex.Message}");
        }
        // The scan interval has a 15-second floor: 10 becomes 15, 30 stays 30. The heartbeat is
        // clamped to 5–60: 2 becomes 5, 90 becomes 60.
        var scanInterval = TimeSpan.FromSeconds(Math.Max(15, _config.GuardScanSeconds));
        var heartbeatInterval = TimeSpan.FromSeconds(Math.Clamp(_config.GuardHeartbeatSeconds, 5, 60));

        // Both are due immediately, so the first pass heartbeats and scans at once.
        var nextHeartbeat = DateTime.UtcNow;
        var nextScan = DateTime.UtcNow;

        while (!ct.IsCancellationRequested)
        {
            // Checked at the top of every pass, so an ended game session stops the worker within
            // one wait plus the time of that pass's posts.
            if (ShouldExitBecauseGameSessionEnded())
            {
                ShutdownForGameExit();
                return;
            }

            var now = DateTime.UtcNow;

            if (now >= nextHeartbeat)
            {
                try
                {
                    var session = SessionState.TryRead(_options.InstallRoot);
                    // Without session state the heartbeat still goes out, carrying an empty token.
                    var attestationToken = session?.AttestationToken ?? "";
                    var heartbeat = await _api.PostGuardHeartbeatAsync(_options.HwidHash, attestationToken, ct).ConfigureAwait(false);
                    // State is updated only when the response carries a wrap key; the inner catch
                    // logs a file error separately from a network error.
                    if (!string.IsNullOrEmpty(heartbeat.WrapKey))
                    {
                        try
                        {
                            SessionState.UpdateSessionTelemetry(_options.InstallRoot, heartbeat.WrapKey, heartbeat.Nonce);
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine($"heartbeat state write failed: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"heartbeat report failed: {ex.Message}");
                }

                // The next due time counts from the start of this pass, not from when the post
                // finished, so a slow post shortens the following wait.
                nextHeartbeat = now.Add(heartbeatInterval);
            }

            if (now >= nextScan)
            {
                // Best-effort like the heartbeat: a failed summary post or an unreadable game
                // process ends this pass only, and the next scan runs on schedule.
                try
                {
                    await ScanProcessesAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"process scan failed: {ex.Message}");
                }

                nextScan = now.Add(scanInterval);
            }

            // Waits until the sooner due time, held between 1 and 5 seconds. Example: heartbeat in
            // 20 s and scan in 8 s gives 8, capped to 5; both overdue gives 1.
            var delay = nextHeartbeat - DateTime.UtcNow;
            var scanDelay = nextScan - DateTime.UtcNow;
            var wait = delay < scanDelay ? delay : scanDelay;
            if (wait < TimeSpan.FromSeconds(1))
            {
                wait = TimeSpan.FromSeconds(1);
            }

            if (wait > TimeSpan.FromSeconds(5))
            {
                wait = TimeSpan.FromSeconds(5);
            }

            // On cancellation this throws out of RunAsync, and Main catches it.
            await Task.Delay(wait, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns false when there is no session or no recorded pid, so the guard keeps running until
    /// a game pid has been recorded and that process is gone.
    /// </summary>
    private bool ShouldExitBecauseGameSessionEnded()
    {
        var session = SessionState.TryRead(_options.InstallRoot);
        var gamePid = session?.GameProcessId ?? 0;
        if (gamePid <= 0)
        {
            return false;
        }

        return !ProcessLifecycle.IsProcessRunning(gamePid);
    }

    /// <summary>
    /// Runs once, just before RunAsync returns; its file operations have no catch, so an error here
    /// leaves RunAsync with that exception.
    /// </summary>
    private void ShutdownForGameExit()
    {
        SessionState.ClearGameProcess(_options.InstallRoot);
        var readyPath = TorvevexPaths.GuardReadyPath(_options.InstallRoot);
        if (File.Exists(readyPath))
        {
            File.Delete(readyPath);
        }

        SessionState.WriteDiagnosticData(_options.InstallRoot, "");
        PendingLauncherUpdate.TryApplyWhenLauncherNotRunning(_options.InstallRoot);
    }

    private void WriteReadyMarker(string guardSha)
    {
        var path = TorvevexPaths.GuardReadyPath(_options.InstallRoot);
        // The whole file is overwritten with this pid, the build, the hash of this executable and
        // an ISO 8601 round-trip timestamp.
        var payload = new
        {
            guardPid = Environment.ProcessId,
            guardBuild = _config.GuardBuild,
            guardSha256 = guardSha,
            timestampUtc = DateTime.UtcNow.ToString("o"),
        };
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(payload, ClientConfig.JsonOptions()));
    }

    private async Task ScanProcessesAsync(CancellationToken ct)
    {
        List<Process> gameProcesses;
        try
        {
            // If finding game processes throws, the pass ends with no summary posted.
            gameProcesses = ProcessScan.FindGameProcesses(_config, _options.InstallRoot);
        }
        catch
        {
            return;
        }

        // The stats are an immutable record; each count below produces a new copy through "with".
        var scanStats = new ProcessScanSummaryEvidence { GameProcessCount = gameProcesses.Count };
        try
        {
            var gameRunning = gameProcesses.Any(process => !process.HasExited);
            scanStats = scanStats with { GameRunning = gameRunning };
            // With no live game process only the summary is posted; input monitoring, integrity
            // checks and the scan of other processes are skipped.
            if (!gameRunning)
            {
                await _api.PostProcessScanSummaryAsync(_options.HwidHash, scanStats, "game-not-running", ct)
                    .ConfigureAwait(false);
                return;
            }

            // A process whose foreground check throws counts as not in the foreground.
            var gameForeground = gameProcesses.Any(process =>
            {
                try
                {
                    return !process.HasExited && GameForegroundUtil.IsProcessInForeground(process.Id);
                }
                catch
                {
                    return false;
                }
            });
            var context = gameForeground ? "game-foreground" : "game-running";
            scanStats = scanStats with { GameForeground = gameForeground };

            _inputMonitor.SetGameProcesses(gameProcesses);
            var inputSession = SessionState.TryRead(_options.InstallRoot);
            // The session's pid is passed to the monitor only while that process is still running.
            if (inputSession?.GameProcessId > 0 && ProcessLifecycle.IsProcessRunning(inputSession.GameProcessId))
            {
                _inputMonitor.SetTrackedGamePid(inputSession.GameProcessId);
            }

            _inputMonitor.EnsureRunning();
            try
            {
                await _inputMonitor.FlushReportsAsync(_api, _options.HwidHash, gameRunning, gameForeground, context, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"input behavior flush failed: {ex.Message}");
            }

            // Integrity is measured before the wide scan; this method logs its own errors for each
            // game process.
            await MeasureGameRuntimeIntegrityAsync(
                gameProcesses,
                gameRunning,
                gameForeground,
                context,
                ct).ConfigureAwait(false);

            // Each enumerated Process is disposed in finally; an error for one process, including
            // a failed report post, skips only that process.
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (process.HasExited)
                    {
                        continue;
                    }

                    var name = process.ProcessName;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    // The name-only check comes first and avoids the MainModule read, which can
                    // fail.
                    if (_rules.IsBenign(name))
                    {
                        continue;
                    }

                    var path = "";
                    try
                    {
                        // Reading the main module can throw for processes this one cannot open;
                        // the path then stays empty and the process is still classified.
                        path = process.MainModule?.FileName ?? "";
                    }
                    catch
                    {
                        // access denied
                    }

                    if (_rules.IsBenign(name, path))
                    {
                        continue;
                    }

                    // Counts only processes that passed both benign checks. A process without a
                    // path counts as skipped only when the local scan profile is off, yet it is
                    // still passed on for reporting.
                    scanStats = scanStats with { ProcessesSeen = scanStats.ProcessesSeen + 1 };
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        scanStats = scanStats with { ProcessesWithPath = scanStats.ProcessesWithPath + 1 };
                    }
                    else if (!_config.GuardLocalScanProfileEnabled)
                    {
                        scanStats = scanStats with { ProcessesSkippedNoPath = scanStats.ProcessesSkippedNoPath + 1 };
                    }

                    var reportOutcome = await ReportIfNewAsync(
                        process,
                        path,
                        gameRunning,
                        gameForeground,
                        context,
                        ct).ConfigureAwait(false);
                    // Skipped leaves the stats unchanged, so ProcessesSeen can exceed the sum of
                    // the outcome counters.
                    scanStats = reportOutcome switch
                    {
                        ProcessScanReportOutcome.Reported => scanStats with { ProcessesReported = scanStats.ProcessesReported + 1 },
                        ProcessScanReportOutcome.Observed => scanStats with { ProcessesObserved = scanStats.ProcessesObserved + 1 },
                        ProcessScanReportOutcome.Suppressed => scanStats with { ProcessesSuppressed = scanStats.ProcessesSuppressed + 1 },
                        _ => scanStats,
                    };
                }
                catch
                {
                    // skip
                }
                finally
                {
                    process.Dispose();
                }
            }

            // A failed summary post propagates to RunAsync, which logs it.
            await _api.PostProcessScanSummaryAsync(_options.HwidHash, scanStats, context, ct)
                .ConfigureAwait(false);
        }
        finally
        {
            // Game processes are disposed on every exit path, including the early not-running
            // return.
            foreach (var process in gameProcesses)
            {
                process.Dispose();
            }
        }
    }

    private async Task MeasureGameRuntimeIntegrityAsync(
        List<Process> gameProcesses,
        bool gameRunning,
        bool gameForeground,
        string context,
        CancellationToken ct)
    {
        foreach (var process in gameProcesses)
        {
            try
            {
                if (process.HasExited)
                {
                    continue;
                }

                var snapshot = ProgramSnapshot.FromProcess(process, "runtime-integrity", gameRunning, gameForeground);
                var processSha = snapshot.ProcessSha256;
                if (string.IsNullOrWhiteSpace(processSha))
                {
                    continue;
                }

                // The hash is recorded before the post, so after a failed post the same hash is
                // sent again only once the interval has passed. A new hash posts at once; a known
                // one posts only 120 s after the last integrity post.
                var newSha = _reportedRuntimeShas.Add(processSha);
                var intervalElapsed = DateTime.UtcNow - _lastRuntimeIntegrityUtc >= RuntimeIntegrityReEmitInterval;
                if (!newSha && !intervalElapsed)
                {
                    continue;
                }

                await _api.PostRuntimeIntegrityAsync(_options.HwidHash, snapshot, context, ct).ConfigureAwait(false);
                // Because the timestamp is shared, a post for one game process holds back re-emits
                // of known hashes for the other game processes in the same pass.
                _lastRuntimeIntegrityUtc = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"runtime.integrity measure failed: {ex.Message}");
            }
        }
    }

    private async Task<ProcessScanReportOutcome> ReportIfNewAsync(
        Process process,
        string path,
        bool gameRunning,
        bool gameForeground,
        string context,
        CancellationToken ct)
    {
        var snapshot = ProgramSnapshot.FromProcess(process, "review", gameRunning, gameForeground);
        // The "review" snapshot falls back to the path read during the scan when it has none of
        // its own.
        snapshot.ProcessPath = string.IsNullOrWhiteSpace(snapshot.ProcessPath) ? path : snapshot.ProcessPath;
        var classification = ProcessThreatClassifier.Classify(snapshot);
        // Unclassified processes are not remembered, so they are classified again on every scan.
        if (classification == null)
        {
            return ProcessScanReportOutcome.Skipped;
        }

        var isCustomToolInInstall = TorvevexInstallStack.IsCustomToolInInstallFolder(process.ProcessName, snapshot.ProcessPath);
        // Reporting on every scan needs the local scan profile plus either a custom tool in the
        // install folder or a classification the filter marks for it.
        var alwaysReportThreat = _config.GuardLocalScanProfileEnabled &&
                                 (isCustomToolInInstall || GuardProcessFilter.ShouldReportEveryScan(classification));
        // Outside the always-report cases, each pid is reported at most once for the life of the
        // guard. A pid counts only once its report was sent or it was suppressed, so one skipped
        // below or whose post failed is looked at again on the next scan.
        if (!alwaysReportThreat && _reportedPids.Contains(process.Id))
        {
            return ProcessScanReportOutcome.Skipped;
        }

        snapshot.Category = classification.Category;
        var denylisted = _rules.IsDenied(process.ProcessName);
        var suppressBackgroundNoise = GuardProcessFilter.ShouldSuppressProcessReport(
            process.ProcessName,
            path,
            _rules,
            classification,
            denylisted,
            _config.GuardLocalScanProfileEnabled);
        if (suppressBackgroundNoise)
        {
            // The pid is remembered whatever the observed path returns, unless its post throws.
            var observedOutcome = await ReportObservedIfNewAsync(snapshot, classification, context, ct).ConfigureAwait(false);
            _reportedPids.Add(process.Id);
            return observedOutcome;
        }

        // Denylisted names, critical or high severity and a denylisted event type bypass the
        // foreground and running gates below.
        var alwaysReport = denylisted ||
                           classification.Severity is "critical" or "high" ||
                           classification.EventType == "process.denylisted";
        if (!alwaysReport)
        {
            // Other findings wait for the game to be in the foreground when config requires it;
            // the skip is not remembered, so the next scan tries again.
            if (_config.GuardRequireForegroundForUnknown && !gameForeground)
            {
                return ProcessScanReportOutcome.Skipped;
            }

            if (!gameRunning)
            {
                return ProcessScanReportOutcome.Skipped;
            }
        }

        await _api.PostSuspiciousProcessAsync(_options.HwidHash, snapshot, classification, context, ct).ConfigureAwait(false);
        // The pid is added only after the post succeeds; a throw reaches the per-process catch in
        // ScanProcessesAsync.
        _reportedPids.Add(process.Id);
        return ProcessScanReportOutcome.Reported;
    }

    private async Task<ProcessScanReportOutcome> ReportObservedIfNewAsync(
        ProgramSnapshot snapshot,
        ProcessThreatClassification classification,
        string context,
        CancellationToken ct)
    {
        // Classifications the filter does not mark for observation count as suppressed, with no
        // post.
        if (!GuardProcessFilter.ShouldObserveSuppressedClassification(classification))
        {
            return ProcessScanReportOutcome.Suppressed;
        }

        // Dedup key is name, path and classification key, compared case-insensitively. The same
        // tool under a different pid is observed only once, and a key counts once its post was
        // sent.
        var key = $"{snapshot.ProcessName}|{snapshot.ProcessPath}|{classification.Key}";
        if (_observedProcessKeys.Contains(key))
        {
            return ProcessScanReportOutcome.Suppressed;
        }

        await _api.PostProcessObservedAsync(_options.HwidHash, snapshot, classification, context, ct).ConfigureAwait(false);
        // The key is added after the post, so a failed post is retried on a later scan.
        _observedProcessKeys.Add(key);
        return ProcessScanReportOutcome.Observed;
    }
}

/// <summary>
/// Result for one process in a scan; ScanProcessesAsync adds Reported, Observed and Suppressed to
/// their counters and ignores Skipped.
/// </summary>
internal enum ProcessScanReportOutcome
{
    /// <summary>
    /// Skipped is the default value, returned when nothing was posted and nothing was remembered
    /// for the pid.
    /// </summary>
    Skipped = 0,
    Reported = 1,
    Observed = 2,
    Suppressed = 3,
}

/*
 * Runs the launcher's update and play flow. It checks a server manifest and installs changed
 * launcher, guard, runtime and sidecar files, then syncs cache files. To play, it starts the guard
 * process, gets an attestation from the API and starts the game with the token in its environment.
 * RunPlayAsync always runs RunAutoUpdatesAsync first, so the SHA-256 hashes sent for attestation
 * are taken from the refreshed files. A locked file that cannot be replaced in place is downloaded
 * into a pending directory with a JSON metadata file beside it, to be applied later. The two file
 * counters are shared between ApplyUpdatesAsync and the progress methods, which turn per-file
 * download fractions into one batch fraction.
 */
using System.Diagnostics;
using Torvevex.Shared;

namespace Torvevex.Launcher;

public sealed class LauncherWorkflow
{
    private readonly ClientConfig _config;
    private readonly string _installRoot;
    private readonly ApiClient _api;
    private readonly Action<string> _status;
    /// <summary>
    /// Optional; when null, ReportProgress does nothing, and only the status callback sees the
    /// workflow.
    /// </summary>
    private readonly Action<LauncherProgress>? _progress;
    /// <summary>
    /// Number of files already handled in the current update batch; every branch of the download
    /// loop that moves on to the next file increments it.
    /// </summary>
    private int _updateFileIndex;
    /// <summary>
    /// Number of files that need downloading, set once per ApplyUpdatesAsync run; zero means no
    /// batch is active, which switches ReportFileDownloadProgress to raw per-file fractions.
    /// </summary>
    private int _updateFileCount;

    public LauncherWorkflow(ClientConfig config, string installRoot, ApiClient api, Action<string> status, Action<LauncherProgress>? progress = null)
    {
        _config = config;
        _installRoot = installRoot;
        _api = api;
        _status = status;
        _progress = progress;
    }

    /// <summary>
    /// A null fraction means indeterminate progress; every report also carries the current file
    /// index and count.
    /// </summary>
    private void ReportProgress(double? fraction)
    {
        _progress?.Invoke(new LauncherProgress(fraction, _updateFileIndex, _updateFileCount));
    }

    private void ReportFileDownloadProgress(double fileFraction)
    {
        // Outside a batch, the file fraction is forwarded as it is, and a negative value becomes
        // null, which means indeterminate.
        if (_updateFileCount <= 0)
        {
            ReportProgress(fileFraction >= 0 ? fileFraction : null);
            return;
        }

        // Weights the current file's share into the whole batch. With 4 files, file index 2 and
        // the file half done, this gives (2 + 0.5) / 4 = 0.625. The clamp keeps one file's
        // progress from pushing past its own slot. Download progress arrives asynchronously, so a
        // late report can come after the file was counted; the whole is the most it shows.
        var overall = Math.Min(1, (_updateFileIndex + Math.Clamp(fileFraction, 0, 1)) / _updateFileCount);
        ReportProgress(overall);
    }

    public async Task RunPlayAsync(string gameExecutableFileName, CancellationToken ct)
    {
        // The launcher's own hash is part of the attestation, so a missing process path fails
        // before any update or process work starts.
        var launcherPath = Environment.ProcessPath
            ?? throw new InvalidOperationException("Missing launcher path.");
        var guardPath = TorvevexPaths.GuardExecutablePath(_installRoot, _config.GuardExecutable);
        var gamePath = TorvevexPaths.GameExecutablePath(_installRoot, gameExecutableFileName);

        // Updates run before the existence checks, so a missing guard or runtime can be installed
        // by this call; that is why the missing-guard message asks to let updating finish.
        await RunAutoUpdatesAsync(ct).ConfigureAwait(false);

        if (!File.Exists(guardPath))
        {
            throw new FileNotFoundException(
                "Torvevex Guard is missing. Let the launcher finish updating.",
                guardPath);
        }

        if (!File.Exists(gamePath))
        {
            throw new FileNotFoundException(
                $"Game executable not found ({GameRuntimes.LabelFor(gameExecutableFileName)}): {gameExecutableFileName}",
                gamePath);
        }

        // These values are computed after updating, so they describe the files that will actually
        // run; the same four go to the attestation call and into the session file.
        var hwid = HwidUtil.ComputeHwidHash();
        var launcherSha = HashUtil.Sha256Hex(launcherPath);
        var guardSha = HashUtil.Sha256Hex(guardPath);
        var runtimeSha = HashUtil.Sha256Hex(gamePath);

        _status("Starting Torvevex Guard…");
        // Clears the recorded game process and stops any running guard, waiting up to 2000 ms, so
        // that the guard started next is the only one and its ready signal is its own.
        SessionState.ClearGameProcess(_installRoot);
        ProcessLifecycle.TryStopGuardProcesses(_installRoot, _config.GuardExecutable, 2000);
        await StartGuardAsync(guardPath, hwid, ct).ConfigureAwait(false);
        await WaitForGuardReadyAsync(ct).ConfigureAwait(false);
        // After the ready file appears, a further fixed 1500 ms pause comes before attestation.
        await Task.Delay(1500, ct).ConfigureAwait(false);

        _status("Security check…");
        var attestation = await _api.AttestAsync(hwid, launcherSha, runtimeSha, guardSha, ct)
            .ConfigureAwait(false);
        // A rejected attestation stops here, before the session file is written or the game is
        // started.
        if (!attestation.Accepted)
        {
            throw new InvalidOperationException($"Launcher security check failed: {attestation.Message}");
        }

        // An existing readable session is updated in place, so fields not set below keep their
        // values; otherwise a fresh one is created.
        var session = SessionState.TryRead(_installRoot) ?? new SessionState();
        session.AttestationToken = attestation.AttestationToken;
        session.AttestationExpiresAt = attestation.AttestationExpiresAt;
        session.HwidHash = hwid;
        session.ApiBaseUrl = _config.ApiBaseUrl;
        session.LauncherBuild = _config.LauncherBuild;
        session.GuardBuild = _config.GuardBuild;
        session.LauncherSha256 = launcherSha;
        session.GuardSha256 = guardSha;
        session.RuntimeSha256 = runtimeSha;
        // The session is written before the game starts, so BindGameProcess later adds the process
        // to a file that already holds the new token.
        SessionState.Write(_installRoot, session);

        _status($"Starting {GameRuntimes.LabelFor(gameExecutableFileName)} client…");
        var gameStartInfo = new ProcessStartInfo(gamePath)
        {
            WorkingDirectory = _installRoot,
            UseShellExecute = false
        };
        // The token and hash go only into the child process environment, not onto its command
        // line.
        gameStartInfo.Environment["TORVEVEX_ATTEST_TOKEN"] = attestation.AttestationToken;
        gameStartInfo.Environment["TORVEVEX_HWID_HASH"] = hwid;
        // The using disposes only this handle to the process; the game itself keeps running.
        using var launched = Process.Start(gameStartInfo)
            ?? throw new InvalidOperationException("Failed to start the game client.");
        SessionState.BindGameProcess(_installRoot, launched.Id, gameExecutableFileName);
        _status("Game started.");
    }

    /// <summary>
    /// Pending updates from an earlier run are applied, and the launcher-apply worker is started,
    /// even when updates are disabled. In that case it returns before any server call, so the cache
    /// and badge syncs are also skipped.
    /// </summary>
    public async Task RunAutoUpdatesAsync(CancellationToken ct)
    {
        ReportProgress(null);
        _status("Checking for updates…");
        PendingUpdates.ApplyOnStartup(_installRoot);
        GuardProcess.TryStartPendingLauncherApplyWorker(_installRoot, _config);
        if (!_config.EnableUpdates)
        {
            _status("Updates disabled in torvevex.config.json.");
            return;
        }

        await ApplyUpdatesAsync(ct).ConfigureAwait(false);
        PendingUpdates.TryApplyPendingNonLauncherFiles(_installRoot);
        await SyncCacheFilesAsync(ct).ConfigureAwait(false);
        // If a launcher build was staged during this run, this hands control to the updated
        // launcher.
        TryRelaunchAfterStagedLauncher();
    }

    /// <summary>
    /// Fetches the cache manifest and downloads each listed file whose local MD5 differs. An empty
    /// or missing manifest falls back to the badge sync instead. Cancellation propagates, but any
    /// other failure only ends the sync with a status message and does not fail the update run.
    /// </summary>
    private async Task SyncCacheFilesAsync(CancellationToken ct)
    {
        try
        {
            var manifest = await _api.GetCacheSyncManifestAsync(ct).ConfigureAwait(false);
            if (manifest?.Files == null || manifest.Files.Count == 0)
            {
                await SyncBadgesSwfAsync(ct).ConfigureAwait(false);
                return;
            }

            var updated = 0;
            foreach (var file in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                // Entries with no path or no MD5 cannot be placed or checked, so they are skipped.
                if (string.IsNullOrWhiteSpace(file.Path) || string.IsNullOrWhiteSpace(file.Md5))
                {
                    continue;
                }

                // Backslashes become slashes and empty segments are dropped, e.g.
                // "cache\\a//b.swf" becomes cache, a, b.swf; any ".." segment discards the whole
                // entry.
                var relative = file.Path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (relative.Any(p => p == ".."))
                {
                    continue;
                }

                // Path.Combine restarts at a rooted segment, so the combined path is also checked
                // against the install root before use.
                var localPath = Path.Combine(new[] { _installRoot }.Concat(relative).ToArray());
                if (!IsPathInsideRoot(_installRoot, localPath))
                {
                    continue;
                }

                // Hex comparison is case-insensitive, so an upper- or lower-case manifest MD5
                // matches the same file.
                if (File.Exists(localPath) &&
                    string.Equals(HashUtil.Md5Hex(localPath), file.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Without an explicit URL, the manifest path itself is used with a leading slash.
                var downloadUrl = string.IsNullOrWhiteSpace(file.Url) ? "/" + file.Path : file.Url;
                await _api.DownloadUpdateFileAsync(downloadUrl, localPath, ct).ConfigureAwait(false);
                // Only files whose MD5 matches after download are counted; a mismatching download
                // is neither counted nor reported.
                if (File.Exists(localPath) &&
                    string.Equals(HashUtil.Md5Hex(localPath), file.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    updated++;
                }
            }

            if (updated > 0)
            {
                _status($"Updated {updated} game file(s).");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _status("Cache sync skipped (" + ex.Message + ").");
        }
    }

    /// <summary>
    /// Both paths are made absolute, and the root gets a trailing separator so that "C:\\Game" does
    /// not match "C:\\GameOther\\x". The comparison ignores case, and an empty argument stands for
    /// the current directory.
    /// </summary>
    private static bool IsPathInsideRoot(string root, string path)
    {
        var rootFull = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
        if (!Path.EndsInDirectorySeparator(rootFull))
        {
            rootFull += Path.DirectorySeparatorChar;
        }

        var full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
        return full.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same check, download and verify pattern for a single fixed file under cache/badges.
    /// Unavailable metadata or metadata without an MD5 means nothing to do.
    /// </summary>
    private async Task SyncBadgesSwfAsync(CancellationToken ct)
    {
        try
        {
            var meta = await _api.GetBadgesSwfMetaAsync(ct).ConfigureAwait(false);
            if (meta == null || !meta.Available || string.IsNullOrWhiteSpace(meta.Md5))
            {
                return;
            }

            var localPath = Path.Combine(_installRoot, "cache", "badges", "badges.swf");
            if (File.Exists(localPath) &&
                string.Equals(HashUtil.Md5Hex(localPath), meta.Md5, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _status("Updating badges…");
            var downloadUrl = string.IsNullOrWhiteSpace(meta.Url) ? "/cache/badges/badges.swf" : meta.Url;
            await _api.DownloadUpdateFileAsync(downloadUrl, localPath, ct).ConfigureAwait(false);
            if (File.Exists(localPath) &&
                string.Equals(HashUtil.Md5Hex(localPath), meta.Md5, StringComparison.OrdinalIgnoreCase))
            {
                _status("Badges updated.");
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _status("Badge update skipped (" + ex.Message + ").");
        }
    }

    /// <summary>
    /// Checks the server manifest and brings every listed file up to date, in priority order. Each
    /// file is replaced in place where possible and otherwise staged for a later apply. A launcher
    /// file can end the method early by handing over to a restarted launcher.
    /// </summary>
    private async Task ApplyUpdatesAsync(CancellationToken ct)
    {
        var launcherSha = HashUtil.Sha256Hex(Environment.ProcessPath);
        var manifest = await _api.CheckUpdatesAsync(
                launcherSha,
                ct,
                "runtime-picker")
            .ConfigureAwait(false);
        // A missing manifest is reported as a status, not an exception, so the rest of
        // RunAutoUpdatesAsync still runs.
        if (manifest == null)
        {
            _status("Update check failed (no response from server).");
            ReportProgress(null);
            return;
        }

        if (!manifest.Enabled || manifest.Files.Count == 0)
        {
            var reason = string.IsNullOrWhiteSpace(manifest.Reason) ? "no updates offered" : manifest.Reason;
            _status($"No updates ({reason}).");
            ReportProgress(null);
            return;
        }

        // Files are sorted by priority and mapped to local names. Unknown targets, which map to an
        // empty name, and files whose SHA-256 already matches are dropped. OrderBy is stable, so
        // files of equal priority keep their manifest order.
        var toDownload = OrderUpdateFiles(manifest.Files)
            .Select(file => (File: file, TargetName: MapUpdateTarget(file.Target)))
            .Where(pair => !string.IsNullOrEmpty(pair.TargetName)
                           && !IsLocalFileCurrent(_installRoot, pair.TargetName, pair.File.Sha256))
            .ToList();

        // The counters are reset for each run, so progress for this batch starts at file 0 of the
        // new count.
        _updateFileCount = toDownload.Count;
        _updateFileIndex = 0;

        if (_updateFileCount == 0)
        {
            _status("Updates already up to date.");
            ReportProgress(null);
            return;
        }

        ReportProgress(0);
        _status($"Update available ({_updateFileCount} file(s))…");

        // This checks the full manifest rather than the filtered list, and stops the guard once,
        // up front, before any file is touched.
        var needsGuardUpdate = manifest.Files.Any(file =>
            string.Equals(file.Target, "guard", StringComparison.OrdinalIgnoreCase)
            && !IsLocalFileCurrent(_installRoot, MapUpdateTarget("guard"), file.Sha256));
        if (needsGuardUpdate)
        {
            _status("Stopping Torvevex Guard for update…");
            InstallUpdateHelper.TryStopGuardProcesses(_installRoot, _config.GuardExecutable, 5000);
        }

        // For each file, the process owning it is stopped first. A locked target is staged.
        // Otherwise the file is downloaded in place with one retry, and staged if both attempts
        // fail.
        foreach (var (file, targetName) in toDownload)
        {
            var destination = Path.Combine(_installRoot, targetName);
            ReportFileDownloadProgress(0);
            // A runtime executable is stopped by its path with a 2500 ms wait, while the guard is
            // stopped through its configured executable name.
            if (IsGuardTarget(targetName))
            {
                InstallUpdateHelper.TryStopGuardProcesses(_installRoot, _config.GuardExecutable, 5000);
            }
            else if (GameRuntimes.IsRuntimeFileName(targetName))
            {
                InstallUpdateHelper.TryStopExecutable(destination, 2500);
            }

            if (InstallUpdateHelper.IsUpdateTargetLocked(destination))
            {
                await StagePendingUpdateAsync(file, targetName, ct).ConfigureAwait(false);
                // A staged launcher file ends the whole run when the handover succeeds; the
                // remaining files are left for the restarted launcher.
                if (TryFinishLauncherUpdateAfterStage(targetName))
                {
                    return;
                }

                // This branch is reached when neither the direct apply nor the staged launch
                // happened for a launcher file, so it starts the apply worker and tries the
                // relaunch path.
                if (PendingUpdates.IsLauncherFileName(targetName))
                {
                    GuardProcess.TryStartPendingLauncherApplyWorker(_installRoot, _config);
                    TryRelaunchAfterStagedLauncher();
                    return;
                }

                _status($"Update for {targetName} will apply after you close Torvevex Guard and restart the launcher.");
                ReportFileDownloadProgress(1);
                _updateFileIndex++;
                continue;
            }

            _status($"Updating {targetName}…");
            // A failed first attempt is retried once, after stopping the guard again if the file
            // is the guard.
            var updated = await TryDownloadInPlaceUpdateAsync(file, destination, targetName, ct).ConfigureAwait(false);
            if (!updated)
            {
                if (IsGuardTarget(targetName))
                {
                    InstallUpdateHelper.TryStopGuardProcesses(_installRoot, _config.GuardExecutable, 5000);
                }

                updated = await TryDownloadInPlaceUpdateAsync(file, destination, targetName, ct).ConfigureAwait(false);
            }

            if (!updated)
            {
                await StagePendingUpdateAsync(file, targetName, ct).ConfigureAwait(false);
                if (TryFinishLauncherUpdateAfterStage(targetName))
                {
                    return;
                }

                if (PendingUpdates.IsLauncherFileName(targetName))
                {
                    GuardProcess.TryStartPendingLauncherApplyWorker(_installRoot, _config);
                    TryRelaunchAfterStagedLauncher();
                    return;
                }

                // Tries to apply the just-staged file at once; if its hash now matches, it counts
                // as updated, otherwise it is left for close or the next launch.
                PendingUpdates.TryApplyPendingNonLauncherFiles(_installRoot);
                if (IsLocalFileCurrent(_installRoot, targetName, file.Sha256))
                {
                    _status($"{targetName} updated.");
                    ReportFileDownloadProgress(1);
                    _updateFileIndex++;
                    continue;
                }

                _status($"{targetName} downloaded — finishing on close or next launch…");
                ReportFileDownloadProgress(1);
                _updateFileIndex++;
                continue;
            }

            _status($"{targetName} updated.");
            ReportFileDownloadProgress(1);
            _updateFileIndex++;
        }

        // Progress returns to indeterminate once the batch is done, before any pending files are
        // applied and before a possible launcher handover.
        ReportProgress(null);
        PendingUpdates.TryApplyPendingNonLauncherFiles(_installRoot);
        TryRelaunchAfterStagedLauncher();
    }

    /// <summary>
    /// Does nothing unless a launcher has been staged. Otherwise it first tries to apply the staged
    /// launcher and restart, and falls back to launching the staged launcher directly.
    /// </summary>
    private void TryRelaunchAfterStagedLauncher()
    {
        if (!PendingLauncherUpdate.HasStagedLauncher(_installRoot))
        {
            return;
        }

        _status("Applying launcher update and restarting…");
        if (PendingUpdates.TryApplyPendingLauncherAndRestart(_installRoot))
        {
            return;
        }

        _status("Starting updated launcher…");
        PendingLauncherUpdate.LaunchStagedLauncherAndExit(_installRoot);
    }

    /// <summary>
    /// Returns true only when control was handed to an updated launcher. It returns false for a
    /// file that is not a launcher, or when there is neither a successful apply nor a staged
    /// launcher.
    /// </summary>
    private bool TryFinishLauncherUpdateAfterStage(string targetName)
    {
        if (!PendingUpdates.IsLauncherFileName(targetName))
        {
            return false;
        }

        _status("Applying launcher update and restarting…");
        if (PendingUpdates.TryApplyPendingLauncherAndRestart(_installRoot))
        {
            return true;
        }

        if (!PendingLauncherUpdate.HasStagedLauncher(_installRoot))
        {
            return false;
        }

        _status("Starting updated launcher…");
        PendingLauncherUpdate.LaunchStagedLauncherAndExit(_installRoot);
        return true;
    }

    private static IEnumerable<UpdateFileEntry> OrderUpdateFiles(IEnumerable<UpdateFileEntry> files)
    {
        return files.OrderBy(file => UpdateFilePriority(file.Target));
    }

    /// <summary>
    /// Lower values install first: launcher-apply, then launcher, guard, the runtimes, the three
    /// named swf targets, and every other target, null included, last.
    /// </summary>
    private static int UpdateFilePriority(string? target)
    {
        return target switch
        {
            "launcher-apply" => -1,
            "launcher" => 0,
            "guard" => 1,
            "standard-runtime" => 2,
            "stabilized-runtime" => 2,
            "runtime" => 2,
            "newuserform-swf" => 3,
            "generated-code-swf" => 3,
            "generate-tournament-key-swf" => 3,
            _ => 4
        };
    }

    /// <summary>
    /// A missing name or expected hash returns false, so such a file is always treated as out of
    /// date.
    /// </summary>
    private static bool IsLocalFileCurrent(string installRoot, string targetName, string expectedSha256)
    {
        if (string.IsNullOrWhiteSpace(targetName) || string.IsNullOrWhiteSpace(expectedSha256))
        {
            return false;
        }

        var path = Path.Combine(installRoot, targetName);
        return File.Exists(path) && string.Equals(HashUtil.Sha256Hex(path), expectedSha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The guard is recognised only by the configured executable name, ignoring case.
    /// </summary>
    private bool IsGuardTarget(string targetName) =>
        string.Equals(targetName, _config.GuardExecutable, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Downloads to the destination plus ".download", e.g. "game.exe.download", and reuses a
    /// leftover temp file only if its hash matches. A hash mismatch throws out of this method. IO
    /// and access errors are handled only for the guard target, by stopping the guard and retrying
    /// the commit. False means the file could not be committed.
    /// </summary>
    private async Task<bool> TryDownloadInPlaceUpdateAsync(
        UpdateFileEntry file,
        string destination,
        string targetName,
        CancellationToken ct)
    {
        var tempPath = destination + ".download";
        var downloaded = false;

        try
        {
            if (File.Exists(tempPath))
            {
                if (string.Equals(HashUtil.Sha256Hex(tempPath), file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    downloaded = true;
                }
                else
                {
                    File.Delete(tempPath);
                }
            }

            if (!downloaded)
            {
                var progress = new Progress<double>(ReportFileDownloadProgress);
                await _api.DownloadUpdateFileAsync(file.Url, tempPath, ct, progress).ConfigureAwait(false);
                // Marked only after the download returns, so the catch blocks commit only a
                // complete temp file.
                downloaded = true;
            }

            if (!string.Equals(HashUtil.Sha256Hex(tempPath), file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Update hash mismatch for " + Path.GetFileName(destination) + ".");
            }

            return TryCommitDownloadedFile(tempPath, destination, targetName);
        }
        catch (UnauthorizedAccessException) when (IsGuardTarget(targetName))
        {
            InstallUpdateHelper.TryStopGuardProcesses(_installRoot, _config.GuardExecutable, 5000);
            if (downloaded && File.Exists(tempPath) && TryCommitDownloadedFile(tempPath, destination, targetName))
            {
                return true;
            }
        }
        catch (IOException) when (IsGuardTarget(targetName))
        {
            InstallUpdateHelper.TryStopGuardProcesses(_installRoot, _config.GuardExecutable, 5000);
            if (downloaded && File.Exists(tempPath) && TryCommitDownloadedFile(tempPath, destination, targetName))
            {
                return true;
            }
        }

        return false;
    }

    private bool TryCommitDownloadedFile(string tempPath, string destination, string targetName)
    {
        if (!File.Exists(tempPath))
        {
            return false;
        }

        if (InstallUpdateHelper.TryReplaceFile(tempPath, destination))
        {
            TryDeleteTempDownload(tempPath);
            return IsLocalFileCurrent(_installRoot, Path.GetFileName(destination), HashUtil.Sha256Hex(destination));
        }

        // For the guard, the replace gets one more attempt after its processes are stopped with a
        // 5000 ms wait.
        if (IsGuardTarget(targetName))
        {
            InstallUpdateHelper.TryStopGuardProcesses(_installRoot, _config.GuardExecutable, 5000);
            if (InstallUpdateHelper.TryReplaceFile(tempPath, destination))
            {
                TryDeleteTempDownload(tempPath);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Deletion is best effort and any exception is swallowed; a leftover temp file is reused or
    /// deleted on the next download attempt.
    /// </summary>
    private static void TryDeleteTempDownload(string tempPath)
    {
        try
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Stages the file under its target name in the pending directory, reusing an already staged
    /// copy whose hash matches. The metadata is written only after the hash is verified, so a
    /// mismatch throws without leaving a metadata file from this call.
    /// </summary>
    private async Task StagePendingUpdateAsync(UpdateFileEntry file, string targetName, CancellationToken ct)
    {
        var pendingDir = PendingLauncherUpdate.PendingDirectory(_installRoot);
        Directory.CreateDirectory(pendingDir);
        var stagedPath = Path.Combine(pendingDir, targetName);

        if (File.Exists(stagedPath)
            && string.Equals(HashUtil.Sha256Hex(stagedPath), file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            WritePendingMetadata(pendingDir, targetName, file);
            return;
        }

        var progress = new Progress<double>(ReportFileDownloadProgress);
        await _api.DownloadUpdateFileAsync(file.Url, stagedPath, ct, progress).ConfigureAwait(false);
        if (!string.Equals(HashUtil.Sha256Hex(stagedPath), file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Staged update hash mismatch for " + targetName + ".");
        }

        WritePendingMetadata(pendingDir, targetName, file);
    }

    private static void WritePendingMetadata(string pendingDir, string targetName, UpdateFileEntry file)
    {
        // The metadata sits beside the staged file as "<target>.json" and holds the serialized
        // manifest entry.
        var metaPath = Path.Combine(pendingDir, targetName + ".json");
        File.WriteAllText(metaPath, System.Text.Json.JsonSerializer.Serialize(file, ClientConfig.JsonOptions()));
    }

    /// <summary>
    /// Maps a manifest target to a local file name. "launcher" uses the running executable's own
    /// name, and configured runtime names override the defaults. Unrecognised targets yield an
    /// empty string, which the download filter drops.
    /// </summary>
    private string MapUpdateTarget(string? target)
    {
        return target switch
        {
            "launcher" => Path.GetFileName(Environment.ProcessPath ?? "LorneNex.exe"),
            "launcher-apply" => GuardProcess.LauncherApplyExecutable,
            "guard" => _config.GuardExecutable,
            "standard-runtime" => string.IsNullOrWhiteSpace(_config.StandardGameExecutable)
                ? GameRuntimes.StandardExecutable
                : _config.StandardGameExecutable,
            "stabilized-runtime" => string.IsNullOrWhiteSpace(_config.StabilizedGameExecutable)
                ? GameRuntimes.StabilizedExecutable
                : _config.StabilizedGameExecutable,
            "runtime" => GameRuntimes.ResolveExecutable(_config),
            _ => SidecarSwfs.FileNameForTarget(target) ?? string.Empty
        };
    }

    private async Task StartGuardAsync(string guardPath, string hwid, CancellationToken ct)
    {
        // The old ready file is removed first, so WaitForGuardReadyAsync only sees a signal
        // written by the guard started here.
        if (File.Exists(TorvevexPaths.GuardReadyPath(_installRoot)))
        {
            File.Delete(TorvevexPaths.GuardReadyPath(_installRoot));
        }

        var psi = new ProcessStartInfo(guardPath)
        {
            WorkingDirectory = _installRoot,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // ArgumentList passes each value as its own argument, so an install root containing spaces
        // stays one argument; null values are sent as empty strings.
        psi.ArgumentList.Add("--install-root");
        psi.ArgumentList.Add(_installRoot);
        psi.ArgumentList.Add("--api-base");
        psi.ArgumentList.Add(_config.ApiBaseUrl ?? string.Empty);
        psi.ArgumentList.Add("--hwid");
        psi.ArgumentList.Add(hwid ?? string.Empty);
        psi.ArgumentList.Add("--guard-build");
        psi.ArgumentList.Add(_config.GuardBuild ?? string.Empty);

        // Disposing releases only this handle to the process; the guard keeps running.
        using var started = Process.Start(psi);
        if (started == null)
        {
            throw new InvalidOperationException("Failed to start Torvevex Guard process.");
        }
    }

    private async Task WaitForGuardReadyAsync(CancellationToken ct)
    {
        var readyPath = TorvevexPaths.GuardReadyPath(_installRoot);
        // Polls the ready file 60 times with 500 ms between checks, about 30 seconds in all,
        // before timing out; cancellation is checked on each pass.
        for (var i = 0; i < 60; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (File.Exists(readyPath))
            {
                return;
            }

            await Task.Delay(500, ct).ConfigureAwait(false);
        }

        throw new TimeoutException("Torvevex Guard did not start in time.");
    }
}

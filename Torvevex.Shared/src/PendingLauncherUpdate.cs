/*
 * Stages, checks and swaps in a new launcher executable kept under the install root's
 * .torvevex-update\pending folder, then starts the installed copy. TryApplyWhenLauncherNotRunning,
 * TryApplyPendingAndRelaunch and LaunchStagedLauncherAndExit accept a staged build only when a
 * sibling '<name>.json' gives a non-blank SHA-256 that the staged file matches.
 * TryApplyPendingAndRelaunch and TryMigrateIfRunningFromPending go through
 * TryReplaceRunningLauncher, which moves the live executable aside to '.old' so it can be replaced
 * while in use. Other programs wait for the launcher to close through
 * ApplyWhenLauncherClosedAsync, which retries TryApplyWhenLauncherNotRunning and its plain
 * delete-and-copy. After a swap, the staged file and its JSON are deleted before the relaunch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace Torvevex.Shared
{
    public static class PendingLauncherUpdate
    {
        /// <summary>
        /// In the launcher itself, the running executable's name, so a renamed launcher stages and
        /// replaces a file of its own name. Every other program (the apply tool, the guard) runs
        /// under its own name, so it uses the launcher's shipped name, as does the launcher when
        /// the process path is unavailable.
        /// </summary>
        public static string LauncherFileName =>
            Assembly.GetEntryAssembly()?.GetName().Name == "TorvevexLegendsBeta"
                ? Path.GetFileName(Environment.ProcessPath ?? "TorvevexLegendsBeta.exe")
                : "TorvevexLegendsBeta.exe";

        /// <summary>
        /// Case-insensitive, so 'torvevexlegendsbeta.EXE' matches the shipped name. A null argument
        /// never matches, because LauncherFileName is never null.
        /// </summary>
        public static bool IsLauncherFileName(string? fileName)
        {
            return string.Equals(fileName, LauncherFileName, StringComparison.OrdinalIgnoreCase);
        }

        public static string PendingDirectory(string installRoot)
        {
            // For an install root R this gives R\.torvevex-update\pending. Both the staged
            // executables and their .json manifests live in this folder.
            return Path.Combine(installRoot, ".torvevex-update", "pending");
        }

        public static string StagedLauncherPath(string installRoot)
        {
            return Path.Combine(PendingDirectory(installRoot), LauncherFileName);
        }

        public static bool HasStagedLauncher(string installRoot)
        {
            // Checks only for the staged executable, not its .json. ApplyWhenLauncherClosedAsync
            // uses this to decide whether there is anything to wait for.
            return File.Exists(StagedLauncherPath(installRoot));
        }

        /// <summary>
        /// Returns true when the running process lives under `.torvevex-update\pending\`.
        /// </summary>
        public static bool IsRunningFromPendingFolder(string installRoot)
        {
            var processPath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(processPath))
            {
                return false;
            }

            // Both paths are made absolute, so a relative installRoot still compares correctly
            // against the absolute process path.
            var pendingRoot = Path.GetFullPath(PendingDirectory(installRoot));
            var runningPath = Path.GetFullPath(processPath);
            // Requiring a trailing separator keeps a sibling folder such as 'pending2' from
            // matching 'pending'. Both separator characters are checked.
            return runningPath.StartsWith(pendingRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || runningPath.StartsWith(pendingRoot + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Moves this process out of `.torvevex-update\pending\` into the install root and
        /// relaunches from there. Returns true when a relaunch was triggered.
        /// </summary>
        public static bool TryMigrateIfRunningFromPending(string installRoot)
        {
            if (!IsRunningFromPendingFolder(installRoot))
            {
                return false;
            }

            // Cannot be null here, because IsRunningFromPendingFolder returns false for a blank
            // process path.
            var runningPath = Environment.ProcessPath!;
            var targetPath = Path.Combine(installRoot, LauncherFileName);

            // The running image is the copy source. The installed launcher is moved to '.old'
            // first, so an in-use target does not block the copy. No hash check is made on this
            // path.
            if (!TryReplaceRunningLauncher(runningPath, targetPath))
            {
                return false;
            }

            // The staged file is this running process's own image, which Windows will not delete
            // while it runs. The delete is best-effort so the relaunch still happens; the leftover
            // is applied again and removed by the relaunched launcher's start-up pass.
            try
            {
                CleanupPendingArtifact(installRoot, LauncherFileName);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // RelaunchAndExit ends the process once the start succeeds, so a caller normally never
            // sees the true result.
            RelaunchAndExit(installRoot, targetPath);
            return true;
        }

        /// <summary>
        /// Normal updater path: launcher not running, swap in staged build and relaunch.
        /// </summary>
        public static bool TryApplyWhenLauncherNotRunning(string installRoot)
        {
            // Runs the same verification as TryApplyPendingAndRelaunch, but then requires the
            // launcher to be idle, because TryReplaceFile deletes and copies instead of moving the
            // target aside.
            var stagedPath = StagedLauncherPath(installRoot);
            if (!File.Exists(stagedPath))
            {
                return false;
            }

            // A missing, unreadable or hash-less .json rejects the staged build. Inside
            // ApplyWhenLauncherClosedAsync, every retry then fails the same way until the
            // deadline.
            if (!TryReadExpectedSha256(PendingDirectory(installRoot), LauncherFileName, out var expectedSha))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(expectedSha)
                && !string.Equals(HashUtil.Sha256Hex(stagedPath), expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var launcherPath = Path.Combine(installRoot, LauncherFileName);
            // Any process with the launcher's name that runs from inside the install root, or
            // whose path cannot be read, counts as running. The swap is then left to a later
            // retry.
            if (IsLauncherProcessRunning(installRoot, launcherPath))
            {
                return false;
            }

            if (!TryReplaceFile(stagedPath, launcherPath))
            {
                return false;
            }

            // Any exception from these deletes propagates to the caller, even though the swap has
            // already succeeded.
            CleanupPendingArtifact(installRoot, LauncherFileName);

            // A failed start is ignored. The install is already updated, so true is still
            // returned.
            try
            {
                Process.Start(new ProcessStartInfo(launcherPath)
                {
                    WorkingDirectory = installRoot,
                    UseShellExecute = true
                });
            }
            catch
            {
            }

            return true;
        }

        /// <summary>
        /// The apply tool's wait, shared with the guard's "--apply-pending-launcher" mode: tries
        /// the swap every second for up to ten minutes, until the launcher has closed. False means
        /// the wait ran out while the update was still unapplied.
        /// </summary>
        public static async Task<bool> ApplyWhenLauncherClosedAsync(string installRoot)
        {
            if (!HasStagedLauncher(installRoot))
            {
                // Having nothing staged counts as success, so callers get false only after ten
                // minutes of failed attempts.
                return true;
            }

            // Wall-clock UTC deadline. With a one-second delay plus the time each attempt takes,
            // this allows at most about 600 tries.
            var deadline = DateTime.UtcNow.AddMinutes(10);
            while (DateTime.UtcNow < deadline)
            {
                if (TryApplyWhenLauncherNotRunning(installRoot))
                {
                    return true;
                }

                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            }

            return false;
        }

        /// <summary>
        /// If a self-update left a staged launcher build under `.torvevex-update\pending\`,
        /// verifies it, swaps it into the install root, and relaunches.
        ///
        /// Returns true when a swap-and-relaunch happened.
        /// </summary>
        public static bool TryApplyPendingAndRelaunch(string installRoot)
        {
            // No check for running launcher processes is made. TryReplaceRunningLauncher moves the
            // current executable aside instead, so the caller may itself be the launcher being
            // replaced.
            var stagedPath = StagedLauncherPath(installRoot);
            if (!File.Exists(stagedPath))
            {
                return false;
            }

            if (!TryReadExpectedSha256(PendingDirectory(installRoot), LauncherFileName, out var expectedSha))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(expectedSha)
                && !string.Equals(HashUtil.Sha256Hex(stagedPath), expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var launcherPath = Path.Combine(installRoot, LauncherFileName);

            if (!TryReplaceRunningLauncher(stagedPath, launcherPath))
            {
                return false;
            }

            CleanupPendingArtifact(installRoot, LauncherFileName);
            // Starts the new build and ends this process. An exception from the start propagates
            // and skips the exit.
            RelaunchAndExit(installRoot, launcherPath);
            return true;
        }

        /// <summary>Launches the staged launcher and exits this process.</summary>
        public static void LaunchStagedLauncherAndExit(string installRoot)
        {
            // The staged file is not copied. After the hash check it is started in place, so the
            // new process runs from the pending folder, which is the case
            // IsRunningFromPendingFolder detects.
            var stagedPath = StagedLauncherPath(installRoot);
            if (!File.Exists(stagedPath))
            {
                return;
            }

            if (!TryReadExpectedSha256(PendingDirectory(installRoot), LauncherFileName, out var expectedSha)
                || !string.Equals(HashUtil.Sha256Hex(stagedPath), expectedSha, StringComparison.OrdinalIgnoreCase))
            {
                // Every failure returns quietly without exiting, so this process keeps running.
                return;
            }

            Process.Start(new ProcessStartInfo(stagedPath)
            {
                WorkingDirectory = installRoot,
                UseShellExecute = true
            });
            Environment.Exit(0);
        }

        public static bool IsLauncherProcessRunning(string installRoot, string launcherPath)
        {
            // Candidates are looked up by file name without its extension, e.g.
            // 'TorvevexLegendsBeta' for 'TorvevexLegendsBeta.exe'. A name match alone is not
            // enough: the process image must be the launcher path or lie under the install root.
            var expectedPath = Path.GetFullPath(launcherPath);
            var installRootFull = Path.GetFullPath(installRoot);
            var processName = Path.GetFileNameWithoutExtension(expectedPath);

            if (string.IsNullOrWhiteSpace(processName))
            {
                return false;
            }

            foreach (var proc in Process.GetProcessesByName(processName))
            {
                try
                {
                    if (proc.HasExited)
                    {
                        continue;
                    }

                    // Reading MainModule can throw for a process this one may not inspect. That
                    // exception lands in the catch below.
                    var path = proc.MainModule?.FileName;
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        continue;
                    }

                    var fullPath = Path.GetFullPath(path);
                    if (string.Equals(fullPath, expectedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    if (fullPath.StartsWith(installRootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                        || fullPath.StartsWith(installRootFull + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch
                {
                    // A process that cannot be inspected is treated as running, so the caller
                    // waits instead of replacing a file that may be in use.
                    return true;
                }
                finally
                {
                    // Each inspected process is disposed here, including when the loop returns
                    // early.
                    proc.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces a potentially running launcher by moving the active executable
        /// sideways first. This works while Windows keeps the original process file
        /// loaded, which is required when a pending launcher must replace itself.
        /// </summary>
        public static bool TryReplaceRunningLauncher(string stagedPath, string destinationPath)
        {
            // The backup has a fixed name, e.g. 'TorvevexLegendsBeta.exe.old'. A leftover from an
            // earlier run is cleared first, with its read-only flag removed, so the move below has
            // a free target.
            var backupPath = destinationPath + ".old";

            try
            {
                if (File.Exists(backupPath))
                {
                    File.SetAttributes(backupPath, FileAttributes.Normal);
                    File.Delete(backupPath);
                }

                if (File.Exists(destinationPath))
                {
                    // Renaming frees the destination name, so the copy below never writes over the
                    // running image.
                    File.Move(destinationPath, backupPath);
                }

                File.Copy(stagedPath, destinationPath, overwrite: true);

                // Deleting the backup fails while it is still a running image. That failure is
                // ignored, and the '.old' file stays until the next replace clears it.
                if (File.Exists(backupPath))
                {
                    try
                    {
                        File.SetAttributes(backupPath, FileAttributes.Normal);
                        File.Delete(backupPath);
                    }
                    catch
                    {
                    }
                }

                // Success is judged by content: the copied file must hash the same as the staged
                // one.
                return File.Exists(destinationPath)
                    && string.Equals(HashUtil.Sha256Hex(destinationPath), HashUtil.Sha256Hex(stagedPath), StringComparison.OrdinalIgnoreCase);
            }
            catch (IOException)
            {
                // On an I/O or access failure, the partial copy is removed and the '.old' file
                // moved back, so the previous launcher is kept where possible.
                TryRestoreLauncherBackup(destinationPath, backupPath);
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                TryRestoreLauncherBackup(destinationPath, backupPath);
                return false;
            }
        }

        public static bool TryReplaceFile(string sourcePath, string destinationPath)
        {
            try
            {
                // There is no backup. The read-only flag is cleared and the destination deleted,
                // so a destination in use makes the delete throw and the method return false with
                // the old file still in place.
                if (File.Exists(destinationPath))
                {
                    File.SetAttributes(destinationPath, FileAttributes.Normal);
                    File.Delete(destinationPath);
                }

                File.Copy(sourcePath, destinationPath, overwrite: true);
                // Success requires the copy to hash the same as the source.
                return File.Exists(destinationPath)
                    && string.Equals(HashUtil.Sha256Hex(destinationPath), HashUtil.Sha256Hex(sourcePath), StringComparison.OrdinalIgnoreCase);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        private static void TryRestoreLauncherBackup(string destinationPath, string backupPath)
        {
            try
            {
                // Removes any partial copy before moving the backup back. Every error is
                // swallowed, because this already runs inside an error path.
                if (File.Exists(destinationPath))
                {
                    File.SetAttributes(destinationPath, FileAttributes.Normal);
                    File.Delete(destinationPath);
                }

                if (File.Exists(backupPath))
                {
                    File.Move(backupPath, destinationPath);
                }
            }
            catch
            {
            }
        }

        private static bool TryReadExpectedSha256(string pendingDir, string fileName, out string expectedSha256)
        {
            // Reads '<fileName>.json' beside the staged file, e.g. 'TorvevexLegendsBeta.exe.json',
            // deserialized as UpdateFileEntry with the shared client JSON options.
            expectedSha256 = "";
            var jsonPath = Path.Combine(pendingDir, fileName + ".json");
            if (!File.Exists(jsonPath))
            {
                return false;
            }

            try
            {
                var entry = JsonSerializer.Deserialize<UpdateFileEntry>(File.ReadAllText(jsonPath), ClientConfig.JsonOptions());
                // The hash is trimmed. A null entry or a blank hash counts as failure, so a true
                // result always carries a non-blank value.
                expectedSha256 = entry?.Sha256?.Trim() ?? "";
                return !string.IsNullOrWhiteSpace(expectedSha256);
            }
            catch
            {
                // Malformed JSON or a read error is also treated as having no expected hash.
                return false;
            }
        }

        public static void CleanupPendingArtifact(string installRoot, string fileName)
        {
            // Deletes the staged file, then its .json. File.Delete exceptions, such as for a file
            // still in use, are not caught here, so each caller decides whether a failed cleanup
            // matters.
            var pendingDir = PendingDirectory(installRoot);
            var stagedPath = Path.Combine(pendingDir, fileName);
            if (File.Exists(stagedPath))
            {
                File.Delete(stagedPath);
            }

            var jsonPath = Path.Combine(pendingDir, fileName + ".json");
            if (File.Exists(jsonPath))
            {
                File.Delete(jsonPath);
            }
        }

        private static void RelaunchAndExit(string installRoot, string launcherPath)
        {
            // Shell execute starts the executable with the install root as its working directory.
            // Environment.Exit runs only if Start returns without throwing.
            Process.Start(new ProcessStartInfo(launcherPath)
            {
                WorkingDirectory = installRoot,
                UseShellExecute = true
            });
            Environment.Exit(0);
        }
    }
}

/*
 * Copies staged update files from the pending directory into the install root. Files ending in
 * .json and the launcher's own file are never copied by the loop. Each remaining file is handled
 * on its own: the process that may hold it is stopped, the target is checked for a lock, the file
 * is replaced, and the result is compared to the staged copy by SHA-256. Only a matching copy has
 * its pending artifact cleaned up. In startup mode a pending launcher update is then applied and
 * relaunched.
 */
using System;
using System.IO;
using Torvevex.Shared;

namespace Torvevex.Launcher;

/// <summary>
/// Launcher hooks for staged pending updates.
/// </summary>
internal static class PendingUpdates
{
    public static string LauncherFileName => PendingLauncherUpdate.LauncherFileName;

    public static bool IsLauncherFileName(string fileName) =>
        PendingLauncherUpdate.IsLauncherFileName(fileName);

    /// <summary>
    /// Apply pending non-launcher files first, then apply any pending launcher
    /// update and relaunch.
    /// </summary>
    public static void ApplyOnStartup(string installRoot)
    {
        ApplyPendingFiles(installRoot, restartIfLauncherUpdated: true);
    }

    /// <summary>
    /// Apply non-launcher pending files only.
    /// </summary>
    public static void TryApplyPendingNonLauncherFiles(string installRoot)
    {
        ApplyPendingFiles(installRoot, restartIfLauncherUpdated: false);
    }

    /// <summary>
    /// Applies a pending launcher update and relaunches.
    /// </summary>
    public static bool TryApplyPendingLauncherAndRestart(string installRoot)
    {
        return PendingLauncherUpdate.TryApplyPendingAndRelaunch(installRoot);
    }

    private static void ApplyPendingFiles(string installRoot, bool restartIfLauncherUpdated)
    {
        var pendingDir = PendingLauncherUpdate.PendingDirectory(installRoot);
        if (!Directory.Exists(pendingDir))
        {
            return;
        }

        foreach (var staged in Directory.GetFiles(pendingDir))
        {
            if (staged.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var fileName = Path.GetFileName(staged);
            // The launcher file is left to TryApplyPendingLauncherAndRestart, which this loop
            // reaches only in startup mode.
            if (IsLauncherFileName(fileName))
            {
                continue;
            }

            // Each file is attempted on its own, so one locked or failed file does not stop the
            // rest.
            TryApplyPendingFile(installRoot, pendingDir, fileName, staged);
        }

        if (restartIfLauncherUpdated)
        {
            TryApplyPendingLauncherAndRestart(installRoot);
        }
    }

    private static void TryApplyPendingFile(
        string installRoot,
        string pendingDir,
        string fileName,
        string stagedPath)
    {
        var destination = Path.Combine(installRoot, fileName);
        try
        {
            // Files whose names contain "Guard" stop guard processes with an argument of 5000; any
            // other file stops the executable at its destination with 2500.
            if (fileName.Contains("Guard", StringComparison.OrdinalIgnoreCase))
            {
                InstallUpdateHelper.TryStopGuardProcesses(installRoot, fileName, 5000);
            }
            else
            {
                InstallUpdateHelper.TryStopExecutable(destination, 2500);
            }

            // A locked target returns early and leaves the staged file pending for a later
            // attempt.
            if (InstallUpdateHelper.IsUpdateTargetLocked(destination))
            {
                return;
            }

            if (!PendingLauncherUpdate.TryReplaceFile(stagedPath, destination))
            {
                return;
            }

            // If the destination is missing or its hash differs from the staged copy, the pending
            // artifact is kept so the update can be tried again.
            if (!File.Exists(destination) ||
                !string.Equals(
                    HashUtil.Sha256Hex(destination),
                    HashUtil.Sha256Hex(stagedPath),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            PendingLauncherUpdate.CleanupPendingArtifact(installRoot, fileName);
            if (fileName.Contains("Guard", StringComparison.OrdinalIgnoreCase))
            {
                // After a verified guard update, the config is loaded again and the local dev
                // marker is reapplied to it.
                var config = ClientConfig.Load(installRoot);
                ClientConfig.ApplyLocalDevMarker(installRoot, config);
            }
        }
        catch (IOException)
        {
            // Files locked right now — retry on next startup. Do not clear pending.
        }
    }
}

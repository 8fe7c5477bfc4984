/*
 * Stops running copies of an executable and checks whether an update target is held by a live
 * process, so a file can be replaced. Guard-process stopping and the file replacement itself are
 * passed straight to ProcessLifecycle and PendingLauncherUpdate. Processes are found by the
 * target's file name without its extension, then filtered by ShouldStopProcess. Both killing and
 * lock checks use that filter, so they follow the same path rule.
 */
using System.Diagnostics;
using Torvevex.Shared;

namespace Torvevex.Launcher;

internal static class InstallUpdateHelper
{
    public static void TryStopGuardProcesses(string installRoot, string guardFileName, int waitMs = 5000) =>
        ProcessLifecycle.TryStopGuardProcesses(installRoot, guardFileName, waitMs);

    /// <summary>
    /// Kills each matching process, then sleeps waitMs even if none matched, giving freed handles
    /// time to release. An empty directory or file name returns early without waiting.
    /// </summary>
    public static void TryStopExecutable(string destinationPath, int waitMs = 2500)
    {
        var expectedPath = Path.GetFullPath(destinationPath);
        var installRootFull = Path.GetDirectoryName(expectedPath);
        if (string.IsNullOrWhiteSpace(installRootFull)) return;

        var processName = Path.GetFileNameWithoutExtension(expectedPath);
        if (string.IsNullOrWhiteSpace(processName)) return;

        foreach (var process in Process.GetProcessesByName(processName))
            TryKillProcess(process, expectedPath, installRootFull);

        if (waitMs > 0)
            Thread.Sleep(waitMs);
    }

    private static void TryKillProcess(Process process, string expectedPath, string installRootFull)
    {
        try
        {
            if (process.HasExited) return;
            if (!ShouldStopProcess(process, expectedPath, installRootFull)) return;

            try
            {
                // A graceful close is tried first, and Kill is skipped only if the close request
                // succeeds and the process exits within 500 ms. The inner catch lets a failed
                // close still fall through to Kill.
                if (process.CloseMainWindow() && process.WaitForExit(500))
                    return;
            }
            catch
            {
            }

            // Kill(true) ends the whole process tree. The outer catch swallows failures such as a
            // process that already exited, and finally always releases the handle from
            // GetProcessesByName.
            process.Kill(true);
            process.WaitForExit(2000);
        }
        catch
        {
        }
        finally
        {
            process.Dispose();
        }
    }

    /// <summary>
    /// A process matches when its module path equals the target or lies under the install
    /// directory. For example, target C:\App\game.exe matches C:\App\bin\game.exe but not
    /// C:\AppOld\game.exe, because a separator is appended before the prefix test. An unreadable or
    /// empty path returns true, so the name alone decides.
    /// </summary>
    private static bool ShouldStopProcess(Process process, string expectedPath, string installRootFull)
    {
        try
        {
            var processPath = process.MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(processPath)) return true;

            var processFull = Path.GetFullPath(processPath);
            if (string.Equals(processFull, expectedPath, StringComparison.OrdinalIgnoreCase)) return true;

            return processFull.StartsWith(installRootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || processFull.StartsWith(installRootFull + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Returns true for the launcher's own executable, for any live same-name process that passes
    /// ShouldStopProcess, or when inspecting a process throws. Every enumerated process is
    /// disposed, even after an early return.
    /// </summary>
    public static bool IsUpdateTargetLocked(string destinationPath)
    {
        var expectedPath = Path.GetFullPath(destinationPath);
        var selfPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(selfPath)
            && string.Equals(expectedPath, Path.GetFullPath(selfPath), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var installRoot = Path.GetDirectoryName(expectedPath);
        if (string.IsNullOrWhiteSpace(installRoot)) return false;

        var processName = Path.GetFileNameWithoutExtension(expectedPath);
        if (string.IsNullOrWhiteSpace(processName)) return false;

        foreach (var process in Process.GetProcessesByName(processName))
        {
            try
            {
                if (process.HasExited) continue;
                if (ShouldStopProcess(process, expectedPath, Path.GetFullPath(installRoot)))
                    return true;
            }
            catch
            {
                return true;
            }
            finally
            {
                process.Dispose();
            }
        }

        return false;
    }

    public static bool TryReplaceFile(string sourcePath, string destinationPath) =>
        PendingLauncherUpdate.TryReplaceFile(sourcePath, destinationPath);

    public static bool TryReplaceRunningLauncher(string stagedPath, string destinationPath) =>
        PendingLauncherUpdate.TryReplaceRunningLauncher(stagedPath, destinationPath);
}

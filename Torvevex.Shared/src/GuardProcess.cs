/*
 * Starts a hidden background worker that applies a staged launcher update, and does nothing unless
 * one is staged under the install root. TryStartPendingLauncherApplyWorker first tries the
 * dedicated apply executable, and if that cannot be started it falls back to the Guard executable
 * with an extra flag. Both attempts go through TryStartHidden, which passes the install root as an
 * argument.
 */
using System.Diagnostics;

namespace Torvevex.Shared;

/// <summary>
/// Launch helpers for Guard background workers.
/// </summary>
public static class GuardProcess
{
    public const string LauncherApplyExecutable = "TorvevexLauncherApply.exe";

    public static void TryStartPendingLauncherApplyWorker(string installRoot, ClientConfig config)
    {
        if (!PendingLauncherUpdate.HasStagedLauncher(installRoot))
        {
            return;
        }

        if (TryStartHidden(Path.Combine(installRoot, LauncherApplyExecutable), installRoot))
        {
            return;
        }

        // The fallback runs only when the dedicated executable is missing or Process.Start threw.
        // Its own result is ignored, so if the fallback also fails, nothing reports it.
        TryStartHidden(
            TorvevexPaths.GuardExecutablePath(installRoot, config.GuardExecutable),
            installRoot,
            "--apply-pending-launcher");
    }

    private static bool TryStartHidden(string executablePath, string installRoot, string extraArgs = "")
    {
        if (!File.Exists(executablePath))
        {
            return false;
        }

        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = installRoot,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            startInfo.ArgumentList.Add("--install-root");
            startInfo.ArgumentList.Add(installRoot);
            if (!string.IsNullOrWhiteSpace(extraArgs))
            {
                startInfo.ArgumentList.Add(extraArgs);
            }

            Process.Start(startInfo);
            return true;
        }
        catch
        {
            return false;
        }
    }
}

/*
 * Moves a leftover launcher download from .torvevex-update into the staging path of
 * PendingLauncherUpdate, then hands the install to that class. A download counts only if it exists
 * and is at least 1,000,000 bytes. TryApplyOnStartup takes the relaunch route, while
 * TryApplyOnExit applies in place without relaunching.
 */
namespace Torvevex.Shared;

/// <summary>
/// Applies launcher downloads that old installs left as TorvevexLegendsBeta.exe.new.
/// </summary>
public static class LegacySidecarUpdate
{
    /// <summary>
    /// Size floor below which the .new file is taken as a partial download and left alone.
    /// </summary>
    private const long MinCompleteLauncherBytes = 1_000_000;

    public static string LegacyNewLauncherPath(string installRoot)
    {
        return Path.Combine(installRoot, ".torvevex-update", "TorvevexLegendsBeta.exe.new");
    }

    public static bool HasCompleteLegacyDownload(string installRoot)
    {
        var newPath = LegacyNewLauncherPath(installRoot);
        if (!File.Exists(newPath))
        {
            return false;
        }

        return new FileInfo(newPath).Length >= MinCompleteLauncherBytes;
    }

    public static bool TryApplyOnStartup(string installRoot)
    {
        if (!HasCompleteLegacyDownload(installRoot))
        {
            return false;
        }

        return TryInstallLegacyDownload(installRoot, relaunch: true);
    }

    public static void TryApplyOnExit(string installRoot)
    {
        if (!HasCompleteLegacyDownload(installRoot))
        {
            return;
        }

        TryInstallLegacyDownload(installRoot, relaunch: false);
    }

    private static bool TryInstallLegacyDownload(string installRoot, bool relaunch)
    {
        var newPath = LegacyNewLauncherPath(installRoot);
        // The running executable's own file name is used, so a renamed launcher is replaced under
        // that name; without a process path it falls back to TorvevexLegendsBeta.exe.
        var launcherName = Path.GetFileName(Environment.ProcessPath ?? "TorvevexLegendsBeta.exe");
        var launcherPath = Path.Combine(installRoot, launcherName);

        try
        {
            // If the installed launcher's SHA-256 already equals the download's, the leftover is
            // deleted and false is returned without staging anything.
            if (File.Exists(launcherPath) &&
                string.Equals(HashUtil.Sha256Hex(launcherPath), HashUtil.Sha256Hex(newPath), StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(newPath);
                return false;
            }

            var stagedPath = PendingLauncherUpdate.StagedLauncherPath(installRoot);
            var pendingDir = Path.GetDirectoryName(stagedPath)!;
            Directory.CreateDirectory(pendingDir);
            // Copying and then deleting removes the source only after the staged file is written;
            // overwrite replaces an older staged file.
            File.Copy(newPath, stagedPath, overwrite: true);
            TryDelete(newPath);

            if (!relaunch)
            {
                return PendingLauncherUpdate.TryApplyWhenLauncherNotRunning(installRoot);
            }

            // If the pending apply does not report success, the staged launcher is started
            // directly; both routes return true.
            if (PendingLauncherUpdate.TryApplyPendingAndRelaunch(installRoot))
            {
                return true;
            }

            PendingLauncherUpdate.LaunchStagedLauncherAndExit(installRoot);
            return true;
        }
        catch
        {
            // Any IO or hashing failure reports false and leaves the files in whatever state they
            // reached.
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch
        {
            // best effort
        }
    }
}

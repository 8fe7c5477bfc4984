/*
 * Finds the game install root and builds the paths of files kept under it. InstallRoot starts from
 * the running executable's folder and walks up to the nearest folder holding torvevex.config.json,
 * falling back to the start folder. StateDir creates .torvevex on each call, so SessionPath and
 * GuardReadyPath create it as a side effect, while the other builders only combine strings.
 */
namespace Torvevex.Shared;

public static class TorvevexPaths
{
    public static string InstallRoot()
    {
        // AppContext.BaseDirectory is used when ProcessPath is null or has no folder part.
        var startDirectory = Path.GetFullPath(
            Path.GetDirectoryName(Environment.ProcessPath ?? AppContext.BaseDirectory) ?? AppContext.BaseDirectory);
        return ResolveGameInstallRoot(startDirectory);
    }

    /// <summary>
    /// Walks up from a launcher or pending-update folder until torvevex.config.json is found.
    /// </summary>
    public static string ResolveGameInstallRoot(string startDirectory)
    {
        var current = Path.GetFullPath(startDirectory);
        // At most eight folders are visited, and the jump out of pending counts as one step. For
        // example, starting in C:\Games\T\.torvevex-update\pending with the config in C:\Games\T,
        // the first pass jumps to C:\Games\T and the second returns it. With no config found, the
        // normalized start folder is returned.
        for (var depth = 0; depth < 8 && !string.IsNullOrWhiteSpace(current); depth++)
        {
            if (File.Exists(ConfigPath(current)))
            {
                return current;
            }

            // From "<root>/.torvevex-update/pending", jump two levels straight to <root> so that a
            // launcher running from the pending folder resolves to the game root.
            if (IsPendingLauncherDirectory(current))
            {
                var gameRoot = Path.GetDirectoryName(Path.GetDirectoryName(current));
                if (!string.IsNullOrWhiteSpace(gameRoot))
                {
                    current = Path.GetFullPath(gameRoot);
                    continue;
                }
            }

            var parent = Path.GetDirectoryName(current);
            // Stops at the drive root, where GetDirectoryName returns null.
            if (string.IsNullOrWhiteSpace(parent) || string.Equals(parent, current, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            current = parent;
        }

        return Path.GetFullPath(startDirectory);
    }

    /// <summary>
    /// True only for a folder named "pending" whose parent is ".torvevex-update", with case
    /// ignored. A trailing slash is trimmed first so GetFileName isn't empty.
    /// </summary>
    private static bool IsPendingLauncherDirectory(string directory)
    {
        if (!string.Equals(
                Path.GetFileName(directory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                "pending",
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var updateDirectory = Path.GetDirectoryName(directory) ?? "";
        return string.Equals(Path.GetFileName(updateDirectory), ".torvevex-update", StringComparison.OrdinalIgnoreCase);
    }

    public static string ConfigPath(string installRoot)
    {
        return Path.Combine(installRoot, "torvevex.config.json");
    }

    /// <summary>
    /// Directory.CreateDirectory does nothing when the folder already exists, so repeated calls are
    /// harmless.
    /// </summary>
    public static string StateDir(string installRoot)
    {
        var path = Path.Combine(installRoot, ".torvevex");
        Directory.CreateDirectory(path);
        return path;
    }

    public static string SessionPath(string installRoot)
    {
        return Path.Combine(StateDir(installRoot), "session.json");
    }

    /// <summary>
    /// Unlike the session and guard files, dx.dat sits directly in the install root rather than in
    /// .torvevex.
    /// </summary>
    public static string DiagnosticDataPath(string installRoot)
    {
        return Path.Combine(installRoot, "dx.dat");
    }

    public static string GuardReadyPath(string installRoot)
    {
        return Path.Combine(StateDir(installRoot), "guard.ready");
    }

    public static string GuardExecutablePath(string installRoot, string guardFileName)
    {
        return Path.Combine(installRoot, guardFileName);
    }

    public static string GameExecutablePath(string installRoot, string gameFileName)
    {
        return Path.Combine(installRoot, gameFileName);
    }
}

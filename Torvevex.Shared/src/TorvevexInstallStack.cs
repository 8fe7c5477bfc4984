/*
 * Recognizes the install stack's own executables by name and flags other executables under an
 * install folder. Names are trimmed, compared without case and stripped of one trailing .exe, so
 * TorvevexLegendsBeta.EXE matches. An install folder is any lower-cased path containing a
 * \torvevex legends\ or \torvevex 1320 legends\ segment.
 */
namespace Torvevex.Shared;

/// <summary>
/// Known Torvevex install tools. Extra files in the install folder are not whitelisted.
/// </summary>
public static class TorvevexInstallStack
{
    private static readonly HashSet<string> KnownProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "torvevexlegendsbeta",
        "torvevexlegendsclient-standard",
        "torvevexlegendsclient-stabilized",
        "lanvovia",
        "torvevexlauncherapply"
    };

    public static bool IsKnownProcessName(string? processName)
    {
        var normalized = NormalizeProcessName(processName);
        return !string.IsNullOrEmpty(normalized) && KnownProcessNames.Contains(normalized);
    }

    public static bool IsInstallDirectoryPath(string? processPath)
    {
        var path = (processPath ?? "").Trim().ToLowerInvariant();
        return path.Contains(@"\torvevex 1320 legends\", StringComparison.Ordinal) ||
               path.Contains(@"\torvevex legends\", StringComparison.Ordinal);
    }

    /// <summary>
    /// The result depends only on the name; processPath is not consulted.
    /// </summary>
    public static bool IsOfficialStackProcess(string? processName, string? processPath)
    {
        return IsKnownProcessName(processName);
    }

    /// <summary>
    /// A non-official .exe in the install folder is treated as an unauthorized tool.
    /// </summary>
    public static bool IsCustomToolInInstallFolder(string? processName, string? processPath)
    {
        if (!IsInstallDirectoryPath(processPath))
        {
            return false;
        }

        // For example, helper.exe under \torvevex legends\ gives true, lanvovia.exe there gives
        // false, and any name outside those folders gives false.
        return !IsKnownProcessName(processName);
    }

    private static string NormalizeProcessName(string? processName)
    {
        var normalized = (processName ?? "").Trim().ToLowerInvariant();
        return normalized.EndsWith(".exe", StringComparison.Ordinal)
            ? normalized[..^4]
            : normalized;
    }
}

namespace Torvevex.Shared;

/// <summary>
/// Client Guard must not report framework/host noise. Only unknown or user-installed programs
/// (and abuse tools) belong on the server — never Torvevex, EAC, Windows account WebExperience, etc.
/// </summary>
public static class GuardProcessFilter
{
    private static readonly HashSet<string> WindowsShellProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer", "searchhost", "startmenuexperiencehost", "shellexperiencehost",
        "textinputhost", "searchapp", "systemsettings", "lockapp", "applicationframehost",
        "sihost", "taskhostw", "ctfmon", "runtimebroker", "dllhost", "widgetservice",
        "gamebar", "gamebarftserver", "smartscreen", "chxsmartscreen", "securityhealthsystray",
        "svchost", "csrss", "smss", "wininit", "services", "lsass",
        "winlogon"
    };

    public static bool ShouldSuppressProcessReport(
        string processName,
        string processPath,
        GuardRules rules,
        ProcessThreatClassification? classification,
        bool isDenied,
        bool localScanProfileEnabled = false)
    {
        // Denied processes are never suppressed, whatever their path or classification.
        if (isDenied)
        {
            return false;
        }

        var name = NormalizeExe(processName);
        var path = (processPath ?? "").Trim().ToLowerInvariant();

        // Torvevex's own stack and the rules' benign list are suppressed before any classification
        // is consulted.
        if (IsSelfGameStack(name, path) || rules.IsBenign(processName, processPath, null))
        {
            return true;
        }

        // Shell names are suppressed only when they run from Windows paths, so a look-alike name
        // elsewhere is still reported.
        if (IsWindowsShellProcess(name, path))
        {
            return true;
        }

        if (path.Contains("\\windows\\systemapps\\", StringComparison.Ordinal))
        {
            return true;
        }

        // Without a classification there is nothing worth reporting, so the process is always
        // suppressed.
        if (classification is null)
        {
            return true;
        }

        // Local InJect scan only: do not pollute server logs with framework noise.
        if (localScanProfileEnabled)
        {
            return ShouldSuppressLocalScanNoise(classification);
        }

        // Server Guard: KRNL/Fluxus/known cheat tools are high/critical — never dropped here.
        // Unknown-only bloat (browser, drivers, windows misc) suppressed.
        return IsLowSignalClassification(classification);
    }

    /// <summary>True for classifications that are reported on every scan.</summary>
    public static bool ShouldReportEveryScan(ProcessThreatClassification classification)
    {
        var key = classification.Key;
        if (key.StartsWith("ac-torvevex-install-", StringComparison.Ordinal)
            || key is "ac-process-suspicious" or "ac-user-automation-runtime")
        {
            return true;
        }

        // Every unknown key is reported except the browser, peripheral and virtualization keys,
        // which match the local noise list.
        if (key.StartsWith("ac-unknown-", StringComparison.Ordinal)
            && key is not ("ac-unknown-browser" or "ac-unknown-peripheral" or "ac-unknown-virtualization"))
        {
            return true;
        }

        return key is "ac-automation-toolchain" or "ac-autoclicker-process"
            or "ac-cheat-engine-process" or "ac-suspicious-process";
    }

    /// <summary>
    /// InJect diagnostics only — suppress Windows account noise and unknown browsers/USB/VMs
    /// so the local list shows real automation candidates (node, codex, python, etc.).
    /// </summary>
    private static bool ShouldSuppressLocalScanNoise(ProcessThreatClassification classification)
    {
        var key = classification.Key ?? "";

        if (key.StartsWith("ac-torvevex-install-", StringComparison.Ordinal)
            || key is "ac-automation-toolchain" or "ac-autoclicker-process"
                or "ac-cheat-engine-process" or "ac-process-suspicious" or "ac-user-automation-runtime"
                or "ac-suspicious-process")
        {
            return false;
        }

        // Critical and high severity are always kept, regardless of key.
        if (classification.Severity is "critical" or "high")
        {
            return false;
        }

        if (key.StartsWith("ac-unknown-", StringComparison.Ordinal))
        {
            // Among unknown keys, only browser, peripheral and virtualization are treated as local
            // noise. Any other key not handled above is kept.
            return key is "ac-unknown-browser" or "ac-unknown-peripheral" or "ac-unknown-virtualization";
        }

        return false;
    }

    /// <summary>True for unknown/low-signal rows Guard avoids sending to the server.</summary>
    private static bool IsLowSignalClassification(ProcessThreatClassification classification)
    {
        var key = classification.Key ?? "";
        if (key.StartsWith("ac-torvevex-install-", StringComparison.Ordinal)
            || key is "ac-automation-toolchain" or "ac-autoclicker-process"
                or "ac-cheat-engine-process")
        {
            return false;
        }

        if (classification.Severity is "critical" or "high")
        {
            return false;
        }

        // Medium+ threats stay visible (e.g. djv.exe suspicious keywords).
        if (classification.Score >= 68)
        {
            return false;
        }

        if (key.StartsWith("ac-unknown-", StringComparison.Ordinal) && classification.Score <= 48)
        {
            return true;
        }

        return key == "ac-unknown-name-only";
    }

    /// <summary>Non-high classifications still worth observing when suppressed from reports.</summary>
    public static bool ShouldObserveSuppressedClassification(ProcessThreatClassification classification)
    {
        var key = classification.Key ?? "";
        if (classification.Severity is "critical" or "high")
        {
            return false;
        }

        // This applies only to non-high severities. It lists the keys that are kept for
        // observation even when the report is suppressed.
        return key is "ac-unknown-browser" or "ac-unknown-peripheral" or "ac-process-suspicious"
            or "ac-unknown-vendor" or "ac-unknown-script" or "ac-unknown-installed-app"
            or "ac-unknown-name-only" or "ac-unknown-virtualization";
    }

    private static bool IsSelfGameStack(string name, string path)
    {
        return TorvevexInstallStack.IsKnownProcessName(name);
    }

    private static bool IsWindowsShellProcess(string name, string path)
    {
        if (!WindowsShellProcessNames.Contains(name))
        {
            return false;
        }

        // Only trust names when running from Windows system paths.
        return path.Contains("\\windows\\", StringComparison.Ordinal)
               || path.Contains("\\program files\\windowsapps\\", StringComparison.Ordinal);
    }

    private static string NormalizeExe(string processName)
    {
        var name = (processName ?? "").Trim().ToLowerInvariant();
        // This strips a trailing ".exe" so that names compare the same with or without the
        // extension.
        return name.EndsWith(".exe", StringComparison.Ordinal)
            ? name[..^4]
            : name;
    }
}

/*
 * Builds a best-effort list of running processes that may have produced injected or automated
 * input, and picks one primary suspect with a confidence label. Capture walks every process, skips
 * benign and own-install ones, classifies the rest, keeps those that qualify for the mode and
 * ranks them. It then removes duplicates by path and sorts by rank, highest first. The listed
 * subset, the primary suspect and the confidence are all derived from that one sorted list.
 * InjectedInput keeps only specific threat keys and drops dev tools and script hosts, while
 * AutomationTiming also admits script hosts and programs in user folders.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
namespace Torvevex.Shared;

/// <summary>
/// Best-effort attribution for automation/cheat heartbeats. Windows marks injected LL input
/// but does not name the injecting process — we snapshot plausible candidates at scan time.
/// </summary>
public static class GuardInjectProcessSnapshot
{
    /// <summary>
    /// Caps only the Processes list in the result. PickPrimarySuspect and ClassifyConfidence still
    /// see every candidate.
    /// </summary>
    public const int MaxListedProcesses = 6;

    /// <summary>
    /// Names are matched after IsScriptHost lowercases them and strips ".exe", so "Python.EXE" and
    /// "python" both count.
    /// </summary>
    private static readonly HashSet<string> ScriptHostNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "python", "pythonw", "py", "powershell", "pwsh", "cmd", "wscript",
        "cscript", "node", "java", "dotnet"
    };

    /// <summary>IDEs / dev tooling — never the primary automation suspect.</summary>
    private static readonly HashSet<string> DevToolProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "cursor", "codex", "code", "devenv", "msbuild", "vbcscompiler", "rg", "ripgrep"
    };

    /// <summary>
    /// Consulted only by PickPrimarySuspect, so these names can still appear in the listed
    /// processes but never become the primary suspect.
    /// </summary>
    private static readonly HashSet<string> WindowsKernelSessionNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost", "csrss", "smss", "wininit", "services", "lsass", "registry", "system", "winlogon"
    };

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    /// <summary>
    /// ReadForegroundProcess treats a returned pid of 0 as "no foreground process".
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint lpdwProcessId);

    /// <summary>
    /// gameProcessIds may be null. Those pids and the foreground pid are excluded only from the
    /// primary-suspect choice, not from the candidate list.
    /// </summary>
    public static InjectCorrelatedProcessSnapshot? Capture(
        ClientConfig config,
        GuardRules rules,
        bool gameForeground,
        IEnumerable<int>? gameProcessIds = null,
        InputProcessCorrelationMode mode = InputProcessCorrelationMode.InjectedInput)
    {
        if (!config.GuardLocalScanProfileEnabled)
        {
            return null;
        }

        // The foreground window's process is treated like a game process. If the foreground read
        // fails, fgPid is 0 and nothing is added.
        var visibleGamePids = new HashSet<int>(gameProcessIds ?? Array.Empty<int>());
        var (fgName, fgPath, fgPid) = ReadForegroundProcess();
        if (fgPid > 0)
        {
            visibleGamePids.Add(fgPid);
        }

        var candidates = new List<CorrelatedProcessEntry>();
        // Each Process is disposed in the finally block, whether it is skipped by continue, kept,
        // or dropped by an exception from reading it, for example when it exits mid-scan.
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

                var path = "";
                try
                {
                    // MainModule can throw for processes the caller cannot open. The path then
                    // stays empty and the candidate is still evaluated.
                    path = process.MainModule?.FileName ?? "";
                }
                catch
                {
                    // Protected process.
                }

                // Hard allow-list: game, anti-cheat, Windows shell — never list as primary.
                if (rules.IsBenign(name, path, null))
                {
                    continue;
                }

                // Denied is read only after the benign check, so a name that is both benign and
                // denied never becomes a candidate.
                var denied = rules.IsDenied(name);
                var snapshot = ProgramSnapshot.FromProcess(
                    process,
                    mode == InputProcessCorrelationMode.AutomationTiming
                        ? "automation-correlation"
                        : "inject-correlation",
                    true,
                    gameForeground);
                // The path from ProgramSnapshot wins when non-empty. Otherwise the MainModule path
                // read above is used, so the classifier and the install-folder check below see a
                // path whenever either source had one.
                snapshot.ProcessPath = string.IsNullOrWhiteSpace(snapshot.ProcessPath) ? path : snapshot.ProcessPath;
                // Torvevex's own processes are dropped here and again in PickPrimarySuspect, so
                // neither the list nor the primary can name them.
                if (TorvevexInstallStack.IsKnownProcessName(snapshot.ProcessName))
                {
                    continue;
                }

                var classification = ProcessThreatClassifier.Classify(snapshot);
                var scriptHost = IsScriptHost(name);
                var installCustom = TorvevexInstallStack.IsCustomToolInInstallFolder(snapshot.ProcessName, snapshot.ProcessPath);
                var devTool = IsDevEnvironmentProcess(name, path);

                if (!ShouldIncludeCandidate(mode, denied, scriptHost, installCustom, devTool, classification, snapshot.ProcessPath, config, rules, name, path))
                {
                    continue;
                }

                // When there is no classification, script host takes precedence for score and
                // severity, but install-folder takes precedence for key and label. For example, a
                // script host in the install folder gets score 60 and "medium", yet key
                // "ac-torvevex-install-unknown". A plain unclassified script host gets 60,
                // "medium", "ac-script-host".
                var score = classification?.Score ?? (scriptHost ? 60 : installCustom ? 78 : 0);
                var severity = classification?.Severity
                    ?? (scriptHost ? "medium" : installCustom ? "high" : "medium");
                var key = classification?.Key
                    ?? (installCustom ? "ac-torvevex-install-unknown" : scriptHost ? "ac-script-host" : "");

                candidates.Add(new CorrelatedProcessEntry
                {
                    ProcessName = snapshot.ProcessName,
                    ProcessPath = snapshot.ProcessPath,
                    Pid = process.Id,
                    Denied = denied,
                    ScriptHost = scriptHost,
                    DevTool = devTool,
                    ThreatKey = key,
                    ThreatLabel = classification?.Label
                        ?? (installCustom ? "Unknown program in Torvevex install folder" : scriptHost ? "Script host" : ""),
                    Severity = severity,
                    Score = score,
                    Rank = RankForReport(mode, key, denied, scriptHost, installCustom, devTool, score)
                });
            }
            catch
            {
                // Best effort per process.
            }
            finally
            {
                process.Dispose();
            }
        }

        // Deduplication runs before sorting, so for a repeated path the first-enumerated entry
        // survives, not the highest-ranked one. List.Sort is unstable, so entries with equal Rank
        // may come out in any order.
        candidates = DedupeByPath(candidates);
        candidates.Sort((a, b) => b.Rank.CompareTo(a.Rank));
        var listed = FilterListedProcesses(candidates, mode);
        // The primary is chosen from the full sorted list, not the six-item listed subset, so it
        // can be a process that is missing from Processes.
        var primary = PickPrimarySuspect(candidates, visibleGamePids, mode);
        var confidence = ClassifyConfidence(primary, candidates, mode);

        return new InjectCorrelatedProcessSnapshot
        {
            CapturedAt = DateTime.UtcNow.ToString("o"),
            CorrelationMode = mode.ToString(),
            ForegroundProcessName = fgName,
            ForegroundProcessPath = fgPath,
            ForegroundPid = fgPid,
            PrimarySuspectProcessName = primary?.ProcessName ?? "",
            PrimarySuspectProcessPath = primary?.ProcessPath ?? "",
            PrimarySuspectPid = primary?.Pid ?? 0,
            PrimarySuspectThreatLabel = primary?.ThreatLabel ?? "",
            PrimarySuspectConfidence = confidence,
            AttributionNote = "Windows marks injected input on the hook but does not name the injecting process. primarySuspect is the best-ranked automation/cheat-adjacent program at scan time (Cursor/IDE/node are deprioritized).",
            Processes = listed
        };
    }

    /// <summary>
    /// Denied and install-folder processes always qualify, regardless of mode or dev-tool status.
    /// processPath is the snapshot path and is used for the user-folder check, while path is the
    /// MainModule path passed to the suppression filter.
    /// </summary>
    private static bool ShouldIncludeCandidate(
        InputProcessCorrelationMode mode,
        bool denied,
        bool scriptHost,
        bool installCustom,
        bool devTool,
        ProcessThreatClassification? classification,
        string processPath,
        ClientConfig config,
        GuardRules rules,
        string processName,
        string path)
    {
        if (denied || installCustom)
        {
            return true;
        }

        if (mode == InputProcessCorrelationMode.InjectedInput)
        {
            if (devTool)
            {
                return false;
            }

            if (scriptHost)
            {
                return false;
            }

            var key = classification?.Key ?? "";
            if (key is "ac-automation-toolchain" or "ac-user-automation-runtime" or "ac-unknown-suspicious-keywords"
                or "ac-unknown-user-program" or "ac-unknown-temp-binary")
            {
                return true;
            }

            if (key.StartsWith("ac-torvevex-install-", StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }

        // AutomationTiming — include scripts, user tools, strict suspicious.
        if (scriptHost && !devTool)
        {
            return true;
        }

        // The filter is called with isDenied false and localScanProfileEnabled true, so it applies
        // the local-scan noise rules. Those keep high and critical severities and drop only
        // unknown browsers, peripherals and virtualization.
        if (classification is not null
            && !GuardProcessFilter.ShouldSuppressProcessReport(
                processName, path, rules, classification, false, true))
        {
            return !devTool;
        }

        return IsUserInstalledPath(processPath) && !devTool;
    }

    /// <summary>
    /// Rank starts at the threat score and adds stacked bonuses. For example, a denied process with
    /// score 40 and key ac-automation-toolchain gets 40 + 900 + 850 = 1790. A dev tool with score
    /// 60 ends at 60 - 3000 = -2940. With score 50 and key ac-unknown-suspicious-keywords the rank
    /// is 700, which reaches the "high" confidence threshold. ac-process-suspicious at score 40
    /// gives 390, below the 400 needed to be primary in InjectedInput.
    /// </summary>
    private static int RankForReport(
        InputProcessCorrelationMode mode,
        string threatKey,
        bool denied,
        bool scriptHost,
        bool installCustom,
        bool devTool,
        int score)
    {
        var rank = score;
        if (denied)
        {
            rank += 900;
        }

        // An unknown install-folder tool that also carries an "ac-torvevex-install-" key gets both
        // bonuses, 1200 + 1100.
        if (installCustom)
        {
            rank += 1200;
        }

        if (threatKey.StartsWith("ac-torvevex-install-", StringComparison.Ordinal))
        {
            rank += 1100;
        }

        if (threatKey is "ac-automation-toolchain" or "ac-user-automation-runtime")
        {
            rank += 850;
        }

        if (threatKey is "ac-unknown-user-program" or "ac-unknown-temp-binary")
        {
            rank += 700;
        }

        if (threatKey == "ac-unknown-suspicious-keywords")
        {
            rank += 650;
        }

        if (threatKey == "ac-process-suspicious")
        {
            rank += 350;
        }

        if (scriptHost && mode == InputProcessCorrelationMode.AutomationTiming)
        {
            rank += 200;
        }

        if (devTool)
        {
            rank -= 3000;
        }

        return rank;
    }

    private static List<CorrelatedProcessEntry> DedupeByPath(List<CorrelatedProcessEntry> entries)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var output = new List<CorrelatedProcessEntry>();
        foreach (var entry in entries)
        {
            // The path is the preferred key, compared case-insensitively. Entries with no path
            // fall back to their lowercased name, so two pathless "node" processes collapse into
            // one.
            var dedupeKey = string.IsNullOrWhiteSpace(entry.ProcessPath)
                ? entry.ProcessName.Trim().ToLowerInvariant()
                : entry.ProcessPath.Trim().ToLowerInvariant();
            if (seen.Add(dedupeKey))
            {
                output.Add(entry);
            }
        }

        return output;
    }

    /// <summary>
    /// In InjectedInput this also removes dev tools and script hosts that were admitted only
    /// because they were denied or in the install folder. It then keeps at most MaxListedProcesses
    /// entries from the top of the rank order.
    /// </summary>
    private static List<CorrelatedProcessEntry> FilterListedProcesses(
        List<CorrelatedProcessEntry> candidates,
        InputProcessCorrelationMode mode)
    {
        IEnumerable<CorrelatedProcessEntry> listed = candidates;
        if (mode == InputProcessCorrelationMode.InjectedInput)
        {
            listed = candidates.Where(e => !e.DevTool && !e.ScriptHost);
        }

        return listed.Take(MaxListedProcesses).ToList();
    }

    /// <summary>
    /// Returns the first entry, in rank order, that passes every exclusion, or null if none does.
    /// Dev tools are never chosen. In InjectedInput a script host or any entry ranked below 400 is
    /// skipped too. In AutomationTiming any remaining rank qualifies, including negative ones.
    /// </summary>
    private static CorrelatedProcessEntry? PickPrimarySuspect(
        List<CorrelatedProcessEntry> candidates,
        HashSet<int> excludePids,
        InputProcessCorrelationMode mode)
    {
        foreach (var entry in candidates)
        {
            if (excludePids.Contains(entry.Pid)
                || TorvevexInstallStack.IsKnownProcessName(entry.ProcessName)
                || IsLikelyGameClientName(entry.ProcessName)
                || IsWindowsKernelSessionName(entry.ProcessName))
            {
                continue;
            }

            if (entry.DevTool)
            {
                continue;
            }

            if (mode == InputProcessCorrelationMode.InjectedInput)
            {
                if (entry.ScriptHost || entry.Rank < 400)
                {
                    continue;
                }
            }

            return entry;
        }

        return null;
    }

    /// <summary>
    /// The checks run as a ladder, from the strongest evidence to the weakest. In InjectedInput the
    /// primary is never a script host or dev tool, so that mode always stops at "medium" if it gets
    /// past the rank check. For AutomationTiming, say a script host is primary at rank 260 while
    /// two non-script entries rank 800 and 550: strongAlt is 2, so the result is "low-multiple". A
    /// non-script primary ranked 500 to 699 counts itself in strongAlt.
    /// </summary>
    private static string ClassifyConfidence(
        CorrelatedProcessEntry? primary,
        List<CorrelatedProcessEntry> candidates,
        InputProcessCorrelationMode mode)
    {
        if (primary is null)
        {
            return "none";
        }

        if (primary.Denied || (primary.ThreatKey ?? "").StartsWith("ac-torvevex-install-", StringComparison.Ordinal))
        {
            return "high";
        }

        if (primary.Rank >= 700)
        {
            return "high";
        }

        if (mode == InputProcessCorrelationMode.InjectedInput && !primary.ScriptHost && !primary.DevTool)
        {
            return "medium";
        }

        var strongAlt = candidates.Count(e =>
            !e.DevTool && !e.ScriptHost && e.Rank >= 500);
        if (strongAlt <= 1)
        {
            return "medium";
        }

        return "low-multiple";
    }

    /// <summary>
    /// Matches by name first, then by path fragments with backslashes on both sides. For example,
    /// "c:\program files\nodejs\node.exe" matches "\program files\nodejs\", so a default-install
    /// node is a dev tool. Such a process never becomes primary and gets the -3000 rank penalty.
    /// </summary>
    private static bool IsDevEnvironmentProcess(string processName, string path)
    {
        var name = processName.Trim().ToLowerInvariant();
        if (name.EndsWith(".exe", StringComparison.Ordinal))
        {
            name = name[..^4];
        }

        if (DevToolProcessNames.Contains(name))
        {
            return true;
        }

        var lower = (path ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(lower))
        {
            return false;
        }

        return lower.Contains("\\cursor\\", StringComparison.Ordinal)
               || lower.Contains("\\codex\\", StringComparison.Ordinal)
               || lower.Contains("\\openai\\codex\\", StringComparison.Ordinal)
               || lower.Contains("\\microsoft visual studio\\", StringComparison.Ordinal)
               || lower.Contains("\\program files\\nodejs\\", StringComparison.Ordinal)
               || lower.Contains("\\program files\\dotnet\\", StringComparison.Ordinal)
               || lower.Contains("\\vscode\\", StringComparison.Ordinal)
               || lower.Contains("\\resources\\app\\resources\\helpers\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Used only by PickPrimarySuspect. The name is normalized the same way as in IsScriptHost
    /// before the set lookup.
    /// </summary>
    private static bool IsWindowsKernelSessionName(string processName)
    {
        var name = processName.Trim().ToLowerInvariant();
        if (name.EndsWith(".exe", StringComparison.Ordinal))
        {
            name = name[..^4];
        }

        return WindowsKernelSessionNames.Contains(name);
    }

    /// <summary>
    /// Any name containing "torvevexlegends" after lowercasing and stripping ".exe" counts as a
    /// game client and cannot be primary.
    /// </summary>
    private static bool IsLikelyGameClientName(string processName)
    {
        var name = processName.Trim().ToLowerInvariant();
        if (name.EndsWith(".exe", StringComparison.Ordinal))
        {
            name = name[..^4];
        }

        return name.Contains("torvevexlegends", StringComparison.Ordinal)
               || name is "torvevexlegendsclient-standard" or "torvevexlegendsclient-stabilized";
    }

    private static bool IsUserInstalledPath(string? path)
    {
        var lower = (path ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(lower))
        {
            return false;
        }

        return lower.Contains("\\users\\", StringComparison.Ordinal)
               || lower.Contains("\\appdata\\", StringComparison.Ordinal)
               || lower.Contains("\\downloads\\", StringComparison.Ordinal)
               || lower.Contains("\\desktop\\", StringComparison.Ordinal);
    }

    private static bool IsScriptHost(string processName)
    {
        var name = processName.Trim().ToLowerInvariant();
        if (name.EndsWith(".exe", StringComparison.Ordinal))
        {
            name = name[..^4];
        }

        return ScriptHostNames.Contains(name);
    }

    /// <summary>
    /// Any failure, including a process that exits between the window lookup and GetProcessById,
    /// yields ("", "", 0). A missing module path still returns the name and pid with an empty path.
    /// </summary>
    private static (string Name, string Path, int Pid) ReadForegroundProcess()
    {
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero)
            {
                return ("", "", 0);
            }

            _ = GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0)
            {
                return ("", "", 0);
            }

            using var process = Process.GetProcessById((int)pid);
            var path = "";
            try
            {
                path = process.MainModule?.FileName ?? "";
            }
            catch
            {
                // Best effort.
            }

            return (process.ProcessName, path, process.Id);
        }
        catch
        {
            return ("", "", 0);
        }
    }
}

/// <summary>
/// Result of Capture. When no primary suspect is found, its name, path and label are "", its pid is
/// 0 and the confidence is "none".
/// </summary>
public sealed class InjectCorrelatedProcessSnapshot
{
    public string CapturedAt { get; set; } = "";
    public string CorrelationMode { get; set; } = "";
    public string ForegroundProcessName { get; set; } = "";
    public string ForegroundProcessPath { get; set; } = "";
    public int ForegroundPid { get; set; }
    public string PrimarySuspectProcessName { get; set; } = "";
    public string PrimarySuspectProcessPath { get; set; } = "";
    public int PrimarySuspectPid { get; set; }
    public string PrimarySuspectThreatLabel { get; set; } = "";
    public string PrimarySuspectConfidence { get; set; } = "";
    public string AttributionNote { get; set; } = "";
    public List<CorrelatedProcessEntry> Processes { get; set; } = new();
}

/// <summary>
/// Score is the classifier score or the fallback from Capture (60 or 78, otherwise 0). Rank is
/// Score plus RankForReport bonuses and is the only sort key.
/// </summary>
public sealed class CorrelatedProcessEntry
{
    public string ProcessName { get; set; } = "";
    public string ProcessPath { get; set; } = "";
    public int Pid { get; set; }
    public bool Denied { get; set; }
    public bool ScriptHost { get; set; }
    public bool DevTool { get; set; }
    public string ThreatKey { get; set; } = "";
    public string ThreatLabel { get; set; } = "";
    public string Severity { get; set; } = "";
    public int Score { get; set; }
    public int Rank { get; set; }
}

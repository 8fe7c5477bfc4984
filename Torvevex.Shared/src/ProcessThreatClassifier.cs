/*
 * Grades a snapshot of a running program into a threat classification, or returns null for the
 * official launcher, client and Guard. Classify first handles executables in the install folder,
 * then walks a fixed chain of deny lists over lowercased snapshot text, and the first match wins.
 * A program that matches no list goes to ClassifyUnknown. It applies heuristics on folder,
 * keywords, runtime names, publisher folder and window title, and ends in a catch-all. Every
 * result is made by Build, which adds the process name and path to the message as proof.
 */
using System.Linq;
using System.Text.RegularExpressions;

namespace Torvevex.Shared;

public static class ProcessThreatClassifier
{
    /// <summary>
    /// Matched as ordinal substrings against lowercased label text (name, command line and title,
    /// never the path). Short entries therefore hit inside longer words: "bot" matches "robot", and
    /// "esp" matches any name that contains those three letters.
    /// </summary>
    private static readonly string[] SuspiciousKeywords =
    [
        "aimbot",
        "wallhack",
        "esp",
        "multibox",
        "speedhack",
        "trainer",
        "inject",
        "bypass",
        "spoof",
        "macro",
        "bot",
        "clicker",
        "autofarm",
        "farm bot",
        "pixel",
        "colorbot",
        "colourbot",
        "script",
        "cheat",
        "hack",
        "exploit"
    ];

    /// <summary>
    /// Checked only against the path and the command line, by ContainsAutomationLibInPathOrCmd. The
    /// entries are substrings as well, so a path that merely contains "keyboard" or "mss" counts as
    /// a hit.
    /// </summary>
    private static readonly string[] AutomationLibTokens =
    [
        "pyautogui",
        "pydirectinput",
        "opencv",
        "pynput",
        "keyboard",
        "mss",
        "dxcam",
        "pillow",
        "pil.",
        "sikuli",
        "robot framework",
        "ui.vision",
        "colorbot",
        "colourbot"
    ];

    /// <summary>
    /// The checks run in a fixed order and the first match returns, so the order decides which
    /// label and score a program gets. For example, a program whose path holds both "autoclicker"
    /// and "trainer" is graded as an auto-clicker (70). The trainer rule (100) further down is
    /// never reached.
    /// </summary>
    public static ProcessThreatClassification? Classify(ProgramSnapshot snapshot)
    {
        // Checked first so the launcher, client and Guard are never flagged, even when their names
        // hold keywords such as "torvevex".
        if (IsSelfStack(snapshot))
        {
            return null;
        }

        // hay includes the path, while labelHay leaves it out. This lets the shift-bot and keyword
        // rules ignore folder names and react only to the name, command line and title.
        var hay = BuildHaystack(snapshot);
        var labelHay = string.Join(" ", new[] { snapshot.ProcessName, snapshot.CommandLineHint, snapshot.WindowTitle }
            .Select(v => (v ?? "").Trim().ToLowerInvariant()));

        // This branch always returns. Any non-official executable in the install folder scores 95
        // or 78, and none of the deny lists below run for it. Cheat Engine placed there is
        // therefore not graded at 150.
        if (TorvevexInstallStack.IsCustomToolInInstallFolder(snapshot.ProcessName, snapshot.ProcessPath))
        {
            if (ContainsAny(labelHay, SuspiciousKeywords)
                 || ContainsAutomationLibInPathOrCmd(snapshot.ProcessPath, snapshot.CommandLineHint))
            {
                return Build(
                    snapshot,
                    "ac-torvevex-install-automation",
                    "Automation tool in Torvevex install folder",
                    "critical",
                    95,
                    "process.suspicious",
                    "install-automation",
                    "automation-toolchain",
                    "A non-official executable in the Torvevex install directory references automation or screen-bot libraries.");
            }

            return Build(
                snapshot,
                "ac-torvevex-install-unknown",
                "Unknown program in Torvevex install folder",
                "high",
                78,
                "process.suspicious",
                "install-unknown",
                "suspicious-process",
                "Guard found an executable in the Torvevex install folder that is not the official launcher, game client, or Guard.");
        }

        // Highest score in the classifier. It uses the full haystack, so a folder named "cheat
        // engine" in the path is enough to match.
        if (ContainsAny(hay, "cheatengine", "cheat engine"))
        {
            return Build(snapshot, "ac-cheat-engine-process", "Cheat Engine", "critical", 150, "process.denylisted", "cheat-tool", "cheatengine", "Cheat Engine (memory editor) was running while the game was open.");
        }

        if (ContainsAny(hay, "wireshark", "fiddler", "burpsuite", "mitmproxy", "charles proxy"))
        {
            return Build(snapshot, "ac-network-inspection-tool", "Network inspection tool", "high", 45, "process.suspicious", "network-tool", "suspicious-process", "A network capture or proxy tool was running while the game was open.");
        }

        if (ContainsAny(hay, "autoclicker", "auto clicker", "op autoclicker", "gs autoclicker", "murgaa"))
        {
            return Build(snapshot, "ac-autoclicker-process", "Auto-clicker", "high", 70, "process.denylisted", "autoclicker", "autoclicker", "An auto-clicker was running while the game was open.");
        }

        if (ContainsAny(hay, "autohotkey", "autoit", "autoit3", "macro recorder", "tinytask", "pulover", "sikuli", "robot framework", "ui.vision"))
        {
            return Build(snapshot, "ac-automation-toolchain", "Automation / macro tool", "critical", 100, "process.denylisted", "automation", "automation-toolchain", "A scripting or macro tool was running while the game was open.");
        }

        // The key "ac-automation-toolchain" is shared by three rules with different labels and
        // scores (100, 88 and 85). The label and score tell these rules apart, not the key.
        if (ContainsAny(labelHay, "shifter", "shiftbot", "shift bot", "autoshift", "torvevex bot", "torvevex shifter", "pixelbot", "pixel bot", "screen bot", "color bot", "colour bot", "perfect shift"))
        {
            return Build(snapshot, "ac-automation-toolchain", "Shift / pixel automation tool", "high", 88, "process.suspicious", "pixel-bot", "automation-toolchain", "Process name or window title matches shift-bot / pixel-bot patterns while the game was open.");
        }

        // Reached only when no earlier list matched. Here the path or command line alone, such as
        // a script launched with "pyautogui" in its arguments, is graded 85.
        if (ContainsAutomationLibInPathOrCmd(snapshot.ProcessPath, snapshot.CommandLineHint))
        {
            return Build(snapshot, "ac-automation-toolchain", "Possible pixel / screen bot", "high", 85, "process.suspicious", "pixel-bot", "automation-toolchain", "Process references screen automation libraries while the game was open.");
        }

        if (ContainsAny(hay, "wemod", "artmoney", "cosmos", "trainer", "x64dbg", "x32dbg", "ida64", "ida32"))
        {
            return Build(snapshot, "ac-suspicious-process", "Trainer / cheat tool", "critical", 100, "process.denylisted", "cheat-tool", "suspicious-process", "A trainer, debugger, or cheat-adjacent tool was running while the game was open.");
        }

        if (ContainsAny(hay, "remotemouse", "unified remote", "splashtop", "teamviewer"))
        {
            return Build(snapshot, "ac-remote-input-tool", "Remote input tool", "medium", 35, "process.suspicious", "remote-input", "suspicious-process", "Remote mouse/input software was running while the game was open.");
        }

        // The haystack built above is passed on, so the heuristics test the same lowercased text.
        return ClassifyUnknown(snapshot, hay);
    }

    /// <summary>
    /// Returns null only for the publisher exemptions near the end. Every other route ends in
    /// Build, with the catch-all at 55 as the last resort.
    /// </summary>
    private static ProcessThreatClassification? ClassifyUnknown(ProgramSnapshot snapshot, string hay)
    {
        var name = (snapshot.ProcessName ?? "").Trim().ToLowerInvariant();
        var path = (snapshot.ProcessPath ?? "").Trim().ToLowerInvariant();
        var title = (snapshot.WindowTitle ?? "").Trim();
        // path is already lowercased here, so the inferred publisher is lowercase too. The vendor
        // checks below compare it ignoring case anyway.
        var vendor = InferPublisherFromPath(path);
        // The title keeps its original case in the notes. It is lowercased separately for the
        // title rule further down.
        var titleNote = string.IsNullOrWhiteSpace(title) ? "" : $" Window title: \"{title}\".";
        var vendorNote = string.IsNullOrWhiteSpace(vendor) ? "" : $" Installed under \"{vendor}\".";

        if (ContainsAny(hay, "xmrig", "nicehash", "miner", "minergate", "ethminer"))
        {
            return Build(snapshot, "ac-unknown-miner", "Possible miner", "high", 80, "process.suspicious", "unknown-miner", "suspicious-process",
                $"Unrecognized crypto-miner style process.{titleNote}{vendorNote}");
        }

        // && binds tighter than ||, so the ".exe" test applies only to the downloads and desktop
        // folders. A path containing any of the temp folders matches on its own, whatever the
        // name.
        if (path.Contains("\\appdata\\local\\temp\\")
            || path.Contains("\\windows\\temp\\")
            || path.Contains("\\temp\\")
            || path.Contains("\\tmp\\")
            || (path.Contains("\\downloads\\") || path.Contains("\\desktop\\")) && name.EndsWith(".exe"))
        {
            return Build(snapshot, "ac-unknown-temp-binary", "Temp / downloads executable", "high", 75, "process.suspicious", "unknown-temp", "suspicious-process",
                $"Executable ran from temp, downloads, or desktop — common for portable cheats and macros.{titleNote}");
        }

        // The same label text as labelHay in Classify, with the path left out. A keyword that
        // appears only in a folder name does not trigger this rule.
        if (ContainsAny(string.Join(" ", new[] { name, snapshot.CommandLineHint, snapshot.WindowTitle }.Select(v => (v ?? "").Trim().ToLowerInvariant())), SuspiciousKeywords))
        {
            return Build(snapshot, "ac-unknown-suspicious-keywords", "Suspicious name or path", "high", 72, "process.suspicious", "unknown-keywords", "automation-toolchain",
                $"Process name or window title contains automation/cheat keywords.{titleNote}{vendorNote}");
        }

        // A script runtime under a user folder is left to the runtime branch below, which grades
        // it at 68; any other program there stops here at 65.
        if (IsUserInstalledPath(path) && !IsWindowsSystemPath(path) && !IsScriptRuntimeName(name))
        {
            return Build(snapshot, "ac-unknown-user-program", "User-folder program", "high", 65, "process.suspicious", "unknown-user-program", "suspicious-process",
                $"Executable under the user profile while the game was open — may be a custom bot or macro (name is not on any deny list).{titleNote}{vendorNote}");
        }

        // A runtime outside any user folder is graded here only if its path or command line names
        // an automation library. Otherwise it falls through to the generic script-host rule at 48.
        if (IsScriptRuntimeName(name))
        {
            if (IsUserInstalledPath(path) || ContainsAutomationLibInPathOrCmd(snapshot.ProcessPath, snapshot.CommandLineHint))
            {
                return Build(snapshot, "ac-user-automation-runtime", "User script / bot runtime", "high", 68, "process.suspicious", "automation-runtime", "automation-toolchain",
                    $"Script or runtime host from a user folder while the game was open — common for pixel bots and shift macros.{titleNote}{vendorNote}");
            }
        }

        // This tests the whole haystack, so a runtime's file name appearing anywhere also matches.
        // For example, a launcher whose command line invokes "python.exe" is graded here.
        if (ContainsAny(hay, "python.exe", "pythonw.exe", "py.exe", "node.exe", "nodejs", "pwsh.exe", "powershell.exe", "java.exe", "dotnet.exe"))
        {
            return Build(snapshot, "ac-unknown-script-host", "Script / runtime host", "medium", 48, "process.suspicious", "unknown-script", "suspicious-process",
                $"Interpreter or script host while the game was open — may be a custom macro or pixel bot.{titleNote}{vendorNote}");
        }

        if (ContainsAny(hay, "vmware", "virtualbox", "vbox", "qemu", "sandboxie"))
        {
            return Build(snapshot, "ac-unknown-virtualization", "Virtualization sandbox", "medium", 30, "process.suspicious", "unknown-vm", "suspicious-process",
                $"Virtual machine or sandbox software was running.{titleNote}{vendorNote}");
        }

        // The "\google\" path test ignores case and runs on the raw path, so any program under a
        // Google folder lands here at score 15.
        if (ContainsAny(hay, "msedge", "chrome.exe", "firefox", "brave.exe", "opera.exe", "googleupdate", "googledrive")
            || ContainsPath(snapshot.ProcessPath, "\\google\\"))
        {
            return Build(snapshot, "ac-unknown-browser", "Browser process", "low", 15, "process.suspicious", "unknown-browser", "suspicious-process",
                $"Browser was running — usually unrelated; check for web macros or extensions.{titleNote}");
        }

        if (ContainsAny(hay, "razer", "logitech", "corsair", "icue", "ghub", "afterburner", "rivatuner", "hwinfo", "timerresolution", "vortexengine", "vortex engine", "esrv_svc", "sursvc")
            || ContainsPath(snapshot.ProcessPath, "\\program files\\intel\\")
            || ContainsPath(snapshot.ProcessPath, "\\program files (x86)\\intel\\"))
        {
            return Build(snapshot, "ac-unknown-peripheral", "Peripheral / overlay software", "low", 18, "process.suspicious", "unknown-peripheral", "suspicious-process",
                $"RGB, driver, or overlay utility — often benign.{titleNote}{vendorNote}");
        }

        var titleLower = title.ToLowerInvariant();
        // The two game folders are left out so that the game's own windows, whose titles hold
        // "race" or "torvevex", are not flagged.
        if (!string.IsNullOrWhiteSpace(titleLower)
            && !TorvevexInstallStack.IsKnownProcessName(snapshot.ProcessName)
            && !path.Contains("\\torvevex 1320 legends\\")
            && !path.Contains("\\torvevex legends\\")
            && ContainsAny(titleLower, "torvevex", "race", "shift", "bot", "macro", "auto"))
        {
            return Build(snapshot, "ac-unknown-game-adjacent", "Game-related window title", "high", 58, "process.suspicious", "unknown-game-title", "automation-toolchain",
                $"Window title references the game or automation; process name is uncommon.{titleNote}{vendorNote}");
        }

        // Reached only when a publisher folder was inferred and no rule above matched. The listed
        // publishers return null, that is, no finding. A "torvevex" publisher is exempt only when
        // the process name is also one of the known names.
        if (!string.IsNullOrWhiteSpace(vendor))
        {
            if (vendor.Contains("torvevex", StringComparison.OrdinalIgnoreCase)
                && TorvevexInstallStack.IsKnownProcessName(snapshot.ProcessName))
            {
                return null;
            }

            if (vendor.Contains("google", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (vendor.Contains("vortex", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (vendor.Contains("intel", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (vendor.Contains("lenovo", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (vendor.Contains("activision", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return Build(snapshot, "ac-unknown-installed-app", $"Unknown: {vendor}", "medium", 40, "process.suspicious", "unknown-vendor", "suspicious-process",
                $"Not on the deny list but installed under \"{vendor}\". Review for macros, overlays, or trainers.{titleNote}");
        }

        // Covers a snapshot whose path could not be read. ProgramSnapshot.FromProcess leaves the
        // path empty when MainModule access throws.
        if (string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(name))
        {
            return Build(snapshot, "ac-unknown-name-only", "Unidentified (name only)", "medium", 50, "process.suspicious", "unknown-name-only", "suspicious-process",
                $"Guard saw the process name but not the file path (access denied or protected process).{titleNote}");
        }

        // The catch-all scores 55, which is higher than several named categories such as browser
        // (15), peripheral (18) or virtualization (30).
        return Build(snapshot, "ac-process-suspicious", "Unclassified program", "high", 55, "process.suspicious", "unknown", "suspicious-process",
            $"No deny-list match. Review process name, full path, and window title.{titleNote}{vendorNote}");
    }

    private static bool IsSelfStack(ProgramSnapshot snapshot) =>
        TorvevexInstallStack.IsOfficialStackProcess(snapshot.ProcessName, snapshot.ProcessPath);

    private static string InferPublisherFromPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "";
        }

        var programFiles = Regex.Match(path, @"\\program files(?: \(x86\))?\\([^\\]+)\\", RegexOptions.IgnoreCase);
        if (programFiles.Success)
        {
            return programFiles.Groups[1].Value.Trim();
        }

        var nested = Regex.Match(path, @"\\program files(?: \(x86\))?\\[^\\]+\\([^\\]+)\\", RegexOptions.IgnoreCase);
        if (nested.Success)
        {
            var pub = nested.Groups[1].Value.Trim();
            if (!Regex.IsMatch(pub, @"^(bin|app|application|client)$", RegexOptions.IgnoreCase))
            {
                return pub;
            }
        }

        var appData = Regex.Match(path, @"\\appdata\\(?:local|roaming)\\([^\\]+)\\", RegexOptions.IgnoreCase);
        if (appData.Success)
        {
            return appData.Groups[1].Value.Trim();
        }

        return "";
    }

    /// <summary>
    /// Fields are trimmed, lowercased and joined with single spaces. A null field becomes an empty
    /// string, so the result is never null.
    /// </summary>
    private static string BuildHaystack(ProgramSnapshot snapshot)
    {
        return string.Join(" ", new[] { snapshot.ProcessName, snapshot.ProcessPath, snapshot.CommandLineHint, snapshot.WindowTitle }
            .Select(value => (value ?? "").Trim().ToLowerInvariant()));
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive. It relies on callers passing a lowercased
    /// haystack and lowercase tokens; an uppercase token would never match.
    /// </summary>
    private static bool ContainsAny(string haystack, params string[] tokens)
    {
        return tokens.Any(token => haystack.Contains(token, StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds its own lowercased text from the path and command line only. When both are empty or
    /// whitespace it returns false without scanning.
    /// </summary>
    private static bool ContainsAutomationLibInPathOrCmd(string processPath, string commandLineHint)
    {
        var hay = string.Join(" ", new[] { processPath, commandLineHint }
            .Select(value => (value ?? "").Trim().ToLowerInvariant()));
        if (string.IsNullOrWhiteSpace(hay))
        {
            return false;
        }

        return AutomationLibTokens.Any(token => hay.Contains(token, StringComparison.Ordinal));
    }

    /// <summary>
    /// Unlike ContainsAny, this ignores case and works on the untrimmed snapshot path, so the
    /// fragments can be written in any case.
    /// </summary>
    private static bool ContainsPath(string processPath, string fragment) =>
        !string.IsNullOrWhiteSpace(processPath)
        && processPath.Contains(fragment, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Process names come without ".exe", so it is added before the names are compared.
    /// </summary>
    private static bool IsScriptRuntimeName(string name) =>
        (name.EndsWith(".exe", StringComparison.Ordinal) ? name : name + ".exe") is "python.exe" or "pythonw.exe" or "py.exe" or "node.exe" or "pwsh.exe" or "powershell.exe" or "java.exe" or "dotnet.exe";

    /// <summary>
    /// The comparisons are ordinal, so this expects the lowercased path that ClassifyUnknown
    /// passes. A mixed-case path such as "C:\Users\..." would not match.
    /// </summary>
    private static bool IsUserInstalledPath(string path) =>
        !string.IsNullOrWhiteSpace(path)
        && (path.Contains("\\users\\", StringComparison.Ordinal)
            || path.Contains("\\appdata\\", StringComparison.Ordinal)
            || path.Contains("\\downloads\\", StringComparison.Ordinal)
            || path.Contains("\\desktop\\", StringComparison.Ordinal));

    /// <summary>
    /// There is no empty-string guard here. In ClassifyUnknown it is only evaluated after
    /// IsUserInstalledPath has returned true, which already requires a non-blank path.
    /// </summary>
    private static bool IsWindowsSystemPath(string path) =>
        path.Contains("\\windows\\", StringComparison.Ordinal)
        || path.Contains("\\program files\\windowsapps\\", StringComparison.Ordinal);

    /// <summary>
    /// Message is the prefix followed by the proof. For example, the prefix "suspicious-process"
    /// with name "tool" and path "C:\x\tool.exe" gives "suspicious-process name=tool
    /// path=C:\x\tool.exe". A blank name becomes "unknown", and the path part is left out when the
    /// path is empty.
    /// </summary>
    private static ProcessThreatClassification Build(
        ProgramSnapshot snapshot,
        string key,
        string label,
        string severity,
        int score,
        string eventType,
        string category,
        string messagePrefix,
        string detail)
    {
        var name = string.IsNullOrWhiteSpace(snapshot.ProcessName) ? "unknown" : snapshot.ProcessName;
        var path = snapshot.ProcessPath?.Trim() ?? "";
        var proofParts = string.IsNullOrWhiteSpace(path)
            ? $"name={name}"
            : $"name={name} path={path}";

        return new ProcessThreatClassification
        {
            Key = key,
            Label = label,
            Severity = severity,
            Score = score,
            EventType = eventType,
            Message = $"{messagePrefix} {proofParts}",
            Category = category,
            Detail = detail
        };
    }
}

/*
 * Holds the allow and deny lists that decide whether a process, module or path counts as benign or
 * denied. CreateDefault builds the built-in lists, and LoadAsync starts from them and unions in
 * lists fetched from the API, falling back to the defaults on failure. IsBenign tries name, then
 * module, then module prefixes, then path fragments, and returns on the first hit; IsDenied
 * matches the name against deny tokens as substrings. Input is trimmed and lower-cased and
 * compared ordinally, so list entries must be lower case to match; MergeLists lower-cases merged
 * entries, but lists assigned directly are used as given.
 */
using System.Text.Json;

namespace Torvevex.Shared;

public sealed class GuardRules
{
    /// <summary>
    /// Exact names, matched with or without a trailing .exe by MatchesBenignProcessName.
    /// </summary>
    public List<string> BenignProcesses { get; set; } = new();
    public List<string> BenignModules { get; set; } = new();
    /// <summary>
    /// Fragments matched as ordinal substrings of the lower-cased path; the two install-folder
    /// fragments pass only names known to TorvevexInstallStack.
    /// </summary>
    public List<string> BenignPathContains { get; set; } = new();
    /// <summary>
    /// Each prefix is checked against the start of the module name and anywhere in the path.
    /// </summary>
    public List<string> BenignModulePrefixes { get; set; } = new();
    /// <summary>
    /// Tokens are matched as substrings of the name, so "autohotkey" already covers
    /// "autohotkeyu64.exe".
    /// </summary>
    public List<string> DenyProcesses { get; set; } = new();

    /// <summary>
    /// Builds a new instance on each call, so callers can change its lists without affecting later
    /// defaults. Fragments with a backslash at both ends match only a whole folder name, while
    /// open-ended ones such as \rivatuner also match longer folder names.
    /// </summary>
    public static GuardRules CreateDefault()
    {
        return new GuardRules
        {
            BenignProcesses =
            [
                // Overlays, capture tools and the install stack
                "discord.exe",
                "obs64.exe",
                "obs32.exe",
                "obs.exe",
                "rtss.exe",
                "rivatuner.exe",
                "overwolf.exe",
                "nvcontainer.exe",
                "nvidia share.exe",
                "nvidia overlay.exe",
                "steam.exe",
                "steamwebhelper.exe",
                "gamebar.exe",
                "gamebarftserver.exe",
                "medal.exe",
                "torvevexlegendsbeta.exe",
                "torvevexlegendsclient-standard.exe",
                "torvevexlegendsclient-stabilized.exe",
                "lanvovia.exe",
                // Browsers / updaters
                "brave.exe",
                "chrome.exe",
                "googleupdate.exe",
                "googlecrashhandler.exe",
                "googlecrashhandler64.exe",
                "googledrivefs.exe",
                "msedge.exe",
                "firefox.exe",
                // Misc utilities / services
                "timerresolution.exe",
                "vortexengine.exe",
                "vortex engine.exe",
                "mousocoreworker.exe",
                "esrv_svc.exe",
                "esrv.exe",
                "sursvc.exe",
                "splwow64.exe",
                "helppane.exe",
                "systemsettings.exe",
                "appactions.exe",
                "codcrashhandler.exe",
                "codbrokerservice.exe",
                "searchhost.exe",
                // Routine system / vendor
                "onedrive.exe",
                "msedgewebview2.exe",
                "explorer.exe",
                "widgetservice.exe",
                "widgets.exe"
            ],
            BenignModules =
            [
                "discordhook.dll",
                "discordhook64.dll",
                "gameoverlayrenderer.dll",
                "gameoverlayrenderer64.dll",
                "nvspcap.dll",
                "nvspcap64.dll",
                "rtsshooks.dll",
                "rtsshooks64.dll"
            ],
            BenignPathContains =
            [
                "\\discord\\",
                "\\obs-studio\\",
                "\\nvidia corporation\\",
                "\\program files\\intel\\",
                "\\program files (x86)\\intel\\",
                "\\overwolf\\",
                "\\rivatuner",
                "\\steam\\",
                "\\torvevex 1320 legends\\",
                "\\torvevex legends\\",
                "\\bravesoftware\\",
                "\\google\\",
                "\\google\\chrome\\",
                "\\microsoft\\edge\\",
                "\\timerresolution\\",
                "\\timer resolution\\",
                "\\vortex engine\\",
                "\\vortexengine\\",
                "\\windows\\uus\\",
                "\\windows\\immersivecontrolpanel\\",
                "\\windows\\systemapps\\",
                "\\programdata\\activision\\",
                "\\lenovo\\",
                "\\vantageservice\\",
                "\\windows\\system32\\",
                "\\windows\\syswow64\\",
                "\\edgewebview\\",
                "\\avast software\\",
                "\\epic games\\",
                "\\adobe\\",
                "\\malwarebytes\\",
                "\\wallpaper engine\\",
                "\\battle.net\\",
                "\\spotify\\",
                "\\roblox\\",
                "\\microsoft onedrive\\",
                "\\microsoft office\\",
                "\\microsoft gameinput\\",
                "\\realtek\\",
                "\\hewlett-packard\\",
                "\\program files\\hp\\",
                "\\program files (x86)\\hp\\",
                "\\razer\\",
                "\\amd\\cnext\\",
                "\\microsoft\\onedrive\\",
                "\\microsoft\\copilot\\",
                "\\mcafee\\webadvisor\\",
                "\\process lasso\\",
                "\\asus\\armourydevice\\",
                "\\riot vanguard\\",
                "\\riot games\\riot client\\",
                "\\clicktorun\\",
                "\\synaptics\\",
                "\\windows defender\\",
                "\\edgeupdate\\",
                "\\microsoft shared\\ink\\",
                "\\anydesk\\",
                "\\norton\\",
                "\\icue\\",
                "\\corsair icue",
                "\\programs\\opera\\",
                "\\programs\\opera gx\\",
                "\\teamviewer\\",
                "\\common files\\autodesk\\",
                "\\poweriso\\",
                "\\tt segment lcd series\\",
                "\\logmein hamachi\\",
                "\\steelseries\\",
                "\\electronic arts\\",
                "\\expressvpn\\",
                "\\oculus\\",
                "\\microsoft visual studio\\",
                "\\wondershare\\",
                "\\host app service\\",
                "\\kingsoft\\",
                "\\wps office\\"
            ],
            BenignModulePrefixes =
            [
                "ow-graphics-hook"
            ],
            DenyProcesses =
            [
                "cheatengine",
                "cheat engine",
                "cheatengine-x86_64",
                "cheatengine-i386",
                "autohotkey",
                "autohotkeyu64",
                "autohotkeya32",
                "autoit3",
                "autoit3.exe",
                "macro recorder",
                "tinytask",
                "pulover",
                "artmoney",
                "wemod",
                "shiftbot",
                "shift bot",
                "torvevex bot",
                "torvevex shifter",
                "pixelbot",
                "pixel bot",
                "colorbot",
                "colourbot",
                "pyautogui",
                "pydirectinput"
            ]
        };
    }

    /// <summary>
    /// Always returns a usable instance. The defaults are built first, and any exception from the
    /// request, parsing or merging is swallowed, including cancellation through ct.
    /// </summary>
    public static async Task<GuardRules> LoadAsync(HttpClient http, string apiBaseUrl, CancellationToken ct)
    {
        var merged = CreateDefault();
        try
        {
            // Trimming the trailing slash keeps a base that ends in / from producing a double
            // slash before client-update.
            var url = apiBaseUrl.TrimEnd('/') + "/client-update/guard-rules.json";
            var json = await http.GetStringAsync(url, ct).ConfigureAwait(false);
            var remote = JsonSerializer.Deserialize<GuardRules>(json, ClientConfig.JsonOptions());
            // A JSON body of null deserializes to null, and the defaults are returned unchanged.
            if (remote == null)
            {
                return merged;
            }

            // Each list is a union, so remote entries can add to the defaults but never remove
            // one. A property absent from the JSON keeps its empty initializer and adds nothing.
            // An explicit null throws inside Concat, and the catch then returns merged with only
            // the earlier lists combined.
            merged.BenignProcesses = MergeLists(merged.BenignProcesses, remote.BenignProcesses);
            merged.BenignModules = MergeLists(merged.BenignModules, remote.BenignModules);
            merged.BenignPathContains = MergeLists(merged.BenignPathContains, remote.BenignPathContains);
            merged.BenignModulePrefixes = MergeLists(merged.BenignModulePrefixes, remote.BenignModulePrefixes);
            merged.DenyProcesses = MergeLists(merged.DenyProcesses, remote.DenyProcesses);
        }
        catch
        {
            // Offline / old server: local defaults only
        }

        return merged;
    }

    /// <summary>
    /// Null arguments normalize to empty strings, which skips every check that needs them.
    /// </summary>
    public bool IsBenign(string processName, string? processPath = null, string? moduleName = null)
    {
        var name = Normalize(processName);
        var path = Normalize(processPath);
        var module = Normalize(moduleName);
        if (!string.IsNullOrEmpty(name) && MatchesBenignProcessName(name))
        {
            return true;
        }

        if (!string.IsNullOrEmpty(module) && BenignModules.Contains(module))
        {
            return true;
        }

        // A path that contains ow-graphics-hook passes even when no module name is given.
        foreach (var prefix in BenignModulePrefixes)
        {
            if (!string.IsNullOrEmpty(module) && module.StartsWith(prefix, StringComparison.Ordinal))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(path) && path.Contains(prefix, StringComparison.Ordinal))
            {
                return true;
            }
        }

        // The normalized path is searched for each fragment in list order, and the first hit
        // decides the result.
        var combined = path + "|" + Normalize(processPath);
        foreach (var fragment in BenignPathContains)
        {
            if (combined.Contains(fragment, StringComparison.Ordinal))
            {
                // A hit on either install-folder fragment alone is not enough. The result is the
                // install-stack name check, and no later fragment is tried. For example,
                // helper.exe under \torvevex legends\ gives false, while torvevexlegendsbeta.exe
                // gives true.
                if (fragment.Contains("torvevex 1320 legends", StringComparison.Ordinal) ||
                    fragment.Contains("torvevex legends", StringComparison.Ordinal))
                {
                    return TorvevexInstallStack.IsKnownProcessName(processName);
                }

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Substring match: cheatengine-x86_64.exe contains the token cheatengine and is denied. Empty
    /// or null names are never denied.
    /// </summary>
    public bool IsDenied(string processName)
    {
        var name = Normalize(processName);
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        foreach (var token in DenyProcesses)
        {
            if (name.Contains(token, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Concatenates left then right, trims and lower-cases each entry, and drops empty ones.
    /// Distinct keeps the first of any duplicates, so default order leads. For example, ["Steam.exe
    /// "] with ["steam.exe"] gives ["steam.exe"]. A null right throws.
    /// </summary>
    private static List<string> MergeLists(IEnumerable<string> left, IEnumerable<string> right)
    {
        return left
            .Concat(right)
            .Select(Normalize)
            .Where(value => !string.IsNullOrEmpty(value))
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    private static string Normalize(string? value)
    {
        return (value ?? "").Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The .exe suffix is optional on either side: obs64 matches the entry obs64.exe, and foo.exe
    /// would match an entry foo.
    /// </summary>
    private bool MatchesBenignProcessName(string normalizedName)
    {
        if (BenignProcesses.Contains(normalizedName))
        {
            return true;
        }

        var baseName = normalizedName.EndsWith(".exe", StringComparison.Ordinal)
            ? normalizedName[..^4]
            : normalizedName;
        return BenignProcesses.Contains(baseName) || BenignProcesses.Contains(baseName + ".exe");
    }
}

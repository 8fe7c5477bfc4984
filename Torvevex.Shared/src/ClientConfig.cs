using System.Text.Json;

namespace Torvevex.Shared;

/// <summary>
/// The install root's torvevex.config.json, read by the launcher, the guard and the apply tool
/// alike, so that all of them talk to the same server and start the same executables.
/// </summary>
public sealed class ClientConfig
{
    public string ApiBaseUrl { get; set; } = "";
    public string LauncherBuild { get; set; } = "";
    public string GuardBuild { get; set; } = "";
    public bool EnableUpdates { get; set; } = true;
    public string PreferredRuntime { get; set; } = "standard";
    public string GuardExecutable { get; set; } = "LanvoVia.exe";
    public string GameExecutable { get; set; } = GameRuntimes.StandardExecutable;
    public string StandardGameExecutable { get; set; } = GameRuntimes.StandardExecutable;
    public string StabilizedGameExecutable { get; set; } = GameRuntimes.StabilizedExecutable;
    public int GuardScanSeconds { get; set; } = 30;
    public int GuardHeartbeatSeconds { get; set; } = 30;
    public bool GuardLocalScanProfileEnabled { get; set; }
    public bool GuardRequireForegroundForUnknown { get; set; }

    /// <summary>
    /// One JSON shape for every file and request of the project: camelCase names, read with case
    /// ignored, written indented.
    /// </summary>
    public static JsonSerializerOptions JsonOptions() => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// The defaults when there is no file. Invalid JSON throws to the caller.
    /// </summary>
    public static ClientConfig Load(string installRoot)
    {
        var path = TorvevexPaths.ConfigPath(installRoot);
        if (!File.Exists(path))
        {
            return new ClientConfig();
        }

        return JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(path), JsonOptions()) ?? new ClientConfig();
    }

    /// <summary>
    /// Writes the defaults on first use, so a player has a file to edit.
    /// </summary>
    public static ClientConfig LoadOrCreate(string installRoot)
    {
        var config = Load(installRoot);
        if (!File.Exists(TorvevexPaths.ConfigPath(installRoot)))
        {
            Save(installRoot, config);
        }

        return config;
    }

    /// <summary>
    /// Keeps every other value of the file as it is.
    /// </summary>
    public static void SavePreferredRuntime(string installRoot, string runtime)
    {
        var config = Load(installRoot);
        config.PreferredRuntime = GameRuntimes.NormalizePreferred(runtime);
        Save(installRoot, config);
    }

    /// <summary>
    /// A locally built guard names its build in the state folder's "local-dev" file, so the
    /// config reports that build once the guard is installed. With no marker nothing changes.
    /// </summary>
    public static void ApplyLocalDevMarker(string installRoot, ClientConfig config)
    {
        var markerPath = Path.Combine(TorvevexPaths.StateDir(installRoot), "local-dev");
        if (!File.Exists(markerPath))
        {
            return;
        }

        config.GuardBuild = File.ReadAllText(markerPath).Trim();
        Save(installRoot, config);
    }

    private static void Save(string installRoot, ClientConfig config)
    {
        File.WriteAllText(TorvevexPaths.ConfigPath(installRoot), JsonSerializer.Serialize(config, JsonOptions()));
    }
}

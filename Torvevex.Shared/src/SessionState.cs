using System.Text;
using System.Text.Json;

namespace Torvevex.Shared;

/// <summary>
/// Launch session state kept as JSON under the install root, shared between the launcher and Guard.
/// </summary>
public sealed class SessionState
{
    public string AttestationToken { get; set; } = "";
    public string AttestationExpiresAt { get; set; } = "";
    public string HwidHash { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
    public string LauncherBuild { get; set; } = "";
    public string GuardBuild { get; set; } = "";
    public string LauncherSha256 { get; set; } = "";
    public string GuardSha256 { get; set; } = "";
    public string RuntimeSha256 { get; set; } = "";
    public string WrittenAt { get; set; } = "";
    public int GameProcessId { get; set; }
    public string GameExecutable { get; set; } = "";

    public string WrapKey { get; set; } = "";

    public string Nonce { get; set; } = "";

    public static void Write(string installRoot, SessionState state)
    {
        // The timestamp is set on the passed object itself, so the caller's instance changes too.
        state.WrittenAt = DateTime.UtcNow.ToString("o");
        var json = JsonSerializer.Serialize(state, ClientConfig.JsonOptions());
        var path = TorvevexPaths.SessionPath(installRoot);
        var dir = Path.GetDirectoryName(path) ?? installRoot;
        Directory.CreateDirectory(dir);
        // Same-volume temp + atomic replace so Guard never observes a half-written session.
        // Unique temp name so concurrent writers never collide.
        var tmp = Path.Combine(dir, $".session.{Guid.NewGuid():N}.tmp");
        File.WriteAllText(tmp, json);
        try
        {
            File.Move(tmp, path, overwrite: true);
        }
        catch (IOException)
        {
            // Replace is the fallback, with copy as a last resort.
            try
            {
                File.Replace(tmp, path, destinationBackupFileName: null);
            }
            catch
            {
                File.Copy(tmp, path, overwrite: true);
                try
                {
                    File.Delete(tmp);
                }
                catch
                {
                    // best effort
                }
            }
        }
        finally
        {
            if (File.Exists(tmp))
            {
                try
                {
                    File.Delete(tmp);
                }
                catch
                {
                    // best effort
                }
            }
        }
    }

    /// <summary>
    /// Rewrites the session JSON with the game's PID bound to it.
    /// </summary>
    public static void BindGameProcess(string installRoot, int gameProcessId, string gameExecutable)
    {
        // If no session can be read, a new empty one is written holding only the game fields.
        var session = TryRead(installRoot) ?? new SessionState();
        session.GameProcessId = gameProcessId;
        session.GameExecutable = gameExecutable;
        Write(installRoot, session);
    }

    public static void ClearGameProcess(string installRoot)
    {
        var session = TryRead(installRoot);
        if (session is null)
        {
            return;
        }

        session.GameProcessId = 0;
        session.GameExecutable = "";
        // The wrap key and nonce are cleared together with the PID, in the session and in the
        // diagnostic file, so they are tied to a single game run.
        session.WrapKey = "";
        session.Nonce = "";
        Write(installRoot, session);
        WriteDiagnosticData(installRoot, "");
    }

    /// <summary>
    /// Updates the wrap key and nonce in the session and refreshes the diagnostic data file.
    /// Returns true when either value changed and was written to the session.
    /// </summary>
    public static bool UpdateSessionTelemetry(string installRoot, string wrapKey, string nonce)
    {
        var nextKey = wrapKey ?? "";
        var nextNonce = nonce ?? "";
        var session = TryRead(installRoot);
        if (session is null)
        {
            return false;
        }

        // When nothing changed, the diagnostic file is written again only if it has gone missing,
        // and the method still returns false.
        if (session.WrapKey == nextKey && string.Equals(session.Nonce, nextNonce, StringComparison.Ordinal))
        {
            if (!string.IsNullOrEmpty(nextKey) && !File.Exists(TorvevexPaths.DiagnosticDataPath(installRoot)))
            {
                WriteDiagnosticData(installRoot, Compose(nextKey, nextNonce));
            }

            return false;
        }

        session.WrapKey = nextKey;
        session.Nonce = nextNonce;
        Write(installRoot, session);
        WriteDiagnosticData(installRoot, Compose(nextKey, nextNonce));
        return true;
    }

    /// <summary>
    /// Returns "" when the key is empty, whatever the nonce, so WriteDiagnosticData then deletes
    /// the file. Otherwise it returns the key followed by the nonce.
    /// </summary>
    private static string Compose(string wrapKey, string nonce)
    {
        var key = wrapKey ?? "";
        if (key.Length == 0)
        {
            return "";
        }

        return key + (nonce ?? "");
    }

    public static void WriteDiagnosticData(string installRoot, string data)
    {
        var path = TorvevexPaths.DiagnosticDataPath(installRoot);
        try
        {
            if (string.IsNullOrEmpty(data))
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }

                return;
            }

            // Unlike Write, this is a delete followed by a move, so for a moment the file does not
            // exist.
            var tmp = path + ".tmp";
            // Written as UTF-8 without a BOM, so the file holds exactly the bytes of the text.
            File.WriteAllBytes(tmp, new UTF8Encoding(false).GetBytes(data));
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            File.Move(tmp, path);
        }
        catch
        {
            // Diagnostic dump is best-effort.
        }
    }

    /// <summary>
    /// Returns null when the file is missing, cannot be read or holds invalid JSON, so callers
    /// cannot tell these cases apart.
    /// </summary>
    public static SessionState? TryRead(string installRoot)
    {
        var path = TorvevexPaths.SessionPath(installRoot);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<SessionState>(json, ClientConfig.JsonOptions());
        }
        catch
        {
            return null;
        }
    }
}

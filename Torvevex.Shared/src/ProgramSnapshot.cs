/*
 * Captures one running process as a record for classification. FromProcess reads the main module
 * path and the window title, each guarded so that a failure leaves an empty string. It hashes the
 * file only when the path points to an existing file and stamps a UTC round-trip time.
 * CommandLineHint is not filled in here and stays "".
 */
using System.Diagnostics;
using System.IO;

namespace Torvevex.Shared;

public sealed class ProgramSnapshot
{
    public string ProcessName { get; set; } = "";
    public string ProcessPath { get; set; } = "";
    public string? ProcessSha256 { get; set; }
    public string WindowTitle { get; set; } = "";
    public string CommandLineHint { get; set; } = "";
    public int Pid { get; set; }
    public string DetectedAt { get; set; } = "";
    public string Category { get; set; } = "unknown";
    public bool GameForeground { get; set; }
    public bool GameRunning { get; set; }

    public static ProgramSnapshot FromProcess(Process process, string category, bool gameRunning, bool gameForeground)
    {
        var path = "";
        var title = "";
        try
        {
            // MainModule can throw for processes this one cannot open. The path then stays "",
            // which the classifier treats as a name-only finding.
            path = process.MainModule?.FileName ?? "";
        }
        catch
        {
            // access denied
        }

        try
        {
            title = process.MainWindowTitle ?? "";
        }
        catch
        {
            title = "";
        }

        string? sha256 = null;
        // Hashing is attempted only for an existing file. Any read failure leaves the hash null
        // rather than failing the snapshot.
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            try
            {
                sha256 = HashUtil.Sha256Hex(path);
            }
            catch
            {
                sha256 = null;
            }
        }

        return new ProgramSnapshot
        {
            ProcessName = process.ProcessName,
            ProcessPath = path,
            ProcessSha256 = sha256,
            WindowTitle = title,
            Pid = process.Id,
            DetectedAt = DateTime.UtcNow.ToString("o"),
            Category = category,
            GameRunning = gameRunning,
            GameForeground = gameForeground
        };
    }
}

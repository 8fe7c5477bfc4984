/*
 * Maps three target identifiers to the sidecar SWF file names. Both the target lookup and the
 * file-name test ignore case.
 */
namespace Torvevex.Shared;

/// <summary>
/// Sidecar SWF filenames and their target names.
/// </summary>
public static class SidecarSwfs
{
    public const string NewuserformFileName = "newuserform.swf";

    public const string GeneratedCodeFileName = "generatedCode.swf";
    public const string GenerateTournamentKeyFileName = "generateTournamentKey.swf";

    public const string NewuserformTarget = "newuserform-swf";
    public const string GeneratedCodeTarget = "generated-code-swf";
    public const string GenerateTournamentKeyTarget = "generate-tournament-key-swf";

    /// <summary>
    /// FileNameForTarget scans this table, but IsSidecarSwfFileName compares against the constants
    /// directly. A new sidecar therefore needs an entry in both places.
    /// </summary>
    public static readonly (string Target, string FileName)[] All =
    [
        (NewuserformTarget, NewuserformFileName),
        (GeneratedCodeTarget, GeneratedCodeFileName),
        (GenerateTournamentKeyTarget, GenerateTournamentKeyFileName)
    ];

    public static bool IsSidecarSwfFileName(string fileName) =>
        string.Equals(fileName, NewuserformFileName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(fileName, GeneratedCodeFileName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(fileName, GenerateTournamentKeyFileName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Linear scan that returns the first target matching while ignoring case. It returns null for
    /// an unknown or differently spelled target.
    /// </summary>
    public static string? FileNameForTarget(string target)
    {
        foreach (var (t, f) in All)
        {
            if (string.Equals(t, target, StringComparison.OrdinalIgnoreCase))
            {
                return f;
            }
        }

        return null;
    }
}

namespace Torvevex.Shared;

/// <summary>
/// The two game clients a player can choose between, and which executable a choice starts.
/// </summary>
public static class GameRuntimes
{
    public const string StandardExecutable = "TorvevexLegendsClient-Standard.exe";
    public const string StabilizedExecutable = "TorvevexLegendsClient-Stabilized.exe";

    /// <summary>
    /// Anything but "stabilized" (case and surrounding spaces ignored) is the standard client.
    /// </summary>
    public static string NormalizePreferred(string? value) =>
        string.Equals((value ?? "").Trim(), "stabilized", StringComparison.OrdinalIgnoreCase) ? "stabilized" : "standard";

    /// <summary>
    /// A blank configured name falls back to the shipped one, so a trimmed config still starts a
    /// client.
    /// </summary>
    public static string ResolveExecutable(ClientConfig config)
    {
        if (NormalizePreferred(config.PreferredRuntime) == "stabilized")
        {
            return FirstNonBlank(config.StabilizedGameExecutable, StabilizedExecutable);
        }

        return FirstNonBlank(config.StandardGameExecutable, config.GameExecutable, StandardExecutable);
    }

    public static string LabelFor(string? fileName) =>
        (fileName ?? "").Contains("stabilized", StringComparison.OrdinalIgnoreCase) ? "Stabilized" : "Standard";

    public static bool IsRuntimeFileName(string? fileName) =>
        string.Equals(fileName, StandardExecutable, StringComparison.OrdinalIgnoreCase)
        || string.Equals(fileName, StabilizedExecutable, StringComparison.OrdinalIgnoreCase);

    private static string FirstNonBlank(params string?[] values) =>
        values.First(value => !string.IsNullOrWhiteSpace(value))!.Trim();
}

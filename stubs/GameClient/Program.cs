// Stand-in for the game client, which can't be had here. The launcher starts it (as
// TorvevexLegendsClient-Standard.exe or -Stabilized.exe, working directory the install root); it
// notes in .torvevex/game-client.log what it was started with, then stays running for
// TORVEVEX_GAME_SECONDS (60 when unset) and exits, so the guard sees the game end.
namespace Torvevex.GameClient;

internal static class Program
{
    private static void Main()
    {
        var token = Environment.GetEnvironmentVariable("TORVEVEX_ATTEST_TOKEN") ?? "";
        var hwid = Environment.GetEnvironmentVariable("TORVEVEX_HWID_HASH") ?? "";
        var seconds = int.TryParse(Environment.GetEnvironmentVariable("TORVEVEX_GAME_SECONDS"), out var value) ? value : 60;
        Directory.CreateDirectory(".torvevex");
        File.AppendAllText(
            Path.Combine(".torvevex", "game-client.log"),
            $"{DateTime.UtcNow:o} {Path.GetFileName(Environment.ProcessPath)} pid={Environment.ProcessId} " +
            $"attestToken={token.Length} chars hwidHash={hwid.Length} chars{Environment.NewLine}");
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
    }
}

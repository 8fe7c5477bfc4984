/*
 * Immutable counters from one process scan. ToMessage formats them into a single
 * 'process.scan-summary' line of key=value pairs, with the booleans written as 1 or 0, e.g.
 * 'gameRunning=1 gameForeground=0 gameProcesses=2'.
 */
namespace Torvevex.Shared
{
    public sealed record ProcessScanSummaryEvidence
    {
        public int ProcessesSeen { get; init; }
        public int ProcessesWithPath { get; init; }
        public int ProcessesReported { get; init; }
        public int ProcessesObserved { get; init; }
        public int ProcessesSuppressed { get; init; }
        public int ProcessesSkippedNoPath { get; init; }
        public int GameProcessCount { get; init; }
        public bool GameRunning { get; init; }
        public bool GameForeground { get; init; }

        public string ToMessage()
        {
            // The field order in the text is fixed and differs from the declaration order: the
            // game process count comes last.
            return $"process.scan-summary " +
                $"seen={ProcessesSeen} path={ProcessesWithPath} reported={ProcessesReported} " +
                $"observed={ProcessesObserved} suppressed={ProcessesSuppressed} skippedNoPath={ProcessesSkippedNoPath} " +
                $"gameRunning={(GameRunning ? 1 : 0)} gameForeground={(GameForeground ? 1 : 0)} gameProcesses={GameProcessCount}";
        }
    }
}

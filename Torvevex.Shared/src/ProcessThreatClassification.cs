/*
 * Immutable description of how a suspicious process was classified. An instance with nothing set
 * reads as a medium-severity 'process.suspicious' event in category 'unknown' with score 55.
 */
namespace Torvevex.Shared
{
    public sealed class ProcessThreatClassification
    {
        public string Key { get; init; } = "";
        public string Label { get; init; } = "";
        public string Severity { get; init; } = "medium";
        public string EventType { get; init; } = "process.suspicious";
        public string Category { get; init; } = "unknown";
        public string Message { get; init; } = "";
        public string Detail { get; init; } = "";
        public int Score { get; init; } = 55;
    }
}

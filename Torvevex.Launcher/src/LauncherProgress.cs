/*
 * Immutable snapshot of an optional fraction, a file index and a file count.
 */
namespace Torvevex.Launcher;

public readonly record struct LauncherProgress(double? Fraction, int FileIndex, int FileCount);

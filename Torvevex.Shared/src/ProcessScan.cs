/*
 * Collects the live game processes: every process whose name matches a configured or default game
 * executable, plus the process id recorded in the session state. Results are de-duplicated by
 * process id. Process objects that have exited, are repeated or fail inspection are disposed, so
 * the caller owns, and must dispose, only the returned ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Torvevex.Shared
{
    public static class ProcessScan
    {
        public static List<Process> FindGameProcesses(ClientConfig config, string installRoot)
        {
            var processes = new List<Process>();
            var seen = new HashSet<int>();

            foreach (var exeName in EnumerateRuntimeExecutables(config))
            {
                // Process names carry no extension, so 'Game.exe' is looked up as 'Game'.
                var processName = Path.GetFileNameWithoutExtension(exeName);
                if (string.IsNullOrWhiteSpace(processName))
                {
                    continue;
                }

                foreach (var process in Process.GetProcessesByName(processName))
                {
                    AddProcess(process, seen, processes);
                }
            }

            var session = SessionState.TryRead(installRoot);
            // The recorded id also catches a game process whose name matches none of the
            // executables. A missing session or an id of zero or less skips this step, and a stale
            // id makes GetProcessById throw, which is ignored.
            if (session != null && session.GameProcessId > 0)
            {
                try
                {
                    AddProcess(Process.GetProcessById(session.GameProcessId), seen, processes);
                }
                catch
                {
                }
            }

            return processes;
        }

        private static IEnumerable<string> EnumerateRuntimeExecutables(ClientConfig config)
        {
            // Configured names come first, then the built-in defaults.
            var candidates = new[]
            {
                config.GameExecutable,
                config.StandardGameExecutable,
                config.StabilizedGameExecutable,
                GameRuntimes.StandardExecutable,
                GameRuntimes.StabilizedExecutable
            };

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in candidates)
            {
                // Names are trimmed and de-duplicated case-insensitively, so ' Game.exe' and
                // 'game.exe' yield one name. Null or blank entries are dropped.
                var value = (candidate ?? "").Trim();
                if (string.IsNullOrWhiteSpace(value) || !seen.Add(value))
                {
                    continue;
                }

                yield return value;
            }
        }

        private static void AddProcess(Process? process, HashSet<int> seen, List<Process> processes)
        {
            if (process == null)
            {
                return;
            }

            try
            {
                if (process.HasExited)
                {
                    process.Dispose();
                    return;
                }

                // The same process can be found both by name and by session id. The second copy is
                // disposed.
                if (!seen.Add(process.Id))
                {
                    process.Dispose();
                    return;
                }

                processes.Add(process);
            }
            catch
            {
                process.Dispose();
            }
        }
    }
}

/*
 * Checks whether a process id is still alive, and stops stray guard processes left behind by an
 * in-place update. TryStopGuardProcesses finds candidates by process name. TryStopProcess then
 * asks ShouldStopProcess whether each one belongs to this install, tries closing its window, and
 * kills the process tree if that fails. Every step is best-effort: errors are swallowed and each
 * Process object is disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Torvevex.Shared
{
    public static class ProcessLifecycle
    {
        public static bool IsProcessRunning(int processId)
        {
            // Ids of zero or below are rejected before any lookup. An id with no live process
            // makes GetProcessById throw, which also yields false.
            if (processId <= 0)
            {
                return false;
            }

            try
            {
                using var process = Process.GetProcessById(processId);
                return !process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Best-effort stop of guard processes that may still be running after an
        /// in-place update. Stops processes with the guard's name that run the guard
        /// executable, run from the install root, or whose path cannot be read.
        /// </summary>
        public static void TryStopGuardProcesses(string installRoot, string guardFileName, int waitMs = 2000)
        {
            var guardPath = Path.GetFullPath(Path.Combine(installRoot, guardFileName));
            var processName = Path.GetFileNameWithoutExtension(guardFileName);
            if (string.IsNullOrWhiteSpace(processName))
            {
                return;
            }

            var installRootFull = Path.GetFullPath(installRoot);

            foreach (var process in Process.GetProcessesByName(processName))
            {
                TryStopProcess(process, guardPath, installRootFull);
            }

            // The sleep runs whenever waitMs is positive, even if no process was stopped.
            if (waitMs > 0)
            {
                Thread.Sleep(waitMs);
            }
        }

        private static void TryStopProcess(Process process, string expectedPath, string installRootFull)
        {
            try
            {
                if (process.HasExited)
                {
                    return;
                }

                if (!ShouldStopProcess(process, expectedPath, installRootFull))
                {
                    return;
                }

                try
                {
                    // A graceful close is tried first and works only for a process with a main
                    // window. The process gets 500 ms to exit before it is killed together with
                    // its child processes.
                    if (process.CloseMainWindow() && process.WaitForExit(500))
                    {
                        return;
                    }
                }
                catch
                {
                }

                process.Kill(entireProcessTree: true);
                process.WaitForExit(2000);
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }

        private static bool ShouldStopProcess(Process process, string expectedPath, string installRootFull)
        {
            try
            {
                var path = process.MainModule?.FileName;
                if (string.IsNullOrWhiteSpace(path))
                {
                    return true;
                }

                var fullPath = Path.GetFullPath(path);
                if (string.Equals(fullPath, expectedPath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                return fullPath.StartsWith(installRootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || fullPath.StartsWith(installRootFull + Path.AltDirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // A process that cannot be inspected is stopped, not spared, and so is one with no
                // readable path.
                return true;
            }
        }
    }
}

// Stand-in for Polyfill's Environment.ProcessPath and Environment.ProcessId on .NET Framework.
// Polyfill reads the process's main module, which under Mono is the mono binary itself, so the
// install root and every hash of "this executable" would come out wrong. Compiled into every project.
using System.Diagnostics;
using System.Reflection;

namespace Polyfills;

static partial class Polyfill
{
    extension(Environment)
    {
        /// <summary>
        /// The running program's own file, as on .NET: the entry assembly's location. Where there is
        /// no entry assembly (code run from another application domain), the main module's file.
        /// </summary>
        public static string? ProcessPath
        {
            get
            {
                var entry = Assembly.GetEntryAssembly()?.Location;
                if (!string.IsNullOrEmpty(entry))
                {
                    return entry;
                }

                using var process = Process.GetCurrentProcess();
                return process.MainModule?.FileName;
            }
        }

        public static int ProcessId
        {
            get
            {
                using var process = Process.GetCurrentProcess();
                return process.Id;
            }
        }
    }
}

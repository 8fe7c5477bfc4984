/*
 * Picks the install root, from the default or a "--install-root" argument, and applies the pending
 * launcher update there, returning exit code 0 on success and 1 otherwise.
 */
using System;
using System.Threading.Tasks;
using Torvevex.Shared;

namespace Torvevex.LauncherApply;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        var installRoot = TorvevexPaths.InstallRoot();
        for (var i = 0; i < args.Length; i++)
        {
            // A trailing flag with no value is skipped, keeping the default; only the first usable
            // flag counts.
            if (!args[i].Equals("--install-root", StringComparison.OrdinalIgnoreCase) ||
                i + 1 >= args.Length)
                continue;
            installRoot = args[++i].Trim('"');
            break;
        }

        return await PendingLauncherUpdate.ApplyWhenLauncherClosedAsync(installRoot).ConfigureAwait(false) ? 0 : 1;
    }
}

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
            if (!args[i].Equals("--install-root", StringComparison.OrdinalIgnoreCase) ||
                i + 1 >= args.Length)
                continue;
            // Only the first "--install-root" followed by a value counts; a trailing flag with no
            // value is ignored and the default root stays.
            installRoot = args[++i].Trim('"');
            break;
        }

        // Nothing staged means nothing to apply, so this counts as success.
        if (!PendingLauncherUpdate.HasStagedLauncher(installRoot))
            return 0;

        var deadline = DateTime.UtcNow.AddMinutes(10);
        while (DateTime.UtcNow < deadline)
        {
            if (PendingLauncherUpdate.TryApplyWhenLauncherNotRunning(installRoot))
                return 0;
            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
        }

        // Exit code 1 means the ten-minute wait ran out while the update was still unapplied.
        return 1;
    }
}

/*
 * Before opening the window, tries to migrate a launcher running from the pending folder, then
 * applies a legacy sidecar update, then applies pending files; either of the first two succeeding
 * ends this process.
 */
using System;
using System.Windows.Forms;
using Torvevex.Shared;

namespace Torvevex.Launcher;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        var installRoot = TorvevexPaths.InstallRoot();
        if (PendingLauncherUpdate.TryMigrateIfRunningFromPending(installRoot))
        {
            return;
        }

        if (LegacySidecarUpdate.TryApplyOnStartup(installRoot))
        {
            return;
        }

        PendingUpdates.ApplyOnStartup(installRoot);
        Application.Run(new MainForm());
    }
}

/*
 * Starts the separate apply tool as its own process against a temp root that holds a staged
 * launcher and a hash record. With a matching SHA-256, the tool must exit with code 0 within a
 * minute, having replaced the launcher and removed the staged file and its ".json". With a
 * mismatched hash, it must still be running after four seconds and every file must be left as it
 * was.
 */
namespace Torvevex.Tests.LauncherApply;

public sealed class LauncherApplyTests
{
    [Fact]
    public void StagedLauncherWithMatchingHashReplacesLauncherAndClearsPending()
    {
        using var root = new TempInstallRoot();
        File.WriteAllText(root.File("TorvevexLegendsBeta.exe"), "old launcher");
        var staged = root.Stage("TorvevexLegendsBeta.exe", "new launcher", TempInstallRoot.Sha256("new launcher"));

        using var tool = ApplyTool.Start(root.Path);

        Assert.True(tool.WaitForExit(60_000));
        Assert.Equal(0, tool.ExitCode);
        Assert.Equal("new launcher", File.ReadAllText(root.File("TorvevexLegendsBeta.exe")));
        Assert.False(File.Exists(staged));
        Assert.False(File.Exists(staged + ".json"));
    }

    [Fact]
    public void StagedLauncherWithWrongHashIsLeftWhileToolKeepsWaiting()
    {
        using var root = new TempInstallRoot();
        File.WriteAllText(root.File("TorvevexLegendsBeta.exe"), "old launcher");
        var staged = root.Stage("TorvevexLegendsBeta.exe", "tampered launcher", TempInstallRoot.Sha256("new launcher"));

        using var tool = ApplyTool.Start(root.Path);
        try
        {
            // False is the passing result here: the tool keeps waiting instead of exiting, so it
            // is killed in finally before the files are checked.
            Assert.False(tool.WaitForExit(4_000));
        }
        finally
        {
            tool.Kill();
        }

        Assert.Equal("old launcher", File.ReadAllText(root.File("TorvevexLegendsBeta.exe")));
        Assert.True(File.Exists(staged));
        Assert.True(File.Exists(staged + ".json"));
    }
}

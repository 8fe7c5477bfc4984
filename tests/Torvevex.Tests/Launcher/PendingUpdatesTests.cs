/*
 * Stages a file with a matching SHA-256 in the pending-update folder, then checks that
 * ApplyOnStartup puts its content in place and deletes both the staged file and its ".json"
 * record.
 */
using Torvevex.Launcher;
using Torvevex.Shared;

namespace Torvevex.Tests.Launcher;

public sealed class PendingUpdatesTests
{
    [Fact]
    public void StartupInstallsStagedFileWhoseHashMatchesAndClearsIt()
    {
        using var root = new TempInstallRoot();
        File.WriteAllText(root.File("newuserform.swf"), "old form");
        var staged = root.Stage("newuserform.swf", "new form", TempInstallRoot.Sha256("new form"));

        PendingUpdates.ApplyOnStartup(root.Path);

        Assert.Equal("new form", File.ReadAllText(root.File("newuserform.swf")));
        Assert.False(File.Exists(staged));
        Assert.False(File.Exists(staged + ".json"));
    }
}

/*
 * Checks how ClientConfig reads and writes its file under the install root. A first LoadOrCreate
 * writes defaults that Load reads back, naming "LanvoVia.exe" as the guard. SavePreferredRuntime
 * must trim and lowercase " Stabilized " to "stabilized" and keep the file's other values.
 */
using Torvevex.Shared;

namespace Torvevex.Tests.Shared;

public sealed class ClientConfigTests
{
    [Fact]
    public void FirstLoadOrCreateWritesDefaultsThatReadBack()
    {
        using var root = new TempInstallRoot();

        ClientConfig.LoadOrCreate(root.Path);

        Assert.Contains("\"guardExecutable\": \"LanvoVia.exe\"", File.ReadAllText(TorvevexPaths.ConfigPath(root.Path)));
        var read = ClientConfig.Load(root.Path);
        Assert.True(read.EnableUpdates);
        Assert.Equal("standard", read.PreferredRuntime);
        Assert.Equal(30, read.GuardScanSeconds);
        Assert.Equal(GameRuntimes.StandardExecutable, GameRuntimes.ResolveExecutable(read));
    }

    [Fact]
    public void SavedStabilizedChoiceKeepsOtherValuesAndResolvesTheStabilizedClient()
    {
        using var root = new TempInstallRoot();
        // The file mixes a PascalCase "ApiBaseUrl" key with camelCase ones and sets the stabilized
        // executable to a blank string. ResolveExecutable is still expected to give
        // GameRuntimes.StabilizedExecutable.
        File.WriteAllText(TorvevexPaths.ConfigPath(root.Path), "{ \"ApiBaseUrl\": \"http://127.0.0.1:5080\", \"stabilizedGameExecutable\": \" \" }");

        ClientConfig.SavePreferredRuntime(root.Path, " Stabilized ");
        var config = ClientConfig.LoadOrCreate(root.Path);

        Assert.Equal("stabilized", config.PreferredRuntime);
        Assert.Equal("http://127.0.0.1:5080", config.ApiBaseUrl);
        Assert.Equal(GameRuntimes.StabilizedExecutable, GameRuntimes.ResolveExecutable(config));
    }
}

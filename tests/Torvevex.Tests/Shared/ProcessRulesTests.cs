/*
 * Exercises ProcessThreatClassifier and GuardProcessFilter on snapshots with Windows paths. The
 * theory maps a process name, path and window title to the expected finding key. The game client
 * and the apply tool in the install folder give null. The fact checks which findings the filter
 * suppresses, which suppressed findings are still observed, and which are reported on every scan.
 */
using Torvevex.Shared;

namespace Torvevex.Tests.Shared;

/// <summary>
/// The rules the guard's scan rests on, on the Windows paths a player's machine has.
/// </summary>
public sealed class ProcessRulesTests
{
    /// <summary>
    /// The trailing backslash lets each case append a file name by plain concatenation.
    /// </summary>
    private const string InstallFolder = @"C:\Games\Torvevex Legends\";

    [Theory]
    [InlineData("TorvevexLegendsClient-Standard", InstallFolder + "TorvevexLegendsClient-Standard.exe", "", null)]
    [InlineData("TorvevexLauncherApply", InstallFolder + "TorvevexLauncherApply.exe", "", null)]
    [InlineData("helper", InstallFolder + "helper.exe", "", "ac-torvevex-install-unknown")]
    [InlineData("cheatengine-x86_64", @"C:\Users\Ann\Downloads\cheatengine-x86_64.exe", "Trainer", "ac-cheat-engine-process")]
    [InlineData("tool", @"C:\Users\Ann\AppData\Local\Temp\tool.exe", "", "ac-unknown-temp-binary")]
    [InlineData("mystery", "", "", "ac-unknown-name-only")]
    public void ClassifierGivesTheFirstMatchingFinding(string name, string path, string title, string? expectedKey)
    {
        // Only the key is compared; a null finding gives a null key, which matches the null cases
        // in the theory data.
        var finding = ProcessThreatClassifier.Classify(new ProgramSnapshot { ProcessName = name, ProcessPath = path, WindowTitle = title });

        Assert.Equal(expectedKey, finding?.Key);
    }

    [Fact]
    public void FilterSuppressesNoiseButNeverDeniedOrSevereFindings()
    {
        var rules = GuardRules.CreateDefault();
        var browser = Classify("opera", @"C:\Program Files\Opera\opera.exe");
        var installTool = Classify("helper", InstallFolder + "helper.exe");

        // The launcher in the install folder is suppressed with the install-tool finding, while
        // helper.exe with that same finding is not, so suppression depends on name and path as
        // well as the finding.
        Assert.True(GuardProcessFilter.ShouldSuppressProcessReport("TorvevexLegendsBeta", InstallFolder + "TorvevexLegendsBeta.exe", rules, installTool, false));
        Assert.True(GuardProcessFilter.ShouldSuppressProcessReport("opera", @"C:\Program Files\Opera\opera.exe", rules, browser, false));
        Assert.False(GuardProcessFilter.ShouldSuppressProcessReport("helper", InstallFolder + "helper.exe", rules, installTool, false));
        // Setting isDenied to true overrides a browser finding that is otherwise suppressed, as it
        // is for opera above.
        Assert.False(GuardProcessFilter.ShouldSuppressProcessReport("discord", @"C:\Discord\discord.exe", rules, browser, isDenied: true));

        Assert.True(GuardProcessFilter.ShouldObserveSuppressedClassification(browser));
        Assert.False(GuardProcessFilter.ShouldObserveSuppressedClassification(installTool));

        // The two findings split oppositely here: the browser finding is observed even when
        // suppressed but is not reported on every scan, while the install-tool finding is reported
        // on every scan but is not observed.
        Assert.True(GuardProcessFilter.ShouldReportEveryScan(installTool));
        Assert.False(GuardProcessFilter.ShouldReportEveryScan(browser));
    }

    private static ProcessThreatClassification Classify(string name, string path) =>
        ProcessThreatClassifier.Classify(new ProgramSnapshot { ProcessName = name, ProcessPath = path })!;
}

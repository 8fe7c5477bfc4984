/*
 * Records input events into a monitor built from the default guard rules, flushes its reports
 * through an ApiClient backed by FakeServer, and compares the event types posted to
 * "/guard/events". Each event carries a flag and a timestamp. One flagged event yields only
 * "input.injected". Twenty-five evenly spaced unflagged events yield "input.automation-timing".
 * Irregular spacing yields nothing.
 */
using LanvoVia;
using Torvevex.Shared;

namespace Torvevex.Tests.Guard;

public sealed class InputBehaviorMonitorTests
{
    [Fact]
    public async Task InjectedEventsAreReported()
    {
        var events = await Flush(monitor =>
        {
            monitor.Record(false, 1_000);
            // Only this call sets the flag, and the assertion expects exactly one event, so the
            // unflagged call at 1000 adds no report of its own.
            monitor.Record(true, 1_180);
        });

        Assert.Equal(new[] { "input.injected" }, events);
    }

    [Fact]
    public async Task MachineEvenTimingIsReported()
    {
        var events = await Flush(monitor =>
        {
            for (var i = 0; i < 25; i++)
            {
                // The timestamps run 5000, 5016, … 5384: 25 events with 24 identical gaps of 16,
                // which the test expects to be reported as automation timing.
                monitor.Record(false, 5_000 + (i * 16));
            }
        });

        Assert.Equal(new[] { "input.automation-timing" }, events);
    }

    [Fact]
    public async Task UnevenHumanTimingIsNotReported()
    {
        var events = await Flush(monitor =>
        {
            long time = 5_000;
            foreach (var interval in new[] { 140, 95, 210, 120, 80, 175, 160, 90, 230, 110, 130, 85, 190, 150, 105, 220, 95, 140, 170, 100, 125, 180, 90, 160 })
            {
                // The time advances before it is recorded, so the first event is at 5140; the 24
                // gaps range from 80 to 230, and no report is expected.
                monitor.Record(false, time += interval);
            }
        });

        Assert.Empty(events);
    }

    private static async Task<List<string>> Flush(Action<InputBehaviorMonitor> record)
    {
        using var root = new TempInstallRoot();
        var config = new ClientConfig();
        var server = new FakeServer();
        var monitor = new InputBehaviorMonitor(config, GuardRules.CreateDefault());
        record(monitor);

        await monitor.FlushReportsAsync(server.Client(config, root.Path), "hwid", true, true, "game-foreground", CancellationToken.None);

        return server.EventTypes();
    }
}

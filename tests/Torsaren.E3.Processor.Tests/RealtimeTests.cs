/*
 * Checks that the bridge reports live codec telemetry once both connections are up, marks it stale
 * after the pushes stop, and reports the codec WebSocket as disabled once it is switched off.
 */
using Torsaren.E3.Tests;
using Xunit;

namespace Torsaren.E3.Processor.Tests;

public class RealtimeTests
{
    [Fact]
    public async Task CodecTelemetryGoesLiveThenStaleThenDisabled()
    {
        // The stand-in pushes for 8 s, then stays connected and silent.
        await using var rig = await Rig.Start("N50N60", "--telemetry-seconds", "8");
        var b = rig.Bridge;
        await rig.Connect("Auto");
        b.SetRealtimeEnabled(1);
        await Rig.Until(() => b.GetFeedback("RealtimeStatus") == "Live codec WebSocket" && b.GetFeedback("hbConnections") == "2");
        Assert.Equal(("1", "1920x1080", "4:2:2"), (b.GetFeedback("RealtimeFresh"), b.GetFeedback("hbResolution"), b.GetFeedback("hbColorFormat")));
        // Staleness may take up to 70 s to show. Once it does, the resolution feedback is blanked
        // while the bitrate feedback keeps its last value.
        await Rig.Until(() => b.GetFeedback("RealtimeFresh") == "0", 70000);
        Assert.Equal(("", "120000000"), (b.GetFeedback("hbResolution"), b.GetFeedback("hbBitrateBps")));
        await Rig.Until(() => b.GetFeedback("RealtimeStatus") == "HTTP polling (codec telemetry stale)");
        b.SetRealtimeEnabled(0);
        Assert.Equal("HTTP polling (codec WebSocket disabled)", b.GetFeedback("RealtimeStatus"));
    }
}

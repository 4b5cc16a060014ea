using Xunit;

namespace Torsaren.E3.Tests;

public class E3SessionTests
{
    [Fact]
    public async Task ConnectsAndPublishesSnapshot()
    {
        await using var rig = await Rig.Start("E3");
        string snapshot = "";
        rig.Bridge.E3StateCallback = _ => snapshot = rig.Bridge.E3Snapshot();
        await rig.Connect("E3");
        await Rig.Until(() => rig.Bridge.E3Text("info.version.product") == "E3" && rig.Bridge.E3StreamCount() == 2);
        Assert.True(rig.Authenticated);
        Assert.Equal("E3-STUDIO", rig.Bridge.E3Text("hostname"));
    }
}

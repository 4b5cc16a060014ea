/*
 * Tests a D350 session through three lists the bridge pages out, plus the canvas it targets. Kind
 * 1 holds sources, kind 2 holds preview entries and kind 3 holds layouts. Online connects and
 * waits until all three lists and the canvas show their first values. The tests then call bridge
 * methods and check the flattened strings the callbacks left behind.
 */
using System.Collections.Concurrent;
using Xunit;

namespace Torsaren.E3.Tests;

public class D350Tests
{
    // Latest list page ("page/pages/count") per kind, row ("id|primary|present") per kind and
    // slot, and canvas ("output/layout/position/stream") as the bridge publishes them.
    private readonly ConcurrentDictionary<int, string> pages = new();
    private readonly ConcurrentDictionary<(int, int), string> rows = new();
    private volatile string canvas = "";

    private async Task<Rig> Online()
    {
        var rig = await Rig.Start("D350");
        rig.Bridge.ListPageCallback = (k, p, n, c) => pages[k] = $"{p}/{n}/{c}";
        rig.Bridge.ListRowCallback = (k, s, id, primary, secondary, present, status) => rows[(k, s)] = $"{id}|{primary}|{present}";
        rig.Bridge.CanvasCallback = (o, layout, pos, stream, name, res, selected, live) => canvas = $"{o}/{layout}/{pos}/{stream}";
        await rig.Connect("D350");
        // At the start, sources are on page 1 of 2 with 12 items, preview is on 1 of 1 with 3, and
        // layouts are on 1 of 1 with 5. The canvas shows output 1, layout 3, window 1 and no
        // stream.
        await Rig.Until(() => pages.GetValueOrDefault(1) == "1/2/12" && pages.GetValueOrDefault(2) == "1/1/3" && pages.GetValueOrDefault(3) == "1/1/5" && canvas == "1/3/1/");
        return rig;
    }

    [Fact]
    public async Task ListsLoadWithPageCountsAndPagingClamps()
    {
        await using var rig = await Online();
        Assert.Equal("src-01|Camera 1|1", rows[(1, 1)]);
        Assert.Equal("1|Camera 1|1", rows[(2, 1)]);
        Assert.Equal("3|Quad|1", rows[(3, 3)]);
        // Two steps forward stop at the last page. Page 2 starts at src-11, so a page holds ten
        // rows and row 3 of page 2 is empty.
        rig.Bridge.NextMultiviewPage(1); rig.Bridge.NextMultiviewPage(1);
        Assert.Equal("2/2/12", pages[1]);
        Assert.Equal("src-11|Camera 11|1", rows[(1, 1)]);
        Assert.Equal("||0", rows[(1, 3)]);
        // Asking for a page past the end leaves the list on page 2.
        rig.Bridge.SetMultiviewPage(1, 9);
        Assert.Equal("2/2/12", pages[1]);
        rig.Bridge.PreviousMultiviewPage(1);
        Assert.Equal("1/2/12", pages[1]);
    }

    [Fact]
    public async Task TakeSourceIntoTargetWindow()
    {
        await using var rig = await Online();
        await rig.Ok(() => rig.Bridge.SetCanvasTarget("1", 2));
        await rig.Ok(() => rig.Bridge.TakeSource("src-04"));
        Assert.Equal("1/3/2/src-04", canvas);
    }

    [Fact]
    public async Task SelectPreviewAndLayoutRows()
    {
        await using var rig = await Online();
        await rig.Ok(() => rig.Bridge.SetCanvasTarget("2", 1));
        // Preview row 2 puts src-02 into window 1 of output 2. Picking layout row 1 next changes
        // the layout and keeps the stream.
        await rig.Ok(() => rig.Bridge.SelectMultiviewRow(2, 2));
        Assert.Equal("2/3/1/src-02", canvas);
        await rig.Ok(() => rig.Bridge.SelectMultiviewRow(3, 1));
        Assert.Equal("2/1/1/src-02", canvas);
        // There is no preview row 9 among the three entries, so it is refused as op 37 with 1101.
        var r = await rig.Run(() => rig.Bridge.SelectMultiviewRow(2, 9));
        Assert.Equal("37/0/1101", $"{r.Op}/{r.Success}/{r.Error}");
    }

    [Fact]
    public async Task ClearWindowAndEditPreview()
    {
        await using var rig = await Online();
        await rig.Ok(() => rig.Bridge.SetCanvasTarget("1", 1));
        await rig.Ok(() => rig.Bridge.TakeSource("src-04"));
        await rig.Ok(() => rig.Bridge.ClearCanvasWindow());
        Assert.Equal("1/3/1/", canvas);
        // Adding a source grows the preview list from 3 to 4 entries, and entry 4 is named Camera
        // 7. Removing it brings the count back to 3.
        await rig.Ok(() => rig.Bridge.AddSourceToPreview("src-07"));
        Assert.Equal("1/1/4", pages[2]);
        Assert.Equal("4|Camera 7|1", rows[(2, 4)]);
        await rig.Ok(() => rig.Bridge.RemovePreviewEntry(4));
        Assert.Equal("1/1/3", pages[2]);
    }

    [Fact]
    public async Task NonMultiviewSessionRefusesWithUnsupported()
    {
        await using var rig = await Rig.Start("E3");
        await rig.Connect("E3");
        Action[] calls = { () => rig.Bridge.SetCanvasTarget("1", 1), () => rig.Bridge.TakeSource("src-01") };
        // An E3 session has none of these canvas calls, and each call ends with error 1102.
        foreach (var call in calls) Assert.Equal(1102, (int)(await rig.Run(call)).Error);
    }

    [Fact]
    public async Task StalePreviewAndDeviceRejectionsFail()
    {
        await using var rig = await Online();
        // A preview entry that is gone, or that now holds another stream, is refused before any write.
        var r = await rig.Run(() => rig.Bridge.TakePreview(9));
        Assert.Equal("37/1101", $"{r.Op}/{r.Error}");
        r = await rig.Run(() => rig.Bridge.Execute(37, "{\"output_id\":\"1\",\"pos_id\":1,\"preview_id\":1,\"stream_id\":\"src-02\"}"));
        Assert.Equal("37/1101", $"{r.Op}/{r.Error}");
        // The device refuses a window outside the layout and an unknown stream.
        r = await rig.Run(() => rig.Bridge.TakeSource("src-99"));
        // Device refusals come back as 1103 with the device's own message.
        Assert.Equal("32/1103/Unknown stream.", $"{r.Op}/{r.Error}/{r.Message}");
        r = await rig.Run(() => rig.Bridge.SetCanvasTarget("1", 9));
        Assert.Equal("36/1103", $"{r.Op}/{r.Error}");
        // The canvas feedback still shows the refused target window 9.
        Assert.Equal("1/3/9/", canvas);
    }
}

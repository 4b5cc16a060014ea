/*
 * Tests a CubeR1 session by flattening each bridge callback into a pipe-joined string. The strings
 * are kept in concurrent dictionaries or volatile fields because callbacks may come from another
 * thread. Start wires the callbacks before connecting and waits for the first page, record and
 * storage values, so every test begins from the same known state.
 */
using System.Collections.Concurrent;
using Xunit;

namespace Torsaren.E3.Tests;

public class CubeR1Tests
{
    private readonly ConcurrentDictionary<int, string> _ch = new(), _rows = new();
    private volatile string _record = "", _page = "", _storage = "";

    private async Task<Rig> Start(params string[] args)
    {
        var rig = await Rig.Start("CubeR1", args);
        rig.Bridge.CubeRecordCallback = (v, r, s, c, n, m) => _record = $"{v}|{r}|{s}|{c}|{n}|{m}";
        // The last callback value is dropped, so each channel string holds five fields.
        rig.Bridge.CubeChannelCallback = (c, p, r, n, s, a, d) => _ch[c] = $"{p}|{r}|{n}|{s}|{a}";
        rig.Bridge.CubeSourcePageCallback = (p, n, c) => _page = $"{p}/{n}/{c}";
        rig.Bridge.CubeSourceRowCallback = (s, p, n, a, g) => _rows[s] = $"{p}|{n}|{a}|{g}";
        rig.Bridge.CubeStorageCallback = (v, n, c, j) => _storage = $"{v}|{n}|{c}";
        await rig.Connect("CubeR1");
        // 1/2/12 means page 1 of 2, with 12 sources.
        await Rig.Until(() => _page == "1/2/12" && _record == "1|0|0|1|9|1" && _storage.StartsWith("1|"));
        return rig;
    }

    [Fact]
    public async Task PublishesChannelsSourcesAndStorage()
    {
        await using var rig = await Start();
        Assert.Equal("1|0|Channel 9||", _ch[9]);
        Assert.Equal("1|CAM-2|127.0.0.1:5962|studio", _rows[2]);
        Assert.Equal("1|1|SSD-1", _storage);
        // Stepping to page 2 puts CAM-11 in slot 1, so a page holds ten slots. Slot 3 of page 2
        // would be source 13, past the last of 12, so it is empty.
        rig.Bridge.CubeStepPage(1);
        Assert.Equal("2/2/12", _page);
        Assert.Equal("1|CAM-11|127.0.0.1:5971|public", _rows[1]);
        Assert.StartsWith("0|", _rows[3]);
    }

    [Fact]
    public async Task ConfiguresLayoutSourceAndName()
    {
        await using var rig = await Start();
        await rig.Ok(() => rig.Bridge.CubeSetLayout(4));
        Assert.StartsWith("0|", _ch[5]);
        await rig.Ok(() => rig.Bridge.CubeSelectSource(1, 2));
        Assert.Equal("1|0|Channel 1|src-2|127.0.0.1:5962", _ch[1]);
        // Slot 11 lies past the ten slots on a page, so it is refused.
        await rig.Refused(() => rig.Bridge.CubeSelectSource(1, 11), 1101);
        // The panel showed CAM 2 in slot 2; after a page change slot 2 holds another source.
        rig.Bridge.CubeSetPage(2);
        // The checked call passes the name, address and group the panel showed. The call is
        // therefore refused instead of selecting whatever now sits in slot 2.
        await rig.Refused(() => rig.Bridge.CubeSelectSourceChecked(1, 2, "CAM-2", "127.0.0.1:5962", "studio"), 1101);
        await rig.Ok(() => rig.Bridge.CubeRenameChannel(1, "Stage left"));
        await rig.Ok(() => rig.Bridge.CubeClearChannel(1));
        // Clearing removes the source but keeps the new channel name.
        Assert.Equal("1|0|Stage left||", _ch[1]);
    }

    [Fact]
    public async Task RecordsAndRefusesWhileRecordingOrSaving()
    {
        await using var rig = await Start("--saving", "60");
        await rig.Refused(() => rig.Bridge.CubeRecordAll(1), 1101);
        await rig.Ok(() => rig.Bridge.CubeSelectSource(3, 1));
        await rig.Ok(() => rig.Bridge.CubeRecordChannel(3, 1));
        Assert.StartsWith("1|1|Channel 3|src-1", _ch[3]);
        // While channel 3 records, layout changes are refused with 1104.
        await rig.Refused(() => rig.Bridge.CubeSetLayout(4), 1104);
        await rig.Ok(() => rig.Bridge.CubeRecordChannel(3, 0));
        await rig.Ok(() => rig.Bridge.CubeRecordAll(1));
        Assert.StartsWith("1|1|0|", _record);
        await rig.Refused(() => rig.Bridge.CubeRenameChannel(3, "Late"), 1104);
        await rig.Ok(() => rig.Bridge.CubeRecordAll(0));
        // After stopping, the third record field turns to 1, and starting a channel is then
        // refused with 1104.
        Assert.StartsWith("1|0|1|", _record);
        await rig.Refused(() => rig.Bridge.CubeRecordChannel(3, 1), 1104);
        await rig.Ok(() => rig.Bridge.CubeRecordAll(0));
    }

    [Fact]
    public async Task WrongPasswordEndsInAuthFailed()
    {
        await using var rig = await Rig.Start("CubeR1");
        await rig.Connect("CubeR1", "wrong", phase: 5);
        Assert.Equal(1201, rig.Error);
    }
}

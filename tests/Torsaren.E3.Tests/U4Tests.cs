/*
 * Tests the U4 dock adapter against a simulated device. It covers detection with login disabled, a
 * failed login, token renewal, dock outputs and their 4K owner rules, gain and audio, and quick
 * presets. Callbacks are swapped in to record what the bridge reports, and Rig.Until waits for
 * those values. Phases wraps the existing ConnectionCallback, so recording phases does not replace
 * Rig's own handling.
 */
using Xunit;

namespace Torsaren.E3.Tests;

public class U4Tests
{
    /// <summary>Records every connection phase the bridge reports, keeping Rig's own callback.</summary>
    private static List<ushort> Phases(Rig rig)
    {
        // The current callback is captured before it is replaced, so that the wrapper can still
        // forward to it.
        var phases = new List<ushort>(); var inner = rig.Bridge.ConnectionCallback;
        // The lock is needed because the callback can fire on another thread while the test reads
        // the list.
        rig.Bridge.ConnectionCallback = (c, a, ad, e, m) => { lock (phases) phases.Add(c); inner(c, a, ad, e, m); };
        return phases;
    }

    [Fact]
    public async Task AutoDetectsU4AndSkipsDisabledLogin()
    {
        await using var rig = await Rig.Start("U4", "--auth", "off");
        // Starting at 9 means the wait below passes only once the dock status has actually
        // reported 1.
        ushort disabled = 9;
        rig.Bridge.DockStatusCallback = (owner, gain, uptime, temperature, d) => disabled = d;
        await rig.Connect("Auto");
        await Rig.Until(() => disabled == 1);
        Assert.Equal("U4", rig.Adapter);
        Assert.False(rig.Authenticated);
    }

    [Fact]
    public async Task WrongPasswordEndsInAuthFailed()
    {
        await using var rig = await Rig.Start("U4");
        // Connect is told to expect phase 5 with the wrong password, and error 1201 is then read
        // from the rig.
        await rig.Connect("Auto", "wrong", phase: 5);
        Assert.Equal(1201, rig.Error);
    }

    [Fact]
    public async Task RenewsTokenBeforeNextCommand()
    {
        await using var rig = await Rig.Start("U4", "--token-seconds", "61");
        // Polling is set to 60 seconds, so the short delay below passes without a poll.
        rig.Bridge.SetPollingInterval(60);
        await rig.Connect("U4");
        await Rig.Until(() => rig.Bridge.PresetCount() == 3);
        // Phases is attached only after login, so it records just what the recall triggers; phase
        // 2 appearing is the renewal this test checks for.
        var phases = Phases(rig);
        // The 61 s token is within 60 s of expiry one second after login.
        await Task.Delay(1500);
        var r = await rig.Run(() => rig.Bridge.RecallPreset(2));
        Assert.Equal(1, r.Success);
        lock (phases) Assert.Contains((ushort)2, phases);
    }

    [Fact]
    public async Task DockOutputsGainFourKAndAudio()
    {
        await using var rig = await Rig.Start("U4");
        var resolution = new Dictionary<ushort, string>(); string gain = "";
        // Locked because the callback may run on a thread other than the test's.
        rig.Bridge.DockOutputCallback = (slot, name, c, cn, audio, res, actual, color, codec, port, s, ch) => { lock (resolution) resolution[slot] = res; };
        rig.Bridge.DockStatusCallback = (owner, g, uptime, temperature, d) => gain = g;
        await rig.Connect("U4");
        await Rig.Until(() => rig.Bridge.OutputCount() == 3 && rig.Bridge.FourKOwner() == "HDMI");
        // Only three outputs exist, so slot 4 is refused with 1101.
        Assert.Equal(1101, (await rig.Run(() => rig.Bridge.SelectDockOutput(4))).Error);
        rig.Bridge.SelectDockOutput(1);
        // With output 1 selected, applying resolution slot 2 is refused with 1102.
        Assert.Equal(1102, (await rig.Run(() => rig.Bridge.ApplyDockResolutionSlot(2, 1, ""))).Error);
        await rig.Ok(() => rig.Bridge.ApplyDockOutput("3840x2160p60", 0, "4:2:0"));
        // DP is not the 4K owner: choice 2 (3840x2160p60) is refused, choice 6 (1920x1080p50) applies.
        rig.Bridge.SelectDockOutput(3);
        Assert.Equal(1101, (await rig.Run(() => rig.Bridge.ApplyDockResolutionSlot(2, 1, ""))).Error);
        await rig.Ok(() => rig.Bridge.ApplyDockResolutionSlot(6, 1, "4:2:2"));
        rig.Bridge.SelectDockOutput(2);
        await rig.Ok(() => rig.Bridge.ApplyDockOutput("3840x2160p60", 1, "4:4:4"));
        // Slot 1 reads back empty even after its apply, while slots 3 and 2 hold the resolutions
        // set above.
        lock (resolution) Assert.Equal(("", "1920x1080p50", "3840x2160p60"), (resolution[1], resolution[3], resolution[2]));
        // A gain of 30 is refused and -6.5 is accepted, and DockStatusCallback reports it by the
        // time Ok returns.
        Assert.Equal(1101, (await rig.Run(() => rig.Bridge.SetDockGain("30"))).Error);
        await rig.Ok(() => rig.Bridge.SetDockGain("-6.5"));
        Assert.Equal("-6.5", gain);
        await rig.Ok(() => rig.Bridge.SetU4Audio("DP", 0));
        // Phases is attached only now, so phase 4 can only have come from the 4K handover.
        var phases = Phases(rig);
        var fourK = await rig.Run(() => rig.Bridge.SetDockFourK("dp"));
        // The result carries operation 24 and a success value of 1.
        Assert.Equal((24, 1), (fourK.Op, fourK.Success));
        Assert.Equal("DP", rig.Bridge.FourKOwner());
        // Handing 4K to DP resets output 2's resolution from 3840x2160p60 to auto.
        lock (resolution) Assert.Equal("auto", resolution[2]);
        lock (phases) Assert.Contains((ushort)4, phases);
    }

    [Fact]
    public async Task RecallsQuickPresetWithSlotStatus()
    {
        await using var rig = await Rig.Start("U4");
        // status is indexed by slot number, so 11 entries cover slots up to 10.
        var status = new string[11]; string source = "";
        rig.Bridge.DockPresetStatusCallback = (slot, s) => status[slot] = s;
        rig.Bridge.DecoderCallback = (id, name, url, online, type, res, fr, codec, br, sampling, ch, st, w) => source = id;
        await rig.Connect("U4");
        await Rig.Until(() => status[3] == "offline");
        Assert.Equal(("online", "online", ""), (status[1], status[2], status[4]));
        // Slot 4 has an empty status and recalling it is refused with 1101.
        Assert.Equal(1101, (await rig.Run(() => rig.Bridge.RecallQuickPreset(4))).Error);
        await rig.Ok(() => rig.Bridge.RecallQuickPreset(2));
        // The recall is confirmed only after DecoderCallback has reported the preset's source.
        Assert.Equal("CAM-B (Desk)", source);
    }
}

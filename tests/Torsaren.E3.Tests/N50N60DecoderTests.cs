/*
 * Tests an N50N60 session in both of its modes. Online connects in encode mode. Decode switches to
 * decode and waits for the reads that only decode mode brings, so output tests must call it first.
 * The remaining tests cover mode switching, decoder feedback, output readback, preset paging,
 * numbered Execute operations and the static readback rules in QsysOperations.Verify.
 */
using Torsaren.E3.Crestron.Core;
using Xunit;

namespace Torsaren.E3.Tests;

public class N50N60DecoderTests
{
    private static async Task<Rig> Online()
    {
        var rig = await Rig.Start("N50N60");
        await rig.Connect("N50N60");
        return rig;
    }

    /// <summary>Switches to decode and waits for the decode-mode reads.</summary>
    private static async Task Decode(Rig rig)
    {
        await rig.Ok(() => rig.Bridge.SetMode("decode"));
        // Decode mode is ready once five resolution choices, an hdcp value and two outputs have
        // been read.
        await Rig.Until(() => rig.Bridge.GetListCount("resolutionChoices") == 5 && rig.Bridge.GetMetric("outputAudio", "hdcp") != "" && rig.Bridge.GetListCount("outputs") == 2);
    }

    [Fact]
    public async Task ModeChangeReconnectsAndSwitchesThePoll()
    {
        await using var rig = await Rig.Start("N50N60");
        var b = rig.Bridge; ushort mode = 0; var phases = new List<ushort>();
        b.DeviceCallback = (model, host, fw, hw, serial, m, revision) => mode = m;
        var connection = b.ConnectionCallback;
        // The earlier callback still runs first, so whatever it tracks stays current. phases is
        // locked because callbacks may arrive on another thread.
        b.ConnectionCallback = (c, a, adapter, e, m) => { connection(c, a, adapter, e, m); lock (phases) phases.Add(c); };
        await rig.Connect("N50N60");
        // The device callback reports mode 1 in encode mode, where the decoder section reads as
        // JSON null.
        await Rig.Until(() => mode == 1 && b.GetMetric("encodingMode", "encode_mode") != "");
        Assert.Equal("null", b.GetSection("decoder"));
        // An unknown mode is refused with 1302.
        await rig.Refused(() => b.SetMode("sideways"), 1302);
        await Decode(rig);
        Assert.Equal((ushort)2, mode);
        // Phase 4 must appear among the phases recorded during the switch.
        lock (phases) Assert.Contains((ushort)4, phases);
        Assert.Equal("playing", b.GetMetric("decoder", "status"));
        await rig.Ok(() => b.SetMode("encode"));
        // Right after the encode switch succeeds, mode is 1 and the connection is back at phase 3.
        Assert.Equal((1, 3), (mode, rig.Connection));
    }

    [Fact]
    public async Task DecoderFeedbackCarriesTheDevicesValues()
    {
        await using var rig = await Online();
        var b = rig.Bridge; string[] decoder = null;
        b.DecoderCallback = (id, name, url, online, type, res, fps, codec, kbps, hz, ch, status, warning) =>
            decoder = new[] { id, name, url, online + "", type, res, fps, codec, kbps + "", hz + "", ch + "", status, warning };
        await Decode(rig);
        Assert.Equal(new[] { "cam-1", "STUDIO (CAM-1)", "ndi://STUDIO (CAM-1)", "1", "NDI HB", "1920x1080", "59.94", "SpeedHQ", "62000", "48000", "2", "playing", "" }, decoder);
        var keys = new[] { "Name", "Ip", "Protocol", "Resolution", "FrameRate", "BitrateKbps", "AudioSampleRate", "AudioChannels", "AudioCodec", "ColorFormat", "ColorDepth", "ColorSpace", "AspectRatio", "Online", "Warning" };
        Assert.Equal(new[] { "STUDIO (CAM-1)", "127.0.0.1", "NDI HB", "1920x1080", "59.94", "62000", "48000", "2", "PCM", "4:2:2", "8", "BT.709", "16:9", "1", "" },
            keys.Select(k => b.GetFeedback("Decode" + k)));
        Assert.Equal("0", b.GetFeedback("OutputGain"));
        // Switching to the slides stream sets the warning to Source offline in both the callback
        // and the feedback.
        await rig.Ok(() => b.Execute(32, "{\"stream_id\":\"slides\"}"));
        Assert.Equal(("Source offline", "Source offline"), (decoder[12], b.GetFeedback("DecodeWarning")));
    }

    [Fact]
    public async Task OutputWritesAreConfirmedByReadback()
    {
        await using var rig = await Online();
        var b = rig.Bridge;
        // Line mapping writes are refused with 1101 while the device is still in encode mode.
        await rig.Refused(() => b.SetLineMapping(2, 1), 1101);
        await Decode(rig);
        foreach (Action write in new Action[] { () => b.SetN60OutputField("hdcp", "1"), () => b.SetHdmiMapping(2, 1, 3, 4, 5, 6, 7, 8), () => b.SetLineMapping(4, 3),
            () => b.SetResolution("HDMI", "1080p50"), () => b.SetSelectedResolution("SDI", 2), () => b.SetOutputGain(46) })
            await rig.Ok(write);
        // The first mapping argument becomes the source channel of entry 0: 2 for HDMI and 4 for
        // line out.
        Assert.Equal(("1", "2", "4"), (b.GetMetric("outputAudio", "hdcp"), b.GetMetric("outputAudio", "hdmi_channels_mapping.0.source_channel"), b.GetMetric("outputAudio", "line_out_channels_mapping.0.source_channel")));
        // Choice 2 of the SDI list reads back as 2160p30.
        Assert.Equal(("1080p50", "2160p30", "6"), (b.GetListField("outputs", 1, "resolution"), b.GetListField("outputs", 2, "resolution"), b.GetFeedback("OutputGain")));
        // Only five resolution choices exist, so choice 6 is refused.
        await rig.Refused(() => b.SetSelectedResolution("HDMI", 6), 1101);
        await rig.Refused(() => b.SetResolution("HDMI", "480i"), 1302);
        // A fractional gain is refused, while a whole negative value is written and read back
        // unchanged.
        await rig.Refused(() => b.SetExactOutputGain("12.5"), 1101);
        await rig.Ok(() => b.SetExactOutputGain("-3"));
        Assert.Equal("-3", b.GetFeedback("OutputGain"));
    }

    [Fact]
    public async Task PresetsRecallByPagePinAndStep()
    {
        await using var rig = await Online();
        var b = rig.Bridge; (int Page, int Pages, int Count, int Active) page = default; var pending = new List<(ushort, ushort)>();
        b.PresetPageCallback = (p, pages, count, active, valid, name) => page = (p, pages, count, active);
        b.PresetPendingCallback = (id, on) => { lock (pending) pending.Add((id, on)); };
        await rig.Ok(() => b.Execute(18, "{}"));
        Assert.Equal((1, 10, 4, 1), page);
        b.SetPresetPage(2);
        await rig.Ok(() => b.RecallQuickPreset(2));
        // Quick slot 2 on page 2 recalls preset 12.
        Assert.Equal((2, 12), (page.Page, page.Active));
        lock (pending) Assert.Equal(((ushort)0, (ushort)0), pending[^1]);
        // Pending is raised for preset 12, and the last pending report clears it to (0, 0).
        Assert.Contains(((ushort)12, (ushort)1), pending);
        await rig.Refused(() => b.RecallQuickPreset(5), 1101);
        // Next wraps from preset 12 to 1, and Previous wraps back to 12.
        await rig.Ok(b.NextPreset);
        Assert.Equal(1, page.Active);
        await rig.Ok(b.PreviousPreset);
        Assert.Equal(12, page.Active);
        await rig.Ok(() => b.RecallPresetPin(3));
        // Pin 3 recalls preset 3, which puts slides into the decoder window.
        Assert.Equal((3, "slides"), (page.Active, b.GetMetric("decoder", "window.source.id")));
    }

    [Fact]
    public async Task GenericOperationsAndTheirCallbacks()
    {
        await using var rig = await Online();
        var b = rig.Bridge; (int, int) tally = default; (int, int, int, string) record = default; (int, int, int, int, int) system = default;
        b.TallyCallback = (p, v) => tally = (p, v);
        b.RecordCallback = (on, ready, free, status) => record = (on, ready, free, status);
        b.SystemCallback = (cpu, mem, disk, temp, maintenance) => system = (cpu, mem, disk, temp, maintenance);
        async Task Run(ushort op, string args = "{}") => await rig.Ok(() => b.Execute(op, args));
        async Task Restarted() { await Rig.Until(() => rig.Connection != 3); await Rig.Until(() => rig.Connection == 3); }
        await Run(20, "{\"id\":20,\"name\":\"Lectern\"}");
        // Op 20 adds preset 20, named Lectern, as the fifth preset.
        Assert.Equal(("5", "Lectern"), (b.PresetCount() + "", b.PresetNameAt(5)));
        await Run(31, "{\"id\":20}");
        await rig.Refused(() => b.Execute(31, "{\"id\":20}"), 1302);
        await Run(32, "{\"stream_id\":\"cam-2\"}");
        await Run(14, "{\"pgm\":1}");
        await Run(16);
        await Run(8);
        // After ops 32, 14, 16 and 8, the decoder shows CAM-2, and the tally, record and system
        // callbacks hold the values the device sent.
        Assert.Equal(("STUDIO (CAM-2)", (1, 0), (1, 1, 51200, "recording"), (35, 41, 13, 47, 0)), (b.GetFeedback("DecodeName"), tally, record, system));
        await Run(27);
        await Run(12, "{\"enable\":true}");
        // After ops 27 and 12, recording is off and the maintenance flag is 1.
        Assert.Equal((0, 1), (record.Item1, system.Item5));
        await Run(10, "{\"mtu\":9000}");
        Assert.Equal("9000", b.GetMetric("network", "mtu"));
        await Run(47);
        await Restarted();
        await Run(48);
        await Restarted();
        await Run(9); await Run(11); await Run(18);
        // After the restarts and ops 9, 11 and 18, the MTU is back at 1500, maintenance is off and
        // four presets remain.
        Assert.Equal(("1500", 0, 4), (b.GetMetric("network", "mtu"), system.Item5, (int)b.PresetCount()));
    }

    [Fact]
    public void OutputVerificationRulesHoldForEveryReadbackShape()
    {
        // Each check parses the arguments and the readback, then verifies them against a new
        // CanonicalState.
        bool V(DeviceOperation op, string args, string readback) => QsysOperations.Verify(op, JsonValue.Parse(args), JsonValue.Parse(readback), new CanonicalState());
        const string hdmi = "{\"id\":\"HDMI\",\"resolution\":\"1080p50\"}";
        Assert.True(V(DeviceOperation.SetOutputResolution, hdmi, "{\"outputs\":[{\"id\":\"SDI\",\"resolution\":\"auto\"}," + hdmi + "]}"));
        // In a bare array, 1080p50 belongs to SDI, so the HDMI write is not confirmed.
        Assert.False(V(DeviceOperation.SetOutputResolution, hdmi, "[{\"id\":\"HDMI\",\"resolution\":\"auto\"},{\"id\":\"SDI\",\"resolution\":\"1080p50\"}]"));
        Assert.False(V(DeviceOperation.SetOutputResolution, hdmi, "[]"));
        const string n6 = "{\"enable\":true,\"mute\":true,\"samplerate\":48000,\"channels\":2,\"gain\":0}";
        // Audio arguments need only match the fields they carry, so a gain of 3 against a readback
        // gain of 0 fails.
        Assert.True(V(DeviceOperation.SetOutputAudio, "{\"mute\":true,\"samplerate\":48000}", n6));
        Assert.False(V(DeviceOperation.SetOutputAudio, "{\"gain\":3}", n6));
        // Gain matches the string -6.0 under windows, but not a window object and not an empty
        // readback.
        Assert.True(V(DeviceOperation.SetOutputGain, "{\"gain\":-6}", "{\"windows\":[{\"gain\":\"-6.0\"}]}"));
        Assert.False(V(DeviceOperation.SetOutputGain, "{\"gain\":-6}", "{\"window\":{\"output_audio_gain\":0,\"gain\":-6}}"));
        Assert.False(V(DeviceOperation.SetOutputGain, "{\"gain\":-6}", "{}"));
    }
}

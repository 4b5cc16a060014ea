/*
 * Exercises the N50N60 encoder adapter against a simulated device started through Rig. It covers
 * auto-detection, the sections and identity the adapter reads, the feedback it derives and later
 * blanks, and writes that are checked by reading back the value afterwards. Each test connects
 * first and then waits with Rig.Until, because polling fills the bridge only after Connect
 * returns. Writes are awaited through rig.Ok or rig.Refused, which take a bridge call and its
 * expected outcome.
 */
using Xunit;

namespace Torsaren.E3.Tests;

public class N50N60EncoderTests
{
    [Fact]
    public async Task AutoDetectsAndReadsSectionsAndIdentity()
    {
        // Two rigs of the same model: this one passes --serial none, and the second uses the
        // defaults and has its identity checked separately at the end.
        await using var rig = await Rig.Start("N50N60", "--serial", "none");
        await using var withSerial = await Rig.Start("N50N60");
        await rig.Connect("Auto");
        await withSerial.Connect("Auto");
        var b = rig.Bridge;
        // Lists and metrics arrive asynchronously, so nothing is asserted until two streams, a
        // serial number and an uptime are all present.
        await Rig.Until(() => b.GetListCount("streams") == 2 && b.GetMetric("identity", "serial_number") != "" && b.GetMetric("deviceRuntime", "uptime") != "");
        Assert.Equal("N50N60", rig.Adapter);
        Assert.Equal("hb_net", b.GetMetric("encodingMode", "encode_mode"));
        Assert.Contains("\"channel_name\":\"HB-1\"", b.GetSection("hb"));
        // Index 2 names the second of the two counted streams, so list accessors count from 1.
        Assert.Equal("Backup SRT", b.GetListField("streams", 2, "name"));
        // Metric names are dotted paths, and links.0 addresses the first link with a 0-based
        // index, unlike the list accessors.
        Assert.Equal(("N60-0815-2231", "eth0"), (b.GetMetric("identity", "serial_number"), b.GetMetric("identity", "links.0.name")));
        await Rig.Until(() => withSerial.Bridge.GetMetric("identity", "links.0.name") == "eth0");
        Assert.Equal("", withSerial.Bridge.GetMetric("identity", "serial_available"));
    }

    [Fact]
    public async Task FeedbackAndItsSuppression()
    {
        await using var rig = await Rig.Start("N50N60");
        await rig.Connect("Auto");
        // The encoder tuple keeps four of the callback's ten arguments and is compared whole at
        // the end.
        var b = rig.Bridge; (int Signal, string Source, int Connections, string Status) encoder = default;
        b.EncoderCallback = (signal, source, res, fps, codec, kbps, hb, hx, connections, status) => encoder = (signal, source, connections, status);
        string F(string name) => b.GetFeedback(name);
        // An empty string means no value yet, so the wait covers feedback from the network,
        // runtime, HX and HB audio data.
        await Rig.Until(() => F("netConnections") == "3" && F("uptimeSeconds") != "" && F("hxCodec") != "" && F("hbAudioCodec") != "");
        Assert.Equal(("1", "1920x1080", "hdmi"), (F("InputSignal"), F("inputResolution"), F("inputSource")));
        Assert.Equal(("HB-1", "120000000", "2", "SpeedHQ", "PCM"), (F("hbChannel"), F("hbBitrateBps"), F("hbConnections"), F("hbCodec"), F("hbAudioCodec")));
        // hxBitrateBps is expected to be empty even though hxCodec has a value.
        Assert.Equal(("H.264", "", "H.264"), (F("hxCodec"), F("hxBitrateBps"), F("netCodec")));
        Assert.Equal(("hdmi", "0", "48000"), (F("inputAudioSource"), F("inputAudioGain"), F("inputAudioSampleRate")));
        Assert.Equal(("50", "45", "54"), (F("cpuPercent"), F("memoryPercent"), F("temperature")));
        // Operation 58 with enable false blanks hbBitrateBps while hbCodec keeps its value, as the
        // next assert checks.
        await rig.Ok(() => b.Execute(58, "{\"enable\":false}"));
        Assert.Equal(("", "SpeedHQ"), (F("hbBitrateBps"), F("hbCodec")));
        // Switching the video input to sdi sets the signal to 0 and blanks both the resolution and
        // the network connection count.
        await rig.Ok(() => b.SelectVideoInput("sdi"));
        Assert.Equal(("0", "", ""), (F("inputSignal"), F("inputResolution"), F("netConnections")));
        // The callback reports asynchronously, so the test waits for it; the source comes back as
        // SDI, although it was written as sdi.
        await Rig.Until(() => encoder == (0, "SDI", 0, "idle"));
    }

    [Fact]
    public async Task WritesConfirmedByReadbackAndBridgeRefusals()
    {
        await using var rig = await Rig.Start("N50N60");
        var b = rig.Bridge;
        // Before Connect the bridge refuses this write with error 1102.
        await rig.Refused(() => b.SetNetField("gop_length", "30"), 1102);
        await rig.Connect("Auto");
        await Rig.Until(() => b.GetListCount("audioEncoders") == 2 && b.GetListCount("streams") == 2);
        // Each write is awaited in turn, so they run strictly in order and each must succeed
        // before the next one starts.
        foreach (Action write in new Action[] { () => b.SetEncodingMode("hx_net"), () => b.SetNdiIdentity(0, "Stage", "studio", "udp"),
            () => b.SetNdiIdentity(1, "Stage HX", "studio", "tcp"), () => b.SetN60VideoField(1, "mode_version", "2"), () => b.SetNdiQuality(0, "100000"),
            () => b.SetNetField("control_rate", "VBR"), () => b.SelectVideoInput("sdi"), () => b.SetAudioInput("line", 46),
            () => b.SetSelectedAudioEncoder(2, 43, "192"), () => b.SetSelectedStream(2, 1), () => b.SetDeviceName("Stage-Encoder") })
            await rig.Ok(write);
        // Setting mode_version to 2 on video index 1 reads back as hxCodec H.265, and
        // SetAudioInput's 46 reads back as an input gain of 6.
        Assert.Equal(("hx_net", "Stage", "Stage HX", "H.265", "100000", "VBR", "sdi", "6"), (b.GetFeedback("encodingMode"), b.GetFeedback("hbChannel"),
            b.GetFeedback("hxChannel"), b.GetFeedback("hxCodec"), b.GetFeedback("hbTargetBitrate"), b.GetMetric("net", "control_rate"), b.GetFeedback("inputSource"), b.GetFeedback("inputAudioGain")));
        Assert.Equal(("192", "true"), (b.GetListField("audioEncoders", 2, "bitrate"), b.GetListField("streams", 2, "enable")));
        // All three are rejected with 1101: mode_version on index 0, a fractional gop_length, and
        // stream index 9 when only two streams exist.
        foreach (Action refused in new Action[] { () => b.SetN60VideoField(0, "mode_version", "2"), () => b.SetNetField("gop_length", "2.5"), () => b.SetSelectedStream(9, 1) })
            await rig.Refused(refused, 1101);
    }
}

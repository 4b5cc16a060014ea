/*
 * Tests the E3 session through the runtime bridge. It covers connecting, the published snapshot,
 * and panel reads that resolve paths against the selected channel and bank. It also checks that
 * commands succeed only once the device reads back the change, and that bad values are refused.
 * Further tests cover HTTPS certificate rules, a second bridge attached under the same key,
 * lifecycle calls and the JsonValue parser.
 */
using Torsaren.E3.Crestron.Core;
using Torsaren.E3.Crestron.Runtime;
using Xunit;

namespace Torsaren.E3.Tests;

public class E3SessionTests
{
    /// <summary>
    /// Online is connection phase 3 and Invalid is error 1101, as the bridge reports them.
    /// </summary>
    private const ushort Online = 3, Invalid = 1101;

    [Fact]
    public async Task ConnectsPublishesRedactedSnapshotAndRefusesBadSettings()
    {
        await using var rig = await Rig.Start("E3");
        int states = 0;
        rig.Bridge.E3StateCallback = _ => states++;
        await rig.Connect("E3");
        await Rig.Until(() => rig.Bridge.E3Text("channels.uvc.record.status") == "false" && rig.Bridge.E3Text("recordSettings.format") == "mp4");
        Assert.True(rig.Authenticated && states > 0);
        var snapshot = JsonValue.Parse(rig.Bridge.E3Snapshot());
        Assert.Equal("E3", snapshot.Get("info").Get("version").Get("product").AsString(""));
        // The serial number is masked with four asterisks.
        Assert.Equal("****", snapshot.Get("info").Get("version").Get("serialNumber").AsString(""));
        Assert.Equal("E3-STUDIO", snapshot.Get("hostname").AsString(""));
        Assert.True(snapshot.Get("active").Get("hdmi").BooleanValue);
        Assert.Equal(4096, snapshot.Get("channels").Get("hdmi").Get("video").Get("main").Get("bitrate").AsInt(0));
        Assert.Equal(2, snapshot.Get("channels").Get("sdi").Get("streams").ArrayValue.Count);
        Assert.DoesNotContain("secret", rig.Bridge.E3Snapshot());
        Assert.DoesNotContain("USB-SN", rig.Bridge.E3Storage());

        await using var wrong = await Rig.Start("E3");
        await wrong.Connect("E3", password: "nope", phase: (ushort)ConnectionPhase.AuthFailed);
        Assert.False(wrong.Authenticated);

        await using var path = await Rig.Start("E3");
        // An endpoint with a path is refused as Invalid at configure time, and a later Connect
        // stays Idle.
        path.Bridge.Configure(path.Device.Endpoint + "/api", "admin", "admin", "en", 0, 0, "E3");
        Assert.Equal(Invalid, path.Error);
        path.Bridge.Connect();
        await Task.Delay(300);
        Assert.Equal((ushort)ConnectionPhase.Idle, path.Connection);
    }

    [Fact]
    public async Task PanelReadsResolveSelectionPagesAndRows()
    {
        await using var rig = await Rig.Start("E3");
        await rig.Connect("E3");
        var b = rig.Bridge;
        await Rig.Until(() => b.E3StreamCount() == 2 && b.E3Text("channel.video.bank.codec") == "H264" && b.E3Text("mix.layout").Length > 0);
        // Bank paths resolve against the selected channel and bank. Channel 1 with bank 1 gives
        // 4096, and selecting bank 2 gives 1024.
        Assert.Equal(4096, b.E3Word("channel.video.bank.bitrate"));
        b.E3Select(1, 2);
        Assert.Equal(1024, b.E3Word("channel.video.bank.bitrate"));
        Assert.Equal(1, b.E3Bit("active.hdmi"));
        // E3Valid reports 1 for a path the snapshot holds and 0 for one it lacks.
        Assert.Equal(1, b.E3Valid("channel.input.width"));
        Assert.Equal(0, b.E3Valid("channel.input.missing"));
        Assert.Equal("HDMI | locked | 1920x1080p30 | audio embedded / 48000 Hz", b.E3Input(1));
        Assert.Equal(1, b.E3Active(1));
        Assert.Equal(0, b.E3Active(2));
        Assert.Contains("picture-in-picture", b.E3Mix());
        Assert.Equal(1, b.E3StorageReady());
        Assert.Equal(0, b.E3AnyRecording());
        Assert.Equal("Program RTMP", b.E3StreamText(1, "name"));
        Assert.Equal(1, b.E3StreamPresent(2));
        Assert.Equal(0, b.E3StreamPresent(3));
        Assert.Equal(0, b.E3StreamEnabled(1));
        // Asking for page 3 and then stepping on both leave page 1 of 1, since both streams fit on
        // one page.
        b.E3Page(3);
        b.E3StepPage(1);
        Assert.Equal(1, b.E3Pages());
        Assert.Equal(1, b.E3CurrentPage());
        // Channel 2 is the sdi channel, and its first stream is sdi-rtmp.
        b.E3Select(2, 1);
        Assert.Equal("sdi-rtmp", b.E3StreamText(1, "id"));
        // There is no channel 5, so recording on it is refused.
        b.E3Select(5, 1);
        var refused = await rig.Run(() => b.E3Record(1));
        Assert.Equal(Invalid, refused.Error);
    }

    [Fact]
    public async Task CommandsReportSuccessOnlyAfterReadbackAndRefuseBadValues()
    {
        await using var rig = await Rig.Start("E3");
        await rig.Connect("E3");
        var b = rig.Bridge;
        await Rig.Until(() => b.E3StreamCount() == 2);

        // With VBR, the 8000 written as the bitrate reads back as maxBitrate.
        await rig.Ok(() => b.E3ApplyVideo("H265", "VBR", "8000", "1280", "720", "25", 50));
        await Rig.Until(() => b.E3Text("channel.video.bank.codec") == "H265");
        Assert.Equal(8000, b.E3Word("channel.video.bank.maxBitrate"));
        // A bitrate of 8k is not a number and is refused.
        await rig.Refused(() => b.E3ApplyVideo("H264", "CBR", "8k", "1280", "720", "25", 50), Invalid);
        b.E3Select(2, 1);
        // The sdi channel refuses 3840x2160 at 30 fps.
        await rig.Refused(() => b.E3ApplyVideo("H264", "CBR", "8000", "3840", "2160", "30", 50), Invalid);
        b.E3Select(1, 1);

        await rig.Ok(() => b.E3Stream(1, 1));
        await Rig.Until(() => b.E3StreamEnabled(1) == 1);
        await rig.Ok(() => b.E3Stream(1, 0));
        // Only two streams exist, so row 4 is refused.
        await rig.Refused(() => b.E3Stream(4, 1), Invalid);

        await rig.Ok(() => b.E3Record(1));
        await Rig.Until(() => b.E3AnyRecording() == 1);
        await rig.Ok(() => b.E3Record(0));

        await rig.Ok(() => b.E3ApplyRecordSettings("mov", "CAM", "time-loop", 30));
        // A limit of 30 reads back as limit_time 1800, that is 30 × 60.
        await Rig.Until(() => b.E3Word("recordSettings.limit_time") == 1800);
        await rig.Refused(() => b.E3ApplyRecordSettings("avi", "CAM", "none", 0), Invalid);

        await rig.Ok(() => b.E3Rename("Studio-B"));
        await Rig.Until(() => b.E3Text("hostname") == "Studio-B");
        // A 64-character name is refused.
        await rig.Refused(() => b.E3Rename(new string('x', 64)), Invalid);

        b.E3RequestMode("dual");
        await rig.Ok(b.E3Confirm);
        await Rig.Until(() => b.E3Text("mode") == "dual");
        b.E3RequestMode("hdmi");
        await rig.Ok(b.E3Confirm);
        b.E3RequestMode("sdi");
        // Cancel drops the pending sdi request, so the next confirm has nothing to act on.
        b.E3Cancel();
        await rig.Refused(b.E3Confirm, Invalid);

        b.E3RequestReboot();
        // Confirming the reboot reports op 47 as a success. The connection then drops and comes
        // back online and authenticated.
        var reboot = await rig.Run(b.E3Confirm);
        Assert.Equal((47, 1), (reboot.Op, reboot.Success));
        await Rig.Until(() => rig.Connection != Online);
        await Rig.Until(() => rig.Connection == Online && rig.Authenticated);
    }

    [Fact]
    public async Task StorageThatIsNotReadyRefusesRecording()
    {
        await using var rig = await Rig.Start("E3", "--storage", "none");
        await rig.Connect("E3");
        var r = await rig.Run(() => rig.Bridge.E3Record(1));
        Assert.Equal(Invalid, r.Error);
    }

    [Fact]
    public async Task HttpsNeedsSelfSignedAllowed()
    {
        await using var rig = await Rig.Start("E3", "--https");
        await rig.Connect("E3", https: true, selfSigned: true);
        Assert.True(rig.Authenticated);

        await using var strict = await Rig.Start("E3", "--https");
        // The same HTTPS device, with self-signed certificates not allowed, ends Offline without
        // authenticating.
        strict.Bridge.Configure(strict.Device.Endpoint, "admin", "admin", "en", 1, 0, "E3");
        strict.Bridge.Connect();
        await Rig.Until(() => strict.Connection == (ushort)ConnectionPhase.Offline);
        Assert.False(strict.Authenticated);
    }

    [Fact]
    public async Task SecondBridgeSharesSessionAndConflictingSettingsAreRefused()
    {
        await using var rig = await Rig.Start("E3");
        // A unique key keeps this shared session apart from other tests.
        string key = "shared-" + Guid.NewGuid().ToString("N");
        rig.Bridge.Attach(key);
        await rig.Connect("E3");
        await Rig.Until(() => rig.Bridge.E3Text("hostname") == "E3-STUDIO");
        using var second = new E3RuntimeBridge();
        ushort connection = 0, error = 0;
        second.ConnectionCallback = (c, a, adapter, e, m) => { connection = c; error = e; };
        // Attaching to a live session reports Online at once and shares its data. Settings that
        // differ from the session's are refused with SessionConflict.
        second.Attach(key);
        Assert.Equal(Online, connection);
        Assert.Equal("E3-STUDIO", second.E3Text("hostname"));
        second.Configure("127.0.0.1:1", "admin", "admin", "en", 0, 0, "E3");
        Assert.Equal((ushort)CanonicalError.SessionConflict, error);
    }

    [Fact]
    public async Task LifecycleCallsAndExecuteChecks()
    {
        await using var rig = await Rig.Start("E3");
        await rig.Connect("E3");
        var b = rig.Bridge;
        // An unknown op is Unsupported. Arguments that are not a JSON object, or that do not
        // parse, are Invalid.
        Assert.Equal((ushort)CanonicalError.Unsupported, (await rig.Run(() => b.Execute(999, "{}"))).Error);
        Assert.Equal(Invalid, (await rig.Run(() => b.Execute(1, "[1]"))).Error);
        Assert.Equal(Invalid, (await rig.Run(() => b.Execute(1, "{"))).Error);

        // At 2 s the poll reads the uptime twice within 7 s; the 5 s default would read it once.
        var uptimes = new HashSet<string>();
        b.SetPollingInterval(2);
        await Rig.Until(() => { uptimes.Add(b.E3Text("info.persisTime.uptime")); return uptimes.Count > 2; }, 7000);

        // A rename still in flight when Disconnect runs completes with Offline.
        var pending = await rig.Run(() => { b.E3Rename("Lost"); b.Disconnect(); });
        Assert.Equal((ushort)CanonicalError.Offline, pending.Error);
        Assert.Equal((ushort)ConnectionPhase.Offline, rig.Connection);

        b.Dispose();
        // After Dispose, every Execute reports Offline.
        Assert.Equal((ushort)CanonicalError.Offline, (await rig.Run(() => b.Execute(1, "{}"))).Error);
    }

    [Fact]
    public void JsonValueRules()
    {
        var v = JsonValue.Parse("{\"a\":[1,2.5,\"3\"],\"b\":null,\"t\":true}");
        // Parsing and then printing round-trips compact JSON unchanged.
        Assert.Equal("{\"a\":[1,2.5,\"3\"],\"b\":null,\"t\":true}", v.ToString());
        Assert.Equal(JsonKind.Missing, v.Get("b").Kind);
        Assert.Equal(JsonKind.Null, v.Get("absent").Get("deeper").Kind);
        // AsInt reads the string "3" as 3 and the number 2.5 as 2.
        Assert.Equal(3, v.Get("a").ArrayValue[2].AsInt(0));
        Assert.Equal(2, v.Get("a").ArrayValue[1].AsInt(0));
        // AsString renders true as text and falls back to the default for a null member.
        // ArrayValue on a non-array is empty.
        Assert.Equal("true", v.Get("t").AsString(""));
        Assert.Equal("x", v.Get("b").AsString("x"));
        Assert.Empty(v.Get("t").ArrayValue);
        // A missing value and content after the first value both throw FormatException.
        Assert.Throws<FormatException>(() => JsonValue.Parse("{\"a\":}"));
        Assert.Throws<FormatException>(() => JsonValue.Parse("[1] 2"));
    }
}

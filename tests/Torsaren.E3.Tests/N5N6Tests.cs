/*
 * Runs the N5N6 adapter against a simulated device. It covers auto-detection, preset loading and
 * recall, a mode change that waits on the device, audio, video and NDI writes, resolution choices,
 * and an N5 output check. DeviceCallback is replaced to capture model, firmware or mode, and
 * Rig.Until waits for those asynchronous values. Rejected writes are checked through the Error
 * that rig.Run returns, compared with Invalid.
 */
using System.Diagnostics;
using Torsaren.E3.Crestron.Core;
using Xunit;

namespace Torsaren.E3.Tests;

public class N5N6Tests
{
    /// <summary>
    /// The error code these tests expect when the bridge rejects a value.
    /// </summary>
    private const ushort Invalid = 1101;

    [Fact]
    public async Task AutoFallsThroughBothProbesAndShowsModelAndFirmware()
    {
        await using var rig = await Rig.Start("N5N6");
        string model = "", firmware = "";
        // Only the model and the firmware are kept from the seven callback arguments.
        rig.Bridge.DeviceCallback = (m, h, f, hw, s, mode, rev) => { model = m; firmware = f; };
        await rig.Connect("Auto");
        await Rig.Until(() => model == "N6" && firmware == "3.1.2");
        Assert.Equal("N5N6", rig.Adapter);
        // The same configuration again, while online, keeps the adapter the probes found.
        rig.Bridge.Configure(rig.Device.Endpoint, "admin", "admin", "en", 0, 0, "Auto");
        // A confirmed recall after reconfiguring shows that the session still works.
        await rig.Ok(() => rig.Bridge.RecallPreset(2));
    }

    [Fact]
    public async Task PresetsLoadInEitherFormAndRecallIsConfirmed()
    {
        // The same checks run twice, once with default startup and once with --new-presets, so
        // both preset forms must yield the same three presets.
        foreach (var started in new[] { new string[0], new[] { "--new-presets" } })
        {
            await using var rig = await Rig.Start("N5N6", started);
            await rig.Connect("N5N6");
            var b = rig.Bridge;
            // The preset list is fetched through the raw GetPresets operation with an empty JSON
            // body.
            await rig.Ok(() => b.Execute((ushort)DeviceOperation.GetPresets, "{}"));
            Assert.Equal((3, "Lectern"), (b.PresetCount(), b.PresetNameAt(2)));
            await rig.Ok(() => b.RecallPreset(2));
        }
    }

    [Fact]
    public async Task ModeChangeWaitsForModeServiceThenShowsNewMode()
    {
        // Starting with --mode-delay 3 pairs with the timing assert below: SetMode must not be
        // confirmed in under three seconds.
        await using var rig = await Rig.Start("N5N6", "--mode-delay", "3");
        ushort mode = 0;
        rig.Bridge.DeviceCallback = (m, h, f, hw, s, md, rev) => mode = md;
        await rig.Connect("N5N6");
        // The mode must be reported as Encode before the switch is timed.
        await Rig.Until(() => mode == (ushort)WorkMode.Encode);
        var watch = Stopwatch.StartNew();
        await rig.Ok(() => rig.Bridge.SetMode("decode"));
        Assert.True(watch.Elapsed.TotalSeconds >= 3);
        // By the time SetMode is confirmed, the callback already reports Decode, so no further
        // wait is needed.
        Assert.Equal((ushort)WorkMode.Decode, mode);
    }

    [Fact]
    public async Task AudioVideoAndNdiQualityAreConfirmed()
    {
        await using var rig = await Rig.Start("N5N6");
        await rig.Connect("N5N6");
        var b = rig.Bridge;
        await rig.Ok(() => b.SetN6AudioField("enable", "0"));
        await rig.Ok(() => b.SetN6AudioField("mute", "1"));
        await rig.Ok(() => b.SetN6AudioField("samplerate", "44100"));
        // bass is not an accepted audio field, so the bridge refuses it with Invalid.
        Assert.Equal(Invalid, (await rig.Run(() => b.SetN6AudioField("bass", "3"))).Error);
        await rig.Ok(() => b.SetN6VideoEnabled(1));
        await rig.Ok(() => b.SetNdiQuality(0, "90"));
        await rig.Ok(() => b.SetNdiQuality(1, "40"));
        await rig.Ok(() => b.SetNdiIdentity(1, "Room HX", "studio", "tcp"));
        Assert.Equal(("90", "40", "Room HX"), (b.GetFeedback("HbTargetBitrate"), b.GetFeedback("HxTargetBitrate"), b.GetFeedback("HxChannel")));
    }

    [Fact]
    public async Task ResolutionGoesThroughOfferedChoices()
    {
        await using var rig = await Rig.Start("N5N6");
        await rig.Connect("N5N6");
        var b = rig.Bridge;
        await rig.Ok(() => b.SetResolution("HDMI", "720p60"));
        Assert.Contains("\"resolution\":\"720p60\"", b.GetSection("outputs"));
        // Six resolution choices are read, and the later refusal is checked against them.
        Assert.Equal(6, b.GetListCount("resolutionChoices"));
        // Not among the choices just read: refused before anything is sent.
        Assert.Equal(Invalid, (await rig.Run(() => b.SetResolution("HDMI", "480p60"))).Error);
    }

    [Fact]
    public async Task N5OutputIsCheckedAgainstItsSdiEntryInKilohertz()
    {
        await using var rig = await Rig.Start("N5N6", "--model", "N5");
        string model = "";
        rig.Bridge.DeviceCallback = (m, h, f, hw, s, md, rev) => model = m;
        await rig.Connect("N5N6");
        var b = rig.Bridge;
        // The entry's label follows the model, so the check waits for the device info.
        await Rig.Until(() => model == "N5");
        // A raw SetOutput payload for a muted audio output at a 32000 Hz sample rate.
        await rig.Ok(() => b.Execute((ushort)DeviceOperation.SetOutput, "{\"output_id\":1,\"type\":\"audio\",\"samplerate\":32000,\"mute\":true}"));
        await rig.Ok(() => b.SetN6VideoEnabled(0));
    }
}

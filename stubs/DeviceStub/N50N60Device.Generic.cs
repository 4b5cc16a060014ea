// Device stand-in: the N50/N60 encoder-decoder, decoder and generic side (no hardware here).
using System.Text.Json.Nodes;

namespace Torsaren.DeviceStub;

/// <summary>
/// Stands in for the N50/N60 decoder and generic API: work-mode change, NDI sources the decoder
/// can show, decoder status with its window and output gain, presets (ids 1..100), outputs with
/// audio mappings and resolution choices, tally, recording, network, maintenance, system figures,
/// reboot and factory reset. A mode or network change, a reboot or a reset drops the API for a few
/// seconds, as the unit's restart would. A refused value throws ArgumentException.
/// </summary>
public sealed partial class N50N60Device
{
    private JsonObject _g = Defaults();

    private static JsonObject Defaults() => new()
    {
        ["sources"] = new JsonArray(Source("cam-1", "STUDIO (CAM-1)", "NDI HB", "1920x1080", 59.94, "SpeedHQ", 62000, true),
            Source("cam-2", "STUDIO (CAM-2)", "NDI HX", "3840x2160", 30, "H.265", 12000, true),
            Source("slides", "LECTERN (SLIDES)", "NDI HX", "1920x1080", 60, "H.264", 6000, false)),
        ["source"] = "cam-1", ["preset"] = 1, ["gain"] = 0,
        ["presets"] = new JsonArray(Preset(1, "Camera 1", "cam-1"), Preset(2, "Camera 2", "cam-2"), Preset(3, "Slides", "slides"), Preset(12, "Wide", "cam-2")),
        ["outputs"] = new JsonArray(new JsonObject { ["id"] = "HDMI", ["type"] = "hdmi", ["connected"] = true, ["enable"] = true, ["resolution"] = "auto" },
            new JsonObject { ["id"] = "SDI", ["type"] = "sdi", ["connected"] = false, ["enable"] = true, ["resolution"] = "1080p60" }),
        ["resolutions"] = new JsonArray(new[] { "auto", "2160p30", "1080p60", "1080p50", "720p60" }.Select(r => (JsonNode)new JsonObject { ["id"] = r, ["name"] = r == "auto" ? "Auto (display)" : r }).ToArray()),
        ["audio"] = new JsonObject
        {
            ["output_framerate"] = 0, ["hdmi_channels"] = 2, ["hdcp"] = 0, ["out_colorspace"] = 0, ["output_bitdepth_mode"] = 0,
            ["hdmi_channels_mapping"] = Mapping(), ["line_out_channels_mapping"] = Mapping()
        },
        ["tally"] = new JsonObject { ["program"] = false, ["preview"] = false },
        ["record"] = new JsonObject { ["recording"] = false, ["storage_ready"] = true, ["free_mb"] = 51200, ["status"] = "idle" },
        ["network"] = new JsonObject { ["dhcp"] = true, ["address"] = "127.0.0.1", ["prefix"] = 8, ["mtu"] = 1500 },
        ["maintenance"] = new JsonObject { ["enable"] = false }
    };

    private static JsonObject Source(string id, string name, string protocol, string resolution, double fps, string codec, int kbps, bool online) => new()
    {
        ["id"] = id, ["stream_name"] = name, ["url"] = "ndi://" + name, ["stream_ip"] = "127.0.0.1", ["protocol"] = protocol, ["online"] = online,
        ["resolution"] = resolution, ["frame_rate"] = fps, ["video_codec"] = codec, ["video_bitrate"] = kbps, ["audio_sampling"] = 48000,
        ["audio_channels"] = 2, ["audio_codec"] = "PCM", ["color_sampling"] = "4:2:2", ["color_depth"] = 8, ["color_space"] = "BT.709", ["aspect_ratio"] = "16:9"
    };

    private static JsonObject Preset(int id, string name, string source) => new() { ["id"] = id, ["name"] = name, ["source_id"] = source };

    private static JsonArray Mapping() => new(Enumerable.Range(1, 8).Select(i => (JsonNode)new JsonObject { ["output_channel"] = i, ["source_channel"] = i }).ToArray());

    private static JsonNode Refuse(string why) => throw new ArgumentException(why);

    private static JsonNode Find(JsonNode list, string id) => list.AsArray().FirstOrDefault(x => x["id"]?.ToString() == id);

    /// <summary>Writes the body's fields into target; a field target does not have is refused.</summary>
    private static JsonNode Write(JsonNode target, JsonNode body)
    {
        if (body is not JsonObject fields || fields.Count == 0) return Refuse("Nothing to change.");
        foreach (var p in fields) if (!target.AsObject().ContainsKey(p.Key) || p.Key.EndsWith("_mapping") && p.Value is not JsonArray { Count: 8 }) return Refuse("Invalid " + p.Key);
        foreach (var p in fields) target[p.Key] = p.Value?.DeepClone();
        return target.DeepClone();
    }

    private JsonNode Restarted(double seconds) { Restart(seconds); return new JsonObject(); }

    /// <summary>Answers a decoder-side or generic path, or null when it is not one.</summary>
    private JsonNode RouteGeneric(HttpContext context, string path, JsonNode body)
    {
        bool post = context.Request.Method == "POST", decoding = _mode == "decode";
        string id = body?["id"]?.ToString();
        JsonNode g = _g, source = Find(g["sources"], g["source"].ToString()), presets = g["presets"], output = Find(g["outputs"], id);
        switch (path)
        {
            case "/api/systemctrl/system/setWorkMode":
                string mode = body?["mode"]?.ToString();
                if (mode != "encode" && mode != "decode") return Refuse("Unknown work mode.");
                _mode = mode;
                return Restarted(3);
            case "/api/systemctrl/system/reboot": return Restarted(3);
            case "/api/systemctrl/system/factory_reset": _g = Defaults(); _mode = "encode"; EncoderDefaults(); return Restarted(3);
            case "/api/systemctrl/network/config":
                if (!post) return g["network"].DeepClone();
                Write(g["network"], body);
                return Restarted(3);
            case "/api/systemctrl/system/maintenance": return post ? Write(g["maintenance"], body) : g["maintenance"].DeepClone();
            case "/api/systemctrl/system/state":
                bool recording = (bool)g["record"]["recording"];
                return new JsonObject { ["cpu"] = (decoding ? 34 : 27) + (recording ? 8 : 0), ["memory"] = 41, ["disk"] = recording ? 13 : 12, ["temperature"] = 47, ["maintenance"] = g["maintenance"]["enable"].DeepClone() };
            case "/api/codec/encoder/status":
                var running = new[] { "hb", "hx", "net" }.Where(b => !decoding && Running(b)).ToArray();
                return new JsonObject
                {
                    ["signal"] = Signal, ["source"] = _source.ToUpperInvariant(), ["resolution"] = Signal ? "1920x1080" : "", ["frame_rate"] = Signal ? "60" : "",
                    ["codec"] = running.Length > 0 ? Codec(running[0]) : "", ["bitrate"] = running.Sum(Kbps), ["ndi_hb"] = running.Contains("hb"), ["ndi_hx"] = running.Contains("hx"),
                    ["connections"] = running.Sum(Connections), ["status"] = running.Length > 0 ? "encoding" : "idle"
                };
            case "/api/codec/tally": return post ? Write(g["tally"], body) : g["tally"].DeepClone();
            case "/api/record/status": return g["record"].DeepClone();
            case "/api/record/recording":
                bool start = body?["start"]?.GetValue<bool>() ?? false;
                g["record"]["recording"] = start; g["record"]["status"] = start ? "recording" : "idle";
                return new JsonObject();
            case "/api/decoder/status":
                bool online = decoding && (bool)source["online"];
                var row = source.DeepClone(); row["warning"] = decoding && !online ? "Source offline" : "";
                return new JsonObject
                {
                    ["status"] = !decoding ? "idle" : online ? "playing" : "no signal",
                    ["preset_id"] = g["preset"].DeepClone(),
                    ["window"] = new JsonObject { ["id"] = 0, ["output_audio_gain"] = g["gain"].DeepClone(), ["source"] = row }
                };
            case "/api/decoder/source":
                if (Find(g["sources"], id) == null) return Refuse("Unknown source.");
                g["source"] = id; g["preset"] = 0;
                return new JsonObject();
            case "/api/decoder/audio/gain":
                double gain = body?["gain"]?.GetValue<double>() ?? 99;
                if (gain < -40 || gain > 20 || gain != Math.Floor(gain)) return Refuse("Gain must be a whole dB from -40 to 20.");
                g["gain"] = (int)gain;
                return new JsonObject();
            case "/api/decoder/preset/list":
                return new JsonArray(presets.AsArray().Select(p => { var c = p.DeepClone(); c["current"] = (int)p["id"] == (int)g["preset"]; return c; }).ToArray());
            case "/api/decoder/preset/recall":
                var preset = Find(presets, id) ?? Refuse("Empty preset.");
                g["source"] = preset["source_id"].ToString(); g["preset"] = (int)preset["id"];
                return new JsonObject();
            case "/api/decoder/preset/save":
                int slot = body?["id"]?.GetValue<int>() ?? 0;
                if (slot < 1 || slot > 100) return Refuse("Preset id must be 1..100.");
                var saved = presets.AsArray().Where(p => (int)p["id"] != slot).Select(p => p.DeepClone()).Append(Preset(slot, body["name"]?.ToString() ?? "Preset " + slot, g["source"].ToString()));
                g["presets"] = new JsonArray(saved.OrderBy(p => (int)p["id"]).ToArray());
                return new JsonObject();
            case "/api/decoder/preset/delete":
                presets.AsArray().Remove(Find(presets, id) ?? Refuse("Empty preset."));
                if (g["preset"].ToString() == id) g["preset"] = 0;
                return new JsonObject();
            case "/api/output/list":
                // What a display shows: the configured mode, or the display's own for auto; nothing when unplugged or off.
                return new JsonArray(g["outputs"].AsArray().Select(o =>
                {
                    var c = o.DeepClone(); string r = o["resolution"].ToString();
                    c["actual_resolution"] = (bool)o["connected"] && (bool)o["enable"] ? (r == "auto" ? "1080p60" : r) : "";
                    return c;
                }).ToArray());
            case "/api/output/set":
                if (output == null || body["resolution"] != null && Find(g["resolutions"], body["resolution"].ToString()) == null) return Refuse("Unknown output or resolution.");
                body.AsObject().Remove("id");
                return Write(output, body);
            case "/api/output/resolution":
                if (output == null || Find(g["resolutions"], body["resolution"]?.ToString()) == null) return Refuse("Unknown output or resolution.");
                output["resolution"] = body["resolution"].ToString();
                return new JsonObject();
            case "/api/output/audio": return post ? Write(g["audio"], body) : g["audio"].DeepClone();
            case "/api/output/resolutions": return g["resolutions"].DeepClone();
        }
        return null;
    }
}

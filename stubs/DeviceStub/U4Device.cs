// Device stand-in: the U4 single-window decoder dock (no hardware here).
using System.Text.Json.Nodes;

namespace Torsaren.DeviceStub;

/// <summary>
/// The U4 single-window NDI decoder dock's HTTP API under /api/v1, envelope {"code","msg","data"}
/// (0 ok, 400 bad value, 401 token missing or expired, 403 wrong login, 409 refused by the device's
/// rules): the authentication policy read before login, tokens that expire, outputs USB, HDMI and DP
/// where only the 4K owner (HDMI or DP) may run above 1920x1080 at 60 and a change of owner restarts
/// the unit, NDI presets recalled into the one window, output gain, info and runtime.
/// Settings: --auth off (no login needed), --token-seconds N (token lifetime, default 1800).
/// </summary>
public sealed class U4Device : StubDevice
{
    private static readonly string[] Resolutions = { "auto", "3840x2160p60", "3840x2160p30", "2560x1440p60", "1920x1080p60", "1920x1080p50", "1280x720p60" };
    private static readonly string[] Colors = { "4:4:4", "4:2:2", "4:2:0" };
    private readonly Dictionary<string, DateTime> _tokens = new();
    private readonly Dictionary<string, JsonObject> _outputs = new();
    /// <summary>NDI sources on the network and whether each is online.</summary>
    private readonly Dictionary<string, bool> _sources = new() { ["CAM-A (Stage)"] = true, ["CAM-B (Desk)"] = true, ["GFX-PC (Slides)"] = false };
    private readonly JsonArray _presets = new(Preset(1, "Stage", "CAM-A (Stage)"), Preset(2, "Desk", "CAM-B (Desk)"), Preset(3, "Slides", "GFX-PC (Slides)"));
    private DateTime _started = DateTime.UtcNow;
    private readonly bool _auth;
    private readonly int _tokenSeconds;
    private string _owner = "HDMI";
    private int _preset;
    private double _gain;

    public U4Device(StubOptions options) : base(options)
    {
        _auth = options.Setting("auth", "on") != "off";
        _tokenSeconds = int.Parse(options.Setting("token-seconds", "1800"));
        _outputs["USB"] = new JsonObject { ["id"] = "USB", ["type"] = "usb", ["connected"] = true, ["usb_port"] = 1, ["codec"] = "MJPEG", ["audio_enable"] = true, ["audio_sampling"] = 48000, ["audio_channels"] = 2 };
        foreach (var (id, resolution) in new[] { ("HDMI", "auto"), ("DP", "1920x1080p60") })
            _outputs[id] = new JsonObject { ["id"] = id, ["type"] = id.ToLowerInvariant(), ["connected"] = true, ["resolution"] = resolution, ["color_sampling"] = "4:4:4", ["audio_enable"] = true, ["audio_sampling"] = 48000, ["audio_channels"] = 2 };
    }

    private static JsonObject Preset(int id, string name, string stream) => new() { ["id"] = id, ["name"] = name, ["stream_id"] = stream };
    private static JsonObject Ok(JsonNode data) => new() { ["code"] = 0, ["msg"] = "ok", ["data"] = data };
    private static JsonObject Error(int code, string message) => new() { ["code"] = code, ["msg"] = message };

    /// <summary>Above 1920x1080 at 60, which only the 4K owner may run. "auto" is never above.</summary>
    private static bool FourK(string resolution)
    {
        var p = resolution.Split('x', 'p');
        return p.Length == 3 && (int.Parse(p[0]) > 1920 || int.Parse(p[1]) > 1080 || int.Parse(p[2]) > 60);
    }

    public override async Task Handle(HttpContext context)
    {
        string path = context.Request.Path.Value ?? "";
        JsonNode body = context.Request.Method == "POST" ? await Body(context) : null;
        JsonObject reply;
        bool restart = false;
        lock (Gate)
        {
            string token = context.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
            if (path == "/api/v1/auth/get-auth-enabled") reply = Ok(new JsonObject { ["enabled"] = _auth });
            else if (path == "/api/v1/auth/login")
            {
                if (body?["username"]?.ToString() != Options.Username || body?["password"]?.ToString() != Options.Password) reply = Error(403, "Wrong username or password.");
                else
                {
                    token = Guid.NewGuid().ToString("N"); _tokens[token] = DateTime.UtcNow.AddSeconds(_tokenSeconds);
                    reply = Ok(new JsonObject { ["token"] = token, ["expires_in"] = _tokenSeconds });
                }
            }
            else if (_auth && !_tokens.ContainsKey(token)) reply = Error(401, "Login required.");
            else if (_auth && _tokens[token] <= DateTime.UtcNow) { _tokens.Remove(token); reply = Error(401, "Token expired."); }
            else reply = Route(path, body, ref restart);
        }
        if (reply == null) { await Reply(context, Error(404, "Not found."), 404); return; }
        await Reply(context, reply);
        // A new 4K owner reboots the dock, which forgets every token.
        if (restart) { lock (Gate) { _tokens.Clear(); _started = DateTime.UtcNow; } Restart(5); }
    }

    private JsonObject Route(string path, JsonNode body, ref bool restart)
    {
        switch (path)
        {
            case "/api/v1/system/info":
                // Info and hostname are fixed strings, and Route gets no method, so a POST to
                // either is answered the same as a GET.
                return Ok(new JsonObject { ["model"] = "U4", ["manufacturer"] = "Torsaren", ["firmware"] = "2.1.0", ["hardware"] = "A", ["serial"] = "U4-0031-5520", ["ndi_version"] = "6.1" });
            case "/api/v1/system/hostname": return Ok(new JsonObject { ["hostname"] = "U4-DOCK" });
            case "/api/v1/system/runtime":
                // Temperature, CPU and memory figures are fixed; only uptime moves, counted from
                // _started, which a 4K-owner change resets.
                return Ok(new JsonObject { ["uptime"] = (long)(DateTime.UtcNow - _started).TotalSeconds, ["cpu_temperature"] = 46.5, ["cpu_usage"] = 9, ["memory_usage"] = 31 });
            case "/api/v1/decoder/status": return Ok(Decoder());
            case "/api/v1/decoder/gain":
                var gain = body?["gain"] as JsonValue;
                // Fractional gains are accepted and kept; the value shows only as the window gain
                // in decoder status.
                if (gain == null || !gain.TryGetValue(out double g) || g < -40 || g > 20) return Error(400, "Gain must be -40 to 20 dB.");
                _gain = g; return Ok(new JsonObject());
            case "/api/v1/preset/list":
                var list = new JsonArray();
                foreach (var p in _presets)
                {
                    var copy = p.DeepClone();
                    copy["status"] = _sources[p["stream_id"].ToString()] ? "online" : "offline";
                    copy["current"] = (int)p["id"] == _preset;
                    list.Add(copy);
                }
                return Ok(list);
            case "/api/v1/preset/recall":
                var preset = _presets.FirstOrDefault(p => p["id"].ToString() == body?["id"]?.ToString());
                if (preset == null) return Error(400, "No such preset.");
                var expected = body["expected_stream_id"]?.ToString();
                if (expected != null && expected != preset["stream_id"].ToString()) return Error(409, "Preset changed; refresh and recall again.");
                _preset = (int)preset["id"]; return Ok(new JsonObject());
            case "/api/v1/output/list":
                var outputs = new JsonArray();
                foreach (var o in _outputs.Values)
                {
                    var copy = (JsonObject)o.DeepClone();
                    if (o["resolution"] is JsonNode r)
                    {
                        string set = r.ToString();
                        // Auto follows the monitor: 4K on the owner, 1080p60 on the other output.
                        copy["actual_resolution"] = !(bool)o["connected"] ? "" : set != "auto" ? set : (string)o["id"] == _owner ? "3840x2160p60" : "1920x1080p60";
                        copy["resolutions"] = new JsonArray(Resolutions.Select(id => (JsonNode)new JsonObject { ["id"] = id, ["requires_4k_owner"] = FourK(id) }).ToArray());
                    }
                    outputs.Add(copy);
                }
                return Ok(outputs);
            case "/api/v1/output/set": return SetOutput(body);
            case "/api/v1/output/4k-owner" when body == null: return Ok(new JsonObject { ["interface"] = _owner });
            case "/api/v1/output/4k-owner":
                string owner = body["interface"]?.ToString(), other = owner == "HDMI" ? "DP" : "HDMI";
                if (owner != "HDMI" && owner != "DP") return Error(400, "4K owner must be HDMI or DP.");
                if (FourK(_outputs[other]["resolution"].ToString())) return Error(409, other + " must be at 1920x1080 at 60 or lower first.");
                if (owner != _owner) { _owner = owner; restart = true; }
                return Ok(new JsonObject());
        }
        return null;
    }

    private JsonObject SetOutput(JsonNode body)
    {
        string id = body?["id"]?.ToString() ?? "";
        if (!_outputs.TryGetValue(id, out var output)) return Error(400, "Output must be USB, HDMI or DP.");
        string resolution = body["resolution"]?.ToString(), color = body["color_sampling"]?.ToString();
        var audio = body["audio_enable"] as JsonValue;
        if (id == "USB" && (resolution != null || color != null)) return Error(400, "USB video is negotiated by the host.");
        if (resolution != null && !Resolutions.Contains(resolution)) return Error(400, "Unknown resolution.");
        if (resolution != null && FourK(resolution) && id != _owner) return Error(409, "Only the 4K owner (" + _owner + ") may run above 1920x1080 at 60.");
        if (color != null && !Colors.Contains(color)) return Error(400, "Unknown color sampling.");
        if (audio != null && !audio.TryGetValue(out bool _)) return Error(400, "audio_enable must be a boolean.");
        if (resolution != null) output["resolution"] = resolution;
        if (color != null) output["color_sampling"] = color;
        if (audio != null) output["audio_enable"] = audio.GetValue<bool>();
        return Ok(new JsonObject());
    }

    private JsonObject Decoder()
    {
        var preset = _presets.FirstOrDefault(p => (int)p["id"] == _preset);
        string stream = preset?["stream_id"].ToString();
        bool online = stream != null && _sources[stream];
        var window = new JsonObject { ["gain"] = _gain };
        if (stream != null) window["source"] = new JsonObject
        {
            ["id"] = stream, ["stream_name"] = preset["name"].ToString(), ["protocol"] = "NDI", ["online"] = online, ["resolution"] = online ? "1920x1080" : "",
            ["frame_rate"] = online ? "59.94" : "", ["video_codec"] = online ? "SpeedHQ" : "", ["video_bitrate"] = online ? 125000 : 0, ["audio_sampling"] = 48000, ["audio_channels"] = 2
        };
        return new JsonObject { ["preset_id"] = _preset, ["status"] = stream == null ? "idle" : online ? "playing" : "no signal", ["window"] = window };
    }
}

// Device stand-in: the N5/N6 encoder-decoder (no hardware here).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Torsaren.DeviceStub;

/// <summary>
/// The N5/N6 encoder-decoder's HTTP API, the family that answers neither detection probe (both
/// get 404): login with the started credentials, a bearer token on every other request, device
/// info, firmware, hostname, work mode, whose mode service reports "switching" for a few seconds
/// after a change, encoder and decoder status, presets that switch the decoder's source, one output
/// (HDMI on the N6, SDI on the N5) with one enable for its video and embedded audio, audio fields
/// and resolution, and the NDI HB and HX configurations. The newer preset list /api/presets is
/// missing on the started model, so clients read the legacy /api/preset/list.
/// Settings: --model N5|N6 (default N6), --mode encode|decode, --mode-delay seconds
/// (default 4), --new-presets (a firmware that has /api/presets).
/// </summary>
public sealed class N5N6Device : StubDevice
{
    private static readonly HashSet<string> Paths = new()
    {
        "/api/auth/login", "/api/device/info", "/api/device/firmware", "/api/device/hostname", "/api/mode", "/api/mode/ready",
        "/api/encoder/status", "/api/decoder/status", "/api/presets", "/api/preset/list", "/api/preset/recall", "/api/outputs",
        "/api/outputs/set", "/api/outputs/summary", "/api/outputs/resolutions", "/api/outputs/resolution", "/api/outputs/audio",
        "/api/ndi/hb", "/api/ndi/hx"
    };
    private static readonly string[] Resolutions = { "auto", "720p60", "1080i60", "1080p30", "1080p60", "2160p30" };
    private static readonly (int Id, string Name, string Source)[] Presets = { (1, "Stage", "CAM-STAGE"), (2, "Lectern", "CAM-LECTERN"), (3, "Slides", "PC-SLIDES") };
    private readonly string _token = Guid.NewGuid().ToString("N"), _model, _label, _hostname;
    private readonly bool _newPresets;
    private readonly double _modeDelay;
    private string _mode, _resolution = "1080p60";
    private DateTime _readyAt;
    private int _presetId;
    private readonly JsonObject _audio = new() { ["enable"] = true, ["mute"] = false, ["channels"] = 2, ["volume"] = 80, ["gain"] = 0, ["samplerate"] = 48000 };
    private readonly Dictionary<string, JsonObject> _ndi = new();

    public N5N6Device(StubOptions options) : base(options)
    {
        _model = options.Setting("model", "N6").ToUpperInvariant();
        if (_model != "N5" && _model != "N6") throw new ArgumentException("--model must be N5 or N6.");
        _label = _model == "N5" ? "SDI" : "HDMI";
        _hostname = _model + "-ROOM1";
        _mode = options.Setting("mode", "encode");
        _modeDelay = double.Parse(options.Setting("mode-delay", "4"), CultureInfo.InvariantCulture);
        _newPresets = options.Setting("new-presets", "false") == "true";
        foreach (var (name, quality) in new[] { ("hb", 100), ("hx", 70) })
            _ndi[name] = new JsonObject { ["channel_name"] = _hostname + " (" + name.ToUpperInvariant() + ")", ["group"] = "public", ["connection"] = name == "hb" ? "tcp" : "udp", ["quality"] = quality };
    }

    private static JsonObject Ok(JsonNode result) => new() { ["status"] = "success", ["result"] = result };
    private static JsonObject Fail(string message) => new() { ["status"] = "error", ["message"] = message };

    public override async Task Handle(HttpContext context)
    {
        string path = context.Request.Path.Value ?? "";
        bool post = context.Request.Method == "POST";
        var body = (post ? await Body(context) : null) as JsonObject ?? new JsonObject();
        if (!Paths.Contains(path)) { await Reply(context, Fail("Not found."), 404); return; }
        if (path == "/api/auth/login")
        {
            bool valid = body["username"]?.ToString() == Options.Username && body["password"]?.ToString() == Options.Password;
            await Reply(context, valid ? Ok(new JsonObject { ["token"] = _token, ["expires_in"] = 3600 }) : Fail("Wrong username or password."));
            return;
        }
        if (context.Request.Headers.Authorization.ToString() != "Bearer " + _token) { await Reply(context, new JsonObject { ["status"] = "unauthorized" }, 401); return; }
        JsonNode data; string error;
        lock (Gate) data = Route(path, post, body, out error);
        if (error != null) await Reply(context, Fail(error));
        else if (data == null) await Reply(context, Fail("Not found."), 404);
        else await Reply(context, Ok(data));
    }

    private JsonNode Route(string path, bool post, JsonObject body, out string error)
    {
        error = null;
        bool encoding = _mode == "encode";
        switch (path)
        {
            case "/api/device/info":
                return new JsonObject { ["manufacturer"] = "Torsaren", ["model"] = _model, ["hardware"] = "rev C", ["serial_number"] = _model + "-2231-0457", ["ndi_version"] = "6.1.1", ["uptime"] = Environment.TickCount64 / 1000 };
            case "/api/device/firmware": return new JsonObject { ["version"] = _model == "N5" ? "2.8.4" : "3.1.2", ["build"] = "20240611" };
            // The hostname is fixed at start; a POST here is answered the same as a GET and its
            // body is ignored.
            case "/api/device/hostname": return new JsonObject { ["hostname"] = _hostname };
            case "/api/mode" when !post: return new JsonObject { ["mode"] = _mode };
            case "/api/mode":
                string mode = body["mode"]?.ToString();
                if (mode != "encode" && mode != "decode") { error = "Mode must be encode or decode."; return null; }
                // The mode is taken at once; the mode service restarts and reports switching meanwhile.
                _mode = mode; _readyAt = DateTime.UtcNow.AddSeconds(_modeDelay);
                return new JsonObject();
            case "/api/mode/ready": return new JsonObject { ["status"] = DateTime.UtcNow < _readyAt ? "switching" : "ready" };
            case "/api/encoder/status":
                // Input signal, input resolution, frame rate and codec are fixed; only bitrate,
                // the NDI flags, connections and status follow the mode.
                return new JsonObject
                {
                    ["input_signal"] = true, ["input_source"] = _label, ["resolution"] = "1920x1080", ["frame_rate"] = "60", ["codec"] = "NDI",
                    ["bitrate"] = encoding ? 20000 : 0, ["ndi_hb"] = encoding, ["ndi_hx"] = encoding, ["connections"] = encoding ? 1 : 0, ["status"] = encoding ? "running" : "stopped"
                };
            case "/api/decoder/status":
                var current = Presets.FirstOrDefault(p => p.Id == _presetId);
                // The source row is built from fixed values and always reports online; with no
                // preset recalled it is empty apart from the warning.
                var row = _presetId > 0 ? Source(current.Source) : new JsonObject();
                row["warning"] = encoding ? "Device is in encode mode." : "";
                return new JsonObject
                {
                    ["preset_id"] = _presetId, ["status"] = !encoding && _presetId > 0 ? "playing" : "idle", ["window"] = new JsonObject { ["source"] = row }
                };
            case "/api/presets":
                if (!_newPresets) return null;
                return new JsonArray(Presets.Select(p => (JsonNode)new JsonObject { ["id"] = p.Id, ["name"] = p.Name, ["source_id"] = p.Source, ["active"] = p.Id == _presetId }).ToArray());
            case "/api/preset/list":
                return new JsonObject { ["current"] = _presetId, ["items"] = new JsonArray(Presets.Select(p => (JsonNode)new JsonObject { ["no"] = p.Id, ["title"] = p.Name, ["source"] = p.Source }).ToArray()) };
            case "/api/preset/recall":
                int id = Whole(body["id"], 1, 64) ? (int)Number(body["id"]) : 0;
                if (!Presets.Any(p => p.Id == id)) { error = "No such preset."; return null; }
                _presetId = id;
                return new JsonObject();
            case "/api/outputs":
                var entry = new JsonObject { ["output_id"] = 1, ["id"] = _label, ["label"] = _label, ["type"] = _label.ToLowerInvariant(), ["support"] = true, ["visible"] = true, ["connected"] = true, ["resolution"] = _resolution, ["actual_resolution"] = Actual() };
                foreach (var key in new[] { "enable", "channels", "volume", "mute" }) entry[key] = _audio[key].DeepClone();
                entry["samplerate"] = Number(_audio["samplerate"]) / 1000;
                return new JsonArray(entry);
            case "/api/outputs/set":
                if (Number(body["output_id"]) != 1) { error = "No such output."; return null; }
                // A video change carries only enable; the output's one enable covers its embedded audio too.
                error = SetAudio(body, body["type"]?.ToString() == "video", "output_id", "type");
                return new JsonObject();
            case "/api/outputs/summary":
                return new JsonObject { ["outputs"] = new JsonArray(new JsonObject { ["id"] = _label, ["output_id"] = 1, ["connected"] = true, ["resolution"] = _resolution, ["actual_resolution"] = Actual() }) };
            case "/api/outputs/resolutions":
                return new JsonArray(Resolutions.Select(r => (JsonNode)new JsonObject { ["id"] = r, ["name"] = r == "auto" ? "Auto (display EDID)" : r }).ToArray());
            case "/api/outputs/resolution":
                string wanted = body["resolution"]?.ToString();
                if (body["id"]?.ToString() != _label || !Resolutions.Contains(wanted)) { error = "Unsupported output or resolution."; return null; }
                _resolution = wanted;
                return new JsonObject();
            case "/api/outputs/audio" when !post: return _audio.DeepClone();
            case "/api/outputs/audio": error = SetAudio(body, false); return new JsonObject();
            case "/api/ndi/hb" or "/api/ndi/hx":
                var ndi = _ndi[path[9..]];
                if (!post) return ndi.DeepClone();
                if (body.Count == 0 || body.Any(p => !ndi.ContainsKey(p.Key) || (p.Key == "quality" ? !Whole(p.Value, 1, 100) : p.Value?.GetValueKind() != JsonValueKind.String)))
                { error = "Invalid NDI setting."; return null; }
                foreach (var p in body) ndi[p.Key] = p.Value.DeepClone();
                return new JsonObject();
        }
        return null;
    }

    /// <summary>
    /// No display is read: auto always reports 1080p60 as the actual resolution, and every other
    /// setting reports itself.
    /// </summary>
    private string Actual() => _resolution == "auto" ? "1080p60" : _resolution;

    private static JsonObject Source(string name) => new()
    {
        ["id"] = name, ["stream_name"] = name + " (Program)", ["url"] = "ndi://" + name + "/Program", ["protocol"] = "NDI", ["online"] = true, ["resolution"] = "1920x1080",
        ["frame_rate"] = "60", ["video_codec"] = "NDI HX3", ["video_bitrate"] = 12000, ["audio_sampling"] = 48000, ["audio_channels"] = 2
    };

    /// <summary>Validates every field first and writes only when all are valid; returns the error or null.</summary>
    private string SetAudio(JsonObject body, bool video, params string[] skip)
    {
        var fields = body.Where(p => !skip.Contains(p.Key)).ToList();
        var bad = fields.FirstOrDefault(p => !Valid(p.Key, p.Value, video));
        if (fields.Count == 0 || bad.Key != null) return "Invalid output setting " + bad.Key + ".";
        foreach (var p in fields) _audio[p.Key] = p.Value.DeepClone();
        return null;
    }

    private static bool Valid(string key, JsonNode v, bool video)
    {
        double n = Number(v);
        bool flag = v?.GetValueKind() is JsonValueKind.True or JsonValueKind.False;
        return key switch
        {
            "enable" => flag,
            "mute" => !video && flag,
            "samplerate" => !video && (n == 32000 || n == 44100 || n == 48000),
            "channels" => !video && (n == 2 || n == 8),
            "volume" => !video && Whole(v, 0, 100),
            "gain" => !video && Whole(v, -40, 20),
            _ => false
        };
    }

    private static double Number(JsonNode v) => v?.GetValueKind() == JsonValueKind.Number ? double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture) : double.NaN;
    private static bool Whole(JsonNode v, int min, int max) { double n = Number(v); return n == Math.Floor(n) && n >= min && n <= max; }
}

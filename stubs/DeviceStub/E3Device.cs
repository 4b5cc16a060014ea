// Device stand-in: the E3 encoder (no hardware here).
using System.Text.Json.Nodes;

namespace Torsaren.DeviceStub;

/// <summary>
/// The E3 encoder's HTTP API: login with the started credentials, a token on every other request,
/// four channels with input, audio, main/sub video, streams and recording, disks, record settings,
/// hostname and reboot. Settings: --hostname, --storage none (no mounted disk).
/// </summary>
public sealed class E3Device : StubDevice
{
    private static readonly string[] Channels = { "hdmi", "sdi", "pip", "uvc" };
    private readonly string _token = Guid.NewGuid().ToString("N");
    private string _hostname;
    private readonly JsonObject _active = new() { ["hdmi"] = true, ["sdi"] = false, ["pip"] = false, ["uvc"] = false };
    private readonly Dictionary<string, JsonObject> _video = new(), _input = new();
    private readonly Dictionary<string, JsonArray> _streams = new();
    private readonly Dictionary<string, bool> _recording = new();
    private readonly JsonObject _disks, _recordInfo;

    public E3Device(StubOptions options) : base(options)
    {
        _hostname = options.Setting("hostname", "E3-STUDIO");
        bool storage = options.Setting("storage", "usb") != "none";
        _disks = new JsonObject
        {
            ["usb"] = new JsonArray(new JsonObject { ["name"] = "USB-1", ["choose"] = storage, ["status"] = storage ? "mounted" : "unmounted", ["free"] = storage ? 51200 : 0, ["serialNumber"] = "USB-SN-1" }),
            ["sd"] = new JsonArray()
        };
        _recordInfo = new JsonObject { ["format"] = "mp4", ["disk_policy"] = "loop", ["file_prefix"] = "E3", ["limit_type"] = "none", ["limit_time"] = 1800, ["limit_size"] = 1024, ["disk_type"] = "usb" };
        foreach (var ch in Channels)
        {
            _input[ch] = new JsonObject { ["signal"] = ch == "uvc" ? "none" : "locked", ["width"] = 1920, ["height"] = 1080, ["format"] = "1920x1080p30", ["sampling"] = 48000 };
            _video[ch] = new JsonObject { ["main"] = Bank(4096, 1920, 1080), ["sub"] = Bank(1024, 640, 360) };
            _streams[ch] = new JsonArray(
                Stream(ch + "-rtmp", "Program RTMP", "rtmp", "rtmp://live:secret@203.0.113.5/app"),
                Stream(ch + "-srt", "Backup SRT", "srt", "srt://203.0.113.6:9000"));
            _recording[ch] = false;
        }
    }

    private static JsonObject Bank(int bitrate, int width, int height) => new()
    {
        ["codec"] = "H264", ["profile"] = 1, ["mode"] = "CBR", ["picWidth"] = width, ["picHeight"] = height,
        ["fps"] = 30, ["gop"] = 60, ["bitrate"] = bitrate, ["maxBitrate"] = bitrate * 2, ["minQp"] = 10, ["maxQp"] = 51
    };

    private static JsonObject Stream(string id, string name, string type, string url) => new()
    {
        ["id"] = id, ["name"] = name, ["type"] = type, ["enable"] = false, ["status"] = "stopped",
        ["bindVideo"] = "main", ["bindAudio"] = "aac", ["url"] = url
    };

    private static JsonObject Ok(JsonNode data) => new() { ["result"] = "ok", ["data"] = data };

    public override async Task Handle(HttpContext context)
    {
        string path = context.Request.Path.Value ?? "";
        JsonNode body = context.Request.Method == "POST" ? await Body(context) : null;
        if (path == "/api/systemctrl/users/login")
        {
            bool valid = body?["username"]?.ToString() == Options.Username && body?["password"]?.ToString() == Options.Password;
            await Reply(context, valid ? Ok(new JsonObject { ["token"] = _token, ["alias"] = Options.Username, ["access_expires_in"] = 1800 })
                : new JsonObject { ["result"] = "loginFailed", ["msg"] = "Wrong username or password." });
            return;
        }
        if (context.Request.Headers.Authorization.ToString() != _token) { await Reply(context, new JsonObject { ["result"] = "Unauthorized" }); return; }
        JsonNode data;
        bool reboot = false;
        lock (Gate) data = Route(context, path, body, ref reboot);
        if (data == null) { await Reply(context, new JsonObject { ["result"] = "notFound" }, 404); return; }
        await Reply(context, Ok(data));
        if (reboot) Restart(3);
    }

    private JsonNode Route(HttpContext context, string path, JsonNode body, ref bool reboot)
    {
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string ch = parts.Length > 2 ? parts[2] : "";
        bool channel = Array.IndexOf(Channels, ch) >= 0;
        switch (path)
        {
            case "/api/systemctrl/system/getSystemInfo":
                return new JsonObject
                {
                    ["version"] = new JsonObject { ["product"] = "E3", ["softwareVersion"] = "3.2.1", ["hardwareVersion"] = "B", ["serialNumber"] = "E3-0042-7781", ["ndiVersion"] = "6.1" },
                    ["cpu"] = new JsonObject { ["precent"] = 17 }, ["mem"] = new JsonObject { ["precent"] = 41 },
                    ["persisTime"] = new JsonObject { ["uptime"] = Environment.TickCount64 / 1000 }
                };
            case "/api/systemctrl/system/getHostname": return new JsonObject { ["hostname"] = _hostname };
            case "/api/systemctrl/system/setHostname": _hostname = Query(context, "name"); return new JsonObject();
            case "/api/systemctrl/system/reboot": reboot = true; return new JsonObject();
            case "/api/codec/vin/active_interface": return _active.DeepClone();
            case "/api/codec/pip/venc/pip_layout_setting": return new JsonObject { ["layout"] = "picture-in-picture", ["main"] = "hdmi", ["sub"] = "sdi", ["position"] = "top-right" };
            case "/api/record/record/disk_list": return _disks.DeepClone();
            case "/api/record/record/get_record_info": return _recordInfo.DeepClone();
            case "/api/record/record/settings":
                foreach (var p in body?.AsObject() ?? new JsonObject()) _recordInfo[p.Key] = p.Value?.DeepClone();
                return new JsonObject();
        }
        if (!channel) return null;
        string tail = string.Join('/', parts.Skip(3)), area = parts[1];
        if (area == "codec" && tail == "venc/enable") { _active[ch] = body?["enable"]?.GetValue<bool>() ?? false; return new JsonObject(); }
        if (area == "codec" && tail == "vin/detail") return _input[ch].DeepClone();
        if (area == "codec" && tail == "audio/input") return new JsonObject { ["source"] = "embedded", ["sampling"] = 48000, ["channels"] = 2 };
        if (area == "codec" && tail == "venc/settings" && context.Request.Method == "GET")
        {
            string bank = Query(context, "venc_type");
            return bank == "main" || bank == "sub" ? _video[ch][bank].DeepClone() : _video[ch].DeepClone();
        }
        if (area == "codec" && tail == "venc/settings")
        {
            string bank = body?["venc_type"]?.ToString();
            if (bank != "main" && bank != "sub") return null;
            foreach (var p in body.AsObject()) if (p.Key != "venc_type") _video[ch][bank][p.Key] = p.Value?.DeepClone();
            return new JsonObject();
        }
        if (area == "streamer" && tail == "stream/list") return _streams[ch].DeepClone();
        if (area == "streamer" && tail == "stream/enable")
        {
            var stream = _streams[ch].FirstOrDefault(s => s["id"]?.ToString() == body?["id"]?.ToString());
            if (stream == null) return null;
            bool on = body["enable"]?.GetValue<bool>() ?? false;
            stream["enable"] = on; stream["status"] = on ? "running" : "stopped";
            return new JsonObject();
        }
        if (area == "record" && tail == "get_recording_status") return new JsonObject { ["status"] = _recording[ch] };
        if (area == "record" && tail == "recording") { _recording[ch] = body?["start"]?.GetValue<bool>() ?? false; return new JsonObject(); }
        return null;
    }
}

// Device stand-in: the N50/N60 encoder-decoder, encoder side (no hardware here).
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Torsaren.DeviceStub;

/// <summary>
/// Stands in for the N50/N60 API: the probe answer, login, the token on every other request. The
/// encoder side is here: device info, hostname, work mode, the codec sections (encoding mode,
/// capture, NDI HB/HX names and encoders with their status, Net encoder, audio input and encoders),
/// streams, runtime, identity, and the codec telemetry WebSocket at /api_event/codec/websocket/ws.
/// The HDMI input has signal, SDI has none. The decoder and generic side is in
/// N50N60Device.Generic.cs. Settings: --model (N60), --serial none (device info without
/// its serial; the serial read still answers), --telemetry-seconds N (each WebSocket connection
/// pushes telemetry for N seconds, then stays open and silent, as a stalled codec would).
/// </summary>
public sealed partial class N50N60Device : StubDevice
{
    private readonly string _token = Guid.NewGuid().ToString("N");
    /// <summary>"encode" or "decode": read by the work-mode path here, written by SetWorkMode on the generic side.</summary>
    private string _mode = "encode";

    private static readonly string[] EncodeModes = { "hb", "hx", "hb_hx", "hb_net", "hx_net" };
    private readonly string _model, _serial;
    private readonly bool _serialInInfo;
    private string _hostname, _encodeMode, _source;
    /// <summary>The sections a POST merges its fields into, by path under /api/codec/.</summary>
    private Dictionary<string, JsonObject> _sections;
    private JsonArray _audioEncoders, _streams;

    /// <summary>The starting encoder side, which a factory reset restores.</summary>
    private void EncoderDefaults()
    {
        _hostname = _model + "-ENCODER"; _encodeMode = "hb_net"; _source = "hdmi";
        _sections = new()
        {
            ["ndi/hb/config"] = new() { ["channel_name"] = "HB-1", ["group"] = "public", ["connection"] = "tcp", ["bind_audio"] = "pcm" },
            ["ndi/hx/config"] = new() { ["channel_name"] = "HX-1", ["group"] = "public", ["connection"] = "udp", ["bind_audio"] = "aac" },
            ["ndi/hb/venc"] = new() { ["enable"] = true, ["video_codec"] = "SpeedHQ", ["target_bitrate"] = 120000, ["color_depth"] = 8, ["yuv"] = "4:2:2" },
            ["ndi/hx/venc"] = new() { ["enable"] = true, ["mode_version"] = 1, ["hx_version"] = 2, ["target_bitrate"] = 12000, ["color_depth"] = 8, ["yuv"] = "4:2:0" },
            ["net/venc"] = new()
            {
                ["enable"] = true, ["mode"] = 1, ["control_rate"] = "CBR", ["target_bitrate"] = 8000, ["framerate_mode"] = 0,
                ["target_bitrate_custom"] = 8000, ["max_bitrate"] = 12000, ["gop_length"] = 60, ["framerate_custom"] = 30
            },
            ["audio/input"] = new() { ["source"] = "hdmi", ["gain"] = 0, ["samplerate"] = 48000, ["channels"] = 2 }
        };
        _audioEncoders = new(
            new JsonObject { ["id"] = "pcm", ["name"] = "PCM", ["codec"] = "PCM", ["gain"] = 0, ["bitrate"] = 1536, ["samplerate"] = 48000, ["channels"] = 2 },
            new JsonObject { ["id"] = "aac", ["name"] = "AAC", ["codec"] = "AAC", ["gain"] = 0, ["bitrate"] = 128, ["samplerate"] = 48000, ["channels"] = 2 });
        _streams = new(
            new JsonObject { ["id"] = "net-1", ["name"] = "Program RTMP", ["type"] = "rtmp", ["url"] = "rtmp://live.example.com/app", ["enable"] = true },
            new JsonObject { ["id"] = "net-2", ["name"] = "Backup SRT", ["type"] = "srt", ["url"] = "srt://backup.example.com:9000", ["enable"] = false });
    }

    public N50N60Device(StubOptions options) : base(options)
    {
        _model = options.Setting("model", "N60");
        _serial = _model + "-0815-2231";
        _serialInInfo = options.Setting("serial", "info") != "none";
        EncoderDefaults();
    }

    private static JsonObject Ok(JsonNode data) => new() { ["result"] = "ok", ["data"] = data };

    public override async Task Handle(HttpContext context)
    {
        string path = context.Request.Path.Value ?? "";
        // The codec WebSocket needs no token, as the processor's client connects without headers.
        if (path == "/api_event/codec/websocket/ws" && context.WebSockets.IsWebSocketRequest) { await CodecSocket(context); return; }
        JsonNode body = context.Request.Method == "POST" ? await Body(context) : null;
        if (path == "/api/systemctrl/users/auth_info_get") { await Reply(context, Ok(new JsonObject { ["auth"] = true })); return; }
        if (path == "/api/systemctrl/users/login")
        {
            bool valid = body?["username"]?.ToString() == Options.Username && body?["password"]?.ToString() == Options.Password;
            await Reply(context, valid ? Ok(new JsonObject { ["token"] = _token, ["access_expires_in"] = 1800 })
                : new JsonObject { ["result"] = "loginFailed", ["msg"] = "Wrong username or password." });
            return;
        }
        if (context.Request.Headers.Authorization.ToString() != _token) { await Reply(context, new JsonObject { ["result"] = "Unauthorized" }, 401); return; }
        JsonNode data;
        try { lock (Gate) data = RouteEncoder(context, path, body) ?? RouteGeneric(context, path, body); }
        catch (ArgumentException e) { await Reply(context, new JsonObject { ["result"] = "invalidParam", ["msg"] = e.Message }); return; }
        if (data == null) await Reply(context, new JsonObject { ["result"] = "notFound" }, 404);
        else await Reply(context, Ok(data));
    }

    /// <summary>Answers an encoder-side path, or null when it is not one. A refused value throws ArgumentException.</summary>
    private JsonNode RouteEncoder(HttpContext context, string path, JsonNode body)
    {
        bool post = context.Request.Method == "POST";
        switch (path)
        {
            case "/api/systemctrl/system/getSystemInfo":
                var version = new JsonObject { ["product"] = _model, ["softwareVersion"] = "2.4.0", ["hardwareVersion"] = "A", ["ndiVersion"] = "6.1" };
                if (_serialInInfo) version["serialNumber"] = _serial;
                return new JsonObject { ["version"] = version, ["persisTime"] = new JsonObject { ["uptime"] = Environment.TickCount64 / 1000 } };
            case "/api/systemctrl/system/getHostname": return new JsonObject { ["name"] = _hostname };
            case "/api/systemctrl/system/setHostname":
                string name = Query(context, "name");
                if (name.Length < 1 || Encoding.UTF8.GetByteCount(name) > 63) throw new ArgumentException("Device name must be 1-63 bytes.");
                _hostname = name; return new JsonObject();
            case "/api/systemctrl/system/work_mode": return new JsonObject { ["mode"] = _mode };
            case "/api/systemctrl/system/serial": return new JsonObject { ["serial_number"] = _serial };
            case "/api/systemctrl/network/links": return new JsonArray(new JsonObject { ["name"] = "eth0", ["mac"] = "02:00:5e:10:00:01", ["speed"] = 1000, ["up"] = true });
            case "/api/systemctrl/system/runtime":
                int running = new[] { "hb", "hx", "net" }.Count(Running);
                return new JsonObject
                {
                    ["cpu"] = new JsonObject { ["percent"] = 8 + 21 * running }, ["mem"] = new JsonObject { ["percent"] = 35 + 5 * running },
                    ["cpu_temperature"] = 46 + 4 * running, ["uptime"] = Environment.TickCount64 / 1000
                };
            case "/api/streamer/stream/list":
                var list = (JsonArray)_streams.DeepClone();
                foreach (var stream in list)
                {
                    bool live = stream["enable"]?.ToString() == "true" && Running("net");
                    stream["status"] = live ? "running" : "stopped"; stream["connections"] = live ? 3 : 0;
                }
                return list;
            case "/api/streamer/stream/enable":
                var chosen = Find(_streams, body?["id"]?.ToString()) ?? throw new ArgumentException("Unknown stream.");
                chosen["enable"] = body["enable"]?.ToString() == "true"; return new JsonObject();
        }
        if (!path.StartsWith("/api/codec/")) return null;
        string tail = path["/api/codec/".Length..];
        switch (tail)
        {
            case "encode_mode":
                if (!post) return new JsonObject { ["encode_mode"] = _encodeMode };
                _encodeMode = EncodeModes.Contains(body?["encode_mode"]?.ToString()) ? body["encode_mode"].ToString() : throw new ArgumentException("Unknown encoding mode.");
                return new JsonObject();
            case "vin/capture": return Capture();
            case "vin/source":
                _source = body?["source"]?.ToString() is "hdmi" or "sdi" ? body["source"].ToString() : throw new ArgumentException("Source must be hdmi or sdi.");
                return new JsonObject();
            case "ndi/hb/status": case "ndi/hx/status":
                string b = tail[4..6];
                return new JsonObject { ["connections"] = Connections(b), ["bitrate"] = Kbps(b), ["audio_format"] = b == "hb" ? "PCM" : "AAC", ["audio_sampling"] = 48000, ["audio_channels"] = 2 };
            case "audio/encoders":
                if (!post) return _audioEncoders.DeepClone();
                var encoder = Find(_audioEncoders, body?["audio_id"]?.ToString()) ?? throw new ArgumentException("Unknown audio encoder.");
                var fields = body.DeepClone().AsObject(); fields.Remove("audio_id");
                return Write(encoder, fields);
        }
        if (!_sections.TryGetValue(tail, out var section)) return null;
        if (post) return Write(section, body);
        var copy = section.DeepClone().AsObject();
        if (tail.EndsWith("venc")) copy["started"] = Running(tail == "net/venc" ? "net" : tail[4..6]);
        return copy;
    }

    private bool Signal => _source == "hdmi";
    private JsonObject Venc(string business) => _sections[business == "net" ? "net/venc" : "ndi/" + business + "/venc"];
    /// <summary>An encoder runs when the encoding mode names it, it is enabled and the input has signal.</summary>
    private bool Running(string business) => _encodeMode.Split('_').Contains(business) && Venc(business)["enable"]?.ToString() == "true" && Signal;
    private int Connections(string business) => !Running(business) ? 0 : business == "hb" ? 2 : business == "net" ? 3 : 1;
    private string Codec(string business) => business == "hb" ? "SpeedHQ" : Venc(business)[business == "hx" ? "mode_version" : "mode"]?.ToString() == "2" ? "H.265" : "H.264";
    private double Kbps(string business) => Running(business) && double.TryParse(Venc(business)["target_bitrate"]?.ToString(), CultureInfo.InvariantCulture, out var v) ? v : 0;

    private JsonObject Capture() => new()
    {
        ["source"] = _source, ["video_signal"] = Signal, ["src_xRes"] = Signal ? 1920 : 0, ["src_yRes"] = Signal ? 1080 : 0, ["real_fr"] = Signal ? 60 : 0,
        ["color_format"] = "YUV422", ["color_depth"] = 10, ["color_space"] = "BT.709", ["aspect_ratio"] = "16:9", ["interlaced"] = false, ["hdr_status"] = false
    };

    /// <summary>One codec telemetry message, measured from the current state.</summary>
    private JsonObject Telemetry()
    {
        JsonObject Video(string business) => new()
        {
            ["encode_type"] = Codec(business), ["resolution"] = Signal ? "1920x1080" : "", ["bitrate_bps"] = Kbps(business) * 1000,
            ["connection_num"] = Connections(business),
            ["color_format"] = Venc(business)["yuv"]?.DeepClone() ?? "4:2:0", ["color_depth"] = Venc(business)["color_depth"]?.DeepClone() ?? 8
        };
        JsonObject Audio(int index) => new()
        {
            ["bitrate_bps"] = double.Parse(_audioEncoders[index]["bitrate"].ToString(), CultureInfo.InvariantCulture) * 1000,
            ["samplerate"] = _audioEncoders[index]["samplerate"].DeepClone(), ["channels"] = _audioEncoders[index]["channels"].DeepClone()
        };
        var input = _sections["audio/input"];
        return new JsonObject
        {
            ["video_encode"] = new JsonObject
            {
                ["hb"] = Video("hb"), ["hx"] = Video("hx"), ["net"] = Video("net")
            },
            ["audio_encode"] = new JsonObject { ["pcm"] = Audio(0), ["aac"] = Audio(1) },
            ["video_source"] = new JsonObject { ["source"] = _source, ["resolution"] = Signal ? "1920x1080" : "", ["color_format"] = "YUV422", ["color_depth"] = 10 },
            ["audio_source"] = new JsonObject { ["source"] = input["source"]?.DeepClone(), ["samplerate"] = input["samplerate"]?.DeepClone(), ["channels"] = input["channels"]?.DeepClone() }
        };
    }

    /// <summary>Pushes telemetry every 2 s and answers each client message (its heartbeat) with a heartbeat reply.</summary>
    private async Task CodecSocket(HttpContext context)
    {
        double seconds = double.Parse(Options.Setting("telemetry-seconds", "0"), CultureInfo.InvariantCulture);
        var silentFrom = seconds > 0 ? DateTime.UtcNow.AddSeconds(seconds) : DateTime.MaxValue;
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted,
            context.RequestServices.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping);
        var buffer = new byte[4096];
        try
        {
            var receive = socket.ReceiveAsync(buffer, stop.Token);
            var tick = Task.CompletedTask;
            while (true)
            {
                if (await Task.WhenAny(receive, tick) == tick)
                {
                    string message;
                    lock (Gate) message = DateTime.UtcNow < silentFrom ? Telemetry().ToJsonString() : null;
                    if (message != null) await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, stop.Token);
                    tick = Task.Delay(2000, stop.Token);
                    continue;
                }
                var received = await receive;
                if (received.MessageType == WebSocketMessageType.Close) { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", stop.Token); return; }
                if (received.EndOfMessage)
                    await socket.SendAsync(Encoding.UTF8.GetBytes("{\"heartbeat\":true,\"result\":\"ok\"}"), WebSocketMessageType.Text, true, stop.Token);
                receive = socket.ReceiveAsync(buffer, stop.Token);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
    }
}

// Device stand-in: the Cube R1 recorder (no hardware here).
using System.Text.Json.Nodes;

namespace Torsaren.DeviceStub;

/// <summary>
/// Stands in for the Cube R1 network recorder's HTTP API (/api/recorder/..., replies
/// {"code":0,"msg":"ok","data":...}): login with the started credentials, a token on every other
/// request, a layout of 1-9 channels that each take one discovered source, recording of the whole
/// device or of one channel, a saving phase after the device stops, storage, identity, system load
/// and record settings. Other paths, the detection probes included, answer 404. Settings: --layout
/// (channels at start, 9), --sources (discovered sources, 12), --saving (seconds, 3), --mode (1).
/// </summary>
public sealed class CubeR1Device : StubDevice
{
    private sealed class Window { public string Name, StreamId = "", Ip = ""; public DateTime? Since; }

    private readonly string _token = Guid.NewGuid().ToString("N");
    private readonly List<Window> _windows = new();
    private readonly JsonArray _sources = new();
    private readonly JsonObject _settings = new() { ["format"] = "mov", ["codec"] = "ProRes 422", ["file_prefix"] = "R1", ["segment_minutes"] = 30 };
    private readonly int _mode;
    private readonly double _savingSeconds;
    private bool _recording;
    private DateTime _savingUntil;
    private double _recordedSeconds;

    public CubeR1Device(StubOptions options) : base(options)
    {
        _mode = int.Parse(options.Setting("mode", "1"));
        _savingSeconds = double.Parse(options.Setting("saving", "3"));
        Resize(int.Parse(options.Setting("layout", "9")));
        for (int i = 1; i <= int.Parse(options.Setting("sources", "12")); i++)
            _sources.Add(new JsonObject { ["name"] = $"CAM-{i}", ["ip"] = $"127.0.0.1:{5960 + i}", ["disc_name"] = i % 2 == 0 ? "studio" : "public", ["stream_id"] = "src-" + i });
    }

    private void Resize(int count)
    {
        while (_windows.Count < count) _windows.Add(new Window { Name = "Channel " + (_windows.Count + 1) });
        _windows.RemoveRange(count, _windows.Count - count);
    }

    private static JsonObject Row(Window w) => new()
    {
        ["name"] = w.Name, ["stream_id"] = w.StreamId, ["ip"] = w.Ip, ["isRecording"] = w.Since != null,
        ["recordingDuration"] = w.Since == null ? "00:00:00" : (DateTime.UtcNow - w.Since.Value).ToString(@"hh\:mm\:ss")
    };

    private static JsonObject Ok(JsonNode data) => new() { ["code"] = 0, ["msg"] = "ok", ["data"] = data };
    private static int Int(JsonNode n) => n is JsonValue v && v.TryGetValue(out int i) ? i : -1;

    public override async Task Handle(HttpContext context)
    {
        string path = context.Request.Path.Value ?? "";
        if (!path.StartsWith("/api/recorder/")) { context.Response.StatusCode = 404; return; }
        JsonNode body = context.Request.Method == "POST" ? await Body(context) : null;
        string name = path["/api/recorder/".Length..];
        if (name == "login")
        {
            bool valid = body?["username"]?.ToString() == Options.Username && body?["password"]?.ToString() == Options.Password;
            await Reply(context, valid ? Ok(new JsonObject { ["token"] = _token, ["expires_in"] = 1800 }) : new JsonObject { ["code"] = 1, ["msg"] = "Wrong username or password." });
            return;
        }
        if (context.Request.Headers.Authorization.ToString() != _token) { await Reply(context, new JsonObject { ["code"] = 401, ["msg"] = "Unauthorized" }, 401); return; }
        (int code, string msg, JsonNode data) answer;
        lock (Gate) answer = Route(name, body);
        if (answer.code == 404) await Reply(context, new JsonObject { ["code"] = 404, ["msg"] = "Not found." }, 404);
        else await Reply(context, answer.code == 0 ? Ok(answer.data) : new JsonObject { ["code"] = answer.code, ["msg"] = answer.msg });
    }

    private (int, string, JsonNode) Route(string name, JsonNode body)
    {
        var now = DateTime.UtcNow;
        bool saving = now < _savingUntil, busy = _recording || _windows.Any(w => w.Since != null);
        // Free space shrinks by a nominal 10 MB for every second a channel has recorded.
        double free = Math.Max(0, 476000 - _recordedSeconds * 10 - _windows.Sum(w => w.Since == null ? 0 : (now - w.Since.Value).TotalSeconds * 10));
        switch (name)
        {
            case "info": return (0, null, new JsonObject { ["model"] = "CubeR1", ["firmware"] = "1.4.2", ["hardware"] = "A", ["serial"] = "R1-0007-3141", ["uptime"] = Environment.TickCount64 / 1000 });
            case "hostname": return (0, null, new JsonObject { ["hostname"] = "CUBE-R1" });
            case "system": return (0, null, new JsonObject { ["cpu"] = busy ? 38 : 12, ["memory"] = 44, ["disk"] = Math.Round(100 - free / 4760, 1), ["temperature"] = busy ? 56 : 49 });
            case "mode": return (0, null, new JsonObject { ["mode"] = _mode });
            case "settings": return (0, null, _settings.DeepClone());
            case "sources": return (0, null, _sources.DeepClone());
            case "state": return (0, null, new JsonObject { ["recording"] = _recording, ["saving"] = saving });
            case "channels": return (0, null, new JsonArray(_windows.Select(w => (JsonNode)Row(w)).ToArray()));
            case "storage":
                return (0, null, new JsonObject { ["choose"] = "SSD-1", ["disk"] = new JsonArray(new JsonObject { ["name"] = "SSD-1", ["status"] = "mounted", ["total"] = 476000, ["free"] = Math.Round(free) }) });
        }
        if (name is not ("record" or "layout" or "channel/record" or "channel/source" or "channel/clear" or "channel/rename")) return (404, null, null);
        bool start = body?["start"] is JsonValue s && s.TryGetValue(out bool b) && b;
        int position = Int(body?["position"]);
        Window window = position >= 0 && position < _windows.Count ? _windows[position] : null;
        if (saving && !(name == "record" && !start)) return (409, "Saving recordings; wait until saving completes.", null);
        if (name is "layout" or "channel/source" or "channel/clear" or "channel/rename" && busy) return (409, "Stop recording before changing channel configuration.", null);
        if (name.StartsWith("channel/") && window == null) return (400, "No channel at this position in the layout.", null);
        switch (name)
        {
            case "record" when start:
                if (_windows.All(w => w.StreamId == "")) return (400, "Assign a source to a channel first.", null);
                _recording = true;
                foreach (var w in _windows) if (w.StreamId != "") w.Since ??= now;
                break;
            case "record":
                if (busy) _savingUntil = now.AddSeconds(_savingSeconds);
                _recording = false;
                foreach (var w in _windows) Stop(w, now);
                break;
            case "layout":
                int count = Int(body?["count"]);
                if (count < 1 || count > 9) return (400, "Layout must have 1-9 channels.", null);
                Resize(count); break;
            case "channel/record":
                if (start && window.StreamId == "") return (400, "Assign a source to this channel first.", null);
                if (start) window.Since ??= now; else Stop(window, now);
                break;
            case "channel/source":
                var source = _sources.FirstOrDefault(x => x["stream_id"]?.ToString() == body?["stream_id"]?.ToString());
                if (source == null) return (400, "Unknown source.", null);
                window.StreamId = source["stream_id"].ToString(); window.Ip = source["ip"].ToString(); break;
            case "channel/clear": window.StreamId = window.Ip = ""; break;
            case "channel/rename":
                string text = body?["name"]?.ToString() ?? "";
                if (text.Trim().Length == 0) return (400, "Name must not be empty.", null);
                window.Name = text; break;
        }
        return (0, null, new JsonObject());
    }

    private void Stop(Window w, DateTime now)
    {
        if (w.Since != null) _recordedSeconds += (now - w.Since.Value).TotalSeconds;
        w.Since = null;
    }
}

// Device stand-in: the D350 multiview processor (no hardware here).
using System.Text.Json.Nodes;

namespace Torsaren.DeviceStub;

/// <summary>
/// The D350 multiview processor's HTTP API under /api/mv: login with the started credentials, a
/// token on every other request, network sources, a preview list, layouts and two outputs, each
/// with a canvas of windows that the window, source, preview, layout and clear commands change.
/// Every other path, the detection probes included, answers 404. Settings: --sources (count, 12).
/// </summary>
public sealed class D350Device : StubDevice
{
    private readonly string _token = Guid.NewGuid().ToString("N");
    private readonly JsonArray _sources = new(), _preview = new(), _outputs = new();
    private readonly JsonArray _layouts = new(Layout(1, "Single", 1), Layout(2, "Side by side", 2), Layout(3, "Quad", 4), Layout(4, "3x3", 9), Layout(5, "4x4", 16));
    private readonly Dictionary<string, JsonObject> _canvases = new();
    private int _nextPreview = 1;

    public D350Device(StubOptions options) : base(options)
    {
        int count = int.Parse(options.Setting("sources", "12"));
        for (int i = 1; i <= count; i++)
        {
            // Every fifth source has no signal.
            bool live = i % 5 != 0;
            _sources.Add(new JsonObject { ["id"] = "src-" + i.ToString("00"), ["name"] = "Camera " + i, ["group_name"] = i <= 6 ? "Studio A" : "Studio B", ["type"] = i % 2 == 0 ? "SRT" : "NDI", ["status"] = live ? 2 : 0, ["resolution"] = live ? "1920x1080p60" : "0x0" });
        }
        foreach (var s in _sources.Take(3)) AddPreview(s);
        foreach (var id in new[] { "1", "2" })
        {
            _outputs.Add(new JsonObject { ["id"] = id, ["type"] = "HDMI", ["connected"] = true, ["resolution"] = "1920x1080p60", ["actual_resolution"] = "1920x1080p60" });
            _canvases[id] = new JsonObject { ["output_id"] = id, ["layout_id"] = 0, ["selected"] = 1, ["position"] = new JsonArray() };
            SetLayout(_canvases[id], 3);
        }
    }

    private static JsonObject Layout(int id, string name, int count) => new() { ["layout_id"] = id, ["name"] = name, ["layout_count"] = count, ["status"] = 1 };
    private static JsonObject Ok(JsonNode data) => new() { ["result"] = "ok", ["data"] = data };
    private static JsonNode Find(JsonArray list, string key, string value) => list.FirstOrDefault(x => x?[key]?.ToString() == value);

    private void AddPreview(JsonNode s) => _preview.Add(new JsonObject { ["id"] = _nextPreview++, ["stream_id"] = s["id"]!.ToString(), ["stream_name"] = s["name"]!.ToString(), ["resolution"] = s["resolution"]!.ToString(), ["status"] = s["status"]!.GetValue<int>() });

    /// <summary>Windows the new layout still has keep their streams; the others go.</summary>
    private void SetLayout(JsonObject canvas, int layoutId)
    {
        int count = Find(_layouts, "layout_id", layoutId.ToString())!["layout_count"]!.GetValue<int>();
        var old = canvas["position"]!.AsArray();
        var windows = new JsonArray();
        for (int i = 1; i <= count; i++) windows.Add(Find(old, "id", i.ToString())?.DeepClone() ?? Show(new JsonObject { ["id"] = i, ["enable"] = true }, null));
        canvas["layout_id"] = layoutId; canvas["position"] = windows;
    }

    private static JsonObject Show(JsonObject window, JsonNode source)
    {
        // A preview entry names its stream by stream_id, a source by id.
        window["stream_id"] = source?["stream_id"]?.ToString() ?? source?["id"]?.ToString() ?? "";
        window["stream_name"] = source?["name"]?.ToString() ?? source?["stream_name"]?.ToString() ?? "";
        window["resolution"] = source?["resolution"]?.ToString() ?? "";
        window["status"] = source?["status"]?.GetValue<int>() ?? 0;
        return window;
    }

    public override async Task Handle(HttpContext context)
    {
        string path = context.Request.Path.Value ?? "";
        if (!path.StartsWith("/api/mv/")) { await Reply(context, new JsonObject { ["result"] = "notFound" }, 404); return; }
        JsonNode body = context.Request.Method == "POST" ? await Body(context) : null;
        if (path == "/api/mv/login")
        {
            bool valid = body?["username"]?.ToString() == Options.Username && body?["password"]?.ToString() == Options.Password;
            await Reply(context, valid ? Ok(new JsonObject { ["token"] = _token, ["expires_in"] = 1800 }) : new JsonObject { ["result"] = "loginFailed", ["msg"] = "Wrong username or password." });
            return;
        }
        if (context.Request.Headers.Authorization.ToString() != _token) { await Reply(context, new JsonObject { ["result"] = "Unauthorized" }, 401); return; }
        JsonNode data; string error = null;
        lock (Gate) data = Route(context, path, body, ref error);
        if (error != null) await Reply(context, new JsonObject { ["result"] = "error", ["msg"] = error }, 400);
        else if (data == null) await Reply(context, new JsonObject { ["result"] = "notFound" }, 404);
        else await Reply(context, Ok(data));
    }

    private JsonNode Route(HttpContext context, string path, JsonNode body, ref string error)
    {
        switch (path)
        {
            case "/api/mv/system/info": return new JsonObject { ["model"] = "D350", ["hostname"] = "D350-WALL", ["firmware"] = "2.4.0", ["hardware"] = "A", ["serial"] = "D350-0007-1123", ["uptime"] = Environment.TickCount64 / 1000 };
            case "/api/mv/sources": return _sources.DeepClone();
            case "/api/mv/preview": return new JsonObject { ["position"] = _preview.DeepClone() };
            case "/api/mv/layouts": return _layouts.DeepClone();
            case "/api/mv/outputs": return _outputs.DeepClone();
            case "/api/mv/preview/add":
                var added = Find(_sources, "id", body?["stream_id"]?.ToString());
                if (added == null) { error = "Unknown stream."; return null; }
                AddPreview(added); return new JsonObject();
            case "/api/mv/preview/remove":
                var removed = Find(_preview, "id", body?["id"]?.ToString());
                if (removed == null) { error = "Unknown preview entry."; return null; }
                _preview.Remove(removed); return new JsonObject();
        }
        if (!path.StartsWith("/api/mv/canvas")) return null;
        string outputId = context.Request.Method == "GET" ? Query(context, "output_id") : body?["output_id"]?.ToString();
        if (outputId == null || !_canvases.TryGetValue(outputId, out var canvas)) { error = "Unknown output."; return null; }
        if (path == "/api/mv/canvas") return canvas.DeepClone();
        if (path == "/api/mv/canvas/layout")
        {
            string layout = body?["layout_id"]?.ToString();
            if (Find(_layouts, "layout_id", layout) == null) { error = "Unknown layout."; return null; }
            SetLayout(canvas, int.Parse(layout)); return new JsonObject();
        }
        var window = Find(canvas["position"]!.AsArray(), "id", body?["pos_id"]?.ToString())?.AsObject();
        if (window == null) { error = "The layout has no such window."; return null; }
        switch (path)
        {
            case "/api/mv/canvas/window": canvas["selected"] = window["id"]!.GetValue<int>(); return new JsonObject();
            case "/api/mv/canvas/clear": Show(window, null); return new JsonObject();
            case "/api/mv/canvas/source":
                var source = Find(_sources, "id", body?["stream_id"]?.ToString());
                if (source == null) { error = "Unknown stream."; return null; }
                Show(window, source); return new JsonObject();
            case "/api/mv/canvas/preview":
                var entry = Find(_preview, "id", body?["preview_id"]?.ToString());
                if (entry == null) { error = "Unknown preview entry."; return null; }
                Show(window, entry); return new JsonObject();
        }
        return null;
    }
}

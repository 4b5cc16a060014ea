/*
 * Talks to a D350 multiview processor under /api/mv: builds requests, checks replies, stores
 * sources, preview rows, layouts and per-output canvases in shared state, and checks writes
 * against later reads. Build saves the request's output_id in an instance field that Apply uses to
 * file a GetCanvas result, so Apply for a canvas read must come after the Build of that same read,
 * with no other Build on this adapter in between. ParseEnvelope decides success from the HTTP
 * status and the reply's result text, and Parse requires the expected shape for each read before
 * Apply stores it.
 */
namespace Torsaren.E3.Crestron.Core
{
    /// <summary>
    /// D350 multiview processor: sources, a preview list (read as the preset "position" rows),
    /// layouts, outputs and one canvas of windows per output, under /api/mv.
    /// </summary>
    public sealed class D350Adapter : DeviceAdapterBase
    {
        /// <summary>
        /// Written by every Build call, and "" when the request has no output_id.
        /// </summary>
        private string outputId = "";

        public override AdapterFamily Family { get { return AdapterFamily.D350; } }
        /// <summary>
        /// The Multiview capability is set for every model string.
        /// </summary>
        public override CapabilitySet CreateCapabilities(string model) { var c = new CapabilitySet(); c.Set("Multiview", true); return c; }
        /// <summary>
        /// A missing value and an empty string are both refused.
        /// </summary>
        private static string Text(JsonValue a, string key) { var v = a.Get(key).AsString(""); if (v.Length == 0) throw new System.ArgumentException("Missing " + key + "."); return v; }
        /// <summary>
        /// Any value AsInt reads as negative, including the -1 fallback for one it cannot read, is
        /// refused; zero is accepted.
        /// </summary>
        private static JsonValue Number(JsonValue a, string key) { var n = a.Get(key).AsInt(-1); if (n < 0) throw new System.ArgumentException("Invalid " + key + "."); return JsonValue.From(n); }
        /// <summary>
        /// Validates both fields and returns a fresh object that the window writes extend or send
        /// as is.
        /// </summary>
        private static JsonValue Window(JsonValue a) { return JsonValue.Object().Set("output_id", JsonValue.From(Text(a, "output_id"))).Set("pos_id", Number(a, "pos_id")); }

        public override ApiRequest Build(DeviceOperation op, JsonValue a, AuthContext auth)
        {
            // The output is kept for Apply, which files a canvas under the output it was read for.
            outputId = a.Get("output_id").AsString("");
            string path; JsonValue body = null;
            switch (op)
            {
                case DeviceOperation.Authenticate: path = "/api/mv/login"; body = JsonValue.Object().Set("username", a.Get("username")).Set("password", a.Get("password")); break;
                case DeviceOperation.GetDeviceInfo: path = "/api/mv/system/info"; break;
                case DeviceOperation.GetSources: path = "/api/mv/sources"; break;
                case DeviceOperation.GetPresets: path = "/api/mv/preview"; break;
                case DeviceOperation.GetLayouts: path = "/api/mv/layouts"; break;
                case DeviceOperation.GetOutputs: path = "/api/mv/outputs"; break;
                // The output id is escaped for the query, so "out 1" is sent as out%201.
                case DeviceOperation.GetCanvas: path = "/api/mv/canvas?output_id=" + System.Uri.EscapeDataString(Text(a, "output_id")); break;
                case DeviceOperation.SelectWindow: path = "/api/mv/canvas/window"; body = Window(a); break;
                case DeviceOperation.SelectSource: path = "/api/mv/canvas/source"; body = Window(a).Set("stream_id", JsonValue.From(Text(a, "stream_id"))); break;
                case DeviceOperation.SelectPreview: path = "/api/mv/canvas/preview"; body = Window(a).Set("preview_id", Number(a, "preview_id")); break;
                // A layout applies to a whole output, so no pos_id is needed.
                case DeviceOperation.SelectLayout: path = "/api/mv/canvas/layout"; body = JsonValue.Object().Set("output_id", JsonValue.From(Text(a, "output_id"))).Set("layout_id", Number(a, "layout_id")); break;
                case DeviceOperation.ClearWindow: path = "/api/mv/canvas/clear"; body = Window(a); break;
                case DeviceOperation.AddPreview: path = "/api/mv/preview/add"; body = JsonValue.Object().Set("stream_id", JsonValue.From(Text(a, "stream_id"))); break;
                // The argument is named preview_id, but the device's body key is id.
                case DeviceOperation.RemovePreview: path = "/api/mv/preview/remove"; body = JsonValue.Object().Set("id", Number(a, "preview_id")); break;
                default: throw new System.NotSupportedException(op.ToString());
            }
            return Authorized(Request(path, body), op, auth, "");
        }

        protected override AdapterResult ParseEnvelope(JsonValue root, int code)
        {
            var result = root.Get("result").AsString("");
            // Checked before anything else, so an "Unauthorized" result means an expired session
            // even with HTTP 200.
            if (code == 401 || result == "Unauthorized") return Failure(CanonicalError.TokenExpired, "D350 session expired.");
            if (code == 404 || code == 405 || code == 501) return Failure(CanonicalError.Unsupported, "Endpoint is unavailable on this firmware.");
            // The result must be exactly "ok"; a 200 reply with any other result is a rejection
            // carrying the device's msg.
            if (code < 200 || code > 299 || result != "ok") return Failure(CanonicalError.CommandRejected, root.Get("msg").AsString("D350 rejected the request."));
            return Success(root.Get("data"));
        }
        public override AdapterResult Parse(DeviceOperation op, TransportResponse response, AuthContext auth)
        {
            var r = base.Parse(op, response, auth);
            if (!r.Success) return r;
            var d = r.Data; bool ok = true;
            if (op == DeviceOperation.GetSources || op == DeviceOperation.GetLayouts || op == DeviceOperation.GetOutputs) ok = d.Kind == JsonKind.Array;
            // Preset and canvas reads both carry their rows in a "position" array.
            if (op == DeviceOperation.GetPresets || op == DeviceOperation.GetCanvas) ok = d.Get("position").Kind == JsonKind.Array;
            if (op == DeviceOperation.GetDeviceInfo) ok = d.Get("model").Kind == JsonKind.String;
            return ok ? r : Failure(CanonicalError.ParseError, "D350 response is missing required fields.");
        }
        public override void Apply(DeviceOperation op, AdapterResult r, CanonicalState s)
        {
            base.Apply(op, r, s);
            if (!r.Success) return;
            var m = s.Multiview; var d = E3Adapter.Copy(r.Data);
            if (op == DeviceOperation.GetSources) m.Sources = d;
            // Only the position rows are stored as the preview list.
            if (op == DeviceOperation.GetPresets) m.Preview = d.Get("position");
            if (op == DeviceOperation.GetLayouts) m.Layouts = d;
            // Stored under the output of the most recent Build, which replaces any earlier canvas
            // for that output.
            if (op == DeviceOperation.GetCanvas) m.Canvases.Set(outputId, d);
        }
        protected override void ApplyDeviceInfo(JsonValue d, DeviceInfo i)
        {
            // The manufacturer is a fixed name, not taken from the reply.
            i.Manufacturer = "Torsaren"; i.Model = d.Get("model").AsString(""); i.Hostname = d.Get("hostname").AsString(""); i.Firmware = d.Get("firmware").AsString("");
            i.HardwareVersion = d.Get("hardware").AsString(""); i.SerialNumber = d.Get("serial").AsString(""); i.UptimeSeconds = d.Get("uptime").NumberValue;
        }

        /// <summary>
        /// Window writes are read back from the canvas, preview writes from the preview list.
        /// </summary>
        public static bool Verify(DeviceOperation op, JsonValue a, JsonValue readback)
        {
            // The written window is the row of the position array whose id, read as text, equals
            // pos_id read as text.
            var rows = readback.Get("position"); var window = Find(rows, "id", a.Get("pos_id").AsString(""));
            switch (op)
            {
                case DeviceOperation.SelectSource: case DeviceOperation.SelectPreview:
                    // Passes only when a non-empty stream_id argument equals the stream_id of that
                    // window's row.
                    var stream = a.Get("stream_id").AsString(""); return stream.Length > 0 && window.Get("stream_id").AsString("") == stream;
                // The argument side falls back to "?", so a missing layout_id never matches a
                // readback with an empty or missing one.
                case DeviceOperation.SelectLayout: return readback.Get("layout_id").AsString("") == a.Get("layout_id").AsString("?");
                // A window that is not on the canvas does not count as cleared.
                case DeviceOperation.ClearWindow: return window.Kind == JsonKind.Object && window.Get("stream_id").AsString("").Length == 0;
                // Passes when any preview row carries the added stream.
                case DeviceOperation.AddPreview: return Find(rows, "stream_id", a.Get("stream_id").AsString("")).Kind == JsonKind.Object;
                // Passes when no preview row still has the removed id.
                case DeviceOperation.RemovePreview: return Find(rows, "id", a.Get("preview_id").AsString("")).Kind == JsonKind.Null;
            }
            // Reads and other operations without a rule fall through to false.
            return false;
        }
        /// <summary>An element without the key never matches, not even an empty value.</summary>
        public static JsonValue Find(JsonValue array, string key, string value)
        {
            // Returns the first matching element; AsString(null) gives null for a missing key,
            // which is what keeps such elements from matching.
            foreach (var e in array.ArrayValue) if (e.Get(key).AsString(null) == value) return e;
            return JsonValue.Null();
        }
    }
}

/*
 * Turns canonical operations into calls on the U4 dock's HTTP API and folds the replies back into
 * CanonicalState. Build chooses the path and JSON body for each operation and checks arguments
 * first, throwing ArgumentException or NotSupportedException before anything is sent; it then
 * hands the request to Authorized with the Bearer prefix. Parse runs the base parsing and then
 * checks each reply's shape, while ParseEnvelope maps the HTTP status and envelope code to a
 * CanonicalError. Apply runs the base update and then stores hostname, outputs, resolution
 * choices, the 4K owner and runtime figures. The output check reads these back from LastState, so
 * outputs and the 4K owner must have been read and applied before a resolution change can pass.
 */
namespace Torsaren.E3.Crestron.Core
{
    /// <summary>
    /// U4 single-window NDI decoder dock with USB, HDMI and DP outputs. API under /api/v1 with the
    /// envelope {"code","msg","data"}: code 0 is success, 400 a bad value, 401 a missing or expired
    /// token, 403 a wrong login, 409 a change the device's rules refuse.
    /// </summary>
    public sealed class U4Adapter : DeviceAdapterBase, IAuthenticationPolicyAdapter
    {
        /// <summary>
        /// Ids are matched with Array.IndexOf, so case counts: "hdmi" is refused.
        /// </summary>
        private static readonly string[] OutputIds = new string[] { "USB", "HDMI", "DP" };

        public override AdapterFamily Family { get { return AdapterFamily.U4; } }
        /// <summary>
        /// The model argument is ignored: every U4 gets the same four features and presets 1 to 32,
        /// the same bounds the recall passes when reading its id.
        /// </summary>
        public override CapabilitySet CreateCapabilities(string model)
        {
            var c = new CapabilitySet();
            foreach (var name in new string[] { "SingleWindowDock", "FourKOwner", "Preset", "Output" }) c.Set(name, true);
            c.PresetMinimum = 1; c.PresetMaximum = 32;
            return c;
        }

        public override ApiRequest Build(DeviceOperation op, JsonValue a, AuthContext auth)
        {
            string path; JsonValue body = null;
            switch (op)
            {
                case DeviceOperation.Authenticate:
                    path = "/api/v1/auth/login"; body = JsonValue.Object().Set("username", a.Get("username")).Set("password", a.Get("password")); break;
                // The dock only decodes, so its mode is read off the device info.
                case DeviceOperation.GetDeviceInfo: case DeviceOperation.GetWorkMode: path = "/api/v1/system/info"; break;
                case DeviceOperation.GetHostname: path = "/api/v1/system/hostname"; break;
                case DeviceOperation.GetDeviceRuntime: path = "/api/v1/system/runtime"; break;
                case DeviceOperation.GetDecoderStatus: path = "/api/v1/decoder/status"; break;
                case DeviceOperation.SetOutputGain:
                    var gain = a.Get("gain");
                    // The bounds are inclusive: -40 and 20 pass, while 20.5 or a numeric string is
                    // refused before any request exists.
                    if (gain.Kind != JsonKind.Number || gain.NumberValue < -40 || gain.NumberValue > 20) throw new System.ArgumentException("Gain must be a number from -40 to +20 dB.");
                    path = "/api/v1/decoder/gain"; body = JsonValue.Object().Set("gain", gain); break;
                case DeviceOperation.GetPresets: path = "/api/v1/preset/list"; break;
                case DeviceOperation.RecallPreset:
                    // The device refuses the recall when the preset no longer holds the stream the
                    // panel showed.
                    path = "/api/v1/preset/recall"; body = JsonValue.Object().Set("id", JsonValue.From(E3Adapter.Number(a, "id", 1, 32)));
                    // The guard is sent only when the argument's kind is not null; otherwise the
                    // body carries the id alone.
                    if (a.Get("expected_stream_id").Kind != JsonKind.Null) body.Set("expected_stream_id", a.Get("expected_stream_id"));
                    break;
                // Both operations read the same list. They differ only in Apply, where
                // GetOutputAudio also rebuilds the typed Outputs list.
                case DeviceOperation.GetOutputs: case DeviceOperation.GetOutputAudio: path = "/api/v1/output/list"; break;
                // One endpoint serves both changes; Output builds a body whose contents depend on
                // which operation asked.
                case DeviceOperation.SetOutput: case DeviceOperation.SetOutputAudio: path = "/api/v1/output/set"; body = Output(op, a); break;
                case DeviceOperation.GetFourKOwner: path = "/api/v1/output/4k-owner"; break;
                case DeviceOperation.SetFourKOwner:
                    // The interface is forwarded as given; the owner read back is upper-cased in
                    // Apply.
                    path = "/api/v1/output/4k-owner"; body = JsonValue.Object().Set("interface", a.Get("interface")); break;
                default: throw new System.NotSupportedException(op.ToString());
            }
            return Authorized(Request(path, body), op, auth, "Bearer ");
        }

        /// <summary>
        /// The body of an output change. Ids keep their case, since verification compares the
        /// caller's id with the readback. A resolution above 1920x1080 at 60 is sent only to the
        /// 4K owner, which the preflight has just re-read.
        /// </summary>
        private JsonValue Output(DeviceOperation op, JsonValue a)
        {
            var id = a.Get("id").AsString("");
            // The id check runs first, so a bad id fails even for an audio-only change.
            if (System.Array.IndexOf(OutputIds, id) < 0) throw new System.ArgumentException("Output must be USB, HDMI or DP.");
            var body = JsonValue.Object().Set("id", JsonValue.From(id));
            if (a.Get("audio_enable").Kind != JsonKind.Null) body.Set("audio_enable", JsonValue.From(E3Adapter.Boolean(a, "audio_enable")));
            // For an audio change the body must hold the id plus audio_enable, so {"id":"DP"}
            // alone is refused. Any resolution or color argument is ignored here.
            if (op == DeviceOperation.SetOutputAudio) { if (body.ObjectValue.Count < 2) throw new System.ArgumentException("Missing audio_enable."); return body; }
            var resolution = a.Get("resolution"); var color = a.Get("color_sampling");
            if (resolution.Kind != JsonKind.Null)
            {
                var value = resolution.AsString("");
                // Any case of auto is normalized and skips both the choice lookup and the 4K-owner
                // test.
                if (value.Equals("auto", System.StringComparison.OrdinalIgnoreCase)) value = "auto";
                else
                {
                    JsonValue choice = JsonValue.Null();
                    // Choices come from the last applied output read. With no LastState, or no
                    // stored list, nothing matches and the value is refused. Ids compare
                    // case-sensitively, and if two choices share an id, the last one found wins.
                    if (LastState != null) foreach (var c in LastState.Qsys.Get("resolutionChoices").ArrayValue) if (c.Get("id").AsString("") == value) choice = c;
                    if (choice.Kind == JsonKind.Null) throw new System.ArgumentException("Resolution is not offered by this output.");
                    // A choice without requires_4k_owner counts as false. For example, with owner
                    // "HDMI" stored, a 4K choice for id "DP" is refused and the same choice for id
                    // "HDMI" passes.
                    if (choice.Get("requires_4k_owner").AsBoolean(false) && LastState.FourKOutputId != id) throw new System.ArgumentException("Only the 4K owner may run above 1920x1080 at 60.");
                }
                body.Set("resolution", JsonValue.From(value));
            }
            // Color sampling is not checked against any list; it is sent as its string form.
            if (color.Kind != JsonKind.Null) body.Set("color_sampling", JsonValue.From(color.AsString("")));
            // A body holding only the id means nothing to change. For SetOutput, audio_enable
            // alone already counts as a change.
            if (body.ObjectValue.Count < 2) throw new System.ArgumentException("Nothing to change on this output.");
            return body;
        }

        /// <summary>
        /// Order matters here. A 401 in either the HTTP status or the envelope becomes TokenExpired
        /// before the status range test. Missing-endpoint statuses become Unsupported before any
        /// other non-2xx status is treated as a rejection. Only a 2xx reply reaches the envelope
        /// code checks.
        /// </summary>
        protected override AdapterResult ParseEnvelope(JsonValue root, int code)
        {
            var c = root.Get("code"); var message = root.Get("msg").AsString("U4 rejected the request.");
            if (code == 401 || c.AsInt(0) == 401) return Failure(CanonicalError.TokenExpired, "U4 session expired.");
            if (code == 404 || code == 405 || code == 501) return Failure(CanonicalError.Unsupported, "Endpoint is unavailable on this firmware.");
            if (code < 200 || code > 299) return Failure(CanonicalError.CommandRejected, message);
            // A 2xx body without a numeric code is a ParseError, not a success.
            if (c.Kind != JsonKind.Number) return Failure(CanonicalError.ParseError, "U4 response carries no numeric code.");
            if (c.AsInt(0) == 400) return Failure(CanonicalError.InvalidParameter, message);
            // Every other non-zero code, such as 403 or 409, becomes CommandRejected. It carries
            // the device's msg, or the default text when msg is absent.
            if (c.NumberValue != 0) return Failure(CanonicalError.CommandRejected, message);
            return Success(root.Get("data"));
        }

        public override AdapterResult Parse(DeviceOperation op, TransportResponse response, AuthContext auth)
        {
            var r = base.Parse(op, response, auth);
            if (!r.Success) return r;
            // ok starts true, so operations not named below pass the base result on unchanged.
            // Each check covers different operations, so at most one of them sets ok.
            var d = r.Data; bool ok = true;
            // This is an identity check: a reply whose model is not exactly "U4" fails as a
            // ParseError, even though the envelope reported success.
            if (op == DeviceOperation.GetDeviceInfo || op == DeviceOperation.GetWorkMode) ok = d.Get("model").AsString("") == "U4";
            if (op == DeviceOperation.GetOutputs || op == DeviceOperation.GetOutputAudio || op == DeviceOperation.GetPresets) ok = d.Kind == JsonKind.Array;
            if (op == DeviceOperation.GetDecoderStatus || op == DeviceOperation.GetDeviceRuntime) ok = d.Kind == JsonKind.Object;
            if (op == DeviceOperation.GetFourKOwner) ok = d.Get("interface").Kind == JsonKind.String;
            if (!ok) return Failure(CanonicalError.ParseError, "U4 response is missing required fields or device identity does not match.");
            return r;
        }

        /// <summary>
        /// The request is built directly rather than through Authorized, so it carries no token.
        /// </summary>
        public ApiRequest BuildAuthenticationPolicy() { return new ApiRequest { Method = "GET", Path = "/api/v1/auth/get-auth-enabled" }; }

        public AdapterResult ParseAuthenticationPolicy(TransportResponse response, AuthContext auth)
        {
            // The pipeline treats every operation other than Authenticate alike, so the policy is
            // read as a plain read.
            var r = base.Parse(DeviceOperation.GetDeviceInfo, response, auth);
            // A failed read is returned as is. After that, enabled must be a JSON boolean, so a
            // string "true" is refused.
            if (!r.Success) return r;
            var enabled = r.Data.Get("enabled");
            if (enabled.Kind != JsonKind.Boolean) return Failure(CanonicalError.ParseError, "U4 did not say whether authentication is enabled.");
            // The result holds only the enabled field, taken from the reply.
            return Success(JsonValue.Object().Set("enabled", enabled));
        }

        public override void Apply(DeviceOperation op, AdapterResult r, CanonicalState s)
        {
            base.Apply(op, r, s);
            // Failed results and logins stop after the base update.
            if (!r.Success || op == DeviceOperation.Authenticate) return;
            // Copied so the stored state does not share objects with the result.
            var d = E3Adapter.Copy(r.Data);
            switch (op)
            {
                case DeviceOperation.GetHostname: s.Device.Hostname = d.Get("hostname").AsString(""); break;
                // GetOutputAudio rebuilds the typed output list, then falls through so the raw
                // list and resolution choices are stored as well.
                case DeviceOperation.GetOutputAudio: ReplaceOutputs(d, s.Outputs); goto case DeviceOperation.GetOutputs;
                case DeviceOperation.GetOutputs:
                    s.Qsys.Set("outputs", d);
                    // HDMI and DP report the same choices; the first list found is kept.
                    foreach (var o in d.ArrayValue) if (o.Get("resolutions").Kind == JsonKind.Array) { s.Qsys.Set("resolutionChoices", o.Get("resolutions")); break; }
                    // When no output carries a resolutions array, the previous resolutionChoices
                    // stay in place.
                    break;
                // The owner is upper-cased so it compares with the upper-case ids in OutputIds. An
                // absent interface leaves an empty owner that matches no output.
                case DeviceOperation.GetFourKOwner: s.FourKOutputId = d.Get("interface").AsString("").ToUpperInvariant(); break;
                case DeviceOperation.GetDeviceRuntime:
                    // The raw runtime object is stored too; only uptime, CPU, memory and
                    // temperature are copied into typed fields.
                    s.Qsys.Set("deviceRuntime", d); s.Device.UptimeSeconds = d.Get("uptime").NumberValue;
                    s.System.CpuPercent = d.Get("cpu_usage").NumberValue; s.System.MemoryPercent = d.Get("memory_usage").NumberValue; s.System.TemperatureCelsius = d.Get("cpu_temperature").NumberValue;
                    break;
            }
        }

        protected override void ApplyDeviceInfo(JsonValue d, DeviceInfo i)
        {
            // Manufacturer falls back to "Torsaren" when the reply lacks it. Hostname is set only
            // by the hostname read.
            i.Manufacturer = d.Get("manufacturer").AsString("Torsaren"); i.Model = d.Get("model").AsString(""); i.Firmware = d.Get("firmware").AsString("");
            i.HardwareVersion = d.Get("hardware").AsString(""); i.SerialNumber = d.Get("serial").AsString(""); i.NdiSdkVersion = d.Get("ndi_version").AsString("");
        }
        /// <summary>
        /// The reply is ignored, so the mode is always DecoderOnly.
        /// </summary>
        protected override WorkMode ReadMode(JsonValue d) { return WorkMode.DecoderOnly; }
        protected override void ReplacePresets(JsonValue d, System.Collections.Generic.IList<PresetInfo> presets)
        {
            // The list is cleared first, so presets missing from the new list never survive. Each
            // row's stream_id becomes its SourceId.
            presets.Clear();
            foreach (var p in d.ArrayValue)
                presets.Add(new PresetInfo { Id = p.Get("id").AsInt(0), Name = p.Get("name").AsString(""), Current = p.Get("current").AsBoolean(false), SourceId = p.Get("stream_id").AsString(""), Status = p.Get("status").AsString("") });
        }
    }
}

/*
 * Drives one device family over a JSON HTTP API with a token login. Build turns an operation into
 * a path and an optional body, ParseEnvelope and Parse turn a reply into success data or a
 * canonical error, and Apply copies successful reads into the canonical state. The output
 * resolution write relies on Apply having stored the resolution choices from an earlier read,
 * which Offered checks through LastState. Preset reads accept two reply shapes; a reply in neither
 * shape fails as a parse error, and a request carrying the marker makes Build use the legacy path.
 */
using System.Collections.Generic;

namespace Torsaren.E3.Crestron.Core
{
    /// <summary>
    /// N5/N6 encoder-decoders, the family of a device that answers neither probe. Envelope
    /// {"status":"success","result":...}, else {"status":"error","message":...}; the login's token
    /// goes out as a bearer header. Presets come in two forms: the newer /api/presets list and,
    /// on firmware without it, the legacy /api/preset/list the session retries with.
    /// </summary>
    public sealed class N5N6Adapter : DeviceAdapterBase
    {
        public override AdapterFamily Family { get { return AdapterFamily.N5N6; } }

        /// <summary>
        /// N5 and N6 serve the same operations. "Encode" lets the encode poll read the NDI configs,
        /// the only encoder sections this family has.
        /// </summary>
        public override CapabilitySet CreateCapabilities(string model)
        {
            // The model is not consulted: every model gets preset, output and encode support with
            // presets 1 to 64.
            var c = new CapabilitySet(); c.Set("Preset", true); c.Set("Output", true); c.Set("Encode", true);
            c.PresetMinimum = 1; c.PresetMaximum = 64; return c;
        }

        public override ApiRequest Build(DeviceOperation op, JsonValue a, AuthContext auth)
        {
            // body stays null for reads; only the write cases set it.
            string path; JsonValue body = null;
            switch (op)
            {
                case DeviceOperation.Authenticate:
                    // Username and password are copied from the arguments as they are.
                    path = "/api/auth/login"; body = JsonValue.Object().Set("username", a.Get("username")).Set("password", a.Get("password")); break;
                case DeviceOperation.GetDeviceInfo: path = "/api/device/info"; break;
                case DeviceOperation.GetFirmware: path = "/api/device/firmware"; break;
                case DeviceOperation.GetHostname: path = "/api/device/hostname"; break;
                case DeviceOperation.GetWorkMode: path = "/api/mode"; break;
                case DeviceOperation.SetWorkMode: path = "/api/mode"; body = JsonValue.Object().Set("mode", a.Get("mode")); break;
                case DeviceOperation.GetModeReady: path = "/api/mode/ready"; break;
                case DeviceOperation.GetEncoderStatus: path = "/api/encoder/status"; break;
                case DeviceOperation.GetDecoderStatus: path = "/api/decoder/status"; break;
                // The session's retry of a failed preset read carries the legacy marker.
                case DeviceOperation.GetPresets: path = a.Get("__n6_legacy_preset").AsBoolean(false) ? "/api/preset/list" : "/api/presets"; break;
                case DeviceOperation.RecallPreset: path = "/api/preset/recall"; body = JsonValue.Object().Set("id", a.Get("id")); break;
                case DeviceOperation.GetOutputs: path = "/api/outputs"; break;
                // Writes that set body = a forward the caller's whole argument object unchanged,
                // unlike SetOutputResolution, which builds its own body.
                case DeviceOperation.SetOutput: path = "/api/outputs/set"; body = a; break;
                case DeviceOperation.GetOutputSummary: path = "/api/outputs/summary"; break;
                case DeviceOperation.GetOutputResolutions: path = "/api/outputs/resolutions"; break;
                case DeviceOperation.SetOutputResolution:
                    path = "/api/outputs/resolution"; body = JsonValue.Object().Set("id", a.Get("id")).Set("resolution", JsonValue.From(Offered(a))); break;
                case DeviceOperation.GetOutputAudio: path = "/api/outputs/audio"; break;
                case DeviceOperation.SetOutputAudio: path = "/api/outputs/audio"; body = a; break;
                case DeviceOperation.GetNdiHbConfig: path = "/api/ndi/hb"; break;
                case DeviceOperation.SetNdiIdentity: path = "/api/ndi/hb"; body = a; break;
                case DeviceOperation.GetNdiHxConfig: path = "/api/ndi/hx"; break;
                case DeviceOperation.SetNdiHxIdentity: path = "/api/ndi/hx"; body = a; break;
                // Operations this family has no endpoint for throw NotSupportedException naming
                // the operation.
                default: throw new System.NotSupportedException(op.ToString());
            }
            // Every request, the login included, goes through Authorized with the bearer prefix.
            return Authorized(Request(path, body), op, auth, "Bearer ");
        }

        /// <summary>
        /// The session reads the output resolutions just before this write and Apply has stored
        /// them, so a resolution the device does not offer is refused without sending.
        /// </summary>
        private string Offered(JsonValue a)
        {
            var wanted = a.Get("resolution").AsString("");
            // Compares the wanted name exactly with each stored choice's id and returns on the
            // first match, so a wanted "1080p60" with a stored {"id":"1080p60"} returns "1080p60";
            // with no state yet, or no match, it reaches the throw.
            if (LastState != null) foreach (var c in LastState.Qsys.Get("resolutionChoices").ArrayValue) if (c.Get("id").AsString(null) == wanted) return wanted;
            throw new System.ArgumentException("Resolution " + wanted + " is not offered by the output.");
        }

        protected override AdapterResult ParseEnvelope(JsonValue root, int code)
        {
            var status = root.Get("status").AsString("");
            // Checked first so that an expired session wins over every other outcome, including a
            // 200 reply whose status is "unauthorized".
            if (code == 401 || code == 403 || status == "unauthorized") return Failure(CanonicalError.TokenExpired, "N5/N6 session expired.");
            if (code == 404 || code == 405 || code == 501) return Failure(CanonicalError.Unsupported, "Endpoint is unavailable on this firmware.");
            // Any other code outside 200 to 299, such as 500, counts as a rejection.
            if (code < 200 || code > 299) return Failure(CanonicalError.CommandRejected, "Device rejected the request.");
            // A 2xx reply must also report success: {"status":"error","message":"busy"} becomes
            // ApiError with the message busy.
            if (status != "success") return Failure(CanonicalError.ApiError, root.Get("message").AsString("Device reported an error."));
            return Success(root.Get("result"));
        }

        public override AdapterResult Parse(DeviceOperation op, TransportResponse response, AuthContext auth)
        {
            // The base result passes through unless it is a successful preset read of the wrong
            // shape.
            var r = base.Parse(op, response, auth);
            if (!r.Success) return r;
            // A preset list in neither form counts as unparsed, which makes the read eligible for
            // the legacy retry.
            if (op == DeviceOperation.GetPresets && r.Data.Kind != JsonKind.Array && r.Data.Get("items").Kind != JsonKind.Array)
                return Failure(CanonicalError.ParseError, "Preset list is in neither the newer nor the legacy form.");
            return r;
        }

        public override void Apply(DeviceOperation op, AdapterResult r, CanonicalState s)
        {
            // The base Apply runs even for a failed result; the family-specific fields below are
            // written only on success.
            base.Apply(op, r, s);
            if (!r.Success) return;
            var d = r.Data;
            switch (op)
            {
                case DeviceOperation.GetFirmware: s.Device.Firmware = d.Get("version").AsString(""); break;
                case DeviceOperation.GetHostname: s.Device.Hostname = d.Get("hostname").AsString(""); break;
                case DeviceOperation.GetEncoderStatus:
                    var e = s.Encoder;
                    // This family names the input fields input_signal and input_source; every
                    // field defaults to false or an empty string when absent.
                    e.InputSignal = d.Get("input_signal").AsBoolean(false); e.InputSource = d.Get("input_source").AsString("");
                    e.SourceResolution = d.Get("resolution").AsString(""); e.FrameRate = d.Get("frame_rate").AsString(""); e.Codec = d.Get("codec").AsString("");
                    e.Bitrate = d.Get("bitrate").NumberValue; e.NdiHighBandwidthActive = d.Get("ndi_hb").AsBoolean(false); e.NdiHxActive = d.Get("ndi_hx").AsBoolean(false);
                    e.Connections = d.Get("connections").NumberValue; e.Status = d.Get("status").AsString("");
                    break;
                case DeviceOperation.GetNdiHbConfig: s.Qsys.Set("hb", d); break;
                case DeviceOperation.GetNdiHxConfig: s.Qsys.Set("hx", d); break;
                case DeviceOperation.GetOutputSummary: s.Qsys.Set("outputs", d); break;
                case DeviceOperation.GetOutputAudio: s.Qsys.Set("outputAudio", d); break;
                case DeviceOperation.GetOutputResolutions: s.Qsys.Set("resolutionChoices", d); break;
            }
        }

        protected override void ApplyDeviceInfo(JsonValue d, DeviceInfo i)
        {
            i.Manufacturer = d.Get("manufacturer").AsString(""); i.Model = d.Get("model").AsString(""); i.HardwareVersion = d.Get("hardware").AsString("");
            i.SerialNumber = d.Get("serial_number").AsString(""); i.NdiSdkVersion = d.Get("ndi_version").AsString(""); i.UptimeSeconds = d.Get("uptime").NumberValue;
        }

        protected override WorkMode ReadMode(JsonValue d)
        {
            var m = d.Get("mode").AsString("");
            // Only an exact lowercase "encode" or "decode" matches; anything else, "Encode"
            // included, gives Unknown.
            return m == "encode" ? WorkMode.Encode : m == "decode" ? WorkMode.Decode : WorkMode.Unknown;
        }

        /// <summary>Newer form: an array of id, name, source_id, active. Legacy form: current and items of no, title, source.</summary>
        protected override void ReplacePresets(JsonValue d, IList<PresetInfo> p)
        {
            p.Clear();
            // An object reply is taken as the legacy form and an array as the newer one.
            bool legacy = d.Kind == JsonKind.Object;
            foreach (var x in (legacy ? d.Get("items") : d).ArrayValue)
            {
                // A missing number becomes -1.
                int id = x.Get(legacy ? "no" : "id").AsInt(-1);
                // In the legacy form, an item is current when its number matches the top-level
                // current, so {"current":3,"items":[{"no":3}]} marks preset 3 current.
                p.Add(new PresetInfo { Id = id, Name = x.Get(legacy ? "title" : "name").AsString(""), SourceId = x.Get(legacy ? "source" : "source_id").AsString(""),
                    Current = legacy ? id == d.Get("current").AsInt(-1) : x.Get("active").AsBoolean(false) });
            }
        }
    }
}

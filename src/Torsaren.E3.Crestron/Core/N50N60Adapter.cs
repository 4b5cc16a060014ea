/*
 * Turns canonical device operations into N-series HTTP requests and folds the answers back into
 * the canonical state. Build chooses the login, an encoder request or BuildGeneric's request, then
 * Authorized adds the token. The base Parse decodes the body and passes it to ParseEnvelope here.
 * Apply lets the base record the attempt, then ApplyEncoder or ApplyGeneric stores the data.
 * CodecPaths and Sections are both indexed by operation number minus 50, so Build and ApplyEncoder
 * agree on which codec operations are reads.
 */
namespace Torsaren.E3.Crestron.Core
{
    /// <summary>
    /// N50/N60 encoders and decoders. The encoder side (this file) holds login, envelope, device
    /// info, work mode and the Qsys encoder sections; N50N60Adapter.Generic.cs holds the decoder,
    /// output, preset and generic device operations.
    /// </summary>
    public sealed partial class N50N60Adapter : DeviceAdapterBase
    {
        public override AdapterFamily Family { get { return AdapterFamily.N50N60; } }

        public override CapabilitySet CreateCapabilities(string model)
        {
            var c = new CapabilitySet();
            // Every model gets Encode and StreamManagement before the generic set is added.
            c.Set("Encode", true); c.Set("StreamManagement", true);
            AddGenericCapabilities(c);
            return c;
        }

        public override ApiRequest Build(DeviceOperation op, JsonValue a, AuthContext auth)
        {
            ApiRequest r;
            // Login posts only the username and password arguments; any other argument is left
            // out.
            if (op == DeviceOperation.Authenticate)
                r = Post("/api/systemctrl/users/login", JsonValue.Object().Set("username", a.Get("username")).Set("password", a.Get("password")));
            else r = BuildEncoder(op, a) ?? BuildGeneric(op, a);
            // An operation neither builder knows throws NotSupportedException, named after the
            // operation, before anything is sent.
            if (r == null) throw new System.NotSupportedException(op.ToString());
            // The empty scheme makes the Authorization header the bare token.
            return Authorized(r, op, auth, "");
        }

        protected override AdapterResult ParseEnvelope(JsonValue root, int code)
        {
            // A missing result reads as "", which then fails the "ok" check below.
            var result = root.Get("result").AsString("");
            // This is checked before the status range, so a 401, a 403 or an Unauthorized result
            // with status 200 reports TokenExpired rather than CommandRejected; on a login, the
            // base Parse turns it into AuthFailed.
            if (code == 401 || code == 403 || result == "Unauthorized") return Failure(CanonicalError.TokenExpired, "N-series session expired.");
            if (code == 404 || code == 405 || code == 501) return Failure(CanonicalError.Unsupported, "Endpoint is unavailable on this firmware.");
            // Any other status outside 200..299, such as 500, is CommandRejected, so only a 2xx
            // body reaches the result check.
            if (code < 200 || code > 299) return Failure(CanonicalError.CommandRejected, "Device rejected the request.");
            if (result != "ok") return Failure(CanonicalError.ApiError, root.Get("msg").AsString("Device reported an error."));
            // Only the data member is passed on, so Apply and the login's token parse see the
            // payload without the envelope.
            return Success(root.Get("data"));
        }

        public override void Apply(DeviceOperation op, AdapterResult r, CanonicalState s)
        {
            base.Apply(op, r, s);
            // Failed results and logins stop once the base has recorded them; the base has already
            // set Authenticated for a login.
            if (!r.Success || op == DeviceOperation.Authenticate) return;
            // ApplyGeneric runs only for operations ApplyEncoder does not claim.
            if (!ApplyEncoder(op, r.Data, s)) ApplyGeneric(op, r.Data, s);
        }

        /// <summary>
        /// Paths of operations 50..69 under /api/codec/, by number minus 50. Each write posts to its
        /// read's path, except 69, which posts the input choice read back in the capture.
        /// </summary>
        private static readonly string[] CodecPaths = { "encode_mode", "encode_mode", "vin/capture", "ndi/hb/config", "ndi/hb/config",
            "ndi/hx/config", "ndi/hx/config", "ndi/hb/venc", "ndi/hb/venc", "ndi/hx/venc", "ndi/hx/venc", "ndi/hb/status",
            "ndi/hx/status", "net/venc", "net/venc", "audio/input", "audio/input", "audio/encoders", "audio/encoders", "vin/source" };
        /// <summary>The Qsys section each read of 50..69 is stored under; null for writes.</summary>
        private static readonly string[] Sections = { "encodingMode", null, "capture", "hb", null, "hx", null, "hbEncoder", null,
            "hxEncoder", null, "hbStatus", "hxStatus", "net", null, "inputAudio", null, "audioEncoders", null, null };

        /// <summary>The request for an encoder-side operation, or null when it is not one.</summary>
        private ApiRequest BuildEncoder(DeviceOperation op, JsonValue a)
        {
            // The number indexes the codec tables; for example, operation 52 uses CodecPaths[2],
            // vin/capture, and the section capture.
            int n = (int)op;
            switch (op)
            {
                case DeviceOperation.GetDeviceInfo: return Get("/api/systemctrl/system/getSystemInfo");
                case DeviceOperation.GetHostname: return Get("/api/systemctrl/system/getHostname");
                // The name is escaped into the query of a GET; a missing name sends an empty one.
                case DeviceOperation.SetHostname: return Get("/api/systemctrl/system/setHostname?name=" + System.Uri.EscapeDataString(a.Get("name").AsString("")));
                case DeviceOperation.GetWorkMode: return Get("/api/systemctrl/system/work_mode");
                case DeviceOperation.GetStreams: return Get("/api/streamer/stream/list");
                case DeviceOperation.EnableStream:
                    // The stream_id and stream_enable arguments are renamed to the id and enable
                    // fields the device takes.
                    return Post("/api/streamer/stream/enable", JsonValue.Object().Set("id", a.Get("stream_id")).Set("enable", a.Get("stream_enable")));
                case DeviceOperation.GetDeviceRuntime: return Get("/api/systemctrl/system/runtime");
                case DeviceOperation.GetIdentityLinks: return Get("/api/systemctrl/network/links");
                case DeviceOperation.GetIdentitySerial: return Get("/api/systemctrl/system/serial");
                // The mode argument is renamed to encode_mode, and the switch returns before the
                // codec tables are consulted.
                case DeviceOperation.SetEncodingMode: return Post("/api/codec/encode_mode", JsonValue.Object().Set("encode_mode", a.Get("mode")));
            }
            // Operations outside 50..69 return null, so Build falls back to BuildGeneric.
            if (n < 50 || n > 69) return null;
            // Reads are the operations with a section; the other writes send only the changed fields.
            return Sections[n - 50] != null ? Get("/api/codec/" + CodecPaths[n - 50]) : Post("/api/codec/" + CodecPaths[n - 50], a);
        }

        /// <summary>Stores an encoder-side read; false when the operation is not one.</summary>
        private bool ApplyEncoder(DeviceOperation op, JsonValue d, CanonicalState s)
        {
            int n = (int)op;
            d = E3Adapter.Copy(d);
            switch (op)
            {
                // The base Apply already stored device info and work mode; returning true keeps
                // ApplyGeneric from handling these operations again.
                case DeviceOperation.GetDeviceInfo: case DeviceOperation.GetWorkMode: case DeviceOperation.EnableStream: case DeviceOperation.SetHostname: return true;
                case DeviceOperation.GetDeviceRuntime: s.Qsys.Set("deviceRuntime", d); return true;
                case DeviceOperation.GetHostname: s.Device.Hostname = d.Get("name").AsString(""); return true;
                case DeviceOperation.GetStreams: s.Qsys.Set("streams", d); return true;
                case DeviceOperation.GetIdentityLinks: Identity(s, "mac").Set("links", d); return true;
                // The serial goes both to the device record and to the identity section, where the
                // serial group is marked available.
                case DeviceOperation.GetIdentitySerial:
                    s.Device.SerialNumber = d.Get("serial_number").AsString("");
                    Identity(s, "serial").Set("serial_number", JsonValue.From(s.Device.SerialNumber)); return true;
            }
            if (n < 50 || n > 69) return false;
            // Writes have a null section and store nothing, but still return true so ApplyGeneric
            // skips them.
            if (Sections[n - 50] != null) s.Qsys.Set(Sections[n - 50], d);
            return true;
        }

        /// <summary>The identity section, marking the group read as available and dropping its earlier error.</summary>
        private static JsonValue Identity(CanonicalState s, string group)
        {
            // A missing or non-object identity node is replaced by a new object stored back in
            // Qsys, so the flags below land in the state.
            JsonValue identity = s.Qsys.Get("identity");
            if (identity.Kind != JsonKind.Object) { identity = JsonValue.Object(); s.Qsys.Set("identity", identity); }
            identity.ObjectValue.Remove(group + "_error");
            return identity.Set(group + "_available", JsonValue.From(true));
        }

        protected override void ApplyDeviceInfo(JsonValue d, DeviceInfo i)
        {
            // The model read here feeds CreateCapabilities, which the base Apply calls right after
            // this hook.
            var v = d.Get("version"); i.Manufacturer = "Torsaren"; i.Model = v.Get("product").AsString(""); i.Firmware = v.Get("softwareVersion").AsString("");
            i.HardwareVersion = v.Get("hardwareVersion").AsString(""); i.NdiSdkVersion = v.Get("ndiVersion").AsString("");
            i.UptimeSeconds = d.Get("persisTime").Get("uptime").NumberValue;
            // A serial missing from the info leaves the one the serial read supplied.
            if (QsysProjection.ReportedSerial(d).Length > 0) i.SerialNumber = QsysProjection.ReportedSerial(d);
        }

        protected override WorkMode ReadMode(JsonValue d)
        {
            // Only the exact texts encode and decode map; anything else, including a missing mode,
            // gives Unknown.
            switch (d.Get("mode").AsString("")) { case "encode": return WorkMode.Encode; case "decode": return WorkMode.Decode; }
            return WorkMode.Unknown;
        }
    }
}

/*
 * Holds the session settings, a record for queued device operations, a factory that picks an
 * adapter per device family, the adapter for the E3 encoder, and a helper that masks secrets in
 * JSON. For each operation the E3 adapter runs in three steps. Build turns the operation and its
 * JSON arguments into an HTTP request and keeps a copy of the arguments. Parse checks the reply
 * envelope and the fields it needs. Apply writes the result into the canonical state, and it reads
 * the channel and bank from the kept copy, so Apply must follow the Build of the same operation.
 * Verification and Verify pair each write with a readback operation and check the readback against
 * what was written.
 */
namespace Torsaren.E3.Crestron.Core
{
    public sealed class SessionConfiguration
    {
        public string Endpoint { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Language { get; set; }
        public bool UseHttps { get; set; }
        public bool AllowSelfSignedCertificate { get; set; }
        public AdapterFamily AdapterOverride { get; set; }

        /// <summary>
        /// Endpoint and language ignore case, but username and password must match exactly. A null
        /// other is never equivalent.
        /// </summary>
        public bool EquivalentTo(SessionConfiguration other)
        {
            return other != null
                && string.Equals(Endpoint, other.Endpoint, System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(Username, other.Username, System.StringComparison.Ordinal)
                && string.Equals(Password, other.Password, System.StringComparison.Ordinal)
                && string.Equals(Language, other.Language, System.StringComparison.OrdinalIgnoreCase)
                && UseHttps == other.UseHttps
                && AllowSelfSignedCertificate == other.AllowSelfSignedCertificate
                && AdapterOverride == other.AdapterOverride;
        }
    }

    /// <summary>
    /// A mutable holder with public fields and no behaviour of its own.
    /// </summary>
    internal sealed class QueuedOperation
    {
        public DeviceOperation Operation;
        public JsonValue Arguments;
        public QueuePriority Priority;
        public string CoalesceKey;
        public OperationCompletedHandler Callback;
        public int Attempts;
        public long Sequence;
        public bool Prepared;
    }

    public static class AdapterFactory
    {
        /// <summary>
        /// Each concrete family gets a new adapter instance. Any other value throws, including the
        /// automatic choice named in the message.
        /// </summary>
        public static IDeviceAdapter Create(AdapterFamily family)
        {
            if (family == AdapterFamily.N50N60) return new N50N60Adapter();
            if (family == AdapterFamily.N5N6) return new N5N6Adapter();
            if (family == AdapterFamily.U4) return new U4Adapter();
            if (family == AdapterFamily.D350) return new D350Adapter();
            if (family == AdapterFamily.E3) return new E3Adapter();
            if (family == AdapterFamily.CubeR1) return new CubeR1Adapter();
            throw new System.ArgumentException("AUTO requires device probing.");
        }
    }

    public sealed class E3Adapter : DeviceAdapterBase
    {
        /// <summary>
        /// The order here is the order that Wanted and Mode walk the channels. A mode map always
        /// covers all four channels.
        /// </summary>
        public static readonly string[] Channels = new string[] { "hdmi", "sdi", "pip", "uvc" };
        public static readonly string[] VideoKeys = new string[] { "codec", "grey", "profile", "aspect_ratio_idc", "picHeight", "picWidth", "mode", "gop", "fps", "bitrate", "maxBitrate", "minQp", "maxQp", "minIQp", "minIp", "maxIp", "minQfactor", "maxQfactor", "timecode_type", "timecode_custom_id", "deinterlaceMode" };
        /// <summary>
        /// A deep copy of the arguments from the most recent Build. Apply reads "channel" and
        /// "bank" from it, so a second Build before Apply replaces what Apply will see.
        /// </summary>
        private JsonValue arguments = JsonValue.Object();
        /// <summary>
        /// Taken from the login arguments. It is used in the Cookie header and as the fallback
        /// alias.
        /// </summary>
        private string username = "";
        /// <summary>
        /// Filled from the login response, and sent in the Cookie header on later requests.
        /// </summary>
        private string alias = "";

        public override AdapterFamily Family { get { return AdapterFamily.E3; } }
        public override CapabilitySet CreateCapabilities(string model) { var c = new CapabilitySet(); c.Set("E3Encoder", true); c.Set("DeferredReadback", true); return c; }
        /// <summary>
        /// Copies by serializing and parsing again, so changing the copy never touches the source.
        /// </summary>
        public static JsonValue Copy(JsonValue v) { return JsonValue.Parse(v.ToString()); }
        /// <summary>
        /// A missing channel reads as an empty string. That is not in the list, so it throws.
        /// </summary>
        public static string Channel(JsonValue a) { var c = a.Get("channel").AsString(""); if (System.Array.IndexOf(Channels, c) < 0) throw new System.ArgumentException("Channel must be hdmi, sdi, pip or uvc."); return c; }
        /// <summary>
        /// Defaults to "main" when no bank is given. Any value other than "main" or "sub" throws.
        /// </summary>
        public static string Bank(JsonValue a) { var b = a.Get("bank").AsString("main"); if (b != "main" && b != "sub") throw new System.ArgumentException("Bank must be main or sub."); return b; }
        /// <summary>
        /// Rejects a missing key, a non-number, a fraction and anything out of range. For 2.5,
        /// NumberValue differs from the integer reading, so it throws.
        /// </summary>
        public static int Number(JsonValue a, string key, int min, int max) { var v = a.Get(key); var i = v.AsInt(int.MinValue); if (v.Kind != JsonKind.Number || v.NumberValue != i || i < min || i > max) throw new System.ArgumentException("Invalid " + key + "; range " + min + ".." + max + "."); return i; }
        /// <summary>
        /// Needs a real JSON boolean, so the string "true" is rejected.
        /// </summary>
        public static bool Boolean(JsonValue a, string key) { if (a.Get(key).Kind != JsonKind.Boolean) throw new System.ArgumentException("Invalid boolean " + key + "."); return a.Get(key).BooleanValue; }
        /// <summary>
        /// Every channel starts as false. "dual" turns on both hdmi and sdi. "pip" gives
        /// {hdmi:false, sdi:false, pip:true, uvc:false}.
        /// </summary>
        public static JsonValue Wanted(string mode) {
            var w = JsonValue.Object(); foreach (var ch in Channels) w.Set(ch, JsonValue.From(false));
            if (mode == "dual") { w.Set("hdmi", JsonValue.From(true)); w.Set("sdi", JsonValue.From(true)); }
            else { if (System.Array.IndexOf(Channels, mode) < 0) throw new System.ArgumentException("Mode must be hdmi, sdi, dual, pip or uvc."); w.Set(mode, JsonValue.From(true)); }
            return w;
        }
        /// <summary>
        /// The reverse of Wanted. No channel on gives "OFF", one gives its name, and exactly hdmi
        /// plus sdi gives "dual". Any other mix, such as sdi plus pip, gives "Unknown".
        /// </summary>
        public static string Mode(JsonValue a) { int n = 0; string x = "OFF"; foreach (var ch in Channels) if (a.Get(ch).BooleanValue) { n++; x = ch; } if (n == 2 && a.Get("hdmi").BooleanValue && a.Get("sdi").BooleanValue) return "dual"; return n > 1 ? "Unknown" : x; }

        public override ApiRequest Build(DeviceOperation op, JsonValue a, AuthContext auth)
        {
            // The copy is stored before the checks below run. An argument that throws has already
            // replaced the arguments Apply will read.
            arguments = Copy(a);
            string path; JsonValue body = null;
            switch (op)
            {
                case DeviceOperation.Authenticate:
                    // The username is stored when the request is built, before the device has
                    // accepted the login.
                    username = a.Get("username").AsString("");
                    path = "/api/systemctrl/users/login"; body = JsonValue.Object().Set("username", a.Get("username")).Set("password", a.Get("password"));
                    break;
                case DeviceOperation.GetDeviceInfo:
                    path = "/api/systemctrl/system/getSystemInfo?version=true&cpu=true&memory=true&persisTime=true"; break;
                case DeviceOperation.GetHostname:
                    path = "/api/systemctrl/system/getHostname"; break;
                case DeviceOperation.SetHostname:
                    // The limit counts UTF-8 bytes, not characters. Thirty-two two-byte characters
                    // make 64 bytes and are rejected.
                    var name = a.Get("name").AsString(""); var utf8 = System.Text.Encoding.UTF8.GetByteCount(name);
                    if (utf8 < 1 || utf8 > 63 || name.IndexOfAny(new char[] { '\0', '\r', '\n' }) >= 0) throw new System.ArgumentException("Device name must be 1-63 UTF-8 bytes without control characters.");
                    path = "/api/systemctrl/system/setHostname?name=" + System.Uri.EscapeDataString(name); break;
                case DeviceOperation.Reboot:
                    path = "/api/systemctrl/system/reboot"; break;
                case DeviceOperation.GetWorkMode: case DeviceOperation.E3SetMode:
                    path = "/api/codec/vin/active_interface"; break;
                case DeviceOperation.E3SetChannel:
                    path = "/api/codec/" + Channel(a) + "/venc/enable"; body = JsonValue.Object().Set("enable", JsonValue.From(Boolean(a, "enable"))); break;
                case DeviceOperation.E3GetInput:
                    path = "/api/codec/" + Channel(a) + "/vin/detail"; break;
                case DeviceOperation.E3GetAudio:
                    path = "/api/codec/" + Channel(a) + "/audio/input"; break;
                case DeviceOperation.E3GetMix:
                    path = "/api/codec/pip/venc/pip_layout_setting"; break;
                case DeviceOperation.E3GetVideo:
                    // Without a bank the request asks for "both". A bank that is given must pass
                    // Bank.
                    path = "/api/codec/" + Channel(a) + "/venc/settings?venc_type=" + (a.Get("bank").Kind == JsonKind.Missing ? "both" : Bank(a)); break;
                case DeviceOperation.E3SetVideo:
                    path = "/api/codec/" + Channel(a) + "/venc/settings";
                    // The body is the copied prepared settings with venc_type added. Without a
                    // prepared object, Prepared throws.
                    body = Prepared(a).Set("venc_type", JsonValue.From(Bank(a))); break;
                case DeviceOperation.GetStreams:
                    path = "/api/streamer/" + Channel(a) + "/stream/list"; break;
                case DeviceOperation.EnableStream:
                    var id = a.Get("id").AsString(""); if (id.Length < 1 || id.Length > 128) throw new System.ArgumentException("Missing or invalid stream ID.");
                    path = "/api/streamer/" + Channel(a) + "/stream/enable"; body = JsonValue.Object().Set("id", a.Get("id")).Set("enable", JsonValue.From(Boolean(a, "enable"))); break;
                case DeviceOperation.GetRecordState:
                    path = "/api/record/" + Channel(a) + "/get_recording_status"; break;
                case DeviceOperation.StartRecord: case DeviceOperation.StopRecord:
                    // Start and stop share one endpoint and differ only in the "start" flag.
                    path = "/api/record/" + Channel(a) + "/recording"; body = JsonValue.Object().Set("start", JsonValue.From(op == DeviceOperation.StartRecord)); break;
                case DeviceOperation.GetRecordStorage:
                    path = "/api/record/record/disk_list"; break;
                case DeviceOperation.GetRecordSettings:
                    path = "/api/record/record/get_record_info"; break;
                case DeviceOperation.SetRecordConfig:
                    path = "/api/record/record/settings"; body = Prepared(a); break;
                default: throw new System.NotSupportedException(op.ToString());
            }
            // An operation with no body becomes a GET, and one with a body becomes a POST.
            var r = new ApiRequest { Path = path, Method = body == null ? "GET" : "POST", Body = body == null ? null : body.ToString() };
            r.Headers["App"] = "{\"language\":\"en\"}";
            // Login requests never carry the token. Other requests carry it only while the auth
            // context reports an active session.
            if (op != DeviceOperation.Authenticate && auth.IsAuthenticated)
            {
                r.Headers["Authorization"] = auth.Token;
                r.Headers["Cookie"] = "language=en; Lang=en-US; username=" + System.Uri.EscapeDataString(username) + "; user=" + System.Uri.EscapeDataString(username) + "; alias=" + System.Uri.EscapeDataString(alias) + "; token=" + auth.Token;
            }
            return r;
        }

        /// <summary>
        /// Copies the prepared object, so adding venc_type never changes the caller's arguments.
        /// </summary>
        private static JsonValue Prepared(JsonValue a) { var p = a.Get("prepared"); if (p.Kind != JsonKind.Object) throw new System.ArgumentException("Write requires a fresh preflight."); return Copy(p); }

        protected override AdapterResult ParseEnvelope(JsonValue root, int code)
        {
            var result = root.Get("result").AsString("");
            // The session check comes before the status code checks. A rejected token maps to
            // TokenExpired whatever the HTTP status, under either spelling of the result.
            if (result == "Unauthorized" || result == "verficationError" || result == "verificationError") return Failure(CanonicalError.TokenExpired, "E3 session expired.");
            if (code == 404 || code == 405 || code == 501) return Failure(CanonicalError.Unsupported, "Endpoint is unavailable on this firmware.");
            // A 2xx reply with no result field is accepted. Any result text other than "ok" is a
            // rejection.
            if (code < 200 || code > 299 || (!string.IsNullOrEmpty(result) && result != "ok")) return Failure(CanonicalError.CommandRejected, "E3 rejected the request.");
            // Unwraps "data" when it is present. Otherwise the whole root is the payload.
            var data = root.Get("data"); return Success(data.Kind == JsonKind.Missing ? root : data);
        }
        protected override void ParseAuthentication(JsonValue d, AuthContext auth, AdapterResult r)
        {
            var token = d.Get("token").AsString("");
            // A login with no token clears the auth context and turns the result into AuthFailed.
            if (string.IsNullOrEmpty(token)) { auth.Clear(); r.Success = false; r.Error = CanonicalError.AuthFailed; r.Message = "Login returned no access token."; }
            else { auth.Token = token; alias = d.Get("alias").AsString(username); auth.ExpiresAtUnixSeconds = new SystemClock().UnixSeconds + System.Math.Max(1, d.Get("access_expires_in").AsInt(1800)); }
            // The login payload is dropped from the result, so the token is not passed on in the
            // data.
            r.Data = JsonValue.Null();
        }
        public override AdapterResult Parse(DeviceOperation op, TransportResponse response, AuthContext auth)
        {
            var r = base.Parse(op, response, auth);
            // A failed login always clears auth, and a rejected or expired reply is reported as
            // AuthFailed. Other operations return their failure unchanged.
            if (!r.Success) { if (op == DeviceOperation.Authenticate) { auth.Clear(); if (r.Error == CanonicalError.CommandRejected || r.Error == CanonicalError.TokenExpired) r.Error = CanonicalError.AuthFailed; } return r; }
            // The checks below only cover certain shapes. Any operation not listed keeps ok as
            // true.
            var d = r.Data; bool ok = true;
            // Checks the device's identity: the product must be "E3".
            if (op == DeviceOperation.GetDeviceInfo) ok = d.Get("version").Get("product").AsString("") == "E3";
            // Using &= means all four channels must be booleans. One missing channel fails the
            // check.
            if (op == DeviceOperation.GetWorkMode || op == DeviceOperation.E3SetMode) foreach (var ch in Channels) ok &= d.Get(ch).Kind == JsonKind.Boolean;
            if (op == DeviceOperation.GetRecordState) ok = d.Get("status").Kind == JsonKind.Boolean;
            if (op == DeviceOperation.GetStreams) ok = d.Kind == JsonKind.Array;
            // Video settings may come flat with one codec, or split into main and sub banks.
            if (op == DeviceOperation.E3GetVideo) ok = d.Get("codec").Kind == JsonKind.String || d.Get("main").Get("codec").Kind == JsonKind.String || d.Get("sub").Get("codec").Kind == JsonKind.String;
            if (op == DeviceOperation.GetRecordSettings) ok = d.Get("format").Kind == JsonKind.String && d.Get("disk_policy").Kind == JsonKind.String;
            if (op == DeviceOperation.GetRecordStorage) ok = d.Kind == JsonKind.Object;
            if (!ok) return Failure(CanonicalError.ParseError, "E3 response is missing required fields or device identity does not match.");
            return r;
        }
        public override void Apply(DeviceOperation op, AdapterResult r, CanonicalState s)
        {
            // The revision is raised and the adapter and capabilities are set even when the result
            // failed.
            LastState = s; s.Adapter = Family; s.Capabilities = CreateCapabilities("E3"); s.Revision++;
            if (!r.Success) { s.Error = r.Error; s.ErrorMessage = r.Message; return; }
            // A success clears any earlier error. This device is always recorded as encoding.
            s.Error = CanonicalError.None; s.ErrorMessage = ""; s.Mode = WorkMode.Encode;
            if (op == DeviceOperation.Authenticate) { s.Authenticated = true; return; }
            // A copy, so the state never shares JSON nodes with the result.
            var d = Copy(r.Data); string group = null;
            if (op == DeviceOperation.GetDeviceInfo) { ApplyDeviceInfo(d, s.Device); s.System.CpuPercent = d.Get("cpu").Get("precent").NumberValue; s.System.MemoryPercent = d.Get("mem").Get("precent").NumberValue; s.E3.Set("info", d); return; }
            if (op == DeviceOperation.GetHostname) { s.Device.Hostname = d.Kind == JsonKind.String ? d.StringValue : d.Get("hostname").AsString(""); s.E3.Set("hostname", JsonValue.From(s.Device.Hostname)); return; }
            if (op == DeviceOperation.GetWorkMode || op == DeviceOperation.E3SetMode) { s.E3.Set("active", d); s.E3.Set("mode", JsonValue.From(Mode(d))); return; }
            if (op == DeviceOperation.GetRecordStorage) { s.E3.Set("disks", d); return; }
            if (op == DeviceOperation.GetRecordSettings) { s.E3.Set("recordSettings", d); return; }
            if (op == DeviceOperation.E3GetMix) { s.E3.Set("mix", d); return; }
            if (op == DeviceOperation.E3GetInput) group = "input";
            if (op == DeviceOperation.E3GetAudio) group = "audio";
            if (op == DeviceOperation.GetStreams) group = "streams";
            if (op == DeviceOperation.GetRecordState) group = "record";
            if (op == DeviceOperation.E3GetVideo) group = "video";
            if (group == null) return;
            // The channel comes from the arguments kept by Build. A per-channel object is created
            // the first time a channel is seen.
            var ch = arguments.Get("channel").AsString(""); var channels = s.E3.Get("channels"); var child = channels.Get(ch);
            if (child.Kind != JsonKind.Object) { child = JsonValue.Object(); channels.Set(ch, child); }
            if (group == "video")
            {
                // Video readings are merged into the stored banks instead of replacing them.
                var bank = child.Get(group); if (bank.Kind != JsonKind.Object) bank = JsonValue.Object();
                // A flat reply is stored under the requested bank, "main" by default. A split
                // reply merges its keys in. So a stored {main:X} plus a flat sub reading Y becomes
                // {main:X, sub:Y}.
                if (d.Get("codec").Kind == JsonKind.String) bank.Set(Bank(arguments), d); else foreach (var p in d.ObjectValue) bank.Set(p.Key, p.Value);
                d = bank;
            }
            child.Set(group, d);
        }
        protected override void ApplyDeviceInfo(JsonValue d, DeviceInfo i)
        {
            // The manufacturer is fixed. Model and firmware come from the version block.
            var v = d.Get("version"); i.Manufacturer = "Torsaren"; i.Model = v.Get("product").AsString(""); i.Firmware = v.Get("softwareVersion").AsString("");
            i.HardwareVersion = v.Get("hardwareVersion").AsString(""); i.SerialNumber = v.Get("serialNumber").AsString(""); i.NdiSdkVersion = v.Get("ndiVersion").AsString("");
            i.UptimeSeconds = d.Get("persisTime").Get("uptime").NumberValue;
        }
        /// <summary>
        /// These overrides have nothing to map for this device, so the mode is constant and both
        /// lists are emptied.
        /// </summary>
        protected override WorkMode ReadMode(JsonValue d) { return WorkMode.Encode; }
        protected override void ReplacePresets(JsonValue d, System.Collections.Generic.IList<PresetInfo> p) { p.Clear(); }
        protected override void ReplaceOutputs(JsonValue d, System.Collections.Generic.IList<OutputInfo> o) { o.Clear(); }

        /// <summary>
        /// Gives the read operation that confirms a write. Operations with no readback, such as
        /// Reboot or E3SetChannel, get null.
        /// </summary>
        public static DeviceOperation? Verification(DeviceOperation op)
        {
            switch (op) { case DeviceOperation.E3SetVideo: return DeviceOperation.E3GetVideo; case DeviceOperation.EnableStream: return DeviceOperation.GetStreams; case DeviceOperation.StartRecord: case DeviceOperation.StopRecord: return DeviceOperation.GetRecordState; case DeviceOperation.SetRecordConfig: return DeviceOperation.GetRecordSettings; case DeviceOperation.SetHostname: return DeviceOperation.GetHostname; case DeviceOperation.E3SetMode: return DeviceOperation.GetWorkMode; }
            return null;
        }
        /// <summary>
        /// For objects, only the keys in expected are compared, so extra keys in actual are
        /// ignored.
        /// </summary>
        public static bool Equal(JsonValue expected, JsonValue actual)
        {
            if (expected.Kind == JsonKind.Object) { if (actual.Kind != JsonKind.Object) return false; foreach (var p in expected.ObjectValue) if (!Equal(p.Value, actual.Get(p.Key))) return false; return true; }
            // Other values match when their serialized text matches. Failing that, they match on
            // their string reading, but never for booleans or missing values. The defaults "!" and
            // "?" differ, so two values with no string reading never match.
            return expected.ToString() == actual.ToString() || (expected.Kind != JsonKind.Boolean && actual.Kind != JsonKind.Boolean && expected.Kind != JsonKind.Missing && actual.Kind != JsonKind.Missing && expected.AsString("!") == actual.AsString("?"));
        }
        /// <summary>
        /// Returns the first entry whose id matches, or JSON null. Null has no boolean "enable", so
        /// Verify then fails.
        /// </summary>
        public static JsonValue Stream(JsonValue list, string id) { foreach (var s in list.ArrayValue) if (s.Get("id").AsString("") == id) return s; return JsonValue.Null(); }
        /// <summary>
        /// Expects an object of disk arrays. Ready means at least one disk is chosen, mounted and
        /// has free space.
        /// </summary>
        public static bool StorageReady(JsonValue disks)
        {
            foreach (var pair in disks.ObjectValue) foreach (var d in pair.Value.ArrayValue)
                if (d.Get("choose").BooleanValue && d.Get("status").AsString("") == "mounted" && d.Get("free").NumberValue > 0) return true;
            return false;
        }
        /// <summary>
        /// Checks a readback against the write arguments. Operations with no rule give false.
        /// </summary>
        public static bool Verify(DeviceOperation op, JsonValue a, JsonValue d)
        {
            switch (op)
            {
                // The readback may be split by bank or flat. It uses the bank's object when there
                // is one.
                case DeviceOperation.E3SetVideo: return Equal(a.Get("prepared"), d.Get(Bank(a)).Kind == JsonKind.Object ? d.Get(Bank(a)) : d);
                case DeviceOperation.SetRecordConfig: return Equal(a.Get("prepared"), d);
                case DeviceOperation.EnableStream: var s = Stream(d, a.Get("id").AsString("")); return s.Get("enable").Kind == JsonKind.Boolean && s.Get("enable").BooleanValue == a.Get("enable").BooleanValue;
                case DeviceOperation.StartRecord: case DeviceOperation.StopRecord: return d.Get("status").Kind == JsonKind.Boolean && d.Get("status").BooleanValue == (op == DeviceOperation.StartRecord);
                case DeviceOperation.SetHostname: return (d.Kind == JsonKind.String ? d.StringValue : d.Get("hostname").AsString("")) == a.Get("name").AsString("");
                // The whole four-channel map must match. Any extra active channel fails.
                case DeviceOperation.E3SetMode: return Equal(Wanted(a.Get("mode").AsString("")), d);
            }
            return false;
        }
    }

    public static class JsonRedactor
    {
        private static readonly string[] SensitiveNames = new string[] { "token", "password", "passwd", "passphrase", "secret", "authorization", "cookie", "serialnumber", "serial_number", "imei", "mac", "private_key", "privatekey", "auth_token", "client_secret" };

        /// <summary>
        /// Builds a deep copy and never changes the input. Missing or null input gives JSON null.
        /// </summary>
        public static JsonValue Redact(JsonValue value)
        {
            if (value == null || value.Kind == JsonKind.Missing)
                return JsonValue.Null();
            if (value.Kind == JsonKind.Boolean)
                return JsonValue.From(value.BooleanValue);
            if (value.Kind == JsonKind.Number)
                return JsonValue.From(value.NumberValue);
            if (value.Kind == JsonKind.String)
                return JsonValue.From(RedactUriUserInfo(value.StringValue));
            if (value.Kind == JsonKind.Array)
            {
                var copy = JsonValue.Array();
                for (var i = 0; i < value.ArrayValue.Count; i++)
                    copy.Add(Redact(value.ArrayValue[i]));
                return copy;
            }

            var redacted = JsonValue.Object();
            foreach (var pair in value.ObjectValue)
                redacted.Set(pair.Key, IsSensitive(pair.Key) ? JsonValue.From("****") : Redact(pair.Value));
            return redacted;
        }

        private static bool IsSensitive(string name)
        {
            // Hyphens become underscores and case is ignored, so "Client-Secret" matches
            // "client_secret". Only whole names match.
            var normalized = (name ?? string.Empty).Replace("-", "_").ToLowerInvariant();
            for (var i = 0; i < SensitiveNames.Length; i++)
            {
                if (normalized == SensitiveNames[i]) return true;
            }
            return false;
        }

        private static string RedactUriUserInfo(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            const string Marker = "://";
            var schemeEnd = value.IndexOf(Marker, System.StringComparison.Ordinal);
            if (schemeEnd < 0) return value;
            var userInfoStart = schemeEnd + Marker.Length;
            var userInfoEnd = value.IndexOf('@', userInfoStart);
            var firstPathSeparator = value.IndexOf('/', userInfoStart);
            if (userInfoEnd < 0 || (firstPathSeparator >= 0 && userInfoEnd > firstPathSeparator)) return value;
            return value.Substring(0, userInfoStart) + "****@" + value.Substring(userInfoEnd + 1);
        }
    }
}

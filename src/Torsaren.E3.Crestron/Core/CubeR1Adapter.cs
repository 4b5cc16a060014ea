/*
 * Talks to a Cube R1 recorder: builds requests under /api/recorder/, turns replies into canonical
 * results, copies read data into shared state, and decides whether a write took effect from a
 * later read. Build checks arguments before any request is made, taking channel positions 0-8,
 * layout counts 1-9 and names of 1-63 UTF-8 bytes, and throws for operations it does not handle.
 * ParseEnvelope maps the HTTP status and the reply's code to canonical errors, and Parse adds
 * shape checks for particular reads before Apply copies their data into the Record, Recorder,
 * Device and System parts of the state. Verify compares a write's arguments with a state read or
 * the channel list read.
 */
namespace Torsaren.E3.Crestron.Core
{
    /// <summary>
    /// Cube R1 network recorder: a layout of 1-9 channels, each recording one discovered source.
    /// Paths are /api/recorder/..., replies {"code":0,"msg":...,"data":...}.
    /// </summary>
    public sealed class CubeR1Adapter : DeviceAdapterBase
    {
        public override AdapterFamily Family { get { return AdapterFamily.CubeR1; } }
        /// <summary>
        /// The RecorderChannels capability is set for every model string.
        /// </summary>
        public override CapabilitySet CreateCapabilities(string model) { var c = new CapabilitySet(); c.Set("RecorderChannels", true); return c; }

        public override ApiRequest Build(DeviceOperation op, JsonValue a, AuthContext auth)
        {
            // Reads leave the body null; only writes and login build one.
            string path; JsonValue body = null;
            switch (op)
            {
                case DeviceOperation.Authenticate:
                    // The credentials are passed on as the given JSON values, without checks here.
                    path = "login"; body = JsonValue.Object().Set("username", a.Get("username")).Set("password", a.Get("password")); break;
                case DeviceOperation.GetRecordState: path = "state"; break;
                case DeviceOperation.GetRecordChannels: path = "channels"; break;
                case DeviceOperation.GetRecordStorage: path = "storage"; break;
                case DeviceOperation.GetDeviceInfo: path = "info"; break;
                case DeviceOperation.GetHostname: path = "hostname"; break;
                case DeviceOperation.GetSources: path = "sources"; break;
                case DeviceOperation.GetSystemState: path = "system"; break;
                case DeviceOperation.GetRecordMode: path = "mode"; break;
                case DeviceOperation.GetRecordSettings: path = "settings"; break;
                case DeviceOperation.StartRecord: case DeviceOperation.StopRecord:
                    // Start and stop share one path; the body's start flag is true only for
                    // StartRecord.
                    path = "record"; body = JsonValue.Object().Set("start", JsonValue.From(op == DeviceOperation.StartRecord)); break;
                case DeviceOperation.StartChannelRecord: case DeviceOperation.StopChannelRecord:
                    // Position validates and returns a new object, to which the start flag is
                    // added.
                    path = "channel/record"; body = Position(a).Set("start", JsonValue.From(op == DeviceOperation.StartChannelRecord)); break;
                case DeviceOperation.SelectSource:
                    // The whole source row goes to the device, which picks the source by stream_id.
                    Position(a); path = "channel/source"; body = E3Adapter.Copy(a); break;
                case DeviceOperation.SelectLayout:
                    // The count must be a whole JSON number from 1 to 9, so 10, 2.5 or "4" throws
                    // before any request is made.
                    path = "layout"; body = JsonValue.Object().Set("count", JsonValue.From(E3Adapter.Number(a, "count", 1, 9))); break;
                case DeviceOperation.ClearWindow:
                    path = "channel/clear"; body = Position(a); break;
                case DeviceOperation.RenameRecordChannel:
                    var name = a.Get("name").AsString("");
                    // Whitespace-only names are refused, the byte limit applies to the untrimmed
                    // name, and the name is sent untrimmed; 32 copies of 'é' are 64 bytes and
                    // throw.
                    if (name.Trim().Length == 0 || System.Text.Encoding.UTF8.GetByteCount(name) > 63) throw new System.ArgumentException("Channel name must be 1-63 UTF-8 bytes.");
                    path = "channel/rename"; body = Position(a).Set("name", JsonValue.From(name)); break;
                // Every other operation, reboot included, throws here before any request is built.
                default: throw new System.NotSupportedException(op.ToString());
            }
            return Authorized(Request("/api/recorder/" + path, body), op, auth, "");
        }

        /// <summary>
        /// Returns a fresh {"position":n} object that callers extend with more fields.
        /// </summary>
        private static JsonValue Position(JsonValue a) { return JsonValue.Object().Set("position", JsonValue.From(E3Adapter.Number(a, "position", 0, 8))); }

        protected override AdapterResult ParseEnvelope(JsonValue root, int code)
        {
            var c = root.Get("code");
            // Checked first, so a reply code of 401 means an expired session even when the HTTP
            // status is 200; HTTP 403 counts the same.
            if (code == 401 || code == 403 || c.AsInt(0) == 401) return Failure(CanonicalError.TokenExpired, "Recorder session expired.");
            if (code == 404 || code == 405 || code == 501) return Failure(CanonicalError.Unsupported, "Endpoint is unavailable on this firmware.");
            // Any other status outside 2xx is a rejection, decided before the reply's code is
            // looked at.
            if (code < 200 || code > 299) return Failure(CanonicalError.CommandRejected, "Recorder rejected the request.");
            // The code must be a JSON number; a string "0" is a parse error.
            if (c.Kind != JsonKind.Number) return Failure(CanonicalError.ParseError, "Recorder reply has no code.");
            // 409 is the recorder's own refusal while it records or saves.
            if (c.NumberValue != 0) return Failure(c.AsInt(0) == 409 ? CanonicalError.DeviceBusy : CanonicalError.ApiError, root.Get("msg").AsString("Recorder reported an error."));
            return Success(root.Get("data"));
        }
        public override AdapterResult Parse(DeviceOperation op, TransportResponse response, AuthContext auth)
        {
            // Only successful results reach the shape checks below; failures are returned
            // unchanged.
            var r = base.Parse(op, response, auth);
            if (!r.Success) return r;
            var d = r.Data; bool ok = true;
            // ok starts true, so an operation without a rule passes, and each rule sets ok only
            // for its own operations.
            if (op == DeviceOperation.GetRecordChannels || op == DeviceOperation.GetSources) ok = d.Kind == JsonKind.Array;
            if (op == DeviceOperation.GetRecordState) ok = d.Get("recording").Kind != JsonKind.Null;
            if (op == DeviceOperation.GetRecordStorage) ok = d.Get("disk").Kind == JsonKind.Array;
            if (!ok) return Failure(CanonicalError.ParseError, "Recorder response is missing required fields.");
            return r;
        }
        /// <summary>
        /// Record settings are not kept in state; the read's data reaches the caller through its
        /// completion.
        /// </summary>
        public override void Apply(DeviceOperation op, AdapterResult r, CanonicalState s)
        {
            // The base step runs first; a failed result then changes nothing more here.
            base.Apply(op, r, s);
            if (!r.Success) return;
            var d = E3Adapter.Copy(r.Data); var rec = s.Recorder;
            switch (op)
            {
                // The recording flag goes to the shared Record part and the saving flag to
                // Recorder; StatusValid marks that a state read has succeeded.
                case DeviceOperation.GetRecordState: s.Record.Recording = Bit(d.Get("recording")); rec.Saving = Bit(d.Get("saving")); rec.StatusValid = true; break;
                // Parse has already required an array here, so ArrayValue.Count is the number of
                // layout channels.
                case DeviceOperation.GetRecordChannels: rec.Channels = d; rec.ChannelCount = d.ArrayValue.Count; rec.ChannelsValid = true; break;
                case DeviceOperation.GetRecordStorage: rec.Storage = d; rec.StorageValid = true; break;
                case DeviceOperation.GetSources: rec.Sources = d; break;
                // The mode is -1 when the reply's mode cannot be read as an int.
                case DeviceOperation.GetRecordMode: rec.Mode = d.Get("mode").AsInt(-1); break;
                case DeviceOperation.GetHostname: s.Device.Hostname = d.Get("hostname").AsString(""); break;
                case DeviceOperation.GetSystemState:
                    s.System.CpuPercent = d.Get("cpu").NumberValue; s.System.MemoryPercent = d.Get("memory").NumberValue;
                    s.System.DiskPercent = d.Get("disk").NumberValue; s.System.TemperatureCelsius = d.Get("temperature").NumberValue; break;
            }
        }
        protected override void ApplyDeviceInfo(JsonValue d, DeviceInfo i)
        {
            // The manufacturer is a fixed name, not taken from the reply.
            i.Manufacturer = "Torsaren"; i.Model = d.Get("model").AsString(""); i.Firmware = d.Get("firmware").AsString("");
            i.HardwareVersion = d.Get("hardware").AsString(""); i.SerialNumber = d.Get("serial").AsString(""); i.UptimeSeconds = d.Get("uptime").NumberValue;
        }

        /// <summary>
        /// Device start/stop against the state read; every channel operation against the channel
        /// list read. Operations without a rule never verify.
        /// </summary>
        public static bool Verify(DeviceOperation op, JsonValue a, JsonValue readback)
        {
            // Passes when the state read's recording flag equals true for StartRecord or false for
            // StopRecord.
            if (op == DeviceOperation.StartRecord || op == DeviceOperation.StopRecord)
                return readback.Get("recording").Kind != JsonKind.Null && Bit(readback.Get("recording")) == (op == DeviceOperation.StartRecord);
            // The channel list holds one row per layout channel, so count 4 needs exactly four
            // rows; a missing count becomes -1 and never matches.
            if (op == DeviceOperation.SelectLayout) return readback.Kind == JsonKind.Array && readback.ArrayValue.Count == a.Get("count").AsInt(-1);
            // Every other rule needs the channel at the written position; a missing or
            // out-of-range position gives Null and the check fails.
            var c = Channel(readback, a.Get("position").AsInt(-1));
            if (c.Kind == JsonKind.Null) return false;
            var id = c.Get("stream_id").AsString("");
            switch (op)
            {
                case DeviceOperation.StartChannelRecord: return Bit(c.Get("isRecording"));
                case DeviceOperation.StopChannelRecord: return !Bit(c.Get("isRecording"));
                // The channel's stream_id must be non-empty and equal the argument's, and its ip
                // must equal the argument's ip, where two missing ips both read as "".
                case DeviceOperation.SelectSource: return id.Length > 0 && id == a.Get("stream_id").AsString("") && c.Get("ip").AsString("") == a.Get("ip").AsString("");
                // A channel counts as cleared when its stream_id is empty or cannot be read as
                // text.
                case DeviceOperation.ClearWindow: return id.Length == 0;
                case DeviceOperation.RenameRecordChannel: return c.Get("name").AsString("") == a.Get("name").AsString("");
            }
            // Reads and other operations without a rule fall through to false.
            return false;
        }
        /// <summary>A recording flag given as a boolean, a number (nonzero) or text ("true"/"1").</summary>
        public static bool Bit(JsonValue v) { return v.AsBoolean(false); }
        /// <summary>The channel list holds exactly the current layout, so a position is an index into it.</summary>
        public static JsonValue Channel(JsonValue channels, int position) { return position >= 0 && position < channels.ArrayValue.Count ? channels.ArrayValue[position] : JsonValue.Null(); }
    }
}

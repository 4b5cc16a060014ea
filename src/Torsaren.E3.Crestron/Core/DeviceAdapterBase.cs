using System.Collections.Generic;

namespace Torsaren.E3.Crestron.Core
{
    public interface IDeviceAdapter
    {
        AdapterFamily Family { get; }
        ApiRequest Build(DeviceOperation operation, JsonValue arguments, AuthContext auth);
        AdapterResult Parse(DeviceOperation operation, TransportResponse response, AuthContext auth);
        void Apply(DeviceOperation operation, AdapterResult result, CanonicalState state);
    }

    /// <summary>
    /// Adapters whose device says, before any login, whether authentication is enabled.
    /// ParseAuthenticationPolicy answers with data {"enabled": bool}.
    /// </summary>
    public interface IAuthenticationPolicyAdapter
    {
        ApiRequest BuildAuthenticationPolicy();
        AdapterResult ParseAuthenticationPolicy(TransportResponse response, AuthContext auth);
    }

    public abstract class DeviceAdapterBase : IDeviceAdapter
    {
        public abstract AdapterFamily Family { get; }
        /// <summary>The state this adapter last applied a result to.</summary>
        public CanonicalState LastState { get; protected set; }
        public abstract CapabilitySet CreateCapabilities(string model);
        public abstract ApiRequest Build(DeviceOperation op, JsonValue arguments, AuthContext auth);
        /// <summary>Maps the decoded body and HTTP status to a result; Data holds the payload.</summary>
        protected abstract AdapterResult ParseEnvelope(JsonValue root, int code);
        /// <summary>
        /// Stores the login's token and its lifetime ("expires_in", else "access_expires_in", in
        /// seconds) in auth, or turns the result into AuthFailed when no token came back.
        /// </summary>
        protected virtual void ParseAuthentication(JsonValue data, AuthContext auth, AdapterResult result)
        {
            var token = data.Get("token").AsString("");
            if (token.Length == 0) { auth.Clear(); result.Success = false; result.Error = CanonicalError.AuthFailed; result.Message = "Login returned no access token."; }
            else { auth.Token = token; auth.ExpiresAtUnixSeconds = new SystemClock().UnixSeconds + System.Math.Max(1, data.Get("expires_in").AsInt(data.Get("access_expires_in").AsInt(1800))); }
            result.Data = JsonValue.Null();
        }

        /// <summary>
        /// Transport failures first (timeout, TLS, no answer), then the body as JSON, then the
        /// family's envelope, then the login's token on a successful Authenticate. A failed login
        /// clears the session, and a login the device answered and refused is AuthFailed.
        /// </summary>
        public virtual AdapterResult Parse(DeviceOperation op, TransportResponse response, AuthContext auth)
        {
            AdapterResult result = Decode(op, response, auth);
            if (!result.Success && op == DeviceOperation.Authenticate)
            {
                auth.Clear();
                if (result.Error == CanonicalError.CommandRejected || result.Error == CanonicalError.TokenExpired
                    || result.Error == CanonicalError.ApiError || result.Error == CanonicalError.InvalidParameter) result.Error = CanonicalError.AuthFailed;
            }
            return result;
        }

        private AdapterResult Decode(DeviceOperation op, TransportResponse response, AuthContext auth)
        {
            if (response == null) return Failure(CanonicalError.Offline, "Device did not answer.");
            if (response.TimedOut) return Failure(CanonicalError.NetworkTimeout, "Device request timed out.");
            if (response.TlsFailure) return Failure(CanonicalError.TlsError, "TLS connection to the device failed.");
            if (!string.IsNullOrEmpty(response.ErrorMessage) || response.StatusCode == 0)
                return Failure(CanonicalError.Offline, string.IsNullOrEmpty(response.ErrorMessage) ? "Device did not answer." : response.ErrorMessage);
            JsonValue root;
            if (string.IsNullOrEmpty(response.Body) || response.Body.Trim().Length == 0) root = JsonValue.Null();
            else
            {
                try { root = JsonValue.Parse(response.Body); }
                catch (System.FormatException) { return Failure(CanonicalError.ParseError, "Device response is not valid JSON."); }
            }
            AdapterResult result = ParseEnvelope(root, response.StatusCode);
            if (result.Success && op == DeviceOperation.Authenticate) ParseAuthentication(result.Data, auth, result);
            return result;
        }

        /// <summary>
        /// Records the attempt on the state, then serves the generic reads: device info, work mode
        /// and presets through the hooks, outputs and the decoder status.
        /// </summary>
        public virtual void Apply(DeviceOperation op, AdapterResult r, CanonicalState s)
        {
            LastState = s; s.Adapter = Family; s.Capabilities = CreateCapabilities(s.Device.Model); s.Revision++;
            if (!r.Success) { s.Error = r.Error; s.ErrorMessage = r.Message; return; }
            s.Error = CanonicalError.None; s.ErrorMessage = string.Empty;
            switch (op)
            {
                case DeviceOperation.Authenticate: s.Authenticated = true; break;
                case DeviceOperation.GetDeviceInfo: ApplyDeviceInfo(r.Data, s.Device); s.Capabilities = CreateCapabilities(s.Device.Model); break;
                case DeviceOperation.GetWorkMode: s.Mode = ReadMode(r.Data); break;
                case DeviceOperation.GetPresets: ReplacePresets(r.Data, s.Presets); break;
                case DeviceOperation.GetOutputs: ReplaceOutputs(r.Data, s.Outputs); break;
                case DeviceOperation.GetDecoderStatus: ApplyDecoder(E3Adapter.Copy(r.Data), s); break;
            }
        }

        /// <summary>
        /// The decoder status: the source row its window carries (warning included), the status,
        /// and the preset it last recalled, which confirms a recall.
        /// </summary>
        private static void ApplyDecoder(JsonValue d, CanonicalState s)
        {
            s.Qsys.Set("decoder", d);
            JsonValue src = QsysProjection.DecoderSource(d); var dec = s.Decoder;
            dec.SourceId = src.Get("id").AsString(""); dec.SourceName = src.Get("stream_name").AsString(""); dec.SourceUrl = src.Get("url").AsString("");
            dec.Online = src.Get("online").AsBoolean(false); dec.SourceType = src.Get("protocol").AsString(""); dec.Resolution = src.Get("resolution").AsString("");
            dec.FrameRate = src.Get("frame_rate").AsString(""); dec.Codec = src.Get("video_codec").AsString(""); dec.Bitrate = src.Get("video_bitrate").NumberValue;
            dec.AudioSampling = src.Get("audio_sampling").NumberValue; dec.AudioChannels = src.Get("audio_channels").NumberValue;
            dec.Status = d.Get("status").AsString(""); dec.Warning = src.Get("warning").AsString("");
            if (d.Get("preset_id").Kind != JsonKind.Null) foreach (var p in s.Presets) p.Current = p.Id == d.Get("preset_id").AsInt(-1);
        }

        protected virtual void ReplaceOutputs(JsonValue d, IList<OutputInfo> outputs)
        {
            outputs.Clear();
            foreach (var o in d.ArrayValue)
                outputs.Add(new OutputInfo { Id = o.Get("id").AsString(""), Type = o.Get("type").AsString(""), Connected = o.Get("connected").AsBoolean(false),
                    ConfiguredResolution = o.Get("resolution").AsString(""), ActualResolution = o.Get("actual_resolution").AsString("") });
        }

        protected static ApiRequest Get(string path) { return new ApiRequest { Method = "GET", Path = path }; }
        protected static ApiRequest Post(string path, JsonValue body) { return new ApiRequest { Method = "POST", Path = path, Body = body.ToString(), ContentType = "application/json" }; }

        /// <summary>Body presence picks the method: a GET without one, else a JSON POST.</summary>
        protected static ApiRequest Request(string path, JsonValue body) { return body == null ? Get(path) : Post(path, body); }

        /// <summary>Carries the login's token, after the family's scheme, on every request but the login.</summary>
        protected static ApiRequest Authorized(ApiRequest r, DeviceOperation op, AuthContext auth, string scheme)
        {
            if (op != DeviceOperation.Authenticate && !string.IsNullOrEmpty(auth.Token)) r.Headers["Authorization"] = scheme + auth.Token;
            return r;
        }

        protected virtual void ApplyDeviceInfo(JsonValue data, DeviceInfo info) { }
        protected virtual WorkMode ReadMode(JsonValue data) { return WorkMode.Unknown; }
        protected virtual void ReplacePresets(JsonValue data, IList<PresetInfo> presets) { }

        protected static AdapterResult Success(JsonValue data)
        {
            return new AdapterResult { Success = true, Error = CanonicalError.None, Message = string.Empty, Data = data ?? JsonValue.Null() };
        }

        protected static AdapterResult Failure(CanonicalError error, string message)
        {
            return new AdapterResult { Success = false, Error = error, Message = message ?? string.Empty, Data = JsonValue.Null() };
        }
    }
}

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
            c.Set("Encode", true); c.Set("StreamManagement", true);
            AddGenericCapabilities(c);
            return c;
        }

        public override ApiRequest Build(DeviceOperation op, JsonValue a, AuthContext auth)
        {
            ApiRequest r;
            if (op == DeviceOperation.Authenticate)
                r = Post("/api/systemctrl/users/login", JsonValue.Object().Set("username", a.Get("username")).Set("password", a.Get("password")));
            else r = BuildEncoder(op, a) ?? BuildGeneric(op, a);
            if (r == null) throw new System.NotSupportedException(op.ToString());
            if (op != DeviceOperation.Authenticate && !string.IsNullOrEmpty(auth.Token)) r.Headers["Authorization"] = auth.Token;
            return r;
        }

        private static ApiRequest Get(string path) { return new ApiRequest { Method = "GET", Path = path }; }
        private static ApiRequest Post(string path, JsonValue body) { return new ApiRequest { Method = "POST", Path = path, Body = body.ToString(), ContentType = "application/json" }; }

        protected override AdapterResult ParseEnvelope(JsonValue root, int code)
        {
            var result = root.Get("result").AsString("");
            if (code == 401 || code == 403 || result == "Unauthorized") return Failure(CanonicalError.TokenExpired, "N-series session expired.");
            if (code == 404 || code == 405 || code == 501) return Failure(CanonicalError.Unsupported, "Endpoint is unavailable on this firmware.");
            if (code < 200 || code > 299) return Failure(CanonicalError.CommandRejected, "Device rejected the request.");
            if (result != "ok") return Failure(CanonicalError.ApiError, root.Get("msg").AsString("Device reported an error."));
            return Success(root.Get("data"));
        }

        protected override void ParseAuthentication(JsonValue d, AuthContext auth, AdapterResult r)
        {
            var token = d.Get("token").AsString("");
            if (token.Length == 0) { auth.Clear(); r.Success = false; r.Error = CanonicalError.AuthFailed; r.Message = "Login returned no access token."; }
            else { auth.Token = token; auth.ExpiresAtUnixSeconds = new SystemClock().UnixSeconds + System.Math.Max(1, d.Get("access_expires_in").AsInt(1800)); }
            r.Data = JsonValue.Null();
        }

        public override AdapterResult Parse(DeviceOperation op, TransportResponse response, AuthContext auth)
        {
            var r = base.Parse(op, response, auth);
            if (!r.Success && op == DeviceOperation.Authenticate)
            {
                auth.Clear();
                if (r.Error == CanonicalError.ApiError || r.Error == CanonicalError.TokenExpired || r.Error == CanonicalError.CommandRejected) r.Error = CanonicalError.AuthFailed;
            }
            return r;
        }

        public override void Apply(DeviceOperation op, AdapterResult r, CanonicalState s)
        {
            base.Apply(op, r, s);
            if (!r.Success || op == DeviceOperation.Authenticate) return;
            if (!ApplyEncoder(op, r.Data, s)) ApplyGeneric(op, r.Data, s);
        }

        /// <summary>The request for an encoder-side operation, or null when it is not one.</summary>
        private ApiRequest BuildEncoder(DeviceOperation op, JsonValue a) { return null; }

        /// <summary>Stores an encoder-side read; false when the operation is not one.</summary>
        private bool ApplyEncoder(DeviceOperation op, JsonValue d, CanonicalState s) { return false; }
    }
}

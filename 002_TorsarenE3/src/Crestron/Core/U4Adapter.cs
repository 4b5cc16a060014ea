namespace Torsaren.E3.Crestron.Core
{
    public sealed class U4Adapter : DeviceAdapterBase, IAuthenticationPolicyAdapter
    {
        public override AdapterFamily Family { get { return AdapterFamily.U4; } }
        public override CapabilitySet CreateCapabilities(string model) { return new CapabilitySet(); }
        public override ApiRequest Build(DeviceOperation op, JsonValue a, AuthContext auth) { throw new System.NotSupportedException(op.ToString()); }
        protected override AdapterResult ParseEnvelope(JsonValue root, int code) { return Failure(CanonicalError.Unsupported, "Not implemented."); }
        protected override void ParseAuthentication(JsonValue d, AuthContext auth, AdapterResult r) { }
        public ApiRequest BuildAuthenticationPolicy() { return new ApiRequest { Method = "GET", Path = "/api/v1/auth/get-auth-enabled" }; }
        public AdapterResult ParseAuthenticationPolicy(TransportResponse response, AuthContext auth) { return Failure(CanonicalError.Unsupported, "Not implemented."); }
    }
}

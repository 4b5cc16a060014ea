namespace Torsaren.E3.Crestron.Core
{
    public sealed class D350Adapter : DeviceAdapterBase
    {
        public override AdapterFamily Family { get { return AdapterFamily.D350; } }
        public override CapabilitySet CreateCapabilities(string model) { return new CapabilitySet(); }
        public override ApiRequest Build(DeviceOperation op, JsonValue a, AuthContext auth) { throw new System.NotSupportedException(op.ToString()); }
        protected override AdapterResult ParseEnvelope(JsonValue root, int code) { return Failure(CanonicalError.Unsupported, "Not implemented."); }
        protected override void ParseAuthentication(JsonValue d, AuthContext auth, AdapterResult r) { }
        public static bool Verify(DeviceOperation op, JsonValue a, JsonValue readback) { return false; }
        public static JsonValue Find(JsonValue array, string key, string value) { return JsonValue.Null(); }
    }
}

namespace Torsaren.E3.Crestron.Core
{
    public sealed class N5N6Adapter : DeviceAdapterBase
    {
        public override AdapterFamily Family { get { return AdapterFamily.N5N6; } }
        public override CapabilitySet CreateCapabilities(string model) { return new CapabilitySet(); }
        public override ApiRequest Build(DeviceOperation op, JsonValue a, AuthContext auth) { throw new System.NotSupportedException(op.ToString()); }
        protected override AdapterResult ParseEnvelope(JsonValue root, int code) { return Failure(CanonicalError.Unsupported, "Not implemented."); }
        protected override void ParseAuthentication(JsonValue d, AuthContext auth, AdapterResult r) { }
    }
}

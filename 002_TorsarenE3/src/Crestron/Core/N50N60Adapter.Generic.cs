namespace Torsaren.E3.Crestron.Core
{
    public sealed partial class N50N60Adapter
    {
        private static void AddGenericCapabilities(CapabilitySet c) { }

        /// <summary>The request for a decoder-side or generic operation, or null when it is not one.</summary>
        private ApiRequest BuildGeneric(DeviceOperation op, JsonValue a) { return null; }

        /// <summary>Stores a decoder-side or generic read.</summary>
        private void ApplyGeneric(DeviceOperation op, JsonValue d, CanonicalState s) { }
    }
}

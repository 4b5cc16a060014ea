namespace Torsaren.E3.Crestron.Core
{
    public static partial class QsysProjection
    {
        public static string ReadField(CanonicalState state, string section, string field) { return string.Empty; }
        public static string ReportedSerial(JsonValue deviceInfo) { return string.Empty; }
    }

    public static partial class QsysOperations
    {
        public static bool Supports(AdapterFamily family, DeviceOperation op) { return false; }
        public static bool Verify(DeviceOperation op, JsonValue arguments, JsonValue readback, CanonicalState state) { return VerifyOutput(op, arguments, readback, state); }
        public static bool Contains(JsonValue actual, JsonValue expected) { return false; }
    }

    public static class RealtimeCodecProjection
    {
        public static bool TryNormalize(string payload, long now, out JsonValue normalized) { normalized = JsonValue.Null(); return false; }
    }
}

namespace Torsaren.E3.Crestron.Core
{
    public static partial class QsysProjection
    {
        public static JsonValue Window(JsonValue decoder) { return JsonValue.Null(); }
        public static JsonValue DecoderSource(JsonValue decoder) { return JsonValue.Null(); }
    }

    public static partial class QsysOperations
    {
        /// <summary>Verifies the output writes (72, 74, 75) against their readback.</summary>
        private static bool VerifyOutput(DeviceOperation op, JsonValue arguments, JsonValue readback, CanonicalState state) { return false; }
    }
}

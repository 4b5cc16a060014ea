namespace Torsaren.E3.Crestron.Core
{
    public static partial class QsysProjection
    {
        /// <summary>The decoder's window: "window" when it is an object, else the first of "windows", else the decoder itself.</summary>
        public static JsonValue Window(JsonValue decoder)
        {
            if (decoder.Get("window").Kind == JsonKind.Object) return decoder.Get("window");
            if (decoder.Get("windows").ArrayValue.Count > 0) return decoder.Get("windows").ArrayValue[0];
            return decoder.Kind == JsonKind.Object ? decoder : JsonValue.Null();
        }

        /// <summary>The source shown in the window: its "source" object, else the window itself.</summary>
        public static JsonValue DecoderSource(JsonValue decoder)
        {
            JsonValue window = Window(decoder);
            return window.Get("source").Kind == JsonKind.Object ? window.Get("source") : window;
        }
    }

    public static partial class QsysOperations
    {
        /// <summary>Verifies the output writes (72, 74, 75) against their readback.</summary>
        private static bool VerifyOutput(DeviceOperation op, JsonValue arguments, JsonValue readback, CanonicalState state) { return false; }
    }
}

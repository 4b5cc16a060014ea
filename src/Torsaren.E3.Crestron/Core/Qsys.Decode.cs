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
        /// <summary>
        /// Verifies the output writes against their readback: 72 by the resolution of the output
        /// whose id was written, 74 by the written fields, 75 by the window's gain as a number.
        /// </summary>
        private static bool VerifyOutput(DeviceOperation op, JsonValue arguments, JsonValue readback, CanonicalState state)
        {
            if (op == DeviceOperation.SetOutputAudio) return Contains(readback, arguments);
            if (op == DeviceOperation.SetOutputGain)
            {
                // The name the bridge's OutputGain feedback reads first wins here too.
                JsonValue window = QsysProjection.Window(readback), gain = window.Get("output_audio_gain");
                double actual, expected;
                return Number(gain.Kind == JsonKind.Null ? window.Get("gain") : gain, out actual) && Number(arguments.Get("gain"), out expected) && actual == expected;
            }
            JsonValue outputs = readback.Kind == JsonKind.Array ? readback : readback.Get("outputs");
            foreach (JsonValue output in outputs.ArrayValue)
                if (output.Get("id").Kind != JsonKind.Null && output.Get("id").AsString("") == arguments.Get("id").AsString(""))
                    return output.Get("resolution").Kind != JsonKind.Null && output.Get("resolution").AsString("") == arguments.Get("resolution").AsString("");
            return false;
        }

        private static bool Number(JsonValue value, out double number)
        {
            return double.TryParse(value.AsString(""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number);
        }
    }
}

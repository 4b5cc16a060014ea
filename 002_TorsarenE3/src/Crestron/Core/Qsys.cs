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

        public static bool Verify(DeviceOperation op, JsonValue arguments, JsonValue readback, CanonicalState state)
        {
            switch (op)
            {
                case DeviceOperation.SetOutputResolution: case DeviceOperation.SetOutputAudio: case DeviceOperation.SetOutputGain:
                    return VerifyOutput(op, arguments, readback, state);
            }
            return Contains(readback, arguments);
        }

        /// <summary>
        /// True when actual holds everything expected holds: an object's keys recursively, an
        /// array's elements each somewhere in the actual array, an object inside an actual array
        /// in any element, and scalars by their text (so 12 equals 12.0 and "12").
        /// </summary>
        public static bool Contains(JsonValue actual, JsonValue expected)
        {
            if (expected.Kind == JsonKind.Object)
            {
                if (actual.Kind == JsonKind.Array) { foreach (var item in actual.ArrayValue) if (Contains(item, expected)) return true; return false; }
                if (actual.Kind != JsonKind.Object) return false;
                foreach (var pair in expected.ObjectValue) if (!Contains(actual.Get(pair.Key), pair.Value)) return false;
                return true;
            }
            if (expected.Kind == JsonKind.Array)
            {
                if (actual.Kind != JsonKind.Array) return false;
                foreach (var item in expected.ArrayValue)
                {
                    bool found = false;
                    foreach (var candidate in actual.ArrayValue) if (Contains(candidate, item)) { found = true; break; }
                    if (!found) return false;
                }
                return true;
            }
            if (expected.Kind == JsonKind.Null) return actual.Kind == JsonKind.Null;
            return actual.Kind != JsonKind.Null && actual.Kind != JsonKind.Array && actual.Kind != JsonKind.Object
                && actual.AsString("") == expected.AsString("");
        }
    }

    public static class RealtimeCodecProjection
    {
        public static bool TryNormalize(string payload, long now, out JsonValue normalized) { normalized = JsonValue.Null(); return false; }
    }
}

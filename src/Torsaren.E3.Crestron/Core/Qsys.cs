namespace Torsaren.E3.Crestron.Core
{
    public static partial class QsysProjection
    {
        /// <summary>
        /// A field of a Qsys section by dotted path ("cpu.percent", "links.0.name"; a number indexes
        /// an array). Scalars come back as text, objects and arrays as JSON, anything absent as "".
        /// </summary>
        public static string ReadField(CanonicalState state, string section, string field)
        {
            JsonValue node = state.Qsys.Get(section ?? "");
            foreach (string part in (field ?? "").Split('.'))
            {
                int index;
                if (part.Length == 0) continue;
                node = node.Kind == JsonKind.Array && int.TryParse(part, out index)
                    ? (index >= 0 && index < node.ArrayValue.Count ? node.ArrayValue[index] : JsonValue.Null()) : node.Get(part);
            }
            if (node.Kind == JsonKind.Null) return string.Empty;
            return node.Kind == JsonKind.Object || node.Kind == JsonKind.Array ? node.ToString() : node.AsString("");
        }

        /// <summary>The serial number an N50N60 device-info read carries, or "" when it has none.</summary>
        public static string ReportedSerial(JsonValue deviceInfo) { return deviceInfo.Get("version").Get("serialNumber").AsString(""); }
    }

    public static partial class QsysOperations
    {
        private static readonly DeviceOperation[] EncoderReads = { DeviceOperation.GetEncodingMode, DeviceOperation.GetEncoderCapture,
            DeviceOperation.GetNdiHbConfig, DeviceOperation.GetNdiHxConfig, DeviceOperation.GetNdiHbEncoder, DeviceOperation.GetNdiHxEncoder,
            DeviceOperation.GetNdiHbStatus, DeviceOperation.GetNdiHxStatus, DeviceOperation.GetInputAudio };

        /// <summary>N50N60 serves its encoder reads; N5N6 only the two NDI configuration reads.</summary>
        public static bool Supports(AdapterFamily family, DeviceOperation op)
        {
            if (family == AdapterFamily.N5N6) return op == DeviceOperation.GetNdiHbConfig || op == DeviceOperation.GetNdiHxConfig;
            return family == AdapterFamily.N50N60 && System.Array.IndexOf(EncoderReads, op) >= 0;
        }

        public static bool Verify(DeviceOperation op, JsonValue arguments, JsonValue readback, CanonicalState state)
        {
            switch (op)
            {
                case DeviceOperation.SetOutputResolution: case DeviceOperation.SetOutputAudio: case DeviceOperation.SetOutputGain:
                    return VerifyOutput(op, arguments, readback, state);
                // The mode is written as "mode" and read back as "encode_mode".
                case DeviceOperation.SetEncodingMode:
                    return readback.Get("encode_mode").Kind != JsonKind.Null && readback.Get("encode_mode").AsString("") == arguments.Get("mode").AsString("");
                // audio_id picks the list entry whose id it is; the other written fields must be in that entry.
                case DeviceOperation.SetAudioEncoder:
                    JsonValue expected = E3Adapter.Copy(arguments); expected.ObjectValue.Remove("audio_id");
                    foreach (JsonValue entry in readback.ArrayValue)
                        if (entry.Get("id").AsString("") == arguments.Get("audio_id").AsString("")) return Contains(entry, expected);
                    return false;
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
        private static readonly string[] Nodes = { "video_encode", "audio_encode", "video_source", "audio_source" };

        /// <summary>
        /// One whole codec telemetry message: a JSON object holding the four telemetry objects. They
        /// become the codecRuntime node, stamped with now. A partial frame, a heartbeat reply or
        /// text that is not JSON gives false.
        /// </summary>
        public static bool TryNormalize(string payload, long now, out JsonValue normalized)
        {
            normalized = JsonValue.Null();
            JsonValue root;
            try { root = JsonValue.Parse(payload); } catch (System.FormatException) { return false; }
            JsonValue runtime = JsonValue.Object();
            foreach (string node in Nodes)
            {
                if (root.Get(node).Kind != JsonKind.Object) return false;
                runtime.Set(node, root.Get(node));
            }
            normalized = runtime.Set("received_at", JsonValue.From((double)now));
            return true;
        }
    }
}

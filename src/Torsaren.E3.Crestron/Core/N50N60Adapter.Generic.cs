/*
 * Turns generic and decoder-side operations into requests for the N50/N60 family and stores their
 * replies in the canonical state. BuildGeneric maps an operation and its argument object to a GET
 * or a POST. It checks the required arguments first and throws ArgumentException before anything
 * is sent, with Fields and Output as the shared checks. ApplyGeneric copies a successful read's
 * data either into the state's typed sections or whole under a Qsys key, and ReplacePresets
 * rebuilds the preset list. AddGenericCapabilities advertises the same 1 to 100 preset range that
 * preset ids are checked against.
 */
using System.Collections.Generic;

namespace Torsaren.E3.Crestron.Core
{
    public sealed partial class N50N60Adapter
    {
        /// <summary>
        /// One range serves both the advertised capability and the bounds given for preset ids, so
        /// changing it here changes both.
        /// </summary>
        private const int PresetMinimum = 1, PresetMaximum = 100;

        private static void AddGenericCapabilities(CapabilitySet c)
        {
            foreach (var name in new[] { "Preset", "Output", "Tally", "Recording", "NetworkRead" }) c.Set(name, true);
            c.PresetMinimum = PresetMinimum; c.PresetMaximum = PresetMaximum;
        }

        /// <summary>The request for a decoder-side or generic operation, or null when it is not one.</summary>
        private ApiRequest BuildGeneric(DeviceOperation op, JsonValue a)
        {
            switch (op)
            {
                case DeviceOperation.SetWorkMode:
                    // The mode is lowercased before sending, so "Encode" goes out as "encode"; a
                    // missing mode goes out as an empty string.
                    return Post("/api/systemctrl/system/setWorkMode", JsonValue.Object().Set("mode", JsonValue.From(a.Get("mode").AsString("").ToLowerInvariant())));
                case DeviceOperation.GetEncoderStatus: return Get("/api/codec/encoder/status");
                case DeviceOperation.GetSystemState: return Get("/api/systemctrl/system/state");
                case DeviceOperation.GetNetwork: return Get("/api/systemctrl/network/config");
                case DeviceOperation.SetNetwork: return Post("/api/systemctrl/network/config", Fields(a));
                case DeviceOperation.GetMaintenance: return Get("/api/systemctrl/system/maintenance");
                case DeviceOperation.SetMaintenance:
                    return Post("/api/systemctrl/system/maintenance", JsonValue.Object().Set("enable", JsonValue.From(E3Adapter.Boolean(a, "enable"))));
                case DeviceOperation.Reboot: return Post("/api/systemctrl/system/reboot", JsonValue.Object());
                case DeviceOperation.FactoryReset: return Post("/api/systemctrl/system/factory_reset", JsonValue.Object());
                case DeviceOperation.GetTally: return Get("/api/codec/tally");
                case DeviceOperation.SetTally:
                    // The same names and truth rule VerifyExpected checks the readback with; a side not given is left as it is.
                    var tally = JsonValue.Object();
                    // pgm takes precedence over program, and pvw over preview, when both are
                    // given; the long name is used only when the short one reads as JSON null.
                    JsonValue program = a.Get("pgm").Kind == JsonKind.Null ? a.Get("program") : a.Get("pgm"), preview = a.Get("pvw").Kind == JsonKind.Null ? a.Get("preview") : a.Get("pvw");
                    // A nonzero number or true turns the side on, so "pgm":1 and "program":true
                    // both send program true.
                    if (program.Kind != JsonKind.Null) tally.Set("program", JsonValue.From(program.AsInt(0) != 0 || program.AsBoolean(false)));
                    if (preview.Kind != JsonKind.Null) tally.Set("preview", JsonValue.From(preview.AsInt(0) != 0 || preview.AsBoolean(false)));
                    // With neither side given, the object stays empty and Fields throws "Nothing
                    // to change." instead of posting.
                    return Post("/api/codec/tally", Fields(tally));
                case DeviceOperation.GetRecordState: return Get("/api/record/status");
                case DeviceOperation.StartRecord: case DeviceOperation.StopRecord:
                    // Both operations share one endpoint; only the start flag tells them apart.
                    return Post("/api/record/recording", JsonValue.Object().Set("start", JsonValue.From(op == DeviceOperation.StartRecord)));
                case DeviceOperation.GetDecoderStatus: return Get("/api/decoder/status");
                case DeviceOperation.SelectSource:
                    // Falls back from stream_id to source_id to id, so {"source_id":"cam2"}
                    // selects cam2; if none yields a non-empty string the call throws.
                    var source = a.Get("stream_id").AsString(a.Get("source_id").AsString(a.Get("id").AsString("")));
                    if (source.Length == 0) throw new System.ArgumentException("Missing source id.");
                    return Post("/api/decoder/source", JsonValue.Object().Set("id", JsonValue.From(source)));
                case DeviceOperation.SetOutputGain:
                    // E3Adapter.Number is given the -40 to 20 gain bounds; its result is not kept
                    // and the argument object is posted as given.
                    E3Adapter.Number(a, "gain", -40, 20);
                    return Post("/api/decoder/audio/gain", a);
                case DeviceOperation.GetPresets: return Get("/api/decoder/preset/list");
                case DeviceOperation.RecallPreset: case DeviceOperation.DeletePreset: case DeviceOperation.SavePreset:
                    // The id goes through E3Adapter.Number with the same 1 to 100 bounds the
                    // capabilities advertise.
                    int id = E3Adapter.Number(a, "id", PresetMinimum, PresetMaximum);
                    var preset = JsonValue.Object().Set("id", JsonValue.From(id));
                    // Only a save carries a name; a save of id 7 without one is named "Preset 7".
                    if (op == DeviceOperation.SavePreset) preset.Set("name", JsonValue.From(a.Get("name").AsString("Preset " + id)));
                    // The path suffix follows the operation: recall, save, and delete for the one
                    // case left.
                    return Post("/api/decoder/preset/" + (op == DeviceOperation.RecallPreset ? "recall" : op == DeviceOperation.SavePreset ? "save" : "delete"), preset);
                // The full list and the summary read the same endpoint; ApplyGeneric stores only
                // the summary.
                case DeviceOperation.GetOutputs: case DeviceOperation.GetOutputSummary: return Get("/api/output/list");
                // Output only checks that an id is present; the whole argument object is the body.
                case DeviceOperation.SetOutput: Output(a); return Post("/api/output/set", a);
                case DeviceOperation.SetOutputResolution:
                    if (a.Get("resolution").AsString("").Length == 0) throw new System.ArgumentException("Missing resolution.");
                    // The body is rebuilt from just id and resolution, so any other arguments are
                    // not sent.
                    return Post("/api/output/resolution", JsonValue.Object().Set("id", JsonValue.From(Output(a))).Set("resolution", a.Get("resolution")));
                case DeviceOperation.GetOutputAudio: return Get("/api/output/audio");
                case DeviceOperation.SetOutputAudio: return Post("/api/output/audio", Fields(a));
                case DeviceOperation.GetOutputResolutions: return Get("/api/output/resolutions");
            }
            // Any operation not listed above falls through to null.
            return null;
        }

        private static JsonValue Fields(JsonValue a)
        {
            // Guards the writes that forward the caller's object; an object with no members is
            // refused rather than sent.
            if (a.ObjectValue.Count == 0) throw new System.ArgumentException("Nothing to change.");
            return a;
        }

        private static string Output(JsonValue a)
        {
            // A missing id and an empty id both throw, so callers always get a non-empty string
            // back.
            var id = a.Get("id").AsString("");
            if (id.Length == 0) throw new System.ArgumentException("Missing output id.");
            return id;
        }

        /// <summary>Stores a decoder-side or generic read.</summary>
        private void ApplyGeneric(DeviceOperation op, JsonValue d, CanonicalState s)
        {
            switch (op)
            {
                case DeviceOperation.GetEncoderStatus:
                    // Absent fields fall back to false or to empty strings; the numeric fields
                    // take NumberValue as it is.
                    var e = s.Encoder;
                    e.InputSignal = d.Get("signal").AsBoolean(false); e.InputSource = d.Get("source").AsString(""); e.SourceResolution = d.Get("resolution").AsString("");
                    e.FrameRate = d.Get("frame_rate").AsString(""); e.Codec = d.Get("codec").AsString(""); e.Bitrate = d.Get("bitrate").NumberValue;
                    e.NdiHighBandwidthActive = d.Get("ndi_hb").AsBoolean(false); e.NdiHxActive = d.Get("ndi_hx").AsBoolean(false);
                    e.Connections = d.Get("connections").NumberValue; e.Status = d.Get("status").AsString("");
                    break;
                case DeviceOperation.GetSystemState:
                    s.System.CpuPercent = d.Get("cpu").NumberValue; s.System.MemoryPercent = d.Get("memory").NumberValue;
                    s.System.DiskPercent = d.Get("disk").NumberValue; s.System.TemperatureCelsius = d.Get("temperature").NumberValue;
                    // An absent maintenance flag keeps the value already stored, unlike
                    // GetMaintenance below, which defaults to false.
                    s.System.MaintenanceEnabled = d.Get("maintenance").AsBoolean(s.System.MaintenanceEnabled);
                    break;
                case DeviceOperation.GetMaintenance: s.System.MaintenanceEnabled = d.Get("enable").AsBoolean(false); break;
                // The network, output summary, output audio and resolution reads are kept whole as
                // JSON under a Qsys key rather than in typed fields.
                case DeviceOperation.GetNetwork: s.Qsys.Set("network", d); break;
                case DeviceOperation.GetTally: s.Tally.Program = d.Get("program").AsBoolean(false); s.Tally.Preview = d.Get("preview").AsBoolean(false); break;
                case DeviceOperation.GetRecordState:
                    s.Record.Recording = d.Get("recording").AsBoolean(false); s.Record.StorageReady = d.Get("storage_ready").AsBoolean(false);
                    s.Record.StorageFreeMegabytes = d.Get("free_mb").NumberValue; s.Record.Status = d.Get("status").AsString("");
                    break;
                case DeviceOperation.GetOutputSummary: s.Qsys.Set("outputs", d); break;
                case DeviceOperation.GetOutputAudio: s.Qsys.Set("outputAudio", d); break;
                case DeviceOperation.GetOutputResolutions: s.Qsys.Set("resolutionChoices", d); break;
            }
        }

        protected override void ReplacePresets(JsonValue d, IList<PresetInfo> presets)
        {
            // The list is cleared first, so a reply with an empty array leaves no presets; an
            // entry without an id gets 0.
            presets.Clear();
            foreach (var p in d.ArrayValue)
                presets.Add(new PresetInfo { Id = p.Get("id").AsInt(0), Name = p.Get("name").AsString(""), Current = p.Get("current").AsBoolean(false), SourceId = p.Get("source_id").AsString("") });
        }
    }
}

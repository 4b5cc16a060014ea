/*
 * Holds the canonical device model that adapters fill from device replies, with the capability
 * flags, login context and per-call result passed between them. CanonicalState is the shared
 * snapshot. U4Adapter.Apply writes hostname, outputs, presets, runtime figures, the 4K owner and
 * raw sections into it, and U4Adapter's output check reads those same fields back through
 * LastState. The two delegates carry either the whole snapshot or one finished operation with its
 * AdapterResult. Every class here is a plain mutable holder with no validation or locking of its
 * own.
 */
using System.Collections.Generic;

namespace Torsaren.E3.Crestron.Core
{
    public delegate void StateChangedHandler(CanonicalState state);
    public delegate void OperationCompletedHandler(DeviceOperation operation, AdapterResult result);

    /// <summary>
    /// Every nested section and raw JSON object starts non-null, and strings start empty rather
    /// than null, so readers can walk into any section before a reply has been applied.
    /// </summary>
    public sealed class CanonicalState
    {
        public ConnectionPhase Connection { get; set; }
        public bool Authenticated { get; set; }
        public AdapterFamily Adapter { get; set; }
        public CanonicalError Error { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
        public long Revision { get; set; }
        public WorkMode Mode { get; set; }
        public CapabilitySet Capabilities { get; set; } = new CapabilitySet();
        public DeviceInfo Device { get; set; } = new DeviceInfo();
        public SystemState System { get; set; } = new SystemState();
        public EncoderState Encoder { get; set; } = new EncoderState();
        public DecoderState Decoder { get; set; } = new DecoderState();
        public TallyState Tally { get; set; } = new TallyState();
        public RecordState Record { get; set; } = new RecordState();
        public RecorderState Recorder { get; set; } = new RecorderState();
        public MultiviewState Multiview { get; set; } = new MultiviewState();
        /// <summary>
        /// These lists are getter-only, so the list object itself is never swapped. Adapters clear
        /// and refill it in place, as U4Adapter.ReplacePresets does, and anyone holding the
        /// reference sees the update.
        /// </summary>
        public List<PresetInfo> Presets { get; } = new List<PresetInfo>();
        public List<OutputInfo> Outputs { get; } = new List<OutputInfo>();
        /// <summary>
        /// This stays empty until a 4K-owner read is applied. U4Adapter stores the reported
        /// interface here, upper-cased, and refuses any resolution marked requires_4k_owner for an
        /// output id that differs. While it is empty, every such resolution is refused.
        /// </summary>
        public string FourKOutputId { get; set; } = string.Empty;
        /// <summary>Raw device sections read by the Qsys-style projection, keyed by section name.</summary>
        public JsonValue Qsys { get; set; } = JsonValue.Object();
        /// <summary>E3 encoder snapshot: info, hostname, active, mode, mix, disks, recordSettings and channels.</summary>
        public JsonValue E3 { get; set; } = JsonValue.Object().Set("channels", JsonValue.Object());
    }

    public sealed class DeviceInfo
    {
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string Hostname { get; set; } = string.Empty;
        public string Firmware { get; set; } = string.Empty;
        public string HardwareVersion { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public string NdiSdkVersion { get; set; } = string.Empty;
        /// <summary>
        /// U4Adapter fills this from the runtime read's uptime field. The other DeviceInfo strings
        /// come from the device-info read, and Hostname comes from its own hostname read.
        /// </summary>
        public double UptimeSeconds { get; set; }
    }

    /// <summary>
    /// U4Adapter's runtime read sets CpuPercent, MemoryPercent and TemperatureCelsius. That adapter
    /// leaves DiskPercent and MaintenanceEnabled at their defaults.
    /// </summary>
    public sealed class SystemState
    {
        public double CpuPercent { get; set; }
        public double MemoryPercent { get; set; }
        public double DiskPercent { get; set; }
        public double TemperatureCelsius { get; set; }
        public bool MaintenanceEnabled { get; set; }
    }

    public sealed class EncoderState
    {
        public bool InputSignal { get; set; }
        public string InputSource { get; set; } = string.Empty;
        public string SourceResolution { get; set; } = string.Empty;
        public string FrameRate { get; set; } = string.Empty;
        public string Codec { get; set; } = string.Empty;
        public double Bitrate { get; set; }
        public bool NdiHighBandwidthActive { get; set; }
        public bool NdiHxActive { get; set; }
        public double Connections { get; set; }
        public string Status { get; set; } = string.Empty;
    }

    public sealed class DecoderState
    {
        public string SourceId { get; set; } = string.Empty;
        public string SourceName { get; set; } = string.Empty;
        public string SourceUrl { get; set; } = string.Empty;
        public bool Online { get; set; }
        public string SourceType { get; set; } = string.Empty;
        public string Resolution { get; set; } = string.Empty;
        public string FrameRate { get; set; } = string.Empty;
        public string Codec { get; set; } = string.Empty;
        public double Bitrate { get; set; }
        public double AudioSampling { get; set; }
        public double AudioChannels { get; set; }
        public string Status { get; set; } = string.Empty;
        public string Warning { get; set; } = string.Empty;
    }

    public sealed class TallyState
    {
        public bool Program { get; set; }
        public bool Preview { get; set; }
    }

    public sealed class RecordState
    {
        public bool Recording { get; set; }
        public bool StorageReady { get; set; }
        public double StorageFreeMegabytes { get; set; }
        public string Status { get; set; } = string.Empty;
    }

    public sealed class RecorderState
    {
        /// <summary>
        /// The validity flags start false, so a section that has not been read can be told apart
        /// from one that was read as empty or idle.
        /// </summary>
        public bool StatusValid { get; set; }
        public bool ChannelsValid { get; set; }
        public bool Saving { get; set; }
        public int ChannelCount { get; set; }
        /// <summary>-1 until the record mode is read.</summary>
        public int Mode { get; set; } = -1;
        public JsonValue Channels { get; set; } = JsonValue.Array();
        public JsonValue Sources { get; set; } = JsonValue.Array();
        public bool StorageValid { get; set; }
        public JsonValue Storage { get; set; } = JsonValue.Object();
    }

    public sealed class MultiviewState
    {
        public JsonValue Sources { get; set; } = JsonValue.Array();
        public JsonValue Preview { get; set; } = JsonValue.Array();
        public JsonValue Layouts { get; set; } = JsonValue.Array();
        /// <summary>Canvas per output id.</summary>
        public JsonValue Canvases { get; set; } = JsonValue.Object();
    }

    public sealed class PresetInfo
    {
        /// <summary>
        /// U4Adapter falls back to 0 when a row has no id, which lies below that adapter's preset
        /// minimum of 1.
        /// </summary>
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public bool Current { get; set; }
        public string SourceId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
    }

    public sealed class OutputInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        public bool Connected { get; set; }
        public string ConfiguredResolution { get; set; } = string.Empty;
        public string ActualResolution { get; set; } = string.Empty;
    }

    public sealed class CapabilitySet
    {
        private readonly HashSet<string> _names = new HashSet<string>();
        public int PresetMinimum { get; set; }
        /// <summary>
        /// With the minimum at 0 and the maximum at -1, the preset range is empty until an adapter
        /// sets it; U4 sets 1 to 32.
        /// </summary>
        public int PresetMaximum { get; set; } = -1;
        /// <summary>
        /// Adding a name that is already present, or removing one that is absent, changes nothing.
        /// Set can therefore be called repeatedly with the same value.
        /// </summary>
        public void Set(string name, bool supported) { if (supported) _names.Add(name); else _names.Remove(name); }
        /// <summary>
        /// A null name always answers false, even if Set once stored null.
        /// </summary>
        public bool Supports(string name) { return name != null && _names.Contains(name); }
    }

    public sealed class AuthContext
    {
        public string Token { get; set; }
        public long ExpiresAtUnixSeconds { get; set; }
        public bool AuthenticationDisabled { get; set; }
        /// <summary>A token, or a device that reported authentication disabled.</summary>
        public bool IsAuthenticated { get { return !string.IsNullOrEmpty(Token) || AuthenticationDisabled; } }
        /// <summary>
        /// This resets all three fields, so IsAuthenticated stays false until a new token arrives
        /// or the device again reports authentication disabled.
        /// </summary>
        public void Clear() { Token = null; ExpiresAtUnixSeconds = 0; AuthenticationDisabled = false; }
    }

    /// <summary>
    /// Success starts false and Data starts as a JSON null value rather than a null reference, so a
    /// result that was never filled reads as a failure with no data.
    /// </summary>
    public sealed class AdapterResult
    {
        public bool Success { get; set; }
        public CanonicalError Error { get; set; }
        public string Message { get; set; } = string.Empty;
        public JsonValue Data { get; set; } = JsonValue.Null();
    }
}

/*
 * Shared contracts between the bridge, the device session, the adapters and the transports: enums
 * naming adapter families, queue priority, connection phases, work modes, canonical errors and the
 * numbered operations, plus the request and response types that pass through a transport. An
 * adapter fills an ApiRequest, ITransport.Send delivers it and answers through a TransportCallback
 * with a TransportResponse, whose Success folds the transport flags and status code into one test.
 * SystemClock supplies wall time and one-shot delayed actions through IClock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Torsaren.E3.Crestron.Core
{
    public enum AdapterFamily { Unknown = 0, N50N60 = 1, N5N6 = 2, U4 = 3, D350 = 4, E3 = 5, CubeR1 = 6 }

    /// <summary>Lower numeric values sort first.</summary>
    public enum QueuePriority { High = 0, Normal = 1, Low = 2 }

    public enum ConnectionPhase { Idle = 0, Connecting = 1, Authenticating = 2, Online = 3, Reconnecting = 4, AuthFailed = 5, Offline = 6 }

    public enum WorkMode { Unknown = 0, Encode = 1, Decode = 2, DecoderOnly = 3 }

    /// <summary>
    /// Values are grouped by range: 10xx connection, 11xx command, 12xx authentication and 13xx
    /// reply parsing, with None as zero for success.
    /// </summary>
    public enum CanonicalError
    {
        None = 0,
        Offline = 1001, NetworkTimeout = 1002, TlsError = 1003,
        InvalidParameter = 1101, Unsupported = 1102, CommandRejected = 1103, DeviceBusy = 1104, VerificationFailed = 1105, SessionConflict = 1106,
        AuthFailed = 1201, TokenExpired = 1202,
        ParseError = 1301, ApiError = 1302
    }

    /// <summary>
    /// Operation numbers are part of the SIMPL+ interface. Where two names share a number, the
    /// bridge sends the first and the session and adapters route the second.
    /// </summary>
    public enum DeviceOperation
    {
        Authenticate = 0, GetDeviceInfo = 1, GetHostname = 2, GetWorkMode = 3,
        /// <summary>
        /// An alias has the same value as the name before it, so a switch cannot hold both as
        /// separate cases and a value cannot show which of the two names was used.
        /// </summary>
        SetWorkMode = 4, SetMode = SetWorkMode,
        GetModeReady = 5, GetFirmware = 6, GetEncoderStatus = 7, GetSystemState = 8,
        GetNetwork = 9, SetNetwork = 10, GetMaintenance = 11, SetMaintenance = 12, GetTally = 13, SetTally = 14,
        GetRecordState = 15, GetRecordStatus = GetRecordState,
        StartRecord = 16, GetDecoderStatus = 17, GetPresets = 18, RecallPreset = 19, SavePreset = 20,
        GetOutputs = 21, SetOutput = 22, GetFourKOwner = 23, SetFourKOwner = 24, GetStreams = 25,
        EnableStream = 26, SetStream = EnableStream,
        StopRecord = 27,
        SetRecordConfig = 28, E3SetRecordSettings = SetRecordConfig,
        GetRecordSettings = 29, GetRecordStorage = 30, DeletePreset = 31, SelectSource = 32, GetSources = 33,
        GetLayouts = 34, GetCanvas = 35, SelectWindow = 36,
        SelectPreview = 37, TakePreview = SelectPreview,
        SelectLayout = 38, ApplyLayout = SelectLayout,
        ClearWindow = 39, AddPreview = 40, RemovePreview = 41, GetRecordChannels = 42, GetRecordMode = 43,
        StartChannelRecord = 44, StartRecordWindow = StartChannelRecord,
        StopChannelRecord = 45, StopRecordWindow = StopChannelRecord,
        RenameRecordChannel = 46,
        /// <summary>
        /// The numbers have gaps (no 49, 76-78 or 83-99); a new operation needs a number not yet in
        /// use, as a repeated number only makes an alias.
        /// </summary>
        Reboot = 47, E3Reboot = Reboot,
        FactoryReset = 48,
        GetEncodingMode = 50, SetEncodingMode = 51, GetEncoderCapture = 52, GetNdiHbConfig = 53, SetNdiIdentity = 54,
        GetNdiHxConfig = 55, SetNdiHxIdentity = 56, GetNdiHbEncoder = 57, SetNdiHbEncoder = 58, GetNdiHxEncoder = 59,
        SetNdiHxEncoder = 60, GetNdiHbStatus = 61, GetNdiHxStatus = 62, GetNetEncoder = 63, SetNetVideo = 64,
        GetInputAudio = 65, SetAudioInput = 66, GetAudioEncoders = 67, SetAudioEncoder = 68, SetVideoInput = 69,
        SetHostname = 70, SetDeviceName = SetHostname,
        GetOutputSummary = 71, SetOutputResolution = 72, GetOutputAudio = 73, SetOutputAudio = 74, SetOutputGain = 75,
        GetDeviceRuntime = 79, GetOutputResolutions = 80, GetIdentityLinks = 81, GetIdentitySerial = 82,
        /// <summary>
        /// E3-only operations are numbered from 100 upward.
        /// </summary>
        E3GetInput = 100, E3GetAudio = 101, E3SetVideo = 102, E3GetVideo = 103, E3GetMix = 104, E3SetChannel = 105,
        E3SetMode = 106, E3WorkingMode = E3SetMode
    }

    public sealed class ApiRequest
    {
        /// <summary>
        /// The setter swaps null for an empty dictionary, so Headers is never null and callers can
        /// index it or call ContainsKey without a check.
        /// </summary>
        private IDictionary<string, string> _headers = new Dictionary<string, string>();
        public string Method { get; set; }
        public string Path { get; set; }
        public string Body { get; set; }
        public string ContentType { get; set; }
        public IDictionary<string, string> Headers { get { return _headers; } set { _headers = value ?? new Dictionary<string, string>(); } }
    }

    public sealed class TransportResponse
    {
        /// <summary>
        /// For example status 204 with no error message succeeds, while status 200 with TimedOut
        /// set does not.
        /// </summary>
        public int StatusCode { get; set; }
        public string Body { get; set; }
        public string ErrorMessage { get; set; }
        public bool TimedOut { get; set; }
        public bool TlsFailure { get; set; }
        /// <summary>No transport error and a 2xx status.</summary>
        public bool Success { get { return string.IsNullOrEmpty(ErrorMessage) && !TimedOut && !TlsFailure && StatusCode >= 200 && StatusCode < 300; } }
    }

    public delegate void TransportCallback(TransportResponse response);
    public delegate void RealtimeMessageHandler(string payload);
    public delegate void RealtimeStatusHandler(bool connected, string status);
    public delegate ITransport TransportFactory();

    /// <summary>
    /// Send reports its result through the callback rather than a return value.
    /// </summary>
    public interface ITransport : IDisposable
    {
        void Configure(string endpoint, bool useHttps, bool allowSelfSigned);
        void Send(ApiRequest request, TransportCallback callback);
        void Abort();
    }

    public interface IRealtimeTransport
    {
        void StartRealtime(RealtimeMessageHandler message, RealtimeStatusHandler status);
        void StopRealtime();
    }

    public interface IClock
    {
        long UnixSeconds { get; }
        void Schedule(int milliseconds, Action action);
    }

    /// <summary>Wall clock with one-shot thread-pool timers, each kept alive until it fires.</summary>
    public sealed class SystemClock : IClock
    {
        /// <summary>
        /// Static, so it holds every timer scheduled by any SystemClock; the reference keeps a
        /// timer from being garbage collected before it fires.
        /// </summary>
        private static readonly HashSet<Timer> Pending = new HashSet<Timer>();

        public long UnixSeconds { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

        /// <summary>
        /// Runs the action once on a thread-pool thread after the delay; the timer is removed and
        /// disposed before the action runs, so an exception from the action does not leave it in
        /// Pending.
        /// </summary>
        public void Schedule(int milliseconds, Action action)
        {
            // Declared before construction so the callback can reach it; a Timer built with only a
            // callback does not start until Change is called.
            Timer timer = null;
            timer = new Timer(delegate
            {
                lock (Pending) Pending.Remove(timer);
                timer.Dispose();
                action();
            });
            // Added before Change starts the timer, so the callback's Remove always finds it even
            // when the delay is zero.
            lock (Pending) Pending.Add(timer);
            // An infinite period makes it fire once, and a negative delay such as -5 is raised to
            // 0 and fires at once.
            timer.Change(Math.Max(0, milliseconds), Timeout.Infinite);
        }
    }
}

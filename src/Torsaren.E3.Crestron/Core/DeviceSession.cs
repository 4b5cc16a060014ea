/*
 * Manages one device connection: it selects or detects an adapter, authenticates, and then sends
 * every device request through a single priority queue that dispatches one transport request at a
 * time. Adapter results are applied to one shared CanonicalState instance, which is announced
 * through StateChanged. The generation counters for connection, polling and realtime are captured
 * before each send or timer, and callbacks compare them afterwards, so work scheduled before a
 * disconnect, restart or stop is ignored. Writes can pass through preparation reads before sending
 * and readback verification afterwards, and a polling timer re-queues reads on a cadence.
 * Configure must succeed before Connect does anything, and completion callbacks run while _sync is
 * held.
 */
using System;
using System.Collections.Generic;

namespace Torsaren.E3.Crestron.Core;

/// <summary>
/// Most public entry points take _sync, and every transport and clock callback takes it again
/// before touching fields. Operation callbacks are invoked inside that lock and may safely call
/// Execute or change the queue.
/// </summary>
public sealed class DeviceSession : IDisposable
{
    /// <summary>
    /// Single lock for the queue, auth context, state and all flags below. Transport responses and
    /// scheduled timers lock on it before checking generations.
    /// </summary>
    private readonly object _sync = new object();
    /// <summary>
    /// Kept in order by SortQueue (priority value, then sequence), but many paths use Insert(0) to
    /// run a prepared item or a follow-up read next without sorting. ProcessNext always takes index
    /// 0.
    /// </summary>
    private readonly List<QueuedOperation> _queue = new List<QueuedOperation>();
    /// <summary>
    /// Token and credential context passed to every adapter Build and Parse. Execute and
    /// ProcessNext refuse work unless IsAuthenticated holds, so Clear stops dispatch until a new
    /// login completes.
    /// </summary>
    private readonly AuthContext _auth = new AuthContext();
    /// <summary>
    /// The same instance is mutated in place and handed to StateChanged subscribers; Revision is
    /// bumped on changes that are not routed through an adapter Apply.
    /// </summary>
    private readonly CanonicalState _state = new CanonicalState();
    private ITransport _transport;
    private IClock _clock;
    private SessionConfiguration _configuration;
    /// <summary>
    /// Null until Configure names a family or the probes in ProbeU4/ProbeN50N60 pick one; several
    /// methods dereference it without a check once online.
    /// </summary>
    private IDeviceAdapter _adapter;
    /// <summary>
    /// True while any auth, probe, queued request or verification retry delay is outstanding;
    /// ProcessNext returns immediately while it is set, which keeps requests strictly one at a
    /// time.
    /// </summary>
    private bool _requestActive;
    private bool _disposed;
    /// <summary>
    /// Index into the reconnect backoff table; reset to 0 by each successful authentication.
    /// </summary>
    private int _reconnectAttempt;
    /// <summary>
    /// Default 5 s; SetPollingInterval replaces it with a value clamped to 2–60 s.
    /// </summary>
    private int _pollIntervalMilliseconds = 5000;
    /// <summary>
    /// Set after a successful N5N6 SetWorkMode; the next successful login then runs CheckModeReady
    /// instead of going straight online.
    /// </summary>
    private bool _awaitingModeReady;
    private int _modeReadyAttempt;
    private bool _pollingEnabled;
    /// <summary>
    /// Bumped by RestartPolling, Disconnect and Dispose; a running SchedulePoll chain stops at its
    /// next tick once its captured value no longer matches.
    /// </summary>
    private int _pollGeneration;
    /// <summary>
    /// Counts online poll ticks since the last RestartPolling; modulo tests on it give slower
    /// cadences (every 3rd, 6th, 10th or 12th tick).
    /// </summary>
    private int _pollTick;
    /// <summary>
    /// Bumped by Disconnect and Dispose; every send and reconnect timer captures it and drops its
    /// callback if it has changed.
    /// </summary>
    private int _connectionGeneration;
    /// <summary>
    /// Monotonic counter assigned to each queued item as the tie-breaker within one priority, so
    /// equal-priority items run in insertion order.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// The caller's intent to stay connected; reconnect timers and response handlers do nothing
    /// once Disconnect or Dispose clears it.
    /// </summary>
    private bool _connectRequested;
    /// <summary>
    /// The item whose request is outstanding, kept so FailPending can report to it as well as to
    /// the queued items.
    /// </summary>
    private QueuedOperation _inFlight;
    private bool _realtimeEnabled = true;
    private bool _realtimeStarted;
    private bool _realtimeConnected;
    private int _realtimeGeneration;
    /// <summary>
    /// -1 means no realtime payload has been received since the last clear.
    /// </summary>
    private long _realtimeReceivedAt = -1;
    private string _realtimeStatus = "HTTP polling";
    /// <summary>
    /// Reflects the flag Authenticate sets when the policy read reports authentication disabled.
    /// </summary>
    public bool AuthenticationDisabled { get { return _auth.AuthenticationDisabled; } }
    /// <summary>
    /// When the adapter exposes an authentication policy, the device is asked first whether login
    /// is enabled. Enabled leads to the normal credential login; disabled marks the session as
    /// authentication-disabled and goes online without credentials; a failed policy read clears
    /// auth, applies the error to state and schedules a reconnect. Adapters without the policy
    /// interface go straight to AuthenticateWithCredentials.
    /// </summary>
    private void Authenticate()
    {
        // Nothing to do once disposed or after Disconnect; reconnect timers can still land here.
        if (_disposed || !_connectRequested) return;
        IAuthenticationPolicyAdapter policy = _adapter as IAuthenticationPolicyAdapter;
        if (policy == null) { AuthenticateWithCredentials(); return; }
        // Captured so a policy response arriving after Disconnect or a newer connect attempt is
        // discarded.
        int generation = _connectionGeneration;
        _state.Connection = ConnectionPhase.Authenticating;
        _state.Authenticated = false;
        Publish();
        // Marks the session busy so ProcessNext does not send queued work before the policy
        // answer.
        _requestActive = true;
        _transport.Send(policy.BuildAuthenticationPolicy(), delegate(TransportResponse response)
        {
            lock (_sync)
            {
                // Stale or cancelled responses are dropped without clearing _requestActive,
                // because Disconnect already reset it.
                if (_disposed || !_connectRequested || generation != _connectionGeneration) return;
                _requestActive = false;
                AdapterResult parsed = policy.ParseAuthenticationPolicy(response, _auth);
                if (!parsed.Success)
                {
                    _auth.Clear(); _adapter.Apply(DeviceOperation.Authenticate, parsed, _state);
                    Publish(); ScheduleReconnect(0); return;
                }
                // Any earlier token is discarded before either path so a stale token is never
                // reused.
                _auth.Clear();
                if (parsed.Data.Get("enabled").BooleanValue)
                {
                    AuthenticateWithCredentials(); return;
                }
                _auth.AuthenticationDisabled = true;
                _adapter.Apply(DeviceOperation.Authenticate, parsed, _state);
                // In disabled mode the state reports not authenticated even though the connection
                // goes online; subscribers tell the two cases apart through
                // AuthenticationDisabled.
                _state.Authenticated = false;
                // A successful policy answer counts as a successful connect, so the backoff starts
                // from the first step again.
                _reconnectAttempt = 0;
                EnterOnline();
            }
        });
    }

    /// <summary>
    /// Handles two failed-read cases and returns true when it has fully consumed the result, so
    /// ProcessNext skips Apply and its error handling. An eligible N5N6 GetPresets failure is
    /// retried once with the "__n6_legacy_preset" argument; GetIdentityLinks or GetIdentitySerial
    /// failing with ApiError, ParseError or Unsupported is recorded as unavailable instead of being
    /// treated as a session error. Successful results always return false.
    /// </summary>
    private bool TryCompatibilityRead(QueuedOperation item, TransportResponse response, AdapterResult result)
    {
        if (_adapter == null || result.Success) return false;
        // The "__n6_legacy_preset" flag both selects the alternate request and stops a second
        // failure from retrying again.
        if (_adapter.Family == AdapterFamily.N5N6 && item.Operation == DeviceOperation.GetPresets
            && !item.Arguments.Get("__n6_legacy_preset").AsBoolean(false)
            && PresetFallbackEligible(response, result))
        {
            item.Arguments = JsonValue.Parse(item.Arguments.ToString()).Set("__n6_legacy_preset", JsonValue.From(true));
            // Inserted at the head so the retry runs before anything else; ProcessNext is called
            // here because the caller returns right after this method.
            _queue.Insert(0, item); ProcessNext(); return true;
        }
        if (item.Operation == DeviceOperation.GetIdentityLinks || item.Operation == DeviceOperation.GetIdentitySerial)
        {
            if (result.Error == CanonicalError.ApiError || result.Error == CanonicalError.ParseError
                || result.Error == CanonicalError.Unsupported)
            {
                JsonValue identity = _state.Qsys.Get("identity");
                // Creates the identity object on first use so the Set calls below have a target.
                if (identity.Kind != JsonKind.Object) { identity = JsonValue.Object(); _state.Qsys.Set("identity", identity); }
                // For example, a failed GetIdentityLinks writes "mac_available" = false and
                // "mac_error" = the failure message; the serial read uses the "serial_" prefix.
                string group = item.Operation == DeviceOperation.GetIdentityLinks ? "mac" : "serial";
                identity.Set(group + "_available", JsonValue.From(false))
                    .Set(group + "_error", JsonValue.From(result.Message));
                // Revision is bumped by hand because this path bypasses the adapter's Apply.
                _state.Revision++; Publish();
                // The caller still receives the original failure result; only the session-level
                // reconnect and reauthentication reactions are skipped.
                if (item.Callback != null) item.Callback(item.Operation, result);
                ProcessNext(); return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only a response that actually reached the device qualifies: timeouts, TLS failures,
    /// transport error messages and auth rejections (AuthFailed, TokenExpired, 401, 403) never do.
    /// 404, 405 and 501 qualify outright; a 2xx qualifies only when the adapter reported ParseError
    /// or ApiError. For example, 200 with ParseError gives true, 500 gives false, and 403 gives
    /// false.
    /// </summary>
    private static bool PresetFallbackEligible(TransportResponse response, AdapterResult result)
    {
        if (response == null || response.TimedOut || response.TlsFailure || !string.IsNullOrEmpty(response.ErrorMessage)) return false;
        if (result.Error == CanonicalError.AuthFailed || result.Error == CanonicalError.TokenExpired
            || response.StatusCode == 401 || response.StatusCode == 403) return false;
        if (response.StatusCode == 404 || response.StatusCode == 405 || response.StatusCode == 501) return true;
        return response.StatusCode >= 200 && response.StatusCode < 300 &&
            (result.Error == CanonicalError.ParseError || result.Error == CanonicalError.ApiError);
    }

    /// <summary>
    /// Runs after every GetDeviceInfo on an N50N60 adapter: the links read is always queued, and
    /// the serial read only when device info failed or reported no serial.
    /// </summary>
    private void QueueIdentitySupplement(DeviceOperation operation, AdapterResult result)
    {
        if (operation != DeviceOperation.GetDeviceInfo || _adapter == null || _adapter.Family != AdapterFamily.N50N60) return;
        QueueIdentityOperation(DeviceOperation.GetIdentityLinks);
        if (!result.Success || string.IsNullOrEmpty(QsysProjection.ReportedSerial(result.Data)))
            QueueIdentityOperation(DeviceOperation.GetIdentitySerial);
    }
    /// <summary>
    /// Coalesces on "identity:" plus the operation name, so repeated device-info reads queue at
    /// most one of each. These items go straight onto the queue, bypassing Execute and its auth
    /// check and superseding logic.
    /// </summary>
    private void QueueIdentityOperation(DeviceOperation operation)
    {
        string key = "identity:" + operation.ToString();
        foreach (QueuedOperation q in _queue) if (q.CoalesceKey == key) return;
        _queue.Add(new QueuedOperation
        {
            Operation = operation, Arguments = JsonValue.Object(), Priority = QueuePriority.Low,
            CoalesceKey = key, Sequence = ++_sequence
        });
        SortQueue();
    }

    /// <summary>
    /// A null transport throws; a null clock falls back to SystemClock.
    /// </summary>
    public DeviceSession(ITransport transport, IClock clock)
    {
        if (transport == null) throw new ArgumentNullException("transport");
        _transport = transport;
        _clock = clock == null ? new SystemClock() : clock;
    }

    /// <summary>
    /// Raised synchronously from Publish while _sync is held, always with the shared state
    /// instance.
    /// </summary>
    public event StateChangedHandler StateChanged;

    public CanonicalState State
    {
        get { return _state; }
    }

    public SessionConfiguration Configuration
    {
        get { return _configuration; }
    }

    public CanonicalError Configure(SessionConfiguration configuration)
    {
        if (configuration == null || string.IsNullOrEmpty(configuration.Endpoint))
            return CanonicalError.InvalidParameter;
        lock (_sync)
        {
            if (_configuration != null && !_configuration.EquivalentTo(configuration)
                && (_state.Connection == ConnectionPhase.Online || _requestActive))
                return CanonicalError.SessionConflict;
            if (configuration.AdapterOverride == AdapterFamily.E3)
            {
                Uri requested;
                string value = configuration.Endpoint.Contains("://")
                    ? configuration.Endpoint : "http://" + configuration.Endpoint;
                if (!Uri.TryCreate(value, UriKind.Absolute, out requested) ||
                    (requested.Scheme != "http" && requested.Scheme != "https") ||
                    requested.UserInfo != "" || requested.AbsolutePath != "/" ||
                    requested.Query != "" || requested.Fragment != "")
                    return CanonicalError.InvalidParameter;
                // E3 state is reset only for a genuinely different configuration, so re-applying
                // the same settings keeps the channel data already read.
                if (_configuration == null || !_configuration.EquivalentTo(configuration))
                {
                    _state.E3 = JsonValue.Object().Set("channels", JsonValue.Object());
                    _state.Device = new DeviceInfo(); _state.System.CpuPercent = 0;
                    _state.System.MemoryPercent = 0;
                }
            }
            // Unknown leaves no adapter, so Connect detects the family by probing. An equivalent
            // configuration keeps the adapter in use until Disconnect.
            if (_configuration == null || !_configuration.EquivalentTo(configuration) || !_connectRequested)
                _adapter = configuration.AdapterOverride == AdapterFamily.Unknown
                    ? null : AdapterFactory.Create(configuration.AdapterOverride);
            _configuration = configuration;
            _transport.Configure(configuration.Endpoint, configuration.UseHttps,
                configuration.AllowSelfSignedCertificate);
            return CanonicalError.None;
        }
    }

    /// <summary>
    /// Starts a connection attempt unless one is running or the session is already online; an
    /// unconfigured session records an error instead of throwing. Throws ObjectDisposedException
    /// after Dispose.
    /// </summary>
    public void Connect()
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            if (_configuration == null) { SetError(CanonicalError.InvalidParameter, "Session is not configured."); return; }
            // Reconnect timers also arrive here, so a second attempt cannot start while the first
            // is still busy.
            if (_requestActive || _state.Connection == ConnectionPhase.Online) return;
            _connectRequested = true;
            _state.Connection = ConnectionPhase.Connecting;
            _pollingEnabled = true; _state.Error = CanonicalError.None; _state.ErrorMessage = string.Empty; Publish();
            // A known adapter authenticates directly; otherwise the family is probed, U4 first and
            // then N50N60 versus N5N6.
            if (_adapter != null) Authenticate(); else ProbeU4();
        }
    }

    /// <summary>
    /// Callable after Dispose. The generation is bumped before the transport is aborted so a
    /// response raised by the abort is ignored. Queued items and the in-flight item are failed with
    /// Offline after the state is published.
    /// </summary>
    public void Disconnect()
    {
        lock (_sync)
        {
            _connectRequested = false;
            _connectionGeneration++;
            StopRealtime();
            _transport.Abort();
            _auth.Clear(); _pollingEnabled = false; _pollGeneration++;
            _requestActive = false;
            _state.Authenticated = false;
            _state.Connection = ConnectionPhase.Offline;
            _state.Revision++;
            Publish();
            FailPending(CanonicalError.Offline, "Session disconnected; pending commands cancelled.");
        }
    }

    /// <summary>
    /// Queues a device operation. Without an adapter or authentication it fails immediately with
    /// Offline. A coalesce key matching a queued item drops a non-High request without calling its
    /// callback and keeps the older one; a High request instead cancels every older match with
    /// CommandRejected. The argument check runs after superseding, so an invalid High request still
    /// cancels older matches. Null arguments become an empty object.
    /// </summary>
    public void Execute(DeviceOperation operation, JsonValue arguments, QueuePriority priority,
        string coalesceKey, OperationCompletedHandler callback)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            if (_adapter == null || !_auth.IsAuthenticated)
            {
                if (callback != null) callback(operation, Failure(CanonicalError.Offline, "Session is not authenticated."));
                return;
            }
            if (!string.IsNullOrEmpty(coalesceKey))
            {
                // Walks backwards so RemoveAt does not shift unvisited entries.
                for (int index = _queue.Count - 1; index >= 0; index--)
                {
                    if (string.Equals(_queue[index].CoalesceKey, coalesceKey, StringComparison.Ordinal))
                    {
                        if (priority == QueuePriority.High)
                        {
                            QueuedOperation stale = _queue[index];
                            _queue.RemoveAt(index);
                            if (stale.Callback != null) stale.Callback(stale.Operation, Failure(CanonicalError.CommandRejected, "Superseded by a newer command."));
                        }
                        else return;
                    }
                }
            }
            if (arguments != null && arguments.Kind != JsonKind.Object)
            {
                if (callback != null) callback(operation, Failure(CanonicalError.InvalidParameter, "Arguments must be a JSON object."));
                return;
            }
            _queue.Add(new QueuedOperation
            {
                Operation = operation, Arguments = arguments == null ? JsonValue.Object() : arguments,
                Priority = priority, Sequence = ++_sequence, CoalesceKey = coalesceKey, Callback = callback
            });
            SortQueue();
            // A U4 token close to expiry is renewed before dispatch; the new item stays queued and
            // is sent after login.
            if (ShouldRenewToken() && !_requestActive)
            {
                _auth.Clear();
                Authenticate();
            }
            else ProcessNext();
        }
    }

    /// <summary>
    /// Chooses the E3, recorder or multiview refresh by capability. Otherwise it queues the base
    /// reads and, after a successful work-mode read, the mode-dependent reads from PollQsys at low
    /// priority, since that selection depends on Mode. The auth check happens inside Execute.
    /// </summary>
    public void RefreshCore()
    {
        lock (_sync)
        {
            if (_state.Capabilities.Supports("E3Encoder")) { RefreshE3(QueuePriority.Normal); return; }
            if (_state.Capabilities.Supports("RecorderChannels")) { RefreshRecorder(QueuePriority.Normal, true); return; }
            if (_state.Capabilities.Supports("Multiview")) { RefreshMultiview(QueuePriority.Normal); return; }
            Execute(DeviceOperation.GetDeviceInfo, JsonValue.Object(), QueuePriority.Normal, "read:device", null);
            if (_adapter != null && _adapter.Family == AdapterFamily.N5N6)
                Execute(DeviceOperation.GetFirmware, JsonValue.Object(), QueuePriority.Normal, "read:firmware", null);
            Execute(DeviceOperation.GetHostname, JsonValue.Object(), QueuePriority.Normal, "read:hostname", null);
            Execute(DeviceOperation.GetWorkMode, JsonValue.Object(), QueuePriority.Normal, "read:mode", delegate(DeviceOperation op, AdapterResult result)
            {
                if (result.Success) PollQsys(QueuePriority.Low);
            });
        }
    }

    public void RefreshQsys()
    {
        lock (_sync)
        {
            // Returns silently when there is nothing to send to, unlike Execute, which reports
            // Offline.
            if (_adapter == null || !_auth.IsAuthenticated) return;
            PollQsys(QueuePriority.Normal);
        }
    }

    /// <summary>
    /// Picks the read set by capability, then by Mode. In Encode mode each listed code is cast to
    /// DeviceOperation, kept only if QsysOperations.Supports allows it for the adapter family, and
    /// coalesced as "qsys:" plus the code, so code 50 uses key "qsys:50". Decode modes queue their
    /// list without that filter. The runtime read at the end is reached only by the Mode-based
    /// paths.
    /// </summary>
    private void PollQsys(QueuePriority priority)
    {
        if (_state.Capabilities.Supports("E3Encoder")) { RefreshE3(priority); return; }
        if (_state.Capabilities.Supports("RecorderChannels")) { RefreshRecorder(priority, true); return; }
        if (_state.Capabilities.Supports("Multiview")) { RefreshMultiview(priority); return; }
        if (_state.Capabilities.Supports("SingleWindowDock"))
        {
            // The dock family has its own fixed read set under "dock:" keys and skips the
            // Mode-based reads.
            foreach (DeviceOperation op in new[] { DeviceOperation.GetDecoderStatus, DeviceOperation.GetPresets,
                DeviceOperation.GetOutputs, DeviceOperation.GetFourKOwner, DeviceOperation.GetDeviceRuntime })
                Execute(op, JsonValue.Object(), priority, "dock:" + op.ToString(), null);
            return;
        }
        if (_state.Mode == WorkMode.Encode && _state.Capabilities.Supports("Encode"))
        {
            int[] codes = { 50, 52, 53, 55, 57, 59, 61, 62, 65, 76, 77, 78 };
            for (int i = 0; i < codes.Length; i++)
                if (QsysOperations.Supports(_adapter.Family, (DeviceOperation)codes[i]))
                    Execute((DeviceOperation)codes[i], JsonValue.Object(), priority, "qsys:" + codes[i], null);
            if (_state.Capabilities.Supports("StreamManagement"))
            {
                Execute(DeviceOperation.GetNetEncoder, JsonValue.Object(), priority, "qsys:63", null);
                Execute(DeviceOperation.GetAudioEncoders, JsonValue.Object(), priority, "qsys:67", null);
                Execute(DeviceOperation.GetStreams, JsonValue.Object(), priority, "qsys:25", null);
            }
        }
        else if (_state.Mode == WorkMode.Decode || _state.Mode == WorkMode.DecoderOnly)
        {
            int[] codes = { 17, 21, 71, 73, 80 };
            for (int i = 0; i < codes.Length; i++)
                Execute((DeviceOperation)codes[i], JsonValue.Object(), priority, "qsys:" + codes[i], null);
            if (_state.Capabilities.Supports("FourKOwner"))
                Execute(DeviceOperation.GetFourKOwner, JsonValue.Object(), priority, "qsys:23", null);
        }
        // Queued for every mode, including Unknown, once none of the family branches above has
        // returned.
        Execute(DeviceOperation.GetDeviceRuntime, JsonValue.Object(), priority, "qsys:79", null);
    }

    /// <summary>
    /// Sends a GET without authentication. A successful body that parses as JSON with a numeric
    /// "code" selects U4; any other outcome, including a transport failure, falls through to the
    /// next probe.
    /// </summary>
    private void ProbeU4()
    {
        int generation = _connectionGeneration;
        ApiRequest request = new ApiRequest { Method = "GET", Path = "/api/v1/auth/get-auth-enabled" };
        _requestActive = true;
        _transport.Send(request, delegate(TransportResponse response)
        {
            lock (_sync)
            {
                // Stale probe responses are ignored so a newer Connect can run its own probe.
                if (_disposed || !_connectRequested || generation != _connectionGeneration) return;
                _requestActive = false;
                if (LooksLikeU4(response))
                {
                    _adapter = new U4Adapter();
                    Authenticate();
                }
                else ProbeN50N60();
            }
        });
    }

    /// <summary>
    /// The last probe: a body whose "result" is "ok" selects N50N60, and any other response,
    /// including a failure, selects N5N6. Authentication then proceeds either way.
    /// </summary>
    private void ProbeN50N60()
    {
        int generation = _connectionGeneration;
        ApiRequest request = new ApiRequest { Method = "GET", Path = "/api/systemctrl/users/auth_info_get" };
        _requestActive = true;
        _transport.Send(request, delegate(TransportResponse response)
        {
            lock (_sync)
            {
                if (_disposed || !_connectRequested || generation != _connectionGeneration) return;
                _requestActive = false;
                _adapter = LooksLikeResultEnvelope(response)
                    ? (IDeviceAdapter)new N50N60Adapter() : new N5N6Adapter();
                Authenticate();
            }
        });
    }

    /// <summary>
    /// Sends the adapter's login built from the configuration, with a null username or password
    /// sent as an empty string and the language defaulting to "en". Success goes online, or waits
    /// for mode readiness after an N5N6 mode change. AuthFailed sets the AuthFailed phase and fails
    /// pending work without retrying; other failures go Offline and schedule a backoff reconnect.
    /// </summary>
    private void AuthenticateWithCredentials()
    {
        if (_disposed || !_connectRequested) return;
        int generation = _connectionGeneration;
        _state.Connection = ConnectionPhase.Authenticating;
        // The family is published before the login so subscribers can show which adapter was
        // detected.
        _state.Adapter = _adapter.Family; _state.Revision++; Publish();
        JsonValue args = JsonValue.Object()
            .Set("username", JsonValue.From(_configuration.Username == null ? string.Empty : _configuration.Username))
            .Set("password", JsonValue.From(_configuration.Password == null ? string.Empty : _configuration.Password))
            .Set("language", JsonValue.From(string.IsNullOrEmpty(_configuration.Language) ? "en" : _configuration.Language));
        ApiRequest request;
        // A Build exception sets an error and returns without a reconnect, leaving the phase at
        // Authenticating.
        try { request = _adapter.Build(DeviceOperation.Authenticate, args, _auth); }
        catch (Exception ex) { SetError(CanonicalError.InvalidParameter, ex.Message); return; }
        _requestActive = true;
        _transport.Send(request, delegate(TransportResponse response)
        {
            lock (_sync)
            {
                if (_disposed || !_connectRequested || generation != _connectionGeneration) return;
                _requestActive = false;
                AdapterResult parsed = _adapter.Parse(DeviceOperation.Authenticate, response, _auth);
                _adapter.Apply(DeviceOperation.Authenticate, parsed, _state);
                if (parsed.Success)
                {
                    _reconnectAttempt = 0;
                    _state.Authenticated = true;
                    // After an N5N6 work-mode change the device's mode service is polled until
                    // ready before normal traffic resumes.
                    if (_awaitingModeReady && _adapter.Family == AdapterFamily.N5N6)
                    {
                        CheckModeReady();
                    }
                    else EnterOnline();
                }
                else
                {
                    StopRealtime();
                    // Only a credential rejection stops the session; network-type failures keep it
                    // retrying.
                    _state.Connection = parsed.Error == CanonicalError.AuthFailed ? ConnectionPhase.AuthFailed : ConnectionPhase.Offline;
                    _state.Authenticated = false;
                    Publish();
                    // Queued commands survive a reconnect; only a credential rejection cancels
                    // them.
                    if (parsed.Error != CanonicalError.AuthFailed) ScheduleReconnect();
                    else FailPending(CanonicalError.AuthFailed, "Reauthentication failed; pending commands cancelled.");
                }
            }
        });
    }

    /// <summary>
    /// Dispatches the head of the queue when nothing is outstanding. In order: token renewal,
    /// one-time preparation by family or operation, adapter Build, send, and then result handling
    /// (compatibility fallbacks, Apply, identity supplement, network errors, auth errors, readback
    /// verification, restart-causing writes). It finishes by calling itself for the next item. Each
    /// response handler re-enters here, which is how the queue drains.
    /// </summary>
    private void ProcessNext()
    {
        // One request at a time, and only once online and authenticated; queued items wait
        // otherwise.
        if (_requestActive || _queue.Count == 0 || _disposed || !_auth.IsAuthenticated ||
            _state.Connection != ConnectionPhase.Online) return;
        if (ShouldRenewToken())
        {
            // Renewal takes priority over the queued item, which stays at the head until login
            // completes.
            _auth.Clear();
            Authenticate();
            return;
        }
        QueuedOperation item = _queue[0];
        _queue.RemoveAt(0);
        // The Prepared flag means each item passes preparation only once. A Prepare method that
        // returns true has taken the item off the queue, queued its reads at the head, and will
        // reinsert the item or report a failure to its callback.
        if (!item.Prepared && _state.Capabilities.Supports("E3Encoder") && PrepareE3(item)) return;
        if (!item.Prepared && _state.Capabilities.Supports("RecorderChannels") && PrepareRecorder(item)) return;
        if (!item.Prepared && _state.Capabilities.Supports("Multiview") && PrepareMultiview(item)) return;
        if (!item.Prepared && item.Operation == DeviceOperation.SetFourKOwner
            && _state.Capabilities.Supports("FourKOwner"))
        {
            // PrepareFourK always takes ownership of SetFourKOwner here, including rejecting an
            // invalid interface.
            PrepareFourK(item);
            return;
        }
        DeviceOperation? preflight = PreflightFor(item.Operation);
        if (!item.Prepared && preflight.HasValue)
        {
            // Set before the read so that, when the item is reinserted, it skips this step and is
            // built and sent.
            item.Prepared = true;
            // The preflight read runs as a High item with the write's arguments. A failed read is
            // reported to the write's callback, and the write is then dropped. The write is off
            // the queue until the read's callback puts it back.
            Execute(preflight.Value, item.Arguments, QueuePriority.High, null,
                delegate (DeviceOperation ignored, AdapterResult read)
                {
                    if (!read.Success)
                    {
                        if (item.Callback != null) item.Callback(item.Operation, read);
                        return;
                    }
                    // N5N6 resolution writes also need the available resolution choices read
                    // before sending.
                    if (item.Operation == DeviceOperation.SetOutputResolution && _adapter.Family == AdapterFamily.N5N6)
                    {
                        Execute(DeviceOperation.GetOutputResolutions, JsonValue.Object(), QueuePriority.High, null,
                            delegate(DeviceOperation ignoredChoices, AdapterResult choices)
                            {
                                if (choices.Success) _queue.Insert(0, item);
                                else if (item.Callback != null) item.Callback(item.Operation, choices);
                            });
                        return;
                    }
                    // Dock output writes that carry a resolution also refresh the 4K owner before
                    // sending.
                    if (_state.Capabilities.Supports("SingleWindowDock")
                        && (item.Operation == DeviceOperation.SetOutput || item.Operation == DeviceOperation.SetOutputResolution)
                        && item.Arguments.Get("resolution").Kind != JsonKind.Null)
                    {
                        Execute(DeviceOperation.GetFourKOwner, JsonValue.Object(), QueuePriority.High, null,
                            delegate(DeviceOperation ignoredOwner, AdapterResult owner)
                            {
                                if (owner.Success) _queue.Insert(0, item);
                                else if (item.Callback != null) item.Callback(item.Operation, owner);
                            });
                        return;
                    }
                    // No ProcessNext is needed here: this callback runs inside the preflight's
                    // response handler, which calls ProcessNext after invoking its callback.
                    _queue.Insert(0, item);
                });
            return;
        }
        ApiRequest request;
        // NotSupportedException from Build is reported as Unsupported, and any other exception as
        // InvalidParameter; in both cases the item is dropped and the queue continues.
        try { request = _adapter.Build(item.Operation, item.Arguments, _auth); }
        catch (NotSupportedException)
        {
            AdapterResult unsupported = Failure(CanonicalError.Unsupported, item.Operation.ToString() +
                " is unsupported by " + _adapter.Family.ToString() + ".");
            if (item.Callback != null) item.Callback(item.Operation, unsupported);
            ProcessNext();
            return;
        }
        catch (Exception ex)
        {
            AdapterResult invalid = Failure(CanonicalError.InvalidParameter, ex.Message);
            if (item.Callback != null) item.Callback(item.Operation, invalid);
            ProcessNext();
            return;
        }
        _requestActive = true;
        int generation = _connectionGeneration;
        // Recorded so Disconnect or Dispose can fail this item while its response is pending.
        _inFlight = item;
        _transport.Send(request, delegate(TransportResponse response)
        {
            lock (_sync)
            {
                // After Disconnect the item was already failed by FailPending, so a late response
                // is dropped.
                if (_disposed || !_connectRequested || generation != _connectionGeneration) return;
                _inFlight = null;
                _requestActive = false;
                AdapterResult result = _adapter.Parse(item.Operation, response, _auth);
                if (TryCompatibilityRead(item, response, result)) return;
                // Failures are applied too, so the adapter can record errors in state before the
                // reactions below.
                _adapter.Apply(item.Operation, result, _state);
                QueueIdentitySupplement(item.Operation, result);
                Publish();
                // Transport-level failures report to the item and then force a full reconnect with
                // backoff; the remaining queued items wait for the new session.
                if (!result.Success && (result.Error == CanonicalError.Offline ||
                    result.Error == CanonicalError.NetworkTimeout || result.Error == CanonicalError.TlsError))
                {
                    if (item.Callback != null) item.Callback(item.Operation, result);
                    _auth.Clear();
                    _state.Authenticated = false;
                    _state.Connection = ConnectionPhase.Reconnecting;
                    Publish();
                    ScheduleReconnect();
                    return;
                }
                // An auth rejection reinserts the item once and logs in again. Items for the
                // recorder and E3 families have Prepared reset so their checks run again on the
                // new session. A second rejection for the same item sets AuthFailed and cancels
                // everything pending.
                if (!result.Success && (result.Error == CanonicalError.AuthFailed ||
                    result.Error == CanonicalError.TokenExpired))
                {
                    if (item.Attempts < 1)
                    {
                        item.Attempts++;
                        if (_state.Capabilities.Supports("RecorderChannels")
                            || _state.Capabilities.Supports("E3Encoder")) item.Prepared = false;
                        _queue.Insert(0, item);
                    }
                    else
                    {
                        _auth.Clear();
                        _state.Authenticated = false;
                        _state.Connection = ConnectionPhase.AuthFailed;
                        Publish();
                        if (item.Callback != null) item.Callback(item.Operation, result);
                        FailPending(CanonicalError.AuthFailed, "Device rejected the renewed session; reconnect after checking authentication.");
                        return;
                    }
                    _auth.Clear();
                    _state.Authenticated = false;
                    Authenticate();
                    return;
                }
                // With a readback operation, a successful write is reported only after the
                // readback matches. The readback is queued even when the item has no callback, so
                // state is still refreshed.
                DeviceOperation? verify = VerificationFor(item.Operation);
                if (result.Success && verify.HasValue)
                {
                    // Deferred readback retries run 500 ms apart plus request time and stop at 45
                    // s or 90 attempts, whichever comes first; 90 × 500 ms is also 45 s.
                    long verificationDeadline = _clock.UnixSeconds + 45;
                    int verificationAttempts = 0;
                    OperationCompletedHandler verificationCallback = null;
                    if (item.Callback != null)
                        verificationCallback = delegate(DeviceOperation ignored, AdapterResult verification)
                        {
                            // A match reports the write's own result. SetFourKOwner additionally
                            // re-reads outputs and requires FourKPhysicalSafe before reporting
                            // success.
                            if (verification.Success && VerifyExpected(item, verification.Data))
                            {
                                if (item.Operation == DeviceOperation.SetFourKOwner)
                                {
                                    Execute(DeviceOperation.GetOutputs, JsonValue.Object(), QueuePriority.Normal, null,
                                        delegate(DeviceOperation ignoredOutput, AdapterResult physical)
                                        {
                                            // item.Callback is known non-null here because this
                                            // delegate is only built when the item has a callback.
                                            if (physical.Success && FourKPhysicalSafe(item.Arguments)) item.Callback(item.Operation, result);
                                            else item.Callback(item.Operation, Failure(CanonicalError.VerificationFailed,
                                                "4K owner changed but physical output limits could not be confirmed."));
                                        });
                                }
                                else item.Callback(item.Operation, result);
                            }
                            else if (verification.Success && _state.Capabilities.Supports("DeferredReadback")
                                     && _clock.UnixSeconds < verificationDeadline && ++verificationAttempts < 90)
                                RetryVerification(item, verify.Value, verificationCallback);
                            else item.Callback(item.Operation, Failure(CanonicalError.VerificationFailed,
                                "Command readback did not match the requested state."));
                        };
                    QueuedOperation verification = new QueuedOperation
                    {
                        Operation = verify.Value, Arguments = item.Arguments, Priority = QueuePriority.Normal,
                        CoalesceKey = "verify:" + item.Operation.ToString(), Sequence = ++_sequence,
                        Callback = verificationCallback
                    };
                    // For these families the readback goes to the head so it runs before other
                    // work; otherwise it is queued at Normal priority in sequence order.
                    if (_state.Capabilities.Supports("E3Encoder") || _state.Capabilities.Supports("Multiview")
                        || _state.Capabilities.Supports("SingleWindowDock")
                        || _state.Capabilities.Supports("RecorderChannels")) _queue.Insert(0, verification);
                    else { _queue.Add(verification); SortQueue(); }
                }
                else if (item.Callback != null) item.Callback(item.Operation, result);
                // Successful writes that restart the device drop the session to Reconnecting after
                // the callback or readback is queued. Queued items, including that readback, run
                // after reconnection. Dock devices wait at least 10 s before the first reconnect.
                if (result.Success && CausesRestart(item.Operation))
                {
                    if (item.Operation == DeviceOperation.SetWorkMode && _adapter.Family == AdapterFamily.N5N6)
                    {
                        // Consumed by the next successful login, which then runs CheckModeReady.
                        _awaitingModeReady = true;
                        _modeReadyAttempt = 0;
                    }
                    _auth.Clear();
                    _state.Connection = ConnectionPhase.Reconnecting;
                    _state.Authenticated = false;
                    Publish();
                    ScheduleReconnect(_state.Capabilities.Supports("SingleWindowDock") ? 10000 : 0);
                    return;
                }
                ProcessNext();
            }
        });
    }

    /// <summary>
    /// Delays come from a table of 1, 2, 5 and 10 s indexed by the attempt count, with the last
    /// step repeated; minimumDelay can raise the result. For example, the third consecutive attempt
    /// (_reconnectAttempt = 2) waits 5000 ms, or 10000 ms if minimumDelay is 10000. The timer calls
    /// Connect only if the session has not been disconnected meanwhile.
    /// </summary>
    private void ScheduleReconnect(int minimumDelay = 0)
    {
        if (_disposed || !_connectRequested) return;
        StopRealtime();
        int generation = _connectionGeneration;
        int[] delays = { 1000, 2000, 5000, 10000 };
        int index = _reconnectAttempt < delays.Length ? _reconnectAttempt : delays.Length - 1;
        int delay = Math.Max(minimumDelay, delays[index]);
        _reconnectAttempt++;
        // The phase is set without Publish here; callers publish, and Connect publishes again when
        // the timer fires.
        _state.Connection = ConnectionPhase.Reconnecting;
        _clock.Schedule(delay, delegate()
        {
            lock (_sync)
            {
                if (!_disposed && _connectRequested && generation == _connectionGeneration) Connect();
            }
        });
    }

    /// <summary>
    /// Polls GetModeReady once a second after login until the "status" is "ready", compared
    /// case-insensitively, and then goes online. After 90 not-ready or failed answers it sets
    /// Offline with VerificationFailed and stops. If the adapter cannot build the request, the wait
    /// is skipped: the phase is set to Online and core data refreshed, without starting realtime or
    /// polling.
    /// </summary>
    private void CheckModeReady()
    {
        if (_disposed || !_connectRequested) return;
        int generation = _connectionGeneration;
        ApiRequest request;
        try { request = _adapter.Build(DeviceOperation.GetModeReady, JsonValue.Object(), _auth); }
        catch { _awaitingModeReady = false; _state.Connection = ConnectionPhase.Online; Publish(); RefreshCore(); return; }
        _state.Connection = ConnectionPhase.Reconnecting;
        Publish();
        _requestActive = true;
        _transport.Send(request, delegate(TransportResponse response)
        {
            lock (_sync)
            {
                if (_disposed || !_connectRequested || generation != _connectionGeneration) return;
                _requestActive = false;
                AdapterResult result = _adapter.Parse(DeviceOperation.GetModeReady, response, _auth);
                // A failed parse counts as not ready rather than as an error, so the device gets
                // the full wait.
                string status = result.Success ? result.Data.Get("status").AsString(string.Empty) : string.Empty;
                if (result.Success && string.Equals(status, "ready", StringComparison.OrdinalIgnoreCase))
                {
                    _awaitingModeReady = false;
                    _modeReadyAttempt = 0;
                    _adapter.Apply(DeviceOperation.GetModeReady, result, _state);
                    EnterOnline();
                    return;
                }
                // Each attempt is one request plus a 1 s delay, so the 90-attempt limit takes at
                // least 90 s.
                _modeReadyAttempt++;
                if (_modeReadyAttempt >= 90)
                {
                    _awaitingModeReady = false;
                    _state.Connection = ConnectionPhase.Offline;
                    SetError(CanonicalError.VerificationFailed, "Mode service did not become ready within 90 seconds.");
                    return;
                }
                _clock.Schedule(1000, delegate()
                {
                    lock (_sync)
                    {
                        if (!_disposed && _connectRequested && generation == _connectionGeneration)
                            CheckModeReady();
                    }
                });
            }
        });
    }

    /// <summary>
    /// Clamps the interval in seconds: 0 means the 5 s default, 1 becomes 2, and anything above 60
    /// becomes 60; 90, for example, gives 60 000 ms. An online session restarts its poll chain so
    /// the new interval applies at once.
    /// </summary>
    public void SetPollingInterval(ushort seconds)
    {
        lock (_sync)
        {
            int value = seconds == 0 ? 5 : (seconds < 2 ? 2 : (seconds > 60 ? 60 : seconds));
            _pollIntervalMilliseconds = value * 1000;
            if (_pollingEnabled && _state.Connection == ConnectionPhase.Online) RestartPolling();
        }
    }

    /// <summary>
    /// The phase must be Online before RefreshCore queues reads, because ProcessNext dispatches
    /// nothing otherwise. Polling restarts last so its first tick comes one full interval later.
    /// </summary>
    private void EnterOnline()
    {
        _state.Connection = ConnectionPhase.Online;
        StartRealtime();
        Publish();
        RefreshCore();
        RestartPolling();
    }

    /// <summary>
    /// The generation is bumped even when polling is disabled, which ends any running chain.
    /// </summary>
    private void RestartPolling()
    {
        _pollGeneration++;
        _pollTick = 0;
        if (!_pollingEnabled || _disposed) return;
        SchedulePoll(_pollGeneration, _pollIntervalMilliseconds);
    }

    /// <summary>
    /// Each tick reschedules itself with the same generation until Disconnect, Dispose or
    /// RestartPolling changes it. While not online the chain keeps ticking every 10 s without reads
    /// or tick counting. At the 5 s default, "every 3rd tick" means every 15 s and "every 12th
    /// tick" every 60 s.
    /// </summary>
    private void SchedulePoll(int generation, int delay)
    {
        _clock.Schedule(delay, delegate()
        {
            lock (_sync)
            {
                if (_disposed || !_pollingEnabled || generation != _pollGeneration) return;
                if (_state.Connection == ConnectionPhase.Online && _auth.IsAuthenticated)
                {
                    _pollTick++;
                    // E3 devices re-read everything on every tick; coalesce keys keep unsent
                    // duplicates from piling up.
                    if (_state.Capabilities.Supports("E3Encoder"))
                    {
                        RefreshE3(QueuePriority.Low);
                        SchedulePoll(generation, _pollIntervalMilliseconds);
                        return;
                    }
                    if (_state.Capabilities.Supports("RecorderChannels"))
                    {
                        // Recorder devices add the extended read set every 6th tick, which is
                        // every 30 s at the default interval.
                        RefreshRecorder(QueuePriority.Low, _pollTick % 6 == 0);
                        SchedulePoll(generation, _pollIntervalMilliseconds);
                        return;
                    }
                    if (_state.Capabilities.Supports("Multiview"))
                    {
                        // Multiview canvases are read every tick, and the full multiview set every
                        // 3rd tick.
                        PollCanvases(QueuePriority.Low);
                        if (_pollTick % 3 == 0) RefreshMultiview(QueuePriority.Low);
                        SchedulePoll(generation, _pollIntervalMilliseconds);
                        return;
                    }
                    if (_state.Capabilities.Supports("SingleWindowDock"))
                    {
                        foreach (DeviceOperation op in new[] { DeviceOperation.GetDecoderStatus,
                            DeviceOperation.GetOutputs, DeviceOperation.GetDeviceRuntime })
                            Execute(op, JsonValue.Object(), QueuePriority.Low, "dock:" + op.ToString(), null);
                        // Presets and 4K owner are read every 3rd tick, and device info and
                        // hostname every 10th.
                        if (_pollTick % 3 == 0) foreach (DeviceOperation op in new[] { DeviceOperation.GetPresets,
                            DeviceOperation.GetFourKOwner }) Execute(op, JsonValue.Object(), QueuePriority.Low,
                            "dock:" + op.ToString(), null);
                        if (_pollTick % 10 == 0) foreach (DeviceOperation op in new[] { DeviceOperation.GetDeviceInfo,
                            DeviceOperation.GetHostname }) Execute(op, JsonValue.Object(), QueuePriority.Low,
                            "dock:" + op.ToString(), null);
                        SchedulePoll(generation, _pollIntervalMilliseconds);
                        return;
                    }
                    // Generic devices read the work mode and the encoder or decoder status on
                    // every tick, chosen by the Mode currently stored in state.
                    Execute(DeviceOperation.GetWorkMode, JsonValue.Object(), QueuePriority.Low, "poll:mode", null);
                    if (_state.Mode == WorkMode.Encode)
                        Execute(DeviceOperation.GetEncoderStatus, JsonValue.Object(), QueuePriority.Low, "poll:encoder", null);
                    else Execute(DeviceOperation.GetDecoderStatus, JsonValue.Object(), QueuePriority.Low, "poll:decoder", null);
                    // Every 3rd tick also runs the mode-dependent reads and the capability-gated
                    // reads.
                    if (_pollTick % 3 == 0)
                    {
                        PollQsys(QueuePriority.Low);
                        if (_state.Capabilities.Supports("Preset"))
                            Execute(DeviceOperation.GetPresets, JsonValue.Object(), QueuePriority.Low, "poll:presets", null);
                        if (_state.Capabilities.Supports("Output"))
                            Execute(DeviceOperation.GetOutputs, JsonValue.Object(), QueuePriority.Low, "poll:outputs", null);
                        if (_state.Capabilities.Supports("Tally"))
                            Execute(DeviceOperation.GetTally, JsonValue.Object(), QueuePriority.Low, "poll:tally", null);
                        if (_state.Capabilities.Supports("Recording"))
                            Execute(DeviceOperation.GetRecordState, JsonValue.Object(), QueuePriority.Low, "poll:record", null);
                    }
                    // Every 12th tick adds the slow-changing device, firmware, network and system
                    // reads.
                    if (_pollTick % 12 == 0)
                    {
                        Execute(DeviceOperation.GetDeviceInfo, JsonValue.Object(), QueuePriority.Low, "poll:device", null);
                        if (_adapter.Family == AdapterFamily.N5N6)
                            Execute(DeviceOperation.GetFirmware, JsonValue.Object(), QueuePriority.Low, "poll:firmware", null);
                        if (_state.Capabilities.Supports("NetworkRead"))
                            Execute(DeviceOperation.GetNetwork, JsonValue.Object(), QueuePriority.Low, "poll:network", null);
                        Execute(DeviceOperation.GetSystemState, JsonValue.Object(), QueuePriority.Low, "poll:system", null);
                    }
                }
                // Offline or reconnecting sessions keep the chain alive at 10 s so polling resumes
                // without a restart.
                SchedulePoll(generation, _state.Connection == ConnectionPhase.Online ? _pollIntervalMilliseconds : 10000);
            }
        });
    }

    /// <summary>
    /// Renewal applies only to U4 adapters with a known expiry (above 0) that falls within the next
    /// 60 s. For example, expiry 1000 gives true at now = 945 and false at now = 930.
    /// </summary>
    private bool ShouldRenewToken()
    {
        return _adapter != null && _adapter.Family == AdapterFamily.U4 && _auth.ExpiresAtUnixSeconds > 0 &&
            _auth.ExpiresAtUnixSeconds <= _clock.UnixSeconds + 60;
    }

    /// <summary>
    /// Returns the read that confirms a write, or null when the write's own result is reported
    /// directly. Family capabilities are checked first.
    /// </summary>
    private DeviceOperation? VerificationFor(DeviceOperation operation)
    {
        if (_state.Capabilities.Supports("E3Encoder")) { return E3Adapter.Verification(operation); }
        if (_state.Capabilities.Supports("RecorderChannels")){ return RecorderVerification(operation); }
        if (_state.Capabilities.Supports("Multiview"))
        {
            if (operation == DeviceOperation.SelectSource || operation == DeviceOperation.SelectPreview
                || operation == DeviceOperation.SelectLayout || operation == DeviceOperation.ClearWindow)
                return DeviceOperation.GetCanvas;
            if (operation == DeviceOperation.AddPreview || operation == DeviceOperation.RemovePreview)
                return DeviceOperation.GetPresets;
            return null;
        }
        // For the remaining families each write maps to the read whose result VerifyExpected
        // compares; an unmapped write returns null and reports its own result.
        switch (operation)
        {
            case DeviceOperation.SetEncodingMode: return DeviceOperation.GetEncodingMode;
            case DeviceOperation.SetNdiIdentity: return DeviceOperation.GetNdiHbConfig;
            case DeviceOperation.SetNdiHxIdentity: return DeviceOperation.GetNdiHxConfig;
            case DeviceOperation.SetNdiHbEncoder: return DeviceOperation.GetNdiHbEncoder;
            case DeviceOperation.SetNdiHxEncoder: return DeviceOperation.GetNdiHxEncoder;
            case DeviceOperation.SetNetVideo: return DeviceOperation.GetNetEncoder;
            case DeviceOperation.SetAudioInput: return DeviceOperation.GetInputAudio;
            case DeviceOperation.SetAudioEncoder: return DeviceOperation.GetAudioEncoders;
            case DeviceOperation.SetVideoInput: return DeviceOperation.GetEncoderCapture;
            case DeviceOperation.SetHostname: return DeviceOperation.GetHostname;
            case DeviceOperation.SetOutputResolution: return DeviceOperation.GetOutputSummary;
            case DeviceOperation.SetOutputAudio: return DeviceOperation.GetOutputAudio;
            case DeviceOperation.SetOutputGain: return DeviceOperation.GetDecoderStatus;
        }
        if (operation == DeviceOperation.SetWorkMode) return DeviceOperation.GetWorkMode;
        if (operation == DeviceOperation.SelectSource || operation == DeviceOperation.RecallPreset)
            return DeviceOperation.GetDecoderStatus;
        if (operation == DeviceOperation.SavePreset || operation == DeviceOperation.DeletePreset) return DeviceOperation.GetPresets;
        if (operation == DeviceOperation.SetOutput) return DeviceOperation.GetOutputs;
        if (operation == DeviceOperation.SetFourKOwner) return DeviceOperation.GetFourKOwner;
        if (operation == DeviceOperation.SetNetwork) return DeviceOperation.GetNetwork;
        if (operation == DeviceOperation.SetTally) return DeviceOperation.GetTally;
        if (operation == DeviceOperation.SetRecordConfig || operation == DeviceOperation.StartRecord || operation == DeviceOperation.StopRecord)
            return DeviceOperation.GetRecordState;
        if (operation == DeviceOperation.SetMaintenance) return DeviceOperation.GetMaintenance;
        if (operation == DeviceOperation.EnableStream) return DeviceOperation.GetStreams;
        return null;
    }

    /// <summary>
    /// E3 and recorder devices return null because their own Prepare methods do their checks. For
    /// SetOutput the dock capability is tested before the family. Most entries match
    /// VerificationFor, so the same read runs before the write and again as its readback.
    /// </summary>
    private DeviceOperation? PreflightFor(DeviceOperation operation)
    {
        if (_state.Capabilities.Supports("E3Encoder") || _state.Capabilities.Supports("RecorderChannels")) return null;
        if (operation == DeviceOperation.SetOutput && _state.Capabilities.Supports("SingleWindowDock")) return DeviceOperation.GetOutputs;
        if (operation == DeviceOperation.SetOutput && _adapter.Family == AdapterFamily.N50N60) return DeviceOperation.GetOutputAudio;
        if (operation == DeviceOperation.SetOutput && _adapter.Family == AdapterFamily.N5N6) return DeviceOperation.GetOutputs;
        switch (operation)
        {
            case DeviceOperation.RecallPreset: return DeviceOperation.GetPresets;
            case DeviceOperation.SetNdiIdentity: return DeviceOperation.GetNdiHbConfig;
            case DeviceOperation.SetNdiHxIdentity: return DeviceOperation.GetNdiHxConfig;
            case DeviceOperation.SetNdiHbEncoder: return DeviceOperation.GetNdiHbEncoder;
            case DeviceOperation.SetNdiHxEncoder: return DeviceOperation.GetNdiHxEncoder;
            case DeviceOperation.SetNetVideo: return DeviceOperation.GetNetEncoder;
            case DeviceOperation.SetAudioInput: return DeviceOperation.GetInputAudio;
            case DeviceOperation.SetAudioEncoder: return DeviceOperation.GetAudioEncoders;
            case DeviceOperation.SetOutputResolution: return DeviceOperation.GetOutputSummary;
            case DeviceOperation.SetOutputAudio: return DeviceOperation.GetOutputAudio;
        }
        return null;
    }
    /// <summary>
    /// A successful one of these operations is followed by a reconnect in ProcessNext.
    /// </summary>
    private static bool CausesRestart(DeviceOperation operation)
    {
        return operation == DeviceOperation.SetWorkMode || operation == DeviceOperation.SetFourKOwner ||
            operation == DeviceOperation.SetNetwork || operation == DeviceOperation.Reboot || operation == DeviceOperation.FactoryReset;
    }

    /// <summary>
    /// Decides whether a readback confirms a write. The family verifiers come first, then
    /// operations numbered 50 and above go to QsysOperations.Verify. Most later checks compare
    /// against _state, which the readback's Apply has just updated, rather than the readback
    /// itself. Anything unmatched falls back to ContainsExpected.
    /// </summary>
    private bool VerifyExpected(QueuedOperation source, JsonValue readback)
    {
        if (_state.Capabilities.Supports("E3Encoder")) return E3Adapter.Verify(source.Operation, source.Arguments, readback);
        if (_state.Capabilities.Supports("RecorderChannels")) return CubeR1Adapter.Verify(source.Operation,
            source.Arguments, readback);
        if (_state.Capabilities.Supports("Multiview")) return D350Adapter.Verify(source.Operation, source.Arguments, readback);
        if ((int)source.Operation >= 50) return QsysOperations.Verify(source.Operation, source.Arguments, readback, _state);
        if (source.Operation == DeviceOperation.SetWorkMode)
        {
            string requested = source.Arguments.Get("mode").AsString(string.Empty);
            // "enc" is tested first, so a mode such as "encoder" expects Encode, "decoder" expects
            // Decode or DecoderOnly, and a value containing neither fails.
            return requested.IndexOf("enc", StringComparison.OrdinalIgnoreCase) >= 0
                ? _state.Mode == WorkMode.Encode
                : (requested.IndexOf("dec", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    (_state.Mode == WorkMode.Decode || _state.Mode == WorkMode.DecoderOnly));
        }
        if (source.Operation == DeviceOperation.RecallPreset)
        {
            // A preset known in state decides through its Current flag; otherwise the readback's
            // "preset_id" must equal the requested id. A missing id becomes -1, which always
            // fails.
            int id = source.Arguments.Get("id").AsInt(-1);
            for (int i = 0; i < _state.Presets.Count; i++)
                if (_state.Presets[i].Id == id) return _state.Presets[i].Current;
            return readback.Get("preset_id").AsInt(-1) == id && id >= 0;
        }
        if (source.Operation == DeviceOperation.SetTally)
        {
            // "pgm" or "program" and "pvw" or "preview" are both accepted; a requested value
            // counts as on if it is a nonzero number or true. A side left out is not checked, so
            // {"pgm":1} only requires Tally.Program to be true.
            JsonValue requestedProgram = source.Arguments.Get("pgm").Kind == JsonKind.Null ? source.Arguments.Get("program") : source.Arguments.Get("pgm");
            JsonValue requestedPreview = source.Arguments.Get("pvw").Kind == JsonKind.Null ? source.Arguments.Get("preview") : source.Arguments.Get("pvw");
            return (requestedProgram.Kind == JsonKind.Null || _state.Tally.Program == (requestedProgram.AsInt(0) != 0 || requestedProgram.AsBoolean(false)))
                && (requestedPreview.Kind == JsonKind.Null || _state.Tally.Preview == (requestedPreview.AsInt(0) != 0 || requestedPreview.AsBoolean(false)));
        }
        if (source.Operation == DeviceOperation.SetFourKOwner)
        {
            // "interface" is preferred over "output_id", and the compare ignores case; an empty
            // request never verifies.
            string requested = source.Arguments.Get("interface").AsString(source.Arguments.Get("output_id").AsString(string.Empty));
            return !string.IsNullOrEmpty(requested) && string.Equals(requested, _state.FourKOutputId, StringComparison.OrdinalIgnoreCase);
        }
        if (source.Operation == DeviceOperation.SelectSource)
        {
            // The first of "stream_id", "source_id" and "id" that is present is compared exactly
            // with the decoder's current source.
            string requested = source.Arguments.Get("stream_id").AsString(source.Arguments.Get("source_id").AsString(source.Arguments.Get("id").AsString(null)));
            return !string.IsNullOrEmpty(requested) && requested == _state.Decoder.SourceId;
        }
        if (source.Operation == DeviceOperation.StartRecord) return _state.Record.Recording;
        if (source.Operation == DeviceOperation.StopRecord) return !_state.Record.Recording;
        if (source.Operation == DeviceOperation.EnableStream)
        {
            JsonValue stream = JsonValue.Object().Set("id", source.Arguments.Get("stream_id"))
                .Set("enable", source.Arguments.Get("stream_enable"));
            return QsysOperations.Contains(readback, stream);
        }
        if (source.Operation == DeviceOperation.SetOutput && _adapter.Family == AdapterFamily.N5N6)
        {
            // N5 models match the "SDI" entry and other models the "HDMI" entry, using the first
            // readback element whose label, mode or type equals it and that is not marked
            // unsupported or invisible.
            string label = _state.Device.Model == "N5" ? "SDI" : "HDMI";
            JsonValue expected = JsonValue.Object();
            string[] keys = { "enable", "channels", "volume", "mute", "samplerate" };
            for (int index = 0; index < keys.Length; index++)
                if (source.Arguments.Get(keys[index]).Kind != JsonKind.Null)
                    expected.Set(keys[index], source.Arguments.Get(keys[index]));
            // With none of the listed keys supplied there is nothing to confirm, so verification
            // fails.
            if (expected.ObjectValue.Count == 0) return false;
            // samplerate is divided by 1000 before comparing, so 48000 in the arguments must read
            // back as 48.
            if (expected.Get("samplerate").Kind != JsonKind.Null)
                expected.Set("samplerate", JsonValue.From(expected.Get("samplerate").AsInt(0) / 1000.0));
            foreach (JsonValue item in readback.ArrayValue)
            {
                if (item.Get("label").AsString(item.Get("mode").AsString(item.Get("type").AsString(""))) == label
                    && item.Get("support").AsBoolean(true) && item.Get("visible").AsBoolean(true))
                    return QsysOperations.Contains(item, expected);
            }
            return false;
        }
        // The output id plus any supplied keys must appear in the readback; "AUTO" in any case is
        // normalized to "auto". At least one key besides the id is required.
        if (source.Operation == DeviceOperation.SetOutput && _state.Capabilities.Supports("SingleWindowDock"))
        {
            JsonValue expected = JsonValue.Object().Set("id", source.Arguments.Get("id"));
            string[] keys = { "resolution", "audio_enable", "color_sampling" };
            for (int index = 0; index < keys.Length; index++)
                if (source.Arguments.Get(keys[index]).Kind != JsonKind.Null)
                    expected.Set(keys[index], source.Arguments.Get(keys[index]));
            if (expected.Get("resolution").AsString("").Equals("auto", StringComparison.OrdinalIgnoreCase))
                expected.Set("resolution", JsonValue.From("auto"));
            return expected.ObjectValue.Count > 1 && QsysOperations.Contains(readback, expected);
        }
        // Success means the id is non-negative and no longer present in the refreshed preset list.
        if (source.Operation == DeviceOperation.DeletePreset)
        {
            int id = source.Arguments.Get("id").AsInt(-1);
            if (id < 0) return false;
            for (int i = 0; i < _state.Presets.Count; i++)
                if (_state.Presets[i].Id == id) return false;
            return true;
        }
        return ContainsExpected(readback, source.Arguments);
    }

    private static bool ContainsExpected(JsonValue actual, JsonValue expected)
    {
        if (actual == null || expected == null) return false;
        return QsysOperations.Contains(actual, expected);
    }
    /// <summary>
    /// True only for a successful response whose body parses as JSON with a numeric "code"; a parse
    /// error counts as false.
    /// </summary>
    private static bool LooksLikeU4(TransportResponse response)
    {
        if (response == null || !response.Success || string.IsNullOrEmpty(response.Body)) return false;
        try { return JsonValue.Parse(response.Body).Get("code").Kind == JsonKind.Number; }
        catch { return false; }
    }

    /// <summary>
    /// True only for a successful response whose JSON "result" is "ok", compared
    /// case-insensitively.
    /// </summary>
    private static bool LooksLikeResultEnvelope(TransportResponse response)
    {
        if (response == null || !response.Success || string.IsNullOrEmpty(response.Body)) return false;
        try { return string.Equals(JsonValue.Parse(response.Body).Get("result").AsString(null), "ok", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    /// <summary>
    /// Ascending numeric priority, then sequence. List.Sort is not stable, so the unique Sequence
    /// is what keeps equal-priority items in insertion order.
    /// </summary>
    private void SortQueue()
    {
        _queue.Sort(delegate(QueuedOperation x, QueuedOperation y)
        {
            int first = ((int)x.Priority).CompareTo((int)y.Priority);
            return first == 0 ? x.Sequence.CompareTo(y.Sequence) : first;
        });
    }

    private void SetError(CanonicalError error, string message)
    {
        _state.Error = error;
        _state.ErrorMessage = message == null ? string.Empty : message;
        _state.Revision++;
        Publish();
    }

    /// <summary>
    /// The in-flight item and the queue are detached before any callback runs, so callbacks that
    /// queue new work are not failed and cannot disturb the iteration. The in-flight item is
    /// reported first, then queued items in order.
    /// </summary>
    private void FailPending(CanonicalError error, string message)
    {
        QueuedOperation active = _inFlight;
        _inFlight = null;
        QueuedOperation[] copy = _queue.ToArray();
        _queue.Clear();
        AdapterResult result = Failure(error, message);
        if (active != null && active.Callback != null) active.Callback(active.Operation, result);
        for (int i = 0; i < copy.Length; i++)
            if (copy[i].Callback != null) copy[i].Callback(copy[i].Operation, result);
    }

    private void Publish()
    {
        // Copied to a local so a concurrent unsubscribe cannot null it between the check and the
        // call.
        StateChangedHandler handler = StateChanged;
        if (handler != null) handler(_state);
    }

    private static AdapterResult Failure(CanonicalError error, string message)
    {
        // Used for every locally generated failure; a null message becomes empty.
        return new AdapterResult
        {
            Success = false, Error = error, Message = message == null ? string.Empty : message, Data = JsonValue.Null()
        };
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException("DeviceSession");
    }

    /// <summary>
    /// Idempotent. Realtime is stopped, all generations are bumped so every pending timer and
    /// response is ignored, the transport is aborted and disposed, and pending work fails with
    /// Offline.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            _disposed = true;
            StopRealtime();
            _connectRequested = false;
            _connectionGeneration++;
            _pollingEnabled = false;
            _pollGeneration++;
            _auth.Clear();
            _transport.Abort();
            _transport.Dispose();
            FailPending(CanonicalError.Offline, "Session disposed; pending commands cancelled.");
        }
    }

    /// <summary>
    /// Queues six device-wide reads and then five reads per entry of E3Adapter.Channels, each with
    /// the "channel" argument; with N channels that makes 6 + 5N reads. Per-channel coalesce keys
    /// ("e3:&lt;channel&gt;:&lt;op&gt;") stop the reads for different channels from superseding
    /// each other.
    /// </summary>
    private void RefreshE3(QueuePriority priority)
    {
        foreach (DeviceOperation op in new[] { DeviceOperation.GetDeviceInfo, DeviceOperation.GetHostname,
            DeviceOperation.GetWorkMode, DeviceOperation.GetRecordStorage, DeviceOperation.GetRecordSettings,
            DeviceOperation.E3GetMix })
            Execute(op, JsonValue.Object(), priority, "e3:" + op.ToString(), null);
        foreach (string channel in E3Adapter.Channels)
            foreach (DeviceOperation op in new[] { DeviceOperation.E3GetInput, DeviceOperation.E3GetAudio,
                DeviceOperation.E3GetVideo, DeviceOperation.GetStreams, DeviceOperation.GetRecordState })
                Execute(op, JsonValue.Object().Set("channel", JsonValue.From(channel)), priority,
                    "e3:" + channel + ":" + op.ToString(), null);
    }
    /// <summary>
    /// Inserts a High preparation read at the head with no coalesce key, and on success passes its
    /// data to next. A failed read, or any exception thrown by next such as the ArgumentException
    /// validations below, rejects the owner, and the write is not sent. Nested calls each insert at
    /// the head, so a chain of checks runs one after another ahead of all other queued work.
    /// </summary>
    private void E3Read(QueuedOperation owner, DeviceOperation op, JsonValue args, Action<JsonValue> next)
    {
        _queue.Insert(0, new QueuedOperation
        {
            Operation = op, Arguments = args, Priority = QueuePriority.High, Sequence = ++_sequence,
            Callback = delegate(DeviceOperation ignored, AdapterResult r)
            {
                if (!r.Success) E3Reject(owner, r.Error, "Preflight failed: " + r.Message);
                else
                    try { next(r.Data); }
                    catch (Exception) { E3Reject(owner, CanonicalError.InvalidParameter,
                        "Invalid value or unsafe device state; review the current input, stream or recording settings."); }
            }
        });
        // If a request is outstanding this returns at once, and the read goes out when that
        // request's handler continues the queue.
        ProcessNext();
    }

    /// <summary>
    /// Only reports failure; the owner is not requeued, so the write is dropped.
    /// </summary>
    private void E3Reject(QueuedOperation owner, CanonicalError error, string message)
    {
        if (owner.Callback != null) owner.Callback(owner.Operation, Failure(error, message));
    }
    /// <summary>
    /// Puts a prepared item back at the head without calling ProcessNext, because it is always
    /// called from a read callback whose response handler continues the queue.
    /// </summary>
    private void E3Resume(QueuedOperation item) { _queue.Insert(0, item); }

    private bool PrepareE3(QueuedOperation item)
    {
        DeviceOperation operation = item.Operation;
        // Only writes that E3 verifies, plus Reboot, get preparation reads; everything else is
        // sent directly.
        if (!E3Adapter.Verification(operation).HasValue && operation != DeviceOperation.Reboot) return false;
        item.Prepared = true;
        // The device-info data is not inspected here; the read must succeed before the
        // operation-specific checks run.
        E3Read(item, DeviceOperation.GetDeviceInfo, JsonValue.Object(), delegate(JsonValue identity) { PrepareE3Identified(item); });
        return true;
    }

    /// <summary>
    /// Runs the validation for each E3 operation and stores a fully built "prepared" body in the
    /// item's arguments where needed. Any operation without a case is resumed unchanged.
    /// </summary>
    private void PrepareE3Identified(QueuedOperation item)
    {
        JsonValue a = item.Arguments;
        DeviceOperation operation = item.Operation;
        // Reads the active channels (via GetWorkMode) and the current video settings, validates
        // the request, and merges it over the old settings.
        if (operation == DeviceOperation.E3SetVideo)
        {
            string ch = E3Adapter.Channel(a); string bank = E3Adapter.Bank(a);
            E3Read(item, DeviceOperation.GetWorkMode, JsonValue.Object(), delegate(JsonValue active) {
                E3Read(item, DeviceOperation.E3GetVideo, a, delegate(JsonValue video)
                {
                    // The old settings may be nested under the bank name or flat; either way they
                    // must contain a string "codec".
                    JsonValue old = video.Get(bank).Kind == JsonKind.Object ? video.Get(bank) : video;
                    if (old.Get("codec").Kind != JsonKind.String) throw new ArgumentException();
                    string codec = a.Get("codec").AsString(""); string rate = a.Get("rateControl").AsString("");
                    if (codec != "H264" && codec != "H265" && codec != "MJPEG") throw new ArgumentException();
                    if (rate != "CBR" && rate != "VBR") throw new ArgumentException();
                    // Bounds handed to E3Adapter.Number: the "main" bank starts at 512 and others
                    // at 16, and the upper bound is 16000 for "sub" with CBR and 204800 otherwise.
                    int bitrate = E3Adapter.Number(a, "bitrate", bank == "main" ? 512 : 16,
                        bank == "sub" && rate == "CBR" ? 16000 : 204800);
                    int gop = E3Adapter.Number(a, "gop", 1, 300);
                    int width = E3Adapter.Number(a, "width", 1, 3840);
                    int height = E3Adapter.Number(a, "height", 1, 3840);
                    // A width and height both equal to 1 skip the size rules. Otherwise both sides
                    // must be at least 64 and even, and the shorter side at most 2160: 1280x720
                    // passes, 1281x720 fails, and 1x720 fails.
                    if (width != 1 || height != 1)
                    {
                        if (width < 64 || height < 64 || width % 2 != 0 ||
                            height % 2 != 0 || Math.Min(width, height) > 2160) throw new ArgumentException();
                    }
                    // Channels other than "hdmi" are limited to 1920x1080 in either orientation,
                    // so 1080x1920 passes and 2560x1080 fails.
                    if (ch != "hdmi" && (Math.Max(width, height) > 1920 || Math.Min(width, height) > 1080))
                        throw new ArgumentException();
                    // While the "sdi" channel is active, "hdmi" is limited to at most 1920 wide
                    // and 1080 high, so a portrait 1080x1920 fails here.
                    if (ch == "hdmi" && active.Get("sdi").BooleanValue && (width > 1920 || height > 1080))
                        throw new ArgumentException();
                    // "auto" and "half" pass through as strings; any other value must parse as an
                    // integer from 1 to 60 and is stored as a number. "hdmi" above 1920x1080 is
                    // limited to 30.
                    JsonValue fps = a.Get("fps"); string f = fps.AsString("");
                    if (f != "auto" && f != "half")
                    {
                        int frameRate;
                        if (!int.TryParse(f, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out frameRate) ||
                            frameRate < 1 || frameRate > 60) throw new ArgumentException();
                        if (ch == "hdmi" && (width > 1920 || height > 1080) && frameRate > 30)
                            throw new ArgumentException();
                        fps = JsonValue.From(frameRate);
                    }
                    JsonValue o = JsonValue.Object();
                    // Old keys from E3Adapter.VideoKeys are copied first so fields the request
                    // does not set keep their device values.
                    foreach (string key in E3Adapter.VideoKeys) if (old.Get(key).Kind != JsonKind.Null) o.Set(key, old.Get(key));
                    o.Set("codec", JsonValue.From(codec))
                        .Set("mode", JsonValue.From(rate)).Set("picWidth", JsonValue.From(width))
                        .Set("picHeight", JsonValue.From(height)).Set("fps", fps).Set("gop", JsonValue.From(gop))
                        .Set(rate == "VBR" ? "maxBitrate" : "bitrate", JsonValue.From(bitrate));
                    if (codec != "H264") o.Set("profile", JsonValue.From(0));
                    a.Set("prepared", o); E3Resume(item);
                });
            });
            return;
        }
        // The target stream must exist. Enabling a currently disabled stream is refused when 8 or
        // more streams are already enabled, and enabling also requires the stream's channel to be
        // active.
        if (operation == DeviceOperation.EnableStream)
        {
            string ch = E3Adapter.Channel(a); bool enable = E3Adapter.Boolean(a, "enable");
            E3Read(item, DeviceOperation.GetStreams, a, delegate(JsonValue list)
            {
                JsonValue stream = E3Adapter.Stream(list, a.Get("id").AsString(""));
                if (stream.Kind != JsonKind.Object) throw new ArgumentException();
                int count = 0; foreach (JsonValue s in list.ArrayValue) if (s.Get("enable").BooleanValue) count++;
                if (enable && !stream.Get("enable").BooleanValue && count >= 8) throw new ArgumentException();
                E3Read(item, DeviceOperation.GetWorkMode, JsonValue.Object(), delegate(JsonValue active) {
                    if (enable && !active.Get(ch).BooleanValue) throw new ArgumentException();
                    E3Resume(item);
                });
            });
            return;
        }
        // Recording needs an active channel and storage that E3Adapter.StorageReady accepts.
        if (operation == DeviceOperation.StartRecord)
        {
            string ch = E3Adapter.Channel(a);
            E3Read(item, DeviceOperation.GetWorkMode, JsonValue.Object(), delegate(JsonValue active)
            {
                if (!active.Get(ch).BooleanValue) throw new ArgumentException();
                E3Read(item, DeviceOperation.GetRecordStorage, JsonValue.Object(),
                    delegate(JsonValue disks) { if (!E3Adapter.StorageReady(disks)) throw new ArgumentException(); E3Resume(item); });
            });
            return;
        }
        if (operation == DeviceOperation.SetRecordConfig) { E3CheckRecords(item, 0); return; }
        // Dual mode first requires the HDMI input to be at most 1920x1080. The channel changes are
        // then ordered with all disables before all enables, and only for channels whose state
        // differs. For example, active {a:on, b:off} and wanted {a:off, b:on} produce [a off, b
        // on].
        if (operation == DeviceOperation.E3SetMode)
        {
            string mode = a.Get("mode").AsString(""); JsonValue wanted = E3Adapter.Wanted(mode);
            E3Read(item, DeviceOperation.GetWorkMode, JsonValue.Object(), delegate(JsonValue active) {
                Action start = delegate() {
                    var steps = new List<JsonValue>();
                    foreach (bool enable in new[] { false, true })
                        foreach (string ch in E3Adapter.Channels)
                            if (active.Get(ch).BooleanValue != wanted.Get(ch).BooleanValue && wanted.Get(ch).BooleanValue == enable)
                                steps.Add(JsonValue.Object().Set("channel", JsonValue.From(ch)).Set("enable", JsonValue.From(enable)));
                    E3ModeStep(item, steps, 0);
                };
                if (mode == "dual") E3Read(item, DeviceOperation.E3GetInput, JsonValue.Object().Set("channel", JsonValue.From("hdmi")),
                    delegate(JsonValue input) { if (input.Get("width").AsInt(0) > 1920 || input.Get("height").AsInt(0) > 1080) throw new ArgumentException(); start(); });
                else start();
            });
            return;
        }
        E3Resume(item);
    }
    /// <summary>
    /// Sends each channel change as a preparation write in turn and resumes the owner after the
    /// last. A failed step rejects the owner, and the later steps are not sent.
    /// </summary>
    private void E3ModeStep(QueuedOperation owner, List<JsonValue> steps, int i)
    {
        if (i >= steps.Count) { E3Resume(owner); return; }
        E3Read(owner, DeviceOperation.E3SetChannel, steps[i], delegate(JsonValue ignored) { E3ModeStep(owner, steps, i + 1); });
    }
    /// <summary>
    /// Checks the first four channels one by one and rejects the write if any reports a true
    /// "status". It then reads the current record settings and builds the prepared body from a copy
    /// of them without "disk_type".
    /// </summary>
    private void E3CheckRecords(QueuedOperation owner, int i)
    {
        if (i < 4)
        {
            E3Read(owner, DeviceOperation.GetRecordState, JsonValue.Object().Set("channel", JsonValue.From(E3Adapter.Channels[i])), delegate(JsonValue record)
            {
                if (record.Get("status").BooleanValue) throw new ArgumentException(); E3CheckRecords(owner, i + 1);
            });
            return;
        }
        E3Read(owner, DeviceOperation.GetRecordSettings, JsonValue.Object(), delegate(JsonValue old)
        {
            JsonValue a = owner.Arguments;
            string format = a.Get("format").AsString(""), prefix = a.Get("prefix").AsString(""), split = a.Get("split").AsString("");
            if (format != "mp4" && format != "mov" && format != "ts") throw new ArgumentException();
            // The prefix length is counted in text elements, so a combined character sequence
            // counts once. At most 10 are allowed, with no NUL, CR, LF or slashes.
            if (new System.Globalization.StringInfo(prefix).LengthInTextElements > 10 || prefix.IndexOfAny(new[] { '\0', '\r', '\n', '/', '\\' }) >= 0) throw new ArgumentException();
            if (split != "none" && split != "time-loop" && split != "size-loop") throw new ArgumentException();
            JsonValue o = E3Adapter.Copy(old); o.ObjectValue.Remove("disk_type");
            o.Set("format", JsonValue.From(format)).Set("file_prefix", JsonValue.From(prefix)).Set("limit_type", JsonValue.From(split));
            // A time-loop limit is given in minutes (1–240) and stored multiplied by 60, so 30
            // becomes 1800; a size-loop limit is bounded to 512–51200.
            if (split == "time-loop") o.Set("limit_time", JsonValue.From(E3Adapter.Number(a, "limit", 1, 240) * 60));
            if (split == "size-loop") o.Set("limit_size", JsonValue.From(E3Adapter.Number(a, "limit", 512, 51200)));
            a.Set("prepared", o); E3Resume(owner);
        });
    }

    /// <summary>
    /// Canvas reads depend on the output list, so they are queued only after the outputs read
    /// succeeds.
    /// </summary>
    private void RefreshMultiview(QueuePriority priority)
    {
        foreach (DeviceOperation op in new[] { DeviceOperation.GetDeviceInfo, DeviceOperation.GetSources,
            DeviceOperation.GetPresets, DeviceOperation.GetLayouts })
            Execute(op, JsonValue.Object(), priority, "multiview:" + op.ToString(), null);
        Execute(DeviceOperation.GetOutputs, JsonValue.Object(), priority, "multiview:outputs", delegate(DeviceOperation op, AdapterResult r)
        { if (r.Success) PollCanvases(priority); });
    }

    /// <summary>
    /// One canvas read per output currently in state, each with its own coalesce key.
    /// </summary>
    private void PollCanvases(QueuePriority priority)
    {
        foreach (OutputInfo output in _state.Outputs)
            Execute(DeviceOperation.GetCanvas, JsonValue.Object().Set("output_id", JsonValue.From(output.Id)), priority, "canvas:" + output.Id, null);
    }

    /// <summary>
    /// SelectSource and SelectPreview read the target canvas before sending. SelectPreview first
    /// reads the presets, resolves the preview entry's stream, rejects the write if that entry is
    /// empty or differs from a supplied "stream_id", and writes the resolved stream into the
    /// arguments. The canvas read uses the write's own arguments.
    /// </summary>
    private bool PrepareMultiview(QueuedOperation item)
    {
        if (item.Operation != DeviceOperation.SelectSource && item.Operation != DeviceOperation.SelectPreview) return false;
        item.Prepared = true;
        OperationCompletedHandler readCanvas = delegate(DeviceOperation op, AdapterResult r)
        {
            if (!r.Success) { if (item.Callback != null) item.Callback(item.Operation, r); }
            else _queue.Insert(0, item);
        };
        if (item.Operation == DeviceOperation.SelectPreview)
            Execute(DeviceOperation.GetPresets, JsonValue.Object(), QueuePriority.High, null,
                delegate(DeviceOperation op, AdapterResult r)
                {
                    if (!r.Success) { if (item.Callback != null) item.Callback(item.Operation, r); return; }
                    string actual = D350Adapter.Find(r.Data.Get("position"), "id", item.Arguments.Get("preview_id").AsString("")).Get("stream_id").AsString("");
                    // Without a supplied "stream_id" the expected value defaults to the resolved
                    // one, so only an explicit mismatch is rejected.
                    string expected = item.Arguments.Get("stream_id").AsString(actual);
                    if (actual.Length == 0 || expected != actual)
                    {
                        if (item.Callback != null) item.Callback(item.Operation, Failure(CanonicalError.InvalidParameter, "Preview entry changed or is empty; refresh and select again."));
                        return;
                    }
                    item.Arguments.Set("stream_id", JsonValue.From(actual));
                    Execute(DeviceOperation.GetCanvas, item.Arguments, QueuePriority.High, null, readCanvas);
                });
        else Execute(DeviceOperation.GetCanvas, item.Arguments, QueuePriority.High, null, readCanvas);
        return true;
    }

    /// <summary>
    /// Accepts only "HDMI" or "DP", in any case, and stores the upper-cased form back in the
    /// arguments. After reading the owner it reports the owner read as the result, and sends no
    /// write, when the target already holds 4K. Otherwise it checks the other output.
    /// </summary>
    private void PrepareFourK(QueuedOperation item)
    {
        string target = item.Arguments.Get("interface").AsString(string.Empty).ToUpperInvariant();
        if (target != "HDMI" && target != "DP")
        {
            if (item.Callback != null) item.Callback(item.Operation, Failure(CanonicalError.InvalidParameter, "4K interface must be HDMI or DP."));
            // The rejection happens inside ProcessNext's own dispatch, which returns right after
            // this call, so the queue must be continued here.
            ProcessNext(); return;
        }
        item.Arguments.Set("interface", JsonValue.From(target));
        Execute(DeviceOperation.GetFourKOwner, JsonValue.Object(), QueuePriority.High, null,
            delegate(DeviceOperation ignored, AdapterResult owner)
            {
                if (!owner.Success) { if (item.Callback != null) item.Callback(item.Operation, owner); return; }
                if (_state.FourKOutputId == target) { if (item.Callback != null) item.Callback(item.Operation, owner); return; }
                PrepareFourKOutputs(item, target);
            });
    }

    /// <summary>
    /// The other output must be readable. If its configured resolution is already within the non-4K
    /// limits, the owner change proceeds; otherwise that output is first set to "auto". That
    /// SetOutput goes through Execute and therefore through its own preflight and readback
    /// verification, and the owner change is sent only if it succeeds.
    /// </summary>
    private void PrepareFourKOutputs(QueuedOperation item, string target)
    {
        string other = target == "HDMI" ? "DP" : "HDMI";
        Execute(DeviceOperation.GetOutputs, JsonValue.Object(), QueuePriority.High, null,
            delegate(DeviceOperation ignored, AdapterResult read)
            {
                OutputInfo otherOutput = FindOutput(other);
                if (!read.Success || otherOutput == null)
                {
                    if (item.Callback != null) item.Callback(item.Operation, Failure(CanonicalError.VerificationFailed,
                        "Other physical output could not be read; 4K change cancelled."));
                    return;
                }
                if (WithinNonFourK(otherOutput.ConfiguredResolution))
                {
                    item.Prepared = true;
                    _queue.Insert(0, item);
                    return;
                }
                JsonValue args = JsonValue.Object().Set("id", JsonValue.From(other))
                    .Set("output_id", JsonValue.From("1")).Set("resolution", JsonValue.From("auto"));
                Execute(DeviceOperation.SetOutput, args, QueuePriority.High, null,
                    delegate(DeviceOperation resetOp, AdapterResult updated)
                    {
                        if (!updated.Success)
                        {
                            if (item.Callback != null) item.Callback(item.Operation, Failure(CanonicalError.VerificationFailed,
                                "Other output Auto readback failed; 4K change cancelled."));
                            return;
                        }
                        item.Prepared = true;
                        _queue.Insert(0, item);
                    });
            });
    }

    /// <summary>
    /// Case-insensitive search of the outputs currently in state; returns null when none matches.
    /// </summary>
    private OutputInfo FindOutput(string id)
    {
        for (int i = 0; i < _state.Outputs.Count; i++)
            if (string.Equals(_state.Outputs[i].Id, id, StringComparison.OrdinalIgnoreCase)) return _state.Outputs[i];
        return null;
    }

    /// <summary>
    /// Looks at the output opposite the requested one, so anything other than "HDMI" checks HDMI.
    /// Its configured resolution must be "auto" or within the limits, and its actual resolution
    /// empty or within them.
    /// </summary>
    private bool FourKPhysicalSafe(JsonValue arguments)
    {
        string requested = arguments.Get("interface").AsString(string.Empty).ToUpperInvariant();
        OutputInfo other = FindOutput(requested == "HDMI" ? "DP" : "HDMI");
        if (other == null) return false;
        return (string.Equals(other.ConfiguredResolution, "auto", StringComparison.OrdinalIgnoreCase) || WithinNonFourK(other.ConfiguredResolution))
            && (string.IsNullOrEmpty(other.ActualResolution) || WithinNonFourK(other.ActualResolution));
    }

    /// <summary>
    /// "auto" passes. Otherwise the value must match width x height followed by p, i or @ and a
    /// rate, with at most 1920x1080 at 60. "1920x1080p59.94" passes, "3840x2160p30" fails, and
    /// "1080p" or null fails.
    /// </summary>
    private static bool WithinNonFourK(string value)
    {
        if (string.Equals(value, "auto", StringComparison.OrdinalIgnoreCase)) return true;
        System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(value ?? string.Empty,
            @"^(\d+)x(\d+)[pi@](\d+(?:\.\d+)?)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!m.Success) return false;
        double width;
        double height;
        double rate;
        return double.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out width)
            && double.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out height)
            && double.TryParse(m.Groups[3].Value, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out rate)
            && width > 0 && height > 0 && rate > 0 && width <= 1920 && height <= 1080 && rate <= 60;
    }

    /// <summary>
    /// True only while realtime is started and the session is online, with a payload received
    /// within the last 45 s; a receive time later than the clock reads as not fresh.
    /// </summary>
    public bool RealtimeFresh
    {
        get
        {
            lock (_sync)
            {
                return _realtimeStarted && _state.Connection == ConnectionPhase.Online && _realtimeReceivedAt >= 0
                    && _clock.UnixSeconds >= _realtimeReceivedAt && _clock.UnixSeconds - _realtimeReceivedAt <= 45;
            }
        }
    }

    public string RealtimeStatus
    {
        get { lock (_sync) { return _realtimeStatus; } }
    }

    /// <summary>
    /// Any nonzero value enables realtime. Enabling while online starts it at once, disabling stops
    /// it, and the change is always published.
    /// </summary>
    public void SetRealtimeEnabled(ushort enabled)
    {
        lock (_sync)
        {
            _realtimeEnabled = enabled != 0;
            if (!_realtimeEnabled) StopRealtime(); else if (_state.Connection == ConnectionPhase.Online) StartRealtime();
            Publish();
        }
    }

    /// <summary>
    /// Starts the realtime feed only for N50N60 adapters on a transport that supports it, while
    /// enabled and authenticated. Each start takes a new generation; payloads are applied only
    /// while that generation is current, the feed reports connected, and the session is online and
    /// authenticated. A payload that normalizes is stored at "codecRuntime" in the Qsys state. If
    /// starting throws, one retry is scheduled 10 s later.
    /// </summary>
    private void StartRealtime()
    {
        IRealtimeTransport realtime = _transport as IRealtimeTransport;
        if (!_realtimeEnabled || _realtimeStarted || realtime == null || _adapter == null
            || _adapter.Family != AdapterFamily.N50N60 || !_auth.IsAuthenticated) return;
        _realtimeStarted = true; _realtimeConnected = false; int generation = ++_realtimeGeneration;
        _realtimeStatus = "Connecting codec WebSocket";
        try
        {
            realtime.StartRealtime(delegate(string payload)
            {
                lock (_sync)
                {
                    // Payloads that arrive before the status callback reports connected are
                    // dropped.
                    if (_disposed || !_realtimeStarted || !_realtimeConnected || generation != _realtimeGeneration || !_state.Authenticated
                        || _state.Connection != ConnectionPhase.Online) return;
                    JsonValue normalized;
                    // Payloads that do not normalize are ignored and leave the previous data in
                    // place.
                    if (!RealtimeCodecProjection.TryNormalize(payload, _clock.UnixSeconds, out normalized)) return;
                    _state.Qsys.Set("codecRuntime", normalized);
                    _realtimeReceivedAt = _clock.UnixSeconds;
                    _realtimeStatus = "Live codec WebSocket";
                    _state.Revision++; Publish();
                }
            }, delegate(bool connected, string status)
            {
                lock (_sync)
                {
                    if (_disposed || !_realtimeStarted || generation != _realtimeGeneration) return;
                    _realtimeConnected = connected;
                    _realtimeStatus = connected ? "Codec WebSocket connected; waiting for telemetry"
                        : "HTTP polling (codec WebSocket unavailable)";
                    // Losing the feed clears its data so stale telemetry is not shown.
                    if (!connected) ClearRealtime();
                    Publish();
                }
            });
            ScheduleRealtimeExpiry(generation);
        }
        catch
        {
            // A failed start returns to HTTP polling status and clears any partial data.
            _realtimeStarted = false; _realtimeConnected = false; ClearRealtime(); _realtimeStatus = "HTTP polling (codec WebSocket unavailable)";
            try { realtime.StopRealtime(); } catch { }
            _clock.Schedule(10000, delegate()
            {
                lock (_sync)
                {
                    // StopRealtime bumps the generation, so a Disconnect or disable before the 10
                    // s elapse cancels this retry.
                    if (!_disposed && _realtimeEnabled && generation == _realtimeGeneration
                        && _state.Connection == ConnectionPhase.Online) StartRealtime();
                }
            });
        }
    }

    /// <summary>
    /// Bumping the generation makes payload, status and expiry callbacks from the previous start
    /// ignore themselves. Errors from the transport's stop are swallowed so teardown always
    /// completes.
    /// </summary>
    private void StopRealtime()
    {
        _realtimeStarted = false; _realtimeConnected = false; _realtimeGeneration++;
        IRealtimeTransport realtime = _transport as IRealtimeTransport;
        if (realtime != null) { try { realtime.StopRealtime(); } catch { } }
        ClearRealtime(); _realtimeStatus = _realtimeEnabled ? "HTTP polling" : "HTTP polling (codec WebSocket disabled)";
    }

    private void ClearRealtime()
    {
        _realtimeReceivedAt = -1;
        // Guards against a missing Qsys object before writing the null marker.
        if (_state.Qsys != null) _state.Qsys.Set("codecRuntime", JsonValue.Null());
    }

    /// <summary>
    /// Checks every 15 s while its generation is current. Received data older than 45 s is cleared:
    /// a last payload at t=100 checked at t=150 is 50 s old and gets cleared. Clearing resets the
    /// receive time to -1, so later checks do nothing until new data arrives.
    /// </summary>
    private void ScheduleRealtimeExpiry(int generation)
    {
        _clock.Schedule(15000, delegate()
        {
            lock (_sync)
            {
                if (_disposed || !_realtimeStarted || generation != _realtimeGeneration) return;
                if (_realtimeReceivedAt >= 0 && !RealtimeFresh)
                {
                    ClearRealtime(); _realtimeStatus = "HTTP polling (codec telemetry stale)"; Publish();
                }
                ScheduleRealtimeExpiry(generation);
            }
        });
    }
    /// <summary>
    /// Three reads are queued every time; extended adds device, hostname, sources, system, record
    /// mode and record settings.
    /// </summary>
    private void RefreshRecorder(QueuePriority priority, bool extended)
    {
        foreach (DeviceOperation op in new[] { DeviceOperation.GetRecordState, DeviceOperation.GetRecordChannels,
            DeviceOperation.GetRecordStorage })
            Execute(op, JsonValue.Object(), priority, "recorder:" + op.ToString(), null);
        if (extended)
            foreach (DeviceOperation op in new[] { DeviceOperation.GetDeviceInfo, DeviceOperation.GetHostname,
                DeviceOperation.GetSources, DeviceOperation.GetSystemState, DeviceOperation.GetRecordMode,
                DeviceOperation.GetRecordSettings })
                Execute(op, JsonValue.Object(), priority, "recorder:" + op.ToString(), null);
    }

    /// <summary>
    /// Writes that recorder devices confirm by reading back record state or the channel list;
    /// anything else returns null.
    /// </summary>
    private static DeviceOperation? RecorderVerification(DeviceOperation op)
    {
        if (op == DeviceOperation.StartRecord || op == DeviceOperation.StopRecord) return DeviceOperation.GetRecordState;
        if (op == DeviceOperation.StartChannelRecord || op == DeviceOperation.StopChannelRecord ||
            op == DeviceOperation.SelectSource || op == DeviceOperation.SelectLayout ||
            op == DeviceOperation.ClearWindow || op == DeviceOperation.RenameRecordChannel) return DeviceOperation.GetRecordChannels;
        return null;
    }

    /// <summary>
    /// Prepares only the writes that RecorderVerification covers. StopRecord skips the checks and
    /// is requeued at once. Other writes read record state and are rejected while saving, or, for
    /// configuration changes, while recording. They then read the channel list: configuration
    /// changes are rejected if any channel records, per-channel writes need an existing channel at
    /// "position", StartChannelRecord needs an assigned source, and StartRecord needs at least one
    /// assigned source.
    /// </summary>
    private bool PrepareRecorder(QueuedOperation item)
    {
        if (!RecorderVerification(item.Operation).HasValue) return false;
        item.Prepared = true;
        if (item.Operation == DeviceOperation.StopRecord) { _queue.Insert(0, item); ProcessNext(); return true; }
        QueueRecorderRead(item, DeviceOperation.GetRecordState, delegate()
        {
            if (_state.Recorder.Saving) { RejectRecorder(item, "Device is saving; wait until saving completes."); return; }
            bool config = item.Operation == DeviceOperation.SelectLayout || item.Operation == DeviceOperation.SelectSource
                || item.Operation == DeviceOperation.ClearWindow || item.Operation == DeviceOperation.RenameRecordChannel;
            if (config && _state.Record.Recording) { RejectRecorder(item, "Stop recording before changing channel configuration."); return; }
            QueueRecorderRead(item, DeviceOperation.GetRecordChannels, delegate()
            {
                bool recording = false;
                // Scans the refreshed channel list, because the overall Record.Recording flag
                // alone may not show a single channel recording.
                foreach (JsonValue c in _state.Recorder.Channels.ArrayValue)
                    if (CubeR1Adapter.Bit(c.Get("isRecording"))) recording = true;
                if (config && recording) { RejectRecorder(item, "A channel is recording; stop it before changing configuration."); return; }
                if (item.Operation != DeviceOperation.SelectLayout && item.Operation != DeviceOperation.StartRecord)
                {
                    // A missing "position" becomes -1 and is looked up like any other position.
                    int requested = item.Arguments.Get("position").AsInt(-1);
                    JsonValue channel = CubeR1Adapter.Channel(_state.Recorder.Channels, requested);
                    if (channel.Kind == JsonKind.Null) { RejectRecorder(item, "Channel does not exist in the current layout.", CanonicalError.InvalidParameter); return; }
                    if (item.Operation == DeviceOperation.StartChannelRecord && string.IsNullOrEmpty(channel.Get("stream_id").AsString("")))
                    { RejectRecorder(item, "Assign a source before starting this channel.", CanonicalError.InvalidParameter); return; }
                }
                if (item.Operation == DeviceOperation.StartRecord)
                {
                    bool assigned = false;
                    foreach (JsonValue c in _state.Recorder.Channels.ArrayValue)
                        if (!string.IsNullOrEmpty(c.Get("stream_id").AsString(""))) assigned = true;
                    if (!assigned) { RejectRecorder(item, "Assign at least one source before starting recording.", CanonicalError.InvalidParameter); return; }
                }
                _queue.Insert(0, item);
            });
        });
        return true;
    }

    /// <summary>
    /// Inserts a High read at the head. On success next runs against _state, which the read's Apply
    /// has just refreshed; on failure the read's result is passed to the owner's callback.
    /// </summary>
    private void QueueRecorderRead(QueuedOperation owner, DeviceOperation read, System.Action next)
    {
        _queue.Insert(0, new QueuedOperation
        {
            Operation = read, Arguments = JsonValue.Object(), Priority = QueuePriority.High, Sequence = ++_sequence,
            Callback = delegate(DeviceOperation ignored, AdapterResult r)
            { if (r.Success) next(); else if (owner.Callback != null) owner.Callback(owner.Operation, r); }
        });
        ProcessNext();
    }

    private void RejectRecorder(QueuedOperation item, string message, CanonicalError error)
    {
        if (item.Callback != null) item.Callback(item.Operation, Failure(error, message));
    }
    /// <summary>
    /// Rejections without a specific error are reported as DeviceBusy.
    /// </summary>
    private void RejectRecorder(QueuedOperation item, string message) { RejectRecorder(item, message, CanonicalError.DeviceBusy); }

    /// <summary>
    /// Holds the queue for 500 ms by marking a request active, so no other work slips in between a
    /// write and its delayed readback. The original item is kept as in flight so Disconnect during
    /// the wait fails it. When the timer fires, the readback is inserted at the head and
    /// dispatched.
    /// </summary>
    private void RetryVerification(QueuedOperation original, DeviceOperation read,
        OperationCompletedHandler callback)
    {
        int generation = _connectionGeneration;
        _requestActive = true;
        _inFlight = original;
        _clock.Schedule(500, delegate()
        {
            lock (_sync)
            {
                if (_disposed || !_connectRequested || generation != _connectionGeneration) return;
                _requestActive = false;
                _inFlight = null;
                _queue.Insert(0, new QueuedOperation
                {
                    Operation = read, Arguments = original.Arguments, Priority = QueuePriority.High,
                    Sequence = ++_sequence, Callback = callback
                });
                ProcessNext();
            }
        });
    }
}

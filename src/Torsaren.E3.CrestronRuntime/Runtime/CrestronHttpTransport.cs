/*
 * Sends REST calls to a configured base URL through the platform's HTTP or HTTPS client and, on
 * request, keeps a WebSocket event stream open to the same host. Configure must run before Send or
 * StartRealtime: it normalizes the endpoint, picks the scheme and builds exactly one of the two
 * clients. Each Send reports through its callback, and never more than once, whether the request
 * completes, fails to dispatch or throws. The nested socket client reconnects by itself after any
 * failure and pushes complete text messages and up/down status through the supplied handlers. One
 * lock guards configuration, the clients and the socket reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Net.Http;
using Crestron.SimplSharp.Net.Https;
using Torsaren.E3.Crestron.Core;
using CrestronWebSocketClient = Crestron.SimplSharp.CrestronWebSocketClient;
using HttpRequestType = Crestron.SimplSharp.Net.Http.RequestType;
using HttpsRequestType = Crestron.SimplSharp.Net.Https.RequestType;
using UrlParser = Crestron.SimplSharp.Net.Http.UrlParser;

namespace Torsaren.E3.Crestron.Runtime
{
    /// <summary>Asynchronous HTTP(S) client for external Torsaren E3 APIs.</summary>
    public sealed class CrestronHttpTransport : ITransport, IDisposable, IRealtimeTransport
    {
        /// <summary>
        /// Guards _baseUrl, the scheme flags, both clients, _codecSocket and _disposed; every
        /// public method takes it before reading or replacing them.
        /// </summary>
        private readonly object _sync = new object();
        /// <summary>
        /// Non-null only between StartRealtime and StopRealtime; Configure, Abort and Dispose all
        /// call StopRealtime, so they clear it too.
        /// </summary>
        private CodecSocketClient _codecSocket;
        /// <summary>
        /// Configure stores a scheme-qualified URL with no trailing slash, so Join can append a
        /// path that starts with one.
        /// </summary>
        private string _baseUrl;
        private bool _useHttps;
        private bool _allowSelfSigned;
        private bool _disposed;
        /// <summary>
        /// Only one of _http and _https exists at a time, matching _useHttps; Configure disposes
        /// both before building the one it needs.
        /// </summary>
        private HttpClient _http;
        private HttpsClient _https;

        public void StartRealtime(RealtimeMessageHandler message, RealtimeStatusHandler status)
        {
            CodecSocketClient client;
            lock (_sync)
            {
                ThrowIfDisposed();
                // A second call while a stream is running is ignored, and the handlers passed to
                // it are dropped; call StopRealtime first to change them.
                if (_codecSocket != null) return;
                client = new CodecSocketClient(new UriBuilder(_baseUrl) { Scheme = _useHttps ? "wss" : "ws", Path = "/api_event/codec/websocket/ws", Query = string.Empty, Fragment = string.Empty }.Uri.AbsoluteUri, _useHttps, _allowSelfSigned, message, status);
                _codecSocket = client;
            }
            // Started outside the lock, so the status handler, which Start can call directly on
            // failure, never runs while _sync is held.
            client.Start();
        }

        public void StopRealtime()
        {
            CodecSocketClient client;
            lock (_sync)
            {
                // Swaps the reference out under the lock and disposes outside it, so a concurrent
                // StartRealtime sees null and can start a fresh client.
                client = _codecSocket;
                _codecSocket = null;
            }
            if (client != null)
                client.Dispose();
        }

        public void Configure(string endpoint, bool useHttps, bool allowSelfSigned)
        {
            if (string.IsNullOrEmpty(endpoint))
                throw new ArgumentException("Endpoint is required.");
            // A running stream targets the old host, so it is stopped; callers must call
            // StartRealtime again after reconfiguring.
            StopRealtime();
            string resolved = endpoint.Trim().TrimEnd('/');
            if (resolved.IndexOf("://", StringComparison.Ordinal) < 0)
                resolved = (useHttps ? "https://" : "http://") + resolved;
            if (useHttps && resolved.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                resolved = "https://" + resolved.Substring(7);

            lock (_sync)
            {
                ThrowIfDisposed();
                _baseUrl = resolved;
                _useHttps = useHttps || resolved.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                _allowSelfSigned = allowSelfSigned;
                // Aborts and disposes the previous client, so requests still pending on it are cut
                // off by reconfiguring.
                DisposeClients();
                if (_useHttps)
                {
                    _https = new HttpsClient();
                    _https.TimeoutEnabled = true;
                    _https.Timeout = 10;
                    _https.KeepAlive = true;
                    // Redirects are not followed automatically.
                    _https.AllowAutoRedirect = false;
                    // Allowing self-signed certificates turns off both the certificate chain check
                    // and the host-name check, not just one.
                    _https.PeerVerification = !_allowSelfSigned;
                    _https.HostVerification = !_allowSelfSigned;
                }
                else
                {
                    _http = new HttpClient();
                    _http.TimeoutEnabled = true;
                    _http.Timeout = 10;
                    _http.KeepAlive = true;
                    _http.AllowAutoRedirect = false;
                }
            }
        }

        public void Send(ApiRequest request, TransportCallback callback)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (callback == null) throw new ArgumentNullException("callback");
            // The whole dispatch runs under _sync, so Configure or Dispose cannot swap or dispose
            // the client between the configuration check and DispatchAsync.
            lock (_sync)
            {
                ThrowIfDisposed();
                // Wraps the caller's callback so the completion delegate, the dispatch-failure
                // path and the exception path can all report, yet the caller hears only the first.
                Completion completion = new Completion(callback);
                try
                {
                    // Sending before Configure does not throw to the caller; it arrives as an
                    // error response through the callback.
                    if (string.IsNullOrEmpty(_baseUrl))
                        throw new InvalidOperationException("Transport is not configured.");
                    if (_useHttps)
                        SendHttps(request, completion.Complete);
                    else
                        SendHttp(request, completion.Complete);
                }
                catch (Exception exception)
                {
                    completion.Complete(ExceptionResponse(exception));
                }
            }
        }

        /// <summary>
        /// Builds a platform request from ApiRequest, dispatches it without blocking and maps the
        /// outcome into a TransportResponse passed to callback.
        /// </summary>
        private void SendHttp(ApiRequest source, TransportCallback callback)
        {
            HttpClientRequest request = new HttpClientRequest();
            request.Url = new UrlParser(Join(source.Path));
            request.RequestType = ParseHttpMethod(source.Method);
            request.KeepAlive = true;
            // Empty bodies and content types are left unset rather than sent as empty values.
            if (!string.IsNullOrEmpty(source.Body))
                request.ContentString = source.Body;
            if (!string.IsNullOrEmpty(source.ContentType))
                request.Header.ContentType = source.ContentType;
            foreach (KeyValuePair<string, string> header in source.Headers)
                request.Header.SetHeaderValue(header.Key, header.Value);
            // The delegate treats a null response like any other failure and always ends by
            // calling callback once.
            HttpClient.DISPATCHASYNC_ERROR schedule = _http.DispatchAsync(request, delegate(HttpClientResponse response, HTTP_CALLBACK_ERROR error)
            {
                TransportResponse mapped = new TransportResponse();
                try
                {
                    if (response != null)
                    {
                        mapped.StatusCode = response.Code;
                        mapped.Body = response.ContentString;
                    }
                    // Failure means no response, status code 0 or any error other than COMPLETED;
                    // a completed 404 or 500 keeps its code and body with no ErrorMessage, leaving
                    // status handling to the caller.
                    if (response == null || mapped.StatusCode == 0 || error != HTTP_CALLBACK_ERROR.COMPLETED)
                    {
                        // ErrorMessage carries the error enum's name, capped by SafeError, and
                        // TimedOut is set only if that name contains "timeout" in any case.
                        mapped.ErrorMessage = SafeError(error.ToString());
                        mapped.TimedOut = ContainsTimeout(mapped.ErrorMessage);
                    }
                }
                catch (Exception exception)
                {
                    mapped = ExceptionResponse(exception);
                }
                finally
                {
                    // The response is disposed even when reading ContentString throws, and before
                    // callback runs.
                    if (response != null) response.Dispose();
                }
                callback(mapped);
            });
            // Any result other than PENDING is reported here with the result's name; if the
            // delegate also reports, Completion drops the later call.
            if (schedule != HttpClient.DISPATCHASYNC_ERROR.PENDING)
            {
                callback(new TransportResponse { ErrorMessage = "HTTP dispatch failed: " + schedule.ToString() });
            }
        }

        /// <summary>
        /// Same request building, failure mapping and dispatch-failure path as SendHttp, using the
        /// HTTPS client and its types.
        /// </summary>
        private void SendHttps(ApiRequest source, TransportCallback callback)
        {
            HttpsClientRequest request = new HttpsClientRequest();
            request.Url = new UrlParser(Join(source.Path));
            request.RequestType = ParseHttpsMethod(source.Method);
            request.KeepAlive = true;
            if (!string.IsNullOrEmpty(source.Body))
                request.ContentString = source.Body;
            if (!string.IsNullOrEmpty(source.ContentType))
                request.Header.ContentType = source.ContentType;
            foreach (KeyValuePair<string, string> header in source.Headers)
                request.Header.SetHeaderValue(header.Key, header.Value);
            HttpsClient.DISPATCHASYNC_ERROR schedule = _https.DispatchAsync(request, delegate(HttpsClientResponse response, HTTPS_CALLBACK_ERROR error)
            {
                TransportResponse mapped = new TransportResponse();
                try
                {
                    if (response != null)
                    {
                        mapped.StatusCode = response.Code;
                        mapped.Body = response.ContentString;
                    }
                    if (response == null || mapped.StatusCode == 0 || error != HTTPS_CALLBACK_ERROR.COMPLETED)
                    {
                        mapped.ErrorMessage = SafeError(error.ToString());
                        mapped.TimedOut = ContainsTimeout(mapped.ErrorMessage);
                    }
                }
                catch (Exception exception) { mapped = ExceptionResponse(exception); }
                callback(mapped);
            });
            if (schedule != HttpsClient.DISPATCHASYNC_ERROR.PENDING)
            {
                callback(new TransportResponse { ErrorMessage = "HTTPS dispatch failed: " + schedule.ToString() });
            }
        }

        /// <summary>
        /// Only the exception's type name is kept, not its message; e.g. AuthenticationException
        /// sets TlsFailure, and any name containing Timeout sets TimedOut.
        /// </summary>
        private static TransportResponse ExceptionResponse(Exception exception)
        {
            string name = exception.GetType().Name;
            return new TransportResponse
            {
                ErrorMessage = "Crestron transport failed: " + name,
                TimedOut = ContainsTimeout(name),
                TlsFailure = name.IndexOf("Certificate", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Authentication", StringComparison.OrdinalIgnoreCase) >= 0
            };
        }

        /// <summary>
        /// Matching ignores case; null means GET, and any other verb such as HEAD or OPTIONS also
        /// falls back to GET.
        /// </summary>
        private static HttpRequestType ParseHttpMethod(string method)
        {
            string value = (method ?? "GET").ToUpperInvariant();
            if (value == "POST") return HttpRequestType.Post;
            if (value == "PUT") return HttpRequestType.Put;
            if (value == "DELETE") return HttpRequestType.Delete;
            if (value == "PATCH") return HttpRequestType.Patch;
            return HttpRequestType.Get;
        }

        private static HttpsRequestType ParseHttpsMethod(string method)
        {
            string value = (method ?? "GET").ToUpperInvariant();
            if (value == "POST") return HttpsRequestType.Post;
            if (value == "PUT") return HttpsRequestType.Put;
            if (value == "DELETE") return HttpsRequestType.Delete;
            if (value == "PATCH") return HttpsRequestType.Patch;
            return HttpsRequestType.Get;
        }

        /// <summary>
        /// Owns one WebSocket connection at a time and reconnects until disposed: every failure
        /// drops the current socket, reports down and schedules Start ten seconds later. Each
        /// callback captures its own socket and checks Current, so events from a retired socket are
        /// ignored.
        /// </summary>
        private sealed class CodecSocketClient : IDisposable
        {
            /// <summary>
            /// Guards _socket, _timer, _stopped and _incoming, which socket callbacks and timer
            /// threads touch concurrently.
            /// </summary>
            private readonly object _gate = new object();
            private readonly string _url;
            private readonly bool _ssl;
            private readonly bool _allowSelfSigned;
            private readonly RealtimeMessageHandler _message;
            private readonly RealtimeStatusHandler _status;
            private CrestronWebSocketClient.WebSocketClient _socket;
            /// <summary>
            /// A single timer slot, reused for the retry delay, the 15-second connect watchdog and
            /// the 30-second heartbeat; each new use disposes the previous timer.
            /// </summary>
            private Timer _timer;
            /// <summary>
            /// Set only by Dispose and never cleared; after that every callback, timer and retry
            /// does nothing.
            /// </summary>
            private bool _stopped;
            /// <summary>
            /// Holds the UTF-8 bytes of one text message across continuation frames until they form
            /// text that TryNormalize accepts.
            /// </summary>
            private readonly MemoryStream _incoming = new MemoryStream();

            public CodecSocketClient(string url, bool ssl, bool allowSelfSigned, RealtimeMessageHandler message, RealtimeStatusHandler status)
            {
                _url = url; _ssl = ssl; _allowSelfSigned = allowSelfSigned; _message = message; _status = status;
            }

            /// <summary>
            /// If StartAttempt throws after storing a socket, Fail retires it and schedules the
            /// retry; if no socket was stored, the retry timer is armed here and down status
            /// reported directly.
            /// </summary>
            public void Start() { try { StartAttempt(); } catch { CrestronWebSocketClient.WebSocketClient active; lock (_gate) { if (_stopped) return; active = _socket; if (active == null) { if (_timer != null) _timer.Dispose(); _timer = new Timer(delegate { Start(); }, null, 10000, Timeout.Infinite); } } if (active != null) Fail(active); else _status(false, "Codec WebSocket unavailable"); } }

            private void StartAttempt()
            {
                CrestronWebSocketClient.WebSocketClient socket;
                lock (_gate)
                {
                    // Returns quietly if disposed or a socket is already live, so an overlapping
                    // retry does not open a second connection.
                    if (_stopped || _socket != null) return;
                    socket = new CrestronWebSocketClient.WebSocketClient
                    {
                        URL = _url, SSL = _ssl, VerifyServerCertificate = !_allowSelfSigned, KeepAlive = false
                    };
                    _socket = socket;
                    // A new connection starts with an empty buffer, so no fragment of the previous
                    // stream is joined to the next.
                    _incoming.SetLength(0);
                }
                // All handlers are attached before ConnectAsync is called below, so no event can
                // arrive without one.
                socket.ConnectionCallBack = delegate(CrestronWebSocketClient.WebSocketClient.WEBSOCKET_RESULT_CODES error)
                {
                    if (!Current(socket)) return 0;
                    if (error != CrestronWebSocketClient.WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS) { Fail(socket); return 0; }
                    _status(true, "Codec WebSocket connected");
                    // The heartbeat timer replaces the connect watchdog, then the first receive is
                    // posted and one heartbeat sent at once.
                    ArmHeartbeat(socket);
                    Receive(socket);
                    Heartbeat(socket);
                    return 0;
                };
                socket.ReceiveCallBack = delegate(byte[] data, uint length, CrestronWebSocketClient.WebSocketClient.WEBSOCKET_PACKET_TYPES opcode, CrestronWebSocketClient.WebSocketClient.WEBSOCKET_RESULT_CODES error)
                {
                    if (!Current(socket)) return 0;
                    // Any receive error or a close frame counts as a failure and triggers the
                    // reconnect path.
                    if (error != CrestronWebSocketClient.WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS || opcode == CrestronWebSocketClient.WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CLOSE)
                    { Fail(socket); return 0; }
                    string message = null;
                    if (opcode == CrestronWebSocketClient.WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__TEXT_FRAME || opcode == CrestronWebSocketClient.WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CONTINUATION)
                    {
                        lock (_gate)
                        {
                            if (_socket != socket || _stopped) return 0;
                            // A new text frame discards any unfinished earlier message;
                            // continuation frames append to it.
                            if (opcode == CrestronWebSocketClient.WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__TEXT_FRAME) _incoming.SetLength(0);
                            // The frame is dropped and the buffer cleared if data is null, length
                            // exceeds the array, or the total would pass 262144 bytes.
                            if (data != null && length <= (uint)data.Length && _incoming.Length + length <= 262144)
                            {
                                _incoming.Write(data, 0, (int)length);
                                // The whole buffer is decoded after every frame, so a message is
                                // emitted as soon as its bytes are accepted, whether or not more
                                // frames follow.
                                string buffered = Encoding.UTF8.GetString(_incoming.ToArray());
                                JsonValue probe;
                                if (RealtimeCodecProjection.TryNormalize(buffered, 0, out probe))
                                {
                                    message = buffered;
                                    _incoming.SetLength(0);
                                }
                            }
                            else _incoming.SetLength(0);
                        }
                    }
                    else if (opcode == CrestronWebSocketClient.WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__PING)
                    { try { socket.SendAsync(data, length, CrestronWebSocketClient.WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__PONG); } catch { Fail(socket); } }
                    // The message handler runs outside _gate, so a slow handler does not hold up
                    // other callbacks waiting on the lock.
                    if (message != null && Current(socket)) _message(message);
                    // The next receive is posted after every handled frame, including pings; after
                    // Fail, Current is false and this does nothing.
                    Receive(socket);
                    return 0;
                };
                socket.SendCallBack = delegate(CrestronWebSocketClient.WebSocketClient.WEBSOCKET_RESULT_CODES error)
                { if (error != CrestronWebSocketClient.WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS) Fail(socket); return 0; };
                lock (_gate)
                {
                    if (_stopped || _socket != socket) return;
                    if (_timer != null) _timer.Dispose();
                    // Connect watchdog: if the socket is still not connected 15 seconds later, it
                    // is failed and a retry scheduled.
                    _timer = new Timer(delegate { if (Current(socket) && !socket.Connected) Fail(socket); }, null, 15000u, Timeout.Infinite);
                }
                // ConnectAsync counts as started when it returns success or pending; any other
                // code or an exception fails the socket.
                try { if (Current(socket) && !Accepted(socket.ConnectAsync())) Fail(socket); } catch { Fail(socket); }
            }

            private void Receive(CrestronWebSocketClient.WebSocketClient socket)
            { if (!Current(socket)) return; try { if (!Accepted(socket.ReceiveAsync())) Fail(socket); } catch { Fail(socket); } }
            /// <summary>
            /// Calls Heartbeat every 30 seconds until the timer slot is reused or cleared.
            /// </summary>
            private void ArmHeartbeat(CrestronWebSocketClient.WebSocketClient socket)
            { lock (_gate) { if (_stopped || _socket != socket) return; if (_timer != null) _timer.Dispose(); _timer = new Timer(delegate { Heartbeat(socket); }, null, 30000u, 30000u); } }
            /// <summary>
            /// Sends a small JSON text frame; a refused send or an exception fails the socket.
            /// </summary>
            private void Heartbeat(CrestronWebSocketClient.WebSocketClient socket)
            { if (!Current(socket)) return; byte[] ping = Encoding.UTF8.GetBytes("{\"heartbeat\":true}"); try { if (!Accepted(socket.SendAsync(ping, (uint)ping.Length, CrestronWebSocketClient.WebSocketClient.WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__TEXT_FRAME))) Fail(socket); } catch { Fail(socket); } }

            /// <summary>
            /// Only the current socket's first failure acts; stale or repeated calls return, so one
            /// outage yields one status report and one retry timer.
            /// </summary>
            private void Fail(CrestronWebSocketClient.WebSocketClient socket)
            {
                lock (_gate)
                {
                    if (_stopped || _socket != socket) return;
                    _socket = null;
                    _incoming.SetLength(0);
                    if (_timer != null) _timer.Dispose();
                    _timer = new Timer(delegate { Start(); }, null, 10000u, Timeout.Infinite);
                }
                Retire(socket);
                _status(false, "Codec WebSocket unavailable");
            }
            private bool Current(CrestronWebSocketClient.WebSocketClient socket) { lock (_gate) return !_stopped && _socket == socket; }
            private static bool Accepted(CrestronWebSocketClient.WebSocketClient.WEBSOCKET_RESULT_CODES code) { return code == CrestronWebSocketClient.WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS || code == CrestronWebSocketClient.WebSocketClient.WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_PENDING; }
            /// <summary>
            /// Disposal is queued to the thread pool, so a socket is never disposed on the thread
            /// running its own callback, and any exception is discarded.
            /// </summary>
            private static void Retire(CrestronWebSocketClient.WebSocketClient socket) { ThreadPool.QueueUserWorkItem(delegate { try { socket.Dispose(); } catch { } }); }
            /// <summary>
            /// Stops for good: pending timers and later Start calls find _stopped set and do
            /// nothing.
            /// </summary>
            public void Dispose()
            {
                CrestronWebSocketClient.WebSocketClient socket;
                lock (_gate) { _stopped = true; socket = _socket; _socket = null; if (_timer != null) _timer.Dispose(); _timer = null; _incoming.SetLength(0); }
                if (socket != null) Retire(socket);
            }
        }

        /// <summary>
        /// Cancels pending requests and stops the stream but keeps the clients, so Send still works
        /// afterwards without another Configure.
        /// </summary>
        public void Abort()
        {
            StopRealtime();
            lock (_sync)
            {
                if (_disposed) return;
                if (_http != null) _http.Abort();
                if (_https != null) _https.Abort();
            }
        }

        /// <summary>
        /// Repeat calls do nothing further: StopRealtime finds no client and _disposed returns
        /// early.
        /// </summary>
        public void Dispose()
        {
            StopRealtime();
            lock (_sync)
            {
                if (_disposed) return;
                _disposed = true;
                DisposeClients();
            }
        }

        /// <summary>
        /// Callers must hold _sync; Configure and Dispose both call it inside the lock.
        /// </summary>
        private void DisposeClients()
        {
            if (_http != null) { _http.Abort(); _http.Dispose(); _http = null; }
            if (_https != null) { _https.Abort(); _https.Dispose(); _https = null; }
        }

        /// <summary>
        /// Adds one slash only when path lacks it: "status" and "/status" both give base/status,
        /// and null gives base/.
        /// </summary>
        private string Join(string path)
        {
            return _baseUrl + (path != null && path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + (path ?? string.Empty));
        }

        private static bool ContainsTimeout(string value)
        { return !string.IsNullOrEmpty(value) && value.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// Null or empty input becomes a generic message; longer text is cut to its first 256
        /// characters.
        /// </summary>
        private static string SafeError(string value)
        {
            if (string.IsNullOrEmpty(value)) return "Transport error.";
            return value.Length <= 256 ? value : value.Substring(0, 256);
        }

        private void ThrowIfDisposed()
        { if (_disposed) throw new ObjectDisposedException("CrestronHttpTransport"); }

        /// <summary>
        /// Interlocked.Exchange lets only the first Complete call, from any thread, reach the
        /// callback; later calls are ignored.
        /// </summary>
        private sealed class Completion
        {
            private readonly TransportCallback _callback;
            private int _completed;
            public Completion(TransportCallback callback) { _callback = callback; }
            public void Complete(TransportResponse response)
            {
                if (System.Threading.Interlocked.Exchange(ref _completed, 1) == 0)
                    _callback(response);
            }
        }
    }
}

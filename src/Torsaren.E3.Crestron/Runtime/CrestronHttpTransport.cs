/*
 * Normalizes a configured endpoint into a base URL and stores it with its HTTPS and self-signed
 * flags, under one lock that Send and Dispose also take. Configure may run again at any time and
 * replaces all stored values. No request leaves the process: Send answers through the callback,
 * and realtime start reports its status straight away.
 */
using System;
using Torsaren.E3.Crestron.Core;

namespace Torsaren.E3.Crestron.Runtime
{
    /// <summary>
    /// Configures an endpoint, but Send always answers with an error and realtime is always
    /// reported as inactive.
    /// </summary>
    public sealed class CrestronHttpTransport : ITransport, IDisposable, IRealtimeTransport
    {
        /// <summary>
        /// Guards the URL, the flags and the disposed state, so Configure, Send and Dispose see
        /// them consistently.
        /// </summary>
        private readonly object _sync = new object();
        private string _baseUrl;
        private bool _useHttps;
        private bool _allowSelfSigned;
        private bool _disposed;

        public void StartRealtime(RealtimeMessageHandler message, RealtimeStatusHandler status)
        {
            // Reports inactive at once on the caller's thread; the message handler is never
            // called.
            status(false, "HTTP polling");
        }

        /// <summary>
        /// Holds nothing to stop, so Configure, Abort and Dispose can call it at any time and
        /// repeatedly.
        /// </summary>
        public void StopRealtime()
        {
        }

        public void Configure(string endpoint, bool useHttps, bool allowSelfSigned)
        {
            if (string.IsNullOrEmpty(endpoint))
            {
                throw new ArgumentException("Endpoint is required.");
            }

            StopRealtime();
            string baseUrl = endpoint.Trim().TrimEnd('/');
            if (baseUrl.IndexOf("://", StringComparison.Ordinal) < 0)
            {
                baseUrl = (useHttps ? "https://" : "http://") + baseUrl;
            }

            if (useHttps && baseUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                baseUrl = "https://" + baseUrl.Substring(7);
            }

            // The URL is built outside the lock; only the disposal check and the assignments need
            // it.
            lock (_sync)
            {
                ThrowIfDisposed();
                _baseUrl = baseUrl;
                // An endpoint already written as https sets the flag even when useHttps is false.
                _useHttps = useHttps || baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                _allowSelfSigned = allowSelfSigned;
            }
        }

        public void Send(ApiRequest request, TransportCallback callback)
        {
            if (request == null) throw new ArgumentNullException("request");
            if (callback == null) throw new ArgumentNullException("callback");

            lock (_sync)
            {
                ThrowIfDisposed();
                // The callback runs synchronously while _sync is held; StatusCode 0 is not an HTTP
                // status.
                callback(new TransportResponse
                {
                    ErrorMessage = "Crestron transport requires an official CRESTRON build.",
                    StatusCode = 0
                });
            }
        }

        public void Abort()
        {
            StopRealtime();
        }

        public void Dispose()
        {
            StopRealtime();
            lock (_sync)
            {
                // A second Dispose is a no-op; afterwards Configure and Send throw
                // ObjectDisposedException.
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
            }
        }

        private string Join(string path)
        {
            // Example: "status" and "/status" both give base + "/status"; null gives base + "/".
            return _baseUrl + (path != null && path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + (path ?? string.Empty));
        }

        /// <summary>
        /// The match ignores case, so "Request TIMEOUT" counts; null or empty gives false.
        /// </summary>
        private static bool ContainsTimeout(string value)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string SafeError(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "Transport error.";
            }

            // Keeps at most 256 characters; longer text is cut, not marked as cut.
            return value.Length <= 256 ? value : value.Substring(0, 256);
        }

        /// <summary>
        /// Every caller holds _sync, so this read is ordered with the write in Dispose.
        /// </summary>
        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("CrestronHttpTransport");
            }
        }
    }
}

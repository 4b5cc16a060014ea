// Stands in for the request engine behind the SIMPL# SDK's HttpClient (Crestron.SimplSharp.Net.Http)
// and HttpsClient (Crestron.SimplSharp.Net.Https): the settings and the request members both share.
// The work is done on System.Net.Http.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.Net
{
    /// <summary>Content-Type and the other headers of a request, sent exactly as given.</summary>
    public sealed class RequestHeaders
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string ContentType { get; set; }
        public void SetHeaderValue(string name, string value) { Values[name] = value; }
    }

    public abstract class ClientRequest
    {
        public Http.UrlParser Url { get; set; }
        public bool KeepAlive { get; set; } = true;
        public string ContentString { get; set; }
        public RequestHeaders Header { get; } = new RequestHeaders();
        internal abstract string Method { get; }
    }

    /// <summary>
    /// Runs each dispatched request on a System.Net.Http client made at the first dispatch with the
    /// settings then in force, and reports how it ended: Completed, TimedOut, Aborted or Failed.
    /// </summary>
    public abstract class DispatchClient : IDisposable
    {
        public enum DISPATCHASYNC_ERROR { PENDING, DISPOSED }
        internal const int Completed = 0, TimedOut = 1, Aborted = 2, Failed = 3;
        private readonly object _gate = new object();
        private HttpClient _client;
        private CancellationTokenSource _abort = new CancellationTokenSource();
        private bool _disposed;
        internal bool Peer = true, Host = true;

        public bool TimeoutEnabled { get; set; }
        /// <summary>Seconds a request may take while TimeoutEnabled.</summary>
        public int Timeout { get; set; } = 60;
        public bool KeepAlive { get; set; } = true;
        public bool AllowAutoRedirect { get; set; } = true;

        internal DISPATCHASYNC_ERROR Dispatch(ClientRequest request, Action<int, string, int> done)
        {
            HttpClient client;
            CancellationTokenSource abort;
            lock (_gate)
            {
                if (_disposed) return DISPATCHASYNC_ERROR.DISPOSED;
                if (_client == null) _client = Create();
                client = _client;
                abort = _abort;
            }
            int seconds = TimeoutEnabled ? Timeout : 0;
            Task.Run(async () =>
            {
                int code = 0, outcome = Completed;
                string body = null;
                using (var limit = CancellationTokenSource.CreateLinkedTokenSource(abort.Token))
                {
                    if (seconds > 0) limit.CancelAfter(seconds * 1000);
                    try
                    {
                        using (var message = Build(request))
                        using (var response = await client.SendAsync(message, limit.Token).ConfigureAwait(false))
                        {
                            code = (int)response.StatusCode;
                            body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        }
                    }
                    catch { outcome = abort.IsCancellationRequested ? Aborted : limit.IsCancellationRequested ? TimedOut : Failed; }
                }
                // Off the thread that called Abort or Dispose, which may hold the caller's locks.
                await Task.Yield();
                done(code, body, outcome);
            });
            return DISPATCHASYNC_ERROR.PENDING;
        }

        private HttpRequestMessage Build(ClientRequest request)
        {
            var message = new HttpRequestMessage(new HttpMethod(request.Method.ToUpperInvariant()), request.Url.Uri);
            message.Headers.ConnectionClose = !(KeepAlive && request.KeepAlive);
            if (request.ContentString != null)
            {
                message.Content = new StringContent(request.ContentString);
                message.Content.Headers.Remove("Content-Type");
                if (request.Header.ContentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", request.Header.ContentType);
            }
            foreach (var header in request.Header.Values)
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            return message;
        }

        private HttpClient Create()
        {
            var handler = new HttpClientHandler { AllowAutoRedirect = AllowAutoRedirect, UseCookies = false };
            // Peer verification off accepts any certificate chain, host verification off any name.
            SslPolicyErrors ignored = (Peer ? SslPolicyErrors.None : SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNotAvailable)
                | (Host ? SslPolicyErrors.None : SslPolicyErrors.RemoteCertificateNameMismatch);
            if (ignored != SslPolicyErrors.None)
                handler.ServerCertificateCustomValidationCallback = (m, c, chain, errors) => (errors & ~ignored) == SslPolicyErrors.None;
            return new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        /// <summary>Ends every pending request; later dispatches go on as usual.</summary>
        public void Abort()
        {
            CancellationTokenSource old;
            lock (_gate) { old = _abort; _abort = new CancellationTokenSource(); }
            old.Cancel();
        }

        public void Dispose()
        {
            HttpClient client;
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
                client = _client;
                _client = null;
            }
            _abort.Cancel();
            if (client != null) client.Dispose();
        }
    }
}

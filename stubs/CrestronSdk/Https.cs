// Stands in for Crestron.SimplSharp.Net.Https of the SIMPL# SDK: HttpsClient (with peer and host
// verification), HttpsClientRequest, HttpsClientResponse, HTTPS_CALLBACK_ERROR and RequestType, as
// far as the processor build's CrestronHttpTransport uses them. Requests run on System.Net.Http
// (Dispatch.cs); the URL is a Crestron.SimplSharp.Net.Http.UrlParser.
using System;

namespace Crestron.SimplSharp.Net.Https
{
    public enum RequestType { Get, Post, Put, Delete, Patch }

    /// <summary>How a dispatched request ended; the name of a timeout says timeout.</summary>
    public enum HTTPS_CALLBACK_ERROR { COMPLETED, TIMEOUT, ABORTED, FAILED }

    public sealed class HttpsClientRequest : ClientRequest
    {
        public RequestType RequestType { get; set; }
        internal override string Method => RequestType.ToString();
    }

    public sealed class HttpsClientResponse
    {
        public int Code { get; internal set; }
        public string ContentString { get; internal set; }
    }

    public sealed class HttpsClient : DispatchClient
    {
        public bool PeerVerification { get => Peer; set => Peer = value; }
        public bool HostVerification { get => Host; set => Host = value; }

        /// <summary>Returns PENDING and later calls back once: a response when one came (else null) and how the request ended.</summary>
        public DISPATCHASYNC_ERROR DispatchAsync(HttpsClientRequest request, Action<HttpsClientResponse, HTTPS_CALLBACK_ERROR> callback)
        {
            return Dispatch(request, (code, body, outcome) =>
                callback(code == 0 ? null : new HttpsClientResponse { Code = code, ContentString = body }, (HTTPS_CALLBACK_ERROR)outcome));
        }
    }
}

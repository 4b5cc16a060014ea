// Stands in for Crestron.SimplSharp.Net.Http of the SIMPL# SDK: HttpClient, HttpClientRequest,
// HttpClientResponse, HTTP_CALLBACK_ERROR, RequestType and UrlParser, as far as the processor
// build's CrestronHttpTransport uses them. Requests run on System.Net.Http (Dispatch.cs).
using System;

namespace Crestron.SimplSharp.Net.Http
{
    public enum RequestType { Get, Post, Put, Delete, Patch }

    /// <summary>How a dispatched request ended; the name of a timeout says timeout.</summary>
    public enum HTTP_CALLBACK_ERROR { COMPLETED, TIMEOUT, ABORTED, FAILED }

    public sealed class UrlParser
    {
        public UrlParser(string url) { Uri = new Uri(url); }
        internal Uri Uri { get; }
    }

    public sealed class HttpClientRequest : ClientRequest
    {
        public RequestType RequestType { get; set; }
        internal override string Method => RequestType.ToString();
    }

    public sealed class HttpClientResponse : IDisposable
    {
        public int Code { get; internal set; }
        public string ContentString { get; internal set; }
        public void Dispose() { }
    }

    public sealed class HttpClient : DispatchClient
    {
        /// <summary>Returns PENDING and later calls back once: a response when one came (else null) and how the request ended.</summary>
        public DISPATCHASYNC_ERROR DispatchAsync(HttpClientRequest request, Action<HttpClientResponse, HTTP_CALLBACK_ERROR> callback)
        {
            return Dispatch(request, (code, body, outcome) =>
                callback(code == 0 ? null : new HttpClientResponse { Code = code, ContentString = body }, (HTTP_CALLBACK_ERROR)outcome));
        }
    }
}

// Stands in for Crestron.SimplSharp.CrestronWebSocketClient.WebSocketClient of the SIMPL# SDK, as far
// as the processor build's codec WebSocket client uses it: URL, SSL, certificate verification,
// keep-alive, the connect/receive/send calls that answer at once and report through their callbacks,
// and the result codes and frame types. The work is done on System.Net.WebSockets.ClientWebSocket,
// which answers a server's pings itself, so no PING reaches ReceiveCallBack and a PONG sent is not
// needed on the wire.
using System;
using System.Net.Security;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Crestron.SimplSharp.CrestronWebSocketClient
{
    public sealed class WebSocketClient : IDisposable
    {
        public enum WEBSOCKET_RESULT_CODES { WEBSOCKET_CLIENT_SUCCESS, WEBSOCKET_CLIENT_PENDING, WEBSOCKET_CLIENT_ERROR }
        public enum WEBSOCKET_PACKET_TYPES
        {
            LWS_WS_OPCODE_07__CONTINUATION = 0, LWS_WS_OPCODE_07__TEXT_FRAME = 1, LWS_WS_OPCODE_07__CLOSE = 8,
            LWS_WS_OPCODE_07__PING = 9, LWS_WS_OPCODE_07__PONG = 10
        }

        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly SemaphoreSlim _sending = new SemaphoreSlim(1);
        private readonly byte[] _buffer = new byte[65536];
        private bool _inMessage;

        public string URL { get; set; }
        public bool SSL { get; set; }
        public bool VerifyServerCertificate { get; set; } = true;
        public bool KeepAlive { get; set; } = true;
        public bool Connected => _socket.State == WebSocketState.Open;
        public Func<WEBSOCKET_RESULT_CODES, int> ConnectionCallBack { get; set; }
        /// <summary>Called with each frame's bytes, length and type, or with an error code when the socket failed.</summary>
        public Func<byte[], uint, WEBSOCKET_PACKET_TYPES, WEBSOCKET_RESULT_CODES, int> ReceiveCallBack { get; set; }
        public Func<WEBSOCKET_RESULT_CODES, int> SendCallBack { get; set; }

        public WEBSOCKET_RESULT_CODES ConnectAsync()
        {
            string url = SSL && URL.StartsWith("ws://", StringComparison.OrdinalIgnoreCase) ? "wss://" + URL.Substring(5) : URL;
            if (!KeepAlive) _socket.Options.KeepAliveInterval = TimeSpan.Zero;
            // The property exists at run time on .NET, though not in the netstandard2.0 surface.
            if (!VerifyServerCertificate)
                _socket.Options.GetType().GetProperty("RemoteCertificateValidationCallback")?
                    .SetValue(_socket.Options, new RemoteCertificateValidationCallback((s, c, chain, errors) => true));
            Later(() => _socket.ConnectAsync(new Uri(url), _stop.Token), ConnectionCallBack);
            return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_PENDING;
        }

        /// <summary>Receives one frame (a part of a message larger than the buffer counts as one).</summary>
        public WEBSOCKET_RESULT_CODES ReceiveAsync()
        {
            if (!Connected) return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_ERROR;
            Task.Run(async () =>
            {
                WebSocketReceiveResult result = null;
                try { result = await _socket.ReceiveAsync(new ArraySegment<byte>(_buffer), _stop.Token).ConfigureAwait(false); } catch { }
                var callback = ReceiveCallBack;
                if (callback == null) return;
                if (result == null) { callback(null, 0, WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CLOSE, WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_ERROR); return; }
                var type = result.MessageType == WebSocketMessageType.Close ? WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CLOSE
                    : _inMessage ? WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__CONTINUATION : WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__TEXT_FRAME;
                _inMessage = result.MessageType != WebSocketMessageType.Close && !result.EndOfMessage;
                callback(_buffer, (uint)result.Count, type, WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS);
            });
            return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_PENDING;
        }

        /// <summary>Sends the bytes as one text message; a PONG is already answered by ClientWebSocket.</summary>
        public WEBSOCKET_RESULT_CODES SendAsync(byte[] data, uint length, WEBSOCKET_PACKET_TYPES type)
        {
            if (!Connected) return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_ERROR;
            if (type == WEBSOCKET_PACKET_TYPES.LWS_WS_OPCODE_07__PONG) return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS;
            var segment = new ArraySegment<byte>(data, 0, (int)length);
            Later(async () =>
            {
                await _sending.WaitAsync(_stop.Token).ConfigureAwait(false);
                try { await _socket.SendAsync(segment, WebSocketMessageType.Text, true, _stop.Token).ConfigureAwait(false); }
                finally { _sending.Release(); }
            }, SendCallBack);
            return WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_PENDING;
        }

        private static void Later(Func<Task> work, Func<WEBSOCKET_RESULT_CODES, int> callback)
        {
            Task.Run(async () =>
            {
                var code = WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_SUCCESS;
                try { await work().ConfigureAwait(false); } catch { code = WEBSOCKET_RESULT_CODES.WEBSOCKET_CLIENT_ERROR; }
                callback?.Invoke(code);
            });
        }

        public void Dispose()
        {
            _stop.Cancel();
            _socket.Abort();
            _socket.Dispose();
        }
    }
}

/*
 * Wraps one ClientWebSocket behind the connection interface with blocking calls. Open waits for
 * the handshake and then starts a background receive loop, and each Send waits until its frame has
 * gone out. The loop joins fragments into whole messages, raises Message for complete text
 * messages, answers a server's close and raises Closed, and turns any exception into Error; the
 * loop ends after Closed or Error. Events are raised on the loop's thread, not the caller's. A
 * ClientWebSocket can connect only once, so one instance serves one connection.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AppWriter.WebSockets.EventArgs;

namespace AppWriter.WebSockets
{
    /// <summary>
    /// WebSocket client: Open connects and starts reading; each text message raises Message, a
    /// failure raises Error and the end of the connection raises Closed.
    /// </summary>
    public class DefaultWebSocketConnection : IWebSocketConnection
    {
        private ClientWebSocket _socket = new ClientWebSocket();
        private Uri _uri;

        public bool IsOpen { get { return _socket.State == WebSocketState.Open; } }

        public event EventHandler<MessageEventArgs> Message;
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<ClosedEventArgs> Closed;

        public DefaultWebSocketConnection(string url)
        {
            _uri = new Uri(url);
        }

        public void Open()
        {
            _socket.ConnectAsync(_uri, CancellationToken.None).GetAwaiter().GetResult();
            // Started only after the connect has returned, because receiving on an unopened socket
            // throws. The task is not awaited, so its failures reach callers only through Error.
            Task.Run(Receive);
        }

        public void Send(string message)
        {
            var buffer = Encoding.UTF8.GetBytes(message);
            // true sends the whole text as one complete message.
            _socket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        public void Send(byte[] buffer, int offset, int count)
        {
            _socket.SendAsync(new ArraySegment<byte>(buffer, offset, count), WebSocketMessageType.Binary, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Starts the closing handshake; Closed follows when the server answers it.
        /// </summary>
        public void Close()
        {
            // Skipped unless the socket is Open, so a repeated call, or a call after the
            // connection ended, does nothing.
            if (IsOpen)
                _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
        }

        private async Task Receive()
        {
            // Fragments of up to 8192 bytes are appended to message until EndOfMessage, so a
            // message of any size arrives whole.
            var buffer = new byte[8192];
            var message = new System.IO.MemoryStream();

            try
            {
                while (true)
                {
                    var result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // When the server closed first, this completes the handshake. When Close
                        // sent ours first, the state is no longer CloseReceived and nothing more
                        // is sent.
                        if (_socket.State == WebSocketState.CloseReceived)
                            await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);

                        // A close frame that carries no status code is reported as
                        // NoStatusReceived.
                        Closed?.Invoke(this, new ClosedEventArgs((int)(result.CloseStatus ?? (WebSocketCloseStatus)CloseCode.NoStatusReceived), result.CloseStatusDescription));
                        return;
                    }

                    message.Write(buffer, 0, result.Count);

                    if (result.EndOfMessage)
                    {
                        // Binary messages are assembled but raise no event.
                        if (result.MessageType == WebSocketMessageType.Text)
                            Message?.Invoke(this, new MessageEventArgs(Encoding.UTF8.GetString(message.ToArray())));

                        // Empties the buffer for the next message without allocating a new stream.
                        message.SetLength(0);
                    }
                }
            }
            catch (Exception ex)
            {
                Error?.Invoke(this, new ErrorEventArgs(ex));
            }
        }
    }
}

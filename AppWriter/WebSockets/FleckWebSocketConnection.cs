using System;
using AppWriter.WebSockets.EventArgs;

namespace AppWriter.WebSockets
{
    /// <summary>
    /// A connection of the Fleck server seen as an IWebSocketConnection. The server sets OnOpen and
    /// OnClose itself, so Closed is added to its OnClose handler.
    /// </summary>
    public class FleckWebSocketConnection : IWebSocketConnection
    {
        private Fleck.IWebSocketConnection _connection;

        public bool IsOpen { get { return _connection.IsAvailable; } }

        public event EventHandler<MessageEventArgs> Message;
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<ClosedEventArgs> Closed;

        public FleckWebSocketConnection(Fleck.IWebSocketConnection connection)
        {
            _connection = connection;
            _connection.OnMessage = message => Message?.Invoke(this, new MessageEventArgs(message));
            _connection.OnError = exception => Error?.Invoke(this, new ErrorEventArgs(exception));
            // Fleck does not pass the close code on.
            _connection.OnClose += () => Closed?.Invoke(this, new ClosedEventArgs((int)CloseCode.NoStatusReceived));
        }

        public void Send(string message)
        {
            _connection.Send(message);
        }
    }
}

// Stand-in for the Fleck WebSocket server package, which the registry here does not serve: only the
// members AppWriter uses, handing on to WebSocketSharp. Connections are served on the root path "/".
using System;
using System.Net.Sockets;
using System.Reflection;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Fleck
{
    public class WebSocketServer : IDisposable
    {
        private WebSocketSharp.Server.WebSocketServer _server;

        public SocketWrapper ListenerSocket { get; set; }

        /// <summary>
        /// Kept as set; WebSocketSharp's own accept loop gives no hold on restarting after an error.
        /// </summary>
        public bool RestartAfterListenError { get; set; }

        /// <param name="location">ws://address:port</param>
        public WebSocketServer(string location)
        {
            _server = new WebSocketSharp.Server.WebSocketServer(location);
            ListenerSocket = new SocketWrapper(_server);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            // WebSocketSharp keeps its listener to itself; accepted connections take NoDelay over from it.
            var listener = (TcpListener)typeof(WebSocketSharp.Server.WebSocketServer).GetField("_listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_server);
            listener.Server.NoDelay = ListenerSocket.NoDelay;

            _server.AddWebSocketService("/", () => new Behavior(config));
            _server.Start();
        }

        public void Dispose()
        {
            ListenerSocket.Close();
        }

        /// <summary>
        /// One server session: hands the connection to config when the handshake is done, then its events.
        /// </summary>
        private class Behavior : WebSocketBehavior
        {
            private Action<IWebSocketConnection> _config;
            private WebSocketConnection _connection;

            public Behavior(Action<IWebSocketConnection> config)
            {
                _config = config;
            }

            protected override void OnOpen()
            {
                _connection = new WebSocketConnection(Context.WebSocket, Context.RequestUri.AbsolutePath);
                _config(_connection);
                _connection.OnOpen?.Invoke();
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText)
                    _connection.OnMessage?.Invoke(e.Data);
            }

            protected override void OnError(ErrorEventArgs e)
            {
                _connection?.OnError?.Invoke(e.Exception ?? new Exception(e.Message));
            }

            protected override void OnClose(CloseEventArgs e)
            {
                _connection?.OnClose?.Invoke();
            }
        }
    }

    public class SocketWrapper
    {
        private WebSocketSharp.Server.WebSocketServer _server;

        public bool NoDelay { get; set; }

        public SocketWrapper(WebSocketSharp.Server.WebSocketServer server)
        {
            _server = server;
        }

        public void Close()
        {
            if (_server.IsListening)
                _server.Stop();
        }
    }
}

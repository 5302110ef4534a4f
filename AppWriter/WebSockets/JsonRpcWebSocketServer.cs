/*
 * Hosts one process-wide Fleck WebSocket server and wraps each incoming connection in a
 * JsonRpcWebSocket. A connection is kept in WebSockets, under its Fleck id, from the moment Fleck
 * hands it over until it closes. Connected fires with a null sender once the socket is open. Start
 * does nothing while the server is running; Stop closes the listener and allows a later Start.
 */
using Fleck;
using System;
using System.Collections.Concurrent;
using AppWriter.WebSockets.EventArgs;

namespace AppWriter.WebSockets
{
    public static class JsonRpcWebSocketServer
    {
        private static WebSocketServer _server;

        public static readonly ConcurrentDictionary<Guid, JsonRpcWebSocket> WebSockets = new ConcurrentDictionary<Guid, JsonRpcWebSocket>();
        public static bool IsStarted { get; private set; }

        public static event EventHandler<ConnectedEventArgs> Connected;

        public static void Start(string uri)
        {
            if (!IsStarted)
            {
                // NoDelay sends small JSON-RPC messages without Nagle batching, and
                // RestartAfterListenError has Fleck restart listening after a listener error.
                _server = new WebSocketServer(uri) { ListenerSocket = { NoDelay = true }, RestartAfterListenError = true };

                _server.Start(HandleConnections);
                IsStarted = true;
            }
        }

        public static void Stop()
        {
            _server?.ListenerSocket?.Close();
            _server?.Dispose();
            _server = null;

            IsStarted = false;
        }

        private static void HandleConnections(Fleck.IWebSocketConnection connection)
        {
            connection.OnClose = () => HandleDisconnect(connection);

            var webSocket = new JsonRpcWebSocket(new FleckWebSocketConnection(connection), connection.ConnectionInfo.Path);

            WebSockets.TryAdd(connection.ConnectionInfo.Id, webSocket);

            connection.OnOpen = () => OnConnected(webSocket);
        }

        private static void HandleDisconnect(Fleck.IWebSocketConnection connection)
        {
            // The removed wrapper is discarded, so handlers of a closed connection are simply no
            // longer reachable through WebSockets.
            WebSockets.TryRemove(connection.ConnectionInfo.Id, out var webSocket);
        }

        private static void OnConnected(JsonRpcWebSocket webSocket)
        {
            Connected?.Invoke(null, new ConnectedEventArgs(webSocket));
        }
    }
}

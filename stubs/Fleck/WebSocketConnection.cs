// Stand-in for the Fleck WebSocket server package, which the registry here does not serve: one
// connection of the server, over a WebSocketSharp server-side socket.
using System;
using System.Threading.Tasks;

namespace Fleck
{
    /// <summary>
    /// Send here writes synchronously through WebSocketSharp and returns a task that is already
    /// completed, whereas Fleck's Send returns a task that completes when the asynchronous send
    /// finishes.
    /// </summary>
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<Exception> OnError { get; set; }
        bool IsAvailable { get; }
        WebSocketConnectionInfo ConnectionInfo { get; }
        Task Send(string message);
    }

    public class WebSocketConnectionInfo
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Path { get; set; }
    }

    public class WebSocketConnection : IWebSocketConnection
    {
        private WebSocketSharp.WebSocket _socket;

        public Action OnOpen { get; set; }
        public Action OnClose { get; set; }
        public Action<string> OnMessage { get; set; }
        public Action<Exception> OnError { get; set; }
        public WebSocketConnectionInfo ConnectionInfo { get; }
        public bool IsAvailable { get { return _socket.ReadyState == WebSocketSharp.WebSocketState.Open; } }

        public WebSocketConnection(WebSocketSharp.WebSocket socket, string path)
        {
            _socket = socket;
            ConnectionInfo = new WebSocketConnectionInfo { Path = path };
        }

        public Task Send(string message)
        {
            _socket.Send(message);
            return Task.CompletedTask;
        }
    }
}

/*
 * Carries the JSON-RPC socket of a newly opened server connection to Connected handlers.
 */
namespace AppWriter.WebSockets.EventArgs
{
    public class ConnectedEventArgs
    {

        public readonly JsonRpcWebSocket WebSocket;

        public ConnectedEventArgs(JsonRpcWebSocket webSocket)
        {
            WebSocket = webSocket;
        }

    }
}

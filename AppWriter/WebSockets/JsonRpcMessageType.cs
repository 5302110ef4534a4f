namespace AppWriter.WebSockets
{
    /// <summary>
    /// Specifies message types valid within the WebSockets JSON-RPC protocol.
    /// </summary>
    public enum JsonRpcMessageType
    {
        /// <summary>
        /// Specifies a request message sent from a client.
        /// </summary>
        Request,

        /// <summary>
        /// Specifies a response message sent from a WebSocket service
        /// in response to a request.
        /// </summary>
        Response
    }
}

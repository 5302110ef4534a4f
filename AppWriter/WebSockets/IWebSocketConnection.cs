using System;
using AppWriter.WebSockets.EventArgs;

namespace AppWriter.WebSockets
{
    /// <summary>
    /// Represents a WebSocket connection.
    /// </summary>
    public interface IWebSocketConnection
    {
        /// <summary>
        /// Gets a value indicating whether the connection is open.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is open; otherwise, <c>false</c>.
        /// </value>
        bool IsOpen { get; }

        /// <summary>
        /// Occurs when a message is received.
        /// </summary>
        event EventHandler<MessageEventArgs> Message;

        /// <summary>
        /// Occurs when an error has occurred on the WebSocket connection.
        /// </summary>
        event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Occurs when the WebSocket connection has closed.
        /// </summary>
        event EventHandler<ClosedEventArgs> Closed;

        /// <summary>
        /// Sends the specified text message.
        /// </summary>
        /// <param name="message">The text message to send.</param>
        void Send(string message);
    }
}

/*
 * Tests a JSON-RPC layer over WebSockets in three ways: through the static server with a real peer
 * client, through JsonRpcWebSocket wrapped around an in-memory connection that replies at once,
 * and through DefaultWebSocketConnection against a small local server. The constructor subscribes
 * to the server's static Connected event. Dispose unsubscribes, closes the peers and stops the
 * server, so each test starts without a running server. ConnectPeer starts the server on a free
 * port, connects a peer and waits for the Connected event to hand back the server-side socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using AppWriter.WebSockets;
using AppWriter.WebSockets.EventArgs;
using Newtonsoft.Json.Linq;
using WebSocketSharp.Server;
using Xunit;

namespace AppWriter.Tests
{
    /// <summary>
    /// The JSON-RPC bridge (J22) with a peer connected as a browser add-in, and the client the
    /// speech-to-text session opens (J16).
    /// </summary>
    public partial class WebSocketTests : IDisposable
    {
        /// <summary>
        /// These are the server-side sockets raised by the Connected event. ConnectPeer takes one
        /// for each peer it connects and waits up to 5 seconds for it.
        /// </summary>
        private BlockingCollection<JsonRpcWebSocket> _connected = new BlockingCollection<JsonRpcWebSocket>();
        /// <summary>
        /// This holds every peer client that ConnectPeer opened, so that Dispose can close all of
        /// them.
        /// </summary>
        private List<WebSocketSharp.WebSocket> _peers = new List<WebSocketSharp.WebSocket>();

        public WebSocketTests()
        {
            // The event is static and outlives this instance, so Dispose must remove the handler
            // again.
            JsonRpcWebSocketServer.Connected += OnConnected;
        }

        public void Dispose()
        {
            JsonRpcWebSocketServer.Connected -= OnConnected;
            _peers.ForEach(peer => peer.Close());
            JsonRpcWebSocketServer.Stop();
        }

        private void OnConnected(object sender, ConnectedEventArgs e)
        {
            // A loaded test machine may be slower than the program's 250 ms.
            e.WebSocket.RequestTimeout = 5000;
            _connected.Add(e.WebSocket);
        }

        /// <summary>
        /// Binding to port 0 lets the system choose an unused port. The listener is stopped at
        /// once, so the server can bind that port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Starts the server as the program does and connects a peer that answers the program's
        /// requests with answer(method, params); its other messages go to received.
        /// </summary>
        private JsonRpcWebSocket ConnectPeer(Func<string, JToken, JToken> answer, BlockingCollection<JObject> received, out WebSocketSharp.WebSocket peer)
        {
            var url = "ws://127.0.0.1:" + FreePort();
            JsonRpcWebSocketServer.Start(url);

            // The peer connects to the server's root path, which is the URL with a trailing slash.
            var socket = peer = new WebSocketSharp.WebSocket(url + "/");
            // A message with a method is a request from the program, and the peer answers it with
            // answer's result under the same id. Any other message, such as a response or an
            // error, goes to received.
            socket.OnMessage += (s, e) =>
            {
                var msg = JObject.Parse(e.Data);
                if (msg["method"] != null)
                    socket.Send(new JObject { { "jsonrpc", "2.0" }, { "id", msg["id"] }, { "result", answer((string)msg["method"], msg["params"]) } }.ToString());
                else
                    received.Add(msg);
            };
            // Connect finishes the handshake, but the server-side socket only arrives through the
            // Connected event, which is why the wait below is needed.
            socket.Connect();
            _peers.Add(socket);

            Assert.True(_connected.TryTake(out var webSocket, 5000));
            return webSocket;
        }

        [Fact]
        public void Server_AddInPeerAnswersRequests_UnknownMethodGetsError_CloseRemovesIt()
        {
            var received = new BlockingCollection<JObject>();
            // The peer answers only GetSelectionStart, with 4. Every other request gets a null
            // result.
            var webSocket = ConnectPeer((method, p) => method == "GetSelectionStart" ? 4 : (JToken)null, received, out var peer);

            Assert.Contains(webSocket, JsonRpcWebSocketServer.WebSockets.Values);
            Assert.Equal(4, (int)webSocket.SendRequest("GetSelectionStart"));

            // The bridge answers an unknown method with the JSON-RPC method-not-found code -32601
            // under the request's id.
            peer.Send("{\"jsonrpc\":\"2.0\",\"method\":\"NoSuchMethod\",\"id\":7}");
            Assert.True(received.TryTake(out var error, 5000));
            Assert.Equal(7, (int)error["id"]);
            Assert.Equal(-32601, (int)error["error"]["code"]);

            peer.Close();
            // Removal happens only once the server sees the close, so the test polls up to 100
            // times at 50 ms each, about 5 seconds in all.
            for (var i = 0; i < 100 && JsonRpcWebSocketServer.WebSockets.Count > 0; i++)
                Thread.Sleep(50);
            Assert.Empty(JsonRpcWebSocketServer.WebSockets);
        }

        /// <summary>
        /// A connection whose peer answers inside Send, before Send returns, or not at all.
        /// </summary>
        private class InstantPeerConnection : IWebSocketConnection
        {
            /// <summary>
            /// Reply maps a sent request to a raw reply string, or null for no reply. It is called
            /// only for messages with a method, so responses the bridge sends are only recorded.
            /// </summary>
            public Func<JObject, string> Reply = request => null;
            public List<JObject> Sent = new List<JObject>();
            public bool IsOpen { get { return true; } }
            public event EventHandler<MessageEventArgs> Message;
            public event EventHandler<ErrorEventArgs> Error;
            public event EventHandler<ClosedEventArgs> Closed;

            public void Send(string message)
            {
                var msg = JObject.Parse(message);
                Sent.Add(msg);
                // Because the reply comes inside Send, it reaches the bridge before SendRequest
                // has started waiting, which is the case the test below checks.
                var reply = msg["method"] != null ? Reply(msg) : null;
                if (reply != null)
                    Receive(reply);
            }

            public void Receive(string message)
            {
                Message?.Invoke(this, new MessageEventArgs(message));
            }
        }

        [Fact]
        public void SendRequest_TakesReplyBeforeSendReturns_ThrowsErrorReply_RefusesLateReply_AnswersNoError()
        {
            var connection = new InstantPeerConnection();
            // A timeout of 100 ms keeps the no-reply case short.
            var webSocket = new JsonRpcWebSocket(connection, "/") { RequestTimeout = 100 };

            // The reply copies the request's id as a string, so it matches only the id the bridge
            // sent.
            connection.Reply = request => "{\"jsonrpc\":\"2.0\",\"id\":\"" + request["id"] + "\",\"result\":42}";
            Assert.Equal(42, (int)webSocket.SendRequest("GetCursorPosition"));

            // A reply with code -32602 is expected to come back as an
            // InvalidParamsJsonRpcException that carries the reply's message and data.
            connection.Reply = request => "{\"jsonrpc\":\"2.0\",\"id\":\"" + request["id"] + "\",\"error\":{\"code\":-32602,\"message\":\"bad\",\"data\":{\"name\":\"index\"}}}";
            var exception = Assert.Throws<InvalidParamsJsonRpcException>(() => webSocket.SendRequest("SetCursorPosition", new Dictionary<string, object> { { "index", 3 } }));
            Assert.Equal("bad", exception.Message);
            Assert.Equal("index", (string)exception.Data["name"]);

            connection.Reply = request => null;
            // With no reply, SendRequest throws a WebSocketException once the 100 ms have passed.
            Assert.Throws<WebSocketException>(() => webSocket.SendRequest("ReadSelection"));
            // The last message sent is the request that timed out. Its id is then used for a reply
            // that arrives after the wait has ended.
            var lateId = (string)connection.Sent[connection.Sent.Count - 1]["id"];
            connection.Receive("{\"jsonrpc\":\"2.0\",\"id\":\"" + lateId + "\",\"result\":\"late\"}");
            var refusal = connection.Sent[connection.Sent.Count - 1];
            Assert.Equal(lateId, (string)refusal["id"]);
            // The bridge answers a reply it no longer waits for with an invalid-request error,
            // code -32600, under the same id.
            Assert.Equal(-32600, (int)refusal["error"]["code"]);

            // The same refusal from a peer (an error for an id not waited for) is not answered.
            connection.Receive(refusal.ToString());
            Assert.Same(refusal, connection.Sent[connection.Sent.Count - 1]);
        }

        [Fact]
        public void SendNotification_SendRequest_ParamsKeepTheirJsonTypes_NullIncluded()
        {
            var connection = new InstantPeerConnection();
            var webSocket = new JsonRpcWebSocket(connection, "/");
            // The values are a number, a boolean and a null, so the test can see that each keeps
            // its JSON type and that the null entry is kept.
            var parameters = new Dictionary<string, object> { { "index", 3 }, { "forward", true }, { "text", null } };

            webSocket.SendNotification("Moved", parameters);
            connection.Reply = request => "{\"jsonrpc\":\"2.0\",\"id\":\"" + request["id"] + "\",\"result\":0}";
            webSocket.SendRequest("InsertText", parameters);

            // Exactly two messages are expected, the notification and the request. The request's
            // reply is received, not sent, so it is not recorded.
            Assert.Equal(2, connection.Sent.Count);
            foreach (var sent in connection.Sent)
                Assert.Equal("{\"index\":3,\"forward\":true,\"text\":null}", sent["params"].ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Answers each binary frame with a recognition result naming its length, as the speech
        /// server does.
        /// </summary>
        private class RecognizeBehavior : WebSocketBehavior
        {
            /// <summary>
            /// Text frames are ignored. Only binary frames are answered, and the answer holds the
            /// frame's byte count.
            /// </summary>
            protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
            {
                if (e.IsBinary)
                    Send("{\"text\":\"" + e.RawData.Length + " bytes\",\"isFinal\":true}");
            }
        }

        [Fact]
        public void DefaultWebSocketConnection_SendsAudio_ReceivesText_Closes()
        {
            var port = FreePort();
            var server = new WebSocketServer("ws://127.0.0.1:" + port);
            server.AddWebSocketService<RecognizeBehavior>("/stt/recognize");
            server.Start();
            try
            {
                var messages = new BlockingCollection<string>();
                var closed = new BlockingCollection<ClosedEventArgs>();
                // The path must match the service registered above. The query values are passed on
                // as part of the URL.
                var connection = new DefaultWebSocketConnection("ws://127.0.0.1:" + port + "/stt/recognize?accessToken=t&language=en-US");
                connection.Open();
                connection.Message += (s, e) => messages.Add(e.Message);
                connection.Closed += (s, e) => closed.Add(e);

                // This sends 5 bytes from offset 2 of the 10-byte buffer. The server then reports
                // "5 bytes", which shows that only the slice was sent.
                connection.Send(new byte[10], 2, 5);
                Assert.True(messages.TryTake(out var message, 5000));
                Assert.Equal("5 bytes", (string)JObject.Parse(message)["text"]);

                connection.Close();
                Assert.True(closed.TryTake(out var close, 5000));
                // 1000 is the WebSocket status code for a normal closure.
                Assert.Equal(1000, close.Code);
            }
            finally
            {
                // The server is stopped in finally, so it stops even when an assertion fails.
                server.Stop();
            }
        }
    }
}

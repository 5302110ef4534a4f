/*
 * Serves reader calls by sending JSON-RPC requests over a web socket to a connected client instead
 * of reaching the window directly. At construction it picks the first socket registered with the
 * server that answers IsActive with true, and every later call goes through SendWebSocketRequest
 * on that socket. Each property and method maps to one request of the same name, with its
 * arguments passed as named parameters. A missing socket, a failed call or an unconvertible reply
 * falls back to a default value.
 */
using System;
using System.Collections.Generic;
using AppWriter.Helpers;
using AppWriter.NLP;
using AppWriter.WebSockets;
using Newtonsoft.Json.Linq;

namespace AppWriter.Readers
{
    public class WebSocketReader : Reader
    {
        private JsonRpcWebSocket _webSocket;

        /// <summary>
        /// Each access to these properties is a separate request; nothing is cached between reads.
        /// </summary>
        public override int SelectionStart { get { return SendWebSocketRequest("GetSelectionStart", -1); } }
        public override int SelectionEnd { get { return SendWebSocketRequest("GetSelectionEnd", -1); } }
        public override bool HasCursor { get { return SendWebSocketRequest("HasCursor", false); } }
        public override bool CanSelect { get { return SendWebSocketRequest("CanSelect", false); } }
        public override bool CanEdit { get { return SendWebSocketRequest("CanEdit", false); } }

        public WebSocketReader(IntPtr hWnd) : base(hWnd)
        {
            _webSocket = GetWebSocket();
        }

        /// <summary>
        /// Asks every registered socket in turn. A socket whose request throws is logged and
        /// skipped, and null is returned when none answers a boolean true, which makes TryParse
        /// fail.
        /// </summary>
        protected JsonRpcWebSocket GetWebSocket()
        {
            foreach (var webSocket in JsonRpcWebSocketServer.WebSockets.Values)
            {
                try
                {
                    var response = webSocket.SendRequest("IsActive", null);

                    if (response.Type == JTokenType.Boolean && (bool)response)
                        return webSocket;
                }
                catch (Exception exc)
                {
                    Logger.LogExeption(exc, exc.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// With no socket, the null-conditional call yields null and defaultValue is returned.
        /// Otherwise the reply is converted to T with Convert.ChangeType, and a throwing request or
        /// conversion also returns defaultValue.
        /// </summary>
        public T SendWebSocketRequest<T>(string method, T defaultValue, IDictionary<string, object> parameters = null)
        {
            try 
            {
                var result = _webSocket?.SendRequest(method, parameters);

                return result != null ? (T)Convert.ChangeType(result, typeof(T)) : defaultValue;
            } catch (Exception exc)
            {
                Logger.LogExeption(exc, exc.Message);
                return defaultValue;
            }
        }

        public override string ReadToCaret(int charactersBefore)
        {
            var parameters = new Dictionary<string, object>() { { "charactersBefore", charactersBefore } };

            return SendWebSocketRequest<string>("ReadToCaret", null, parameters);
        }

        public override string ReadFromCaret(int charactersAfter, out List<Sentence> sentences)
        {
            // Sentences are never supplied by this reader.
            sentences = null;
            var parameters = new Dictionary<string, object>() { { "charactersAfter", charactersAfter } };

            return SendWebSocketRequest<string>("ReadFromCaret", null, parameters);
        }

        public override string ReadSelection(out List<Sentence> sentences)
        {
            sentences = null;

            return SendWebSocketRequest<string>("ReadSelection", null);
        }

        public override int GetCursorPosition()
        {
            return SendWebSocketRequest("GetCursorPosition", -1);
        }

        public override void SetCursorPosition(int index)
        {
            var parameters = new Dictionary<string, object>() { { "index", index } };

            // Calls that expect no result pass (object)null as the default so that T is object;
            // the reply is ignored.
            SendWebSocketRequest("SetCursorPosition", (object)null, parameters);
        }

        public override bool HasSelection(HasSelectionContext hasSelectionContext)
        {
            return SendWebSocketRequest("HasSelection", false);
        }

        public override void SelectText(int startIndex, int length)
        {
            var parameters = new Dictionary<string, object>()
            {
                { "startIndex", startIndex }, { "length", length }
            };

            SendWebSocketRequest("SelectText", (object)null, parameters);
        }

        public override void ClearSelection(SelectionBoundary selectionBoundary)
        {
            var parameters = new Dictionary<string, object>() { { "selectionBoundary", selectionBoundary } };

            SendWebSocketRequest("ClearSelection", (object)null, parameters);
        }

        public override void InsertText(int index, string text)
        {
            var parameters = new Dictionary<string, object>() { { "index", index }, { "text", text } };

            SendWebSocketRequest("InsertText", (object)null, parameters);
        }

        public override void ReplaceText(int startIndex, int length, string replacement)
        {
            var parameters = new Dictionary<string, object>()
            {
                { "startIndex", startIndex }, { "length", length }, { "replacement", replacement }
            };

            SendWebSocketRequest("ReplaceText", (object)null, parameters);
        }

        /// <summary>
        /// Only checks that an active socket was found at construction; no request is sent here.
        /// </summary>
        public override bool TryParse()
        {
            return _webSocket != null;
        }
    }
}

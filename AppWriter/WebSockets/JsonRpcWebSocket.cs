/*
 * Runs JSON-RPC 2.0 in both directions over one text connection. Outgoing calls go through
 * SendNotification, which expects no reply, or through SendRequest. SendRequest tags the request
 * with a new GUID, parks a wait handle under that id, and blocks until HandleMessage stores the
 * matching reply or RequestTimeout passes. Incoming requests are checked by an optional params
 * validator and dispatched to handlers registered with AddMethod. HandleMessage answers them
 * through SendResponse or SendError. The two concurrent dictionaries carry the hand-off between
 * the sending thread and the thread that raises Message.
 */
using AppWriter.Helpers;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading;
using AppWriter.WebSockets.EventArgs;

namespace AppWriter.WebSockets
{
    public class JsonRpcWebSocket
    {

        /// <summary>
        /// A reply arriving later than this many milliseconds makes SendRequest throw, even though
        /// the peer did answer.
        /// </summary>
        public int RequestTimeout = 250; // ms

        private IWebSocketConnection _connection;
        /// <summary>
        /// An id is present here only while its SendRequest is still waiting; HandleMessage removes
        /// the entry before setting the handle, so each reply is claimed once.
        /// </summary>
        private ConcurrentDictionary<string, ManualResetEvent> _requests = new ConcurrentDictionary<string, ManualResetEvent>();
        /// <summary>
        /// Holds replies that HandleMessage has stored until their waiting SendRequest takes them
        /// out.
        /// </summary>
        private ConcurrentDictionary<string, JsonRpcMessage> _responses = new ConcurrentDictionary<string, JsonRpcMessage>();
        /// <summary>
        /// Filled by AddMethod and read by HandleMessage; Dictionary.Add throws ArgumentException
        /// when the same method name is registered twice.
        /// </summary>
        private Dictionary<string, Func<JToken, JToken>> _methods = new Dictionary<string, Func<JToken, JToken>>();
        private Dictionary<string, Func<JToken, bool>> _paramsValidators = new Dictionary<string, Func<JToken, bool>>();

        public readonly string HttpPath;

        public JsonRpcWebSocket(IWebSocketConnection connection, string httpPath)
        {
            _connection = connection;
            _connection.Message += HandleMessage;

            HttpPath = httpPath;
        }

        public void AddMethod(string method, Func<JToken, JToken> handler, Func<JToken, bool> paramsValidator = null)
        {
            _methods.Add(method, handler);
            if (paramsValidator != null)
            {
                _paramsValidators.Add(method, paramsValidator);
            }
        }

        public void SendNotification(string method, IDictionary<string, object> parameters = null)
        {
            var obj = new JObject();

            obj.Add("jsonrpc", "2.0");
            obj.Add("method", method);

            if (parameters != null)
            {
                var paramsObj = new JObject();
                foreach (var param in parameters)
                {
                    // Each value keeps its JSON type (null included); an enum goes as its name.
                    paramsObj.Add(param.Key, new JValue(param.Value is Enum ? param.Value.ToString() : param.Value));
                }
                obj.Add("params", paramsObj);
            }

            // JToken.ToString writes indented JSON, so messages carry line breaks and spaces.
            var msg = obj.ToString();

            _connection.Send(msg);
        }

        public JToken SendRequest(string method, IDictionary<string, object> parameters = null)
        {
            // The id travels as a string, and HandleMessage matches replies by Id.ToString(), so
            // the peer must echo back this same string.
            var requestId = Guid.NewGuid().ToString();

            var obj = new JObject();

            obj.Add("jsonrpc", "2.0");
            obj.Add("method", method);
            obj.Add("id", requestId);

            if (parameters != null)
            {
                var paramsObj = new JObject();
                foreach (var param in parameters)
                {
                    paramsObj.Add(param.Key, new JValue(param.Value is Enum ? param.Value.ToString() : param.Value));
                }
                obj.Add("params", paramsObj);
            }

            var request = obj.ToString();

            var mre = new ManualResetEvent(false);
            // The entry is registered before sending, so a reply arriving immediately still finds
            // its waiter.
            _requests.TryAdd(requestId, mre);

            _connection.Send(request);

            // With the default 250 ms, a reply arriving at 300 ms finds no entry and is answered
            // with an invalid-request error, and the caller gets a WebSocketException.
            if (!mre.WaitOne(RequestTimeout))
            {
                // A reply that took the entry at the deadline still sets the handle, so it stays open.
                if (_requests.TryRemove(requestId, out _))
                {
                    mre.Dispose();
                }
                throw new WebSocketException("Request timed out");
            }
            mre.Dispose();

            // A successful wait means HandleMessage added the reply before setting the handle, so
            // the lookup finds it.
            _responses.TryRemove(requestId, out var responseMsg);

            if (responseMsg.Error != null)
            {
                var exception = JsonRpcException.FromCode(responseMsg.Error.Code, responseMsg.Error.Message);
                // Error data that is an object, array, number or boolean is attached to the
                // exception; string or null data is dropped.
                if (responseMsg.Error.Data != null && responseMsg.Error.Data.Type != JTokenType.String && responseMsg.Error.Data.Type != JTokenType.Null)
                {
                    exception.Data = responseMsg.Error.Data;
                }
                throw exception;
            }

            return responseMsg.Result;
        }

        private void SendResponse(JToken requestId, JToken result)
        {
            var obj = new JObject();

            obj.Add("jsonrpc", "2.0");
            obj.Add("id", requestId);
            obj.Add("result", result);

            var response = obj.ToString();

            _connection.Send(response);
        }

        private void SendError(JToken requestId, int errorCode, string errorMessage, JToken data = null)
        {
            var obj = new JObject();

            obj.Add("jsonrpc", "2.0");
            obj.Add("id", requestId);

            var errorObj = new JObject();
            errorObj.Add("code", errorCode);
            errorObj.Add("message", errorMessage);
            // Data whose text is blank is left out, so the error object then holds only the code
            // and the message.
            if (data != null && !string.IsNullOrWhiteSpace(data.ToString()))
            {
                errorObj.Add("data", data);
            }
            obj.Add("error", errorObj);

            var response = obj.ToString();

            _connection.Send(response);
        }

        private void HandleMessage(object sender, MessageEventArgs e)
        {
            // Declared outside the try so the catch can address its reply; when parsing fails, the
            // error reply goes out with a null id.
            JToken requestId = null;
            var isNotification = false;

            try
            {
                var jsonRpcMsg = JsonRpcMessage.FromMessageString(e.Message);
                requestId = jsonRpcMsg.Id;
                isNotification = jsonRpcMsg.IsNotification;

                // Requests and notifications take this branch; everything else is treated as a
                // response to one of our requests.
                if (jsonRpcMsg.Type == JsonRpcMessageType.Request)
                {
                    if (!_methods.ContainsKey(jsonRpcMsg.Method))
                    {
                        throw new MethodNotFoundJsonRpcException();
                    }

                    // A validator returning false rejects the call before the handler runs;
                    // methods registered without a validator accept any params.
                    if (_paramsValidators.ContainsKey(jsonRpcMsg.Method) && !_paramsValidators[jsonRpcMsg.Method](jsonRpcMsg.Params))
                    {
                        throw new InvalidParamsJsonRpcException();
                    }

                    // Handler exceptions, and failures while sending the result, become an
                    // internal error whose message goes back to the peer as error data.
                    try
                    {
                        var result = _methods[jsonRpcMsg.Method](jsonRpcMsg.Params);
                        // A notification still runs its handler, but the result is discarded.
                        if (!jsonRpcMsg.IsNotification)
                        {
                            SendResponse(jsonRpcMsg.Id, result);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogExeption(ex, ex.Message);
                        throw new InternalErrorJsonRpcException(ex);
                    }
                }
                else
                {
                    // A response is accepted only while its request is still waiting; late or
                    // unknown ids are answered as an invalid request, unless the response is itself
                    // an error (answering it would start an endless exchange of errors).
                    if (_requests.TryRemove(jsonRpcMsg.Id.ToString(), out var mre))
                    {
                        _responses.TryAdd(jsonRpcMsg.Id.ToString(), jsonRpcMsg);
                        mre.Set();
                    }
                    else if (jsonRpcMsg.Error == null)
                    {
                        throw new InvalidRequestJsonRpcException();
                    }
                }
            }
            catch (JsonRpcException ex)
            {
                Logger.LogExeption(ex, ex.Message);
                // The inner exception's message, if any, goes back to the peer as the error data;
                // a notification gets no reply.
                if (!isNotification)
                {
                    SendError(requestId, ex.Code, ex.Message, ex.InnerException?.Message);
                }
            }
            catch (Exception ex)
            {
                // Other exceptions are only logged, and the peer receives no reply.
                Logger.LogExeption(ex, ex.Message);
            }
        }
        
    }
}

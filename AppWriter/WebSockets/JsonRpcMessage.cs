/*
 * Parses one JSON-RPC text into a message, classifying it by which members it has: a method makes
 * it a request, a result or an error object makes it a response, and anything else is rejected.
 */
using Newtonsoft.Json.Linq;

namespace AppWriter.WebSockets
{
    /// <summary>
    /// One parsed JSON-RPC 2.0 message: a request (a notification when it has no id) or a response
    /// with a result or an error.
    /// </summary>
    public class JsonRpcMessage
    {
        public JsonRpcMessageType Type;
        public JToken Id;
        public string Method;
        public JToken Params;
        public JToken Result;
        public JsonRpcException Error;

        public bool IsNotification { get { return Type == JsonRpcMessageType.Request && Id == null; } }

        public static JsonRpcMessage FromMessageString(string message)
        {
            var obj = JObject.Parse(message);
            // The id is kept as a token, so numeric and string ids both pass. A missing id leaves
            // null, which IsNotification tests.
            var msg = new JsonRpcMessage { Id = obj["id"] };

            // A method member makes the message a request, even if result or error members are
            // present too.
            if (obj["method"] != null)
            {
                msg.Type = JsonRpcMessageType.Request;
                msg.Method = (string)obj["method"];
                msg.Params = obj["params"];
            }
            else if (obj["result"] != null || obj["error"] is JObject)
            {
                msg.Type = JsonRpcMessageType.Response;
                msg.Result = obj["result"];

                if (obj["error"] is JObject error)
                {
                    // The cast throws when the code member is missing or not numeric.
                    msg.Error = JsonRpcException.FromCode((int)error["code"], (string)error["message"]);
                    msg.Error.Data = error["data"];
                }
            }
            else
            {
                // Example: {"id":1} ends here. Text that is not a JSON object throws earlier, in
                // JObject.Parse.
                throw new InvalidRequestJsonRpcException();
            }

            return msg;
        }
    }
}

/*
 * Models JSON-RPC errors as exceptions. The base type carries the numeric code and the error's
 * data token, and one subclass covers each reserved code from -32600 to -32603, each with its
 * default message. FromCode maps a code received in a response to the matching subclass, so
 * callers can catch a specific kind, and wraps any other code in the base type. Data is not set by
 * any constructor; whoever builds the exception assigns it afterwards, as JsonRpcMessage does.
 */
using System;
using Newtonsoft.Json.Linq;

namespace AppWriter.WebSockets
{
    /// <summary>
    /// A JSON-RPC error: its code, message and optional data.
    /// </summary>
    public class JsonRpcException : Exception
    {
        /// <summary>
        /// A public field, set here only by the constructor.
        /// </summary>
        public int Code;

        /// <summary>
        /// The error's data member; hides Exception.Data.
        /// </summary>
        public new JToken Data;

        public JsonRpcException(int code, string message, Exception innerException = null) : base(message, innerException)
        {
            Code = code;
        }

        public static JsonRpcException FromCode(int code, string message)
        {
            switch (code)
            {
                case InvalidRequestJsonRpcException.ErrorCode: return new InvalidRequestJsonRpcException(message);
                case MethodNotFoundJsonRpcException.ErrorCode: return new MethodNotFoundJsonRpcException(message);
                case InvalidParamsJsonRpcException.ErrorCode: return new InvalidParamsJsonRpcException(message);
                // An error received over the wire has no inner exception, so null is passed.
                case InternalErrorJsonRpcException.ErrorCode: return new InternalErrorJsonRpcException(null, message);
                // Example: code -32000 gives a plain JsonRpcException with Code -32000.
                default: return new JsonRpcException(code, message);
            }
        }
    }

    public class InvalidRequestJsonRpcException : JsonRpcException
    {
        public const int ErrorCode = -32600;

        public InvalidRequestJsonRpcException(string message = "Invalid Request") : base(ErrorCode, message)
        {
        }
    }

    public class MethodNotFoundJsonRpcException : JsonRpcException
    {
        public const int ErrorCode = -32601;

        public MethodNotFoundJsonRpcException(string message = "Method not found") : base(ErrorCode, message)
        {
        }
    }

    public class InvalidParamsJsonRpcException : JsonRpcException
    {
        public const int ErrorCode = -32602;

        public InvalidParamsJsonRpcException(string message = "Invalid params") : base(ErrorCode, message)
        {
        }
    }

    public class InternalErrorJsonRpcException : JsonRpcException
    {
        public const int ErrorCode = -32603;

        /// <summary>
        /// The inner exception comes first because a required parameter can't follow the optional
        /// message.
        /// </summary>
        public InternalErrorJsonRpcException(Exception innerException, string message = "Internal error") : base(ErrorCode, message, innerException)
        {
        }
    }
}

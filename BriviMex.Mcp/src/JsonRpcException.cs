using System;

namespace BriviMex.Mcp
{
    /// <summary>
    /// A failure that becomes a JSON-RPC error reply with this code (-32700 parse, -32600 invalid
    /// request, -32601 unknown method or tool, -32602 bad parameters, -32603 internal, -32002 and
    /// below for the server's own refusals).
    /// </summary>
    public sealed class JsonRpcException : Exception
    {
        public int Code { get; }

        public JsonRpcException(int code, string message) : base(message)
        {
            Code = code;
        }
    }
}

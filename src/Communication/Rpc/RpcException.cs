/*
 * Wraps a remote call's error code and message in an exception whose message is the error's "Code:
 * Message" text, for example "404: Not found".
 */
namespace Shared.Communication.Rpc
{
    public class RpcError
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public override string ToString()
        {
            return $"{Code}: {Message}";
        }
    }

    public class RpcException : Exception
    {
        public RpcException(RpcError rpcError) : base(rpcError.ToString())
        {
            RpcError = rpcError;
        }

        public RpcError RpcError { get; }
    }
}

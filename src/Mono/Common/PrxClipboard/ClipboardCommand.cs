namespace Proxy.Mono.Common.PrxClipboard
{
    /// <summary>
    /// The clipboard's service numbers and RPC functions. A function's high 16 bits name the
    /// service that serves it, and RpcClient sends it there.
    /// </summary>
    public static class ClipboardCommand
    {
        public const uint clsRpcService = 0x0C1B;
        public const uint clsDataService = 0x0C1C;

        public const uint clsFnCaptureLocalClipboard = (clsRpcService << 16) | 1;
        public const uint ctlFnOnDrawHostClipboard = (clsRpcService << 16) | 2;
        public const uint clsFnGetClientClipboard = (clsRpcService << 16) | 3;
        public const uint clsFnCanAutoShareClipboard = (clsRpcService << 16) | 4;
    }
}

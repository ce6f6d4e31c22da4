namespace Proxy.Mono.Transport.MsgServer
{
    /// <summary>
    /// The COM result codes that the message server and its callers pass around.
    /// </summary>
    public static class HRESULT
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_ACCESSDENIED = unchecked((int)0x80070005);

        public static bool SUCCEEDED(int hr)
        {
            return hr >= 0;
        }
    }
}

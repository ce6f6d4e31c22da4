/*
 * Holds the one shared Logger, tagged "PhServer", that the clipboard classes log through.
 */
using Proxy.Mono.Utility.PrxLog;


namespace Proxy
{
    internal static class Debug
    {
        public static Logger Log = new Logger("PhServer");
    }
}

using System;

namespace Proxy.Mono.Utility.PrxEventLog
{
    /// <summary>
    /// Writes the log's lines out, to standard error.
    /// </summary>
    public static class EventLogWriter
    {
        public static void WriteLine(string logger, string category, string text)
        {
            Console.Error.WriteLine("{0:HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, logger, category, text);
        }
    }
}

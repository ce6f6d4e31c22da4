using System;
using System.Threading;

namespace Proxy.Mono.Utility.PrxCom
{
    /// <summary>
    /// A lock that SimpleLock holds.
    /// </summary>
    public class PrxCriticalSection
    {
    }

    /// <summary>
    /// Holds the critical section from construction until it is disposed.
    /// </summary>
    public struct SimpleLock : IDisposable
    {
        private PrxCriticalSection m_sec;

        public SimpleLock(ref PrxCriticalSection sec)
        {
            m_sec = sec;
            Monitor.Enter(m_sec);
        }

        public void Dispose()
        {
            Monitor.Exit(m_sec);
        }
    }
}

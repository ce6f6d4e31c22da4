using Proxy.Mono.Utility.PrxEventLog;
using System;

namespace Proxy.Mono.Utility.PrxLog
{
    public enum EventCategory
    {
        None,
        Rpc,
        ClipboardCallback
    }

    /// <summary>
    /// A named logger. Every line it writes carries its name and a category.
    /// </summary>
    public class Logger
    {
        public Logger(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }

        public void WriteDebug(string format, params object[] args)
        {
            this.Write("Debug", String.Format(format, args));
        }

        public void Write(string category, string text)
        {
            EventLogWriter.WriteLine(this.Name, category, text);
        }
    }

    /// <summary>
    /// Wraps a Logger for one object, and names that object on each line.
    /// </summary>
    public class InstanceLogger
    {
        private Logger m_logger;
        private object m_owner;

        public InstanceLogger(Logger logger, object owner)
        {
            m_logger = logger;
            m_owner = owner;
        }

        public void WriteInfo(EventCategory category, string format, params object[] args)
        {
            m_logger.Write(category.ToString(), String.Format("{0}#{1:X}: {2}",
                m_owner.GetType().Name, m_owner.GetHashCode(), String.Format(format, args)));
        }
    }
}

using log4net.Appender;
using log4net.Core;

namespace Com.Jalsarix.KxGui
{
    /// <summary>
    /// Keeps the last Limit logging events in memory, for the diagnostics snapshot.
    /// </summary>
    public class LimitedMemoryAppender : MemoryAppender
    {
        public int Limit { get; set; } = 1000;

        protected override void Append(LoggingEvent loggingEvent)
        {
            base.Append(loggingEvent);
            lock (m_eventsList.SyncRoot)
            {
                int excess = m_eventsList.Count - Limit;
                if (excess > 0)
                {
                    m_eventsList.RemoveRange(0, excess);
                }
            }
        }
    }
}

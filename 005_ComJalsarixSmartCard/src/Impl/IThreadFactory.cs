/*
 * Creates a Thread from a ThreadStart delegate supplied by the caller.
 */
using System.Threading;

namespace Com.Jalsarix.SmartCard.Impl
{
    /// <summary>
    /// Mimics java.util.concurrent.ThreadFactory.
    /// </summary>
    internal interface IThreadFactory
    {
        Thread NewThread(ThreadStart del);
    }
}

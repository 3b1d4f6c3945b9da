/*
 * Declares one method that writes a message to an output stream.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp
{
    interface CommandToMessageWriter
    {
        void WriteMessage(MonitoringDataOutputStream sOut);
    }
}

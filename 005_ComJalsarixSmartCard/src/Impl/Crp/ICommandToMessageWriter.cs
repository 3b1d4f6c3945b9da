/*
 * Writes one message to a monitoring output stream.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.SmartCard.Impl.Crp {
    internal interface ICommandToMessageWriter {
        void WriteMessage(MonitoringDataOutputStream os);
    }
}

using System.Windows.Forms;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp
{
    /// <summary>
    /// An interface of a message consumer
    /// </summary>
    interface MessageToCommandProducer<V>
	{
        /// <summary>
        /// Parse a protocol-message into a command. This is the creator-method of the creator pattern
        /// The message can be read from the stream.
        /// Before calling this method you have to check for the next command with an <see>RspProtoHandler#getMessgeToCommandProducer(int)</see>
        /// and call this method on the returned consumer.
        /// </summary>
        /// <param name="sIn">
        /// the stream to read from </param>
        /// <returns>  returns this </returns>
        MessageToCommandProducer<V> ReadMessage(MonitoringDataInputStream sIn);

        /// <summary>
        /// Let the visitor handle this command. This is the double dispatch of the visitor-patterns.
        /// </summary>
        /// <param name="visitor">
        /// the visitor </param>
        void Visit(V visitor);
	}
}

/*
 * Stands for a server ping with no payload: ReadMessage consumes nothing and returns the same
 * instance, and Visit hands it to HandlePingRequest.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.SmartCard.Impl.Crp.V01_00
{
	class PingRequest : IMessageToCommandProducer<CRPMessageHandlerV01_00>
	{
		public IMessageToCommandProducer<CRPMessageHandlerV01_00> ReadMessage(MonitoringDataInputStream mis)
		{
			return this;
		}

		public void Visit(CRPMessageHandlerV01_00 v)
		{
			v.HandlePingRequest(this);
		}

		
	}
	
}

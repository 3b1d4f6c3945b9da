/*
 * Decodes the server's answer to a mount request into an acknowledgement and a reason code and
 * hands it to HandleMountCardReaderResponse; the default instance holds -1 for both.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.SmartCard.Impl.Crp.V01_00
{
	class MountCardReaderResponse : IMessageToCommandProducer<CRPMessageHandlerV01_00>
	{
		private readonly int _ack;

		private readonly int _reason;

		public MountCardReaderResponse() : this(-1,-1)
		{
		}

		private MountCardReaderResponse(int ack, int reason)
		{
			_ack = ack;
			_reason = reason;
		}

		public int Reason
		{
			get { return _reason; }
		}

		public int Ack
		{
			get { return _ack; }
		}

		public IMessageToCommandProducer<CRPMessageHandlerV01_00> ReadMessage(MonitoringDataInputStream mis)
		{
			// The ack is masked to 0..255, and a 16-bit field is read and discarded before the
			// 32-bit reason.
			int ack = mis.Read() & 0xff;
			mis.ReadShort();
			int reason = mis.ReadInt();
			return new MountCardReaderResponse(ack, reason);
		}

		public void Visit(CRPMessageHandlerV01_00 v)
		{
			v.HandleMountCardReaderResponse(this);
		}

		
	}
}

/*
 * Decodes a command APDU sent by the server. ReadMessage reads a sequence number and a
 * length-prefixed APDU into a new instance, and Visit passes it to HandleCommandAPDU.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.SmartCard.Impl.Crp.V01_00
{
	class CommandAPDURequest : IMessageToCommandProducer<CRPMessageHandlerV01_00>
	{
		// largest extended-length command APDU: header, Lc, data and Le
		private const int MaxCapduLength = 4 + 3 + 65535 + 2;

		private readonly int _sequenceNum;
		private readonly
			byte[] _capdu;
		
		/// <summary>
		/// GetMessageToCommandProducer hands out this empty instance; ReadMessage returns a
		/// separate, filled one.
		/// </summary>
		public CommandAPDURequest() : this(-1,null)
		{
			
		}

		private CommandAPDURequest(int sequenceNum, byte[] capdu)
		{
			_sequenceNum = sequenceNum;
			_capdu = capdu;
		}

		public byte[] Capdu
		{
			get { return _capdu; }
		}

		public int SequenceNum
		{
			get { return _sequenceNum; }
		}

		public IMessageToCommandProducer<CRPMessageHandlerV01_00> ReadMessage(MonitoringDataInputStream mis)
		{
			mis.Read();
			mis.ReadShort();
			int seqNum = mis.ReadInt();
			int capduLength = mis.ReadInt();
			// Lengths outside 0..65544 are rejected before allocating, so -1 or 65545 throws
			// IOException.
			if (capduLength < 0 || capduLength > MaxCapduLength)
			{
				throw new System.IO.IOException("Invalid command APDU length: " + capduLength);
			}
			byte[] capdu = new byte[capduLength];
			mis.ReadFully(capdu);
			return new CommandAPDURequest(seqNum, capdu);
		}

		public void Visit(CRPMessageHandlerV01_00 v)
		{
			v.HandleCommandAPDU(this);
		}

		
	}
}

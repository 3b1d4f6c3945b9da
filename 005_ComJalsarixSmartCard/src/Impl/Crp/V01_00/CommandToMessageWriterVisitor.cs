/*
 * Serialises each outgoing client command onto the server stream, then flushes. Most Handle
 * methods start with a one-byte message code followed by that message's fields in fixed order; the
 * challenge response instead starts with a text prefix. The target stream is held in mos, which
 * the message handler replaces through SetOs before each write.
 */
using System;
using System.Linq;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.SmartCard.Impl.Commands;
using log4net;

namespace Com.Jalsarix.SmartCard.Impl.Crp.V01_00
{
	class CommandToMessageWriterVisitor : CommandVisitorV01_00
	{
		private static readonly ILog Logger = LogManager.GetLogger(typeof(CommandToMessageWriterVisitor));
		private MonitoringDataOutputStream mos;

		public void HandleAuthRDMRequest(AuthRDMRequest authRDMRequest)
		{
			Logger.Info("Writing command on Socket " + authRDMRequest);
			MonitoringDataOutputStream os = GetMos();
			os.WriteByte(7);
			// The id is sent NUL-terminated behind a length byte that counts the terminator: id
			// "AB" goes out as 3, then A, B and 0.
			string rdmId = authRDMRequest.RdmId + '\0';
			byte[] rdmIdAnsi;
			try
			{
				rdmIdAnsi = StringEncoding.StringToAnsi(rdmId);
			}
			catch (Exception e)
			{
				throw new SmartCardException(e);
			}
			os.WriteByte((byte) rdmIdAnsi.Length);
			os.Write(rdmIdAnsi);
			os.Flush();
		}

		public void HandleCardInsertedMessage(CardInsertedMessage cardInsertedMessage)
		{
			Logger.Info("Writing command on Socket " + cardInsertedMessage);
			MonitoringDataOutputStream os = GetMos();
			os.WriteByte(2);
			byte[] requestAnsi = StringEncoding.StringToAnsi(cardInsertedMessage.Proto);
			// Both lengths precede both payloads: code 2, protocol length, ATR length, protocol
			// bytes, then ATR bytes.
			os.WriteByte((byte) requestAnsi.Length);
			byte[] atr = cardInsertedMessage.AtrBytes;
			os.WriteByte((byte) atr.Length);
			os.Write(requestAnsi);
			os.Write(atr);
			os.Flush();
		}

		public void HandleCardRemovedMessage(CardRemovedMessage cardRemovedMessage)
		{
			Logger.Info("Writing command on Socket " + cardRemovedMessage);
			MonitoringDataOutputStream os = GetMos();
			os.WriteByte(9);
			os.Flush();
		}

		public void HandleHttpIDChallengeResponse(AuthHttpIDChallResponse authHttpIDChallResponse)
		{
			Logger.Info("Writing command on Socket " + authHttpIDChallResponse);
			MonitoringDataOutputStream os = GetMos() ;
			
			// for the response we need to retain signalling of the digest algorithm from GCC
			DigestFactory.Digest digest;
			// A challenge starting with "{SHA256}" selects SHA-256; any other challenge uses
			// SHA-1.
			if (StringEncoding.StringFromAnsi(authHttpIDChallResponse.Challenge).StartsWith("{SHA256}"))
			{
				digest = DigestFactory.Digest.SHA_256;
			}
			else
			{
				digest = DigestFactory.Digest.SHA_1;
			}
			
			string responseString;
			try
			{
				responseString = Util.GetChallengeResponse(authHttpIDChallResponse.Challenge, digest, authHttpIDChallResponse.HttpSessionId);
			}
			catch (Exception e)
			{
				throw new SmartCardException(e);
			}
			byte[] responseBa = StringEncoding.StringToAnsi(responseString);
			// Only 32- or 64-byte responses pass. The wire form is the 9-byte text "CRP RESP="
			// followed by the response, so a 64-byte response makes a 73-byte message with no code
			// byte.
			if ((responseBa.Length != 64) && (responseBa.Length != 32))
			{
				throw new SmartCardException("Response has invalid length");
			}
			byte[] message = new byte[responseBa.Length + 9];
			Array.Copy(StringEncoding.StringToAnsi("CRP RESP="), 0, message, 0, 9);
			Array.Copy(responseBa, 0, message, 9, responseBa.Length);
			os.Write(message);
			os.Flush();
		}

		public void HandleHttpIDGetChallenge(AuthHttpIDGetChallenge authHttpIDGetChallenge)
		{
			Logger.Info("Writing command on Socket " + authHttpIDGetChallenge);
			MonitoringDataOutputStream os = GetMos();
			os.WriteByte(6);
			os.Flush();
		}

		public void HandleMountCardReaderRequest(MountCardReaderRequest mountCardReaderRequest)
		{
			Logger.Info("Writing command on Socket " + mountCardReaderRequest);
			MonitoringDataOutputStream os = GetMos();
			os.WriteByte(1);
			// Layout: code 1, Msindex as one byte, a zero 16-bit field, then the session id as an
			// unsigned 32-bit value.
			os.WriteByte((byte) mountCardReaderRequest.Msindex);
			os.WriteShort(0);
			os.WriteUnsignedInt(mountCardReaderRequest.RfbSessionId);
			// reserved for future fields
			os.WriteInt(0);
			os.Flush();
		}

		public void HandlePongResponse(PongResponse pongResponse)
		{
			Logger.Info("Writing command on Socket " + pongResponse);
			MonitoringDataOutputStream os = GetMos();
			os.WriteByte(5);
			os.Flush();
		}

		public void HandleQuitMessageFromClient(QuitMessageFromClient quitMessageFromClient)
		{
			Logger.Info("Writing command on Socket " + quitMessageFromClient);
			MonitoringDataOutputStream os = GetMos();
			os.WriteByte(3);
			// Code 3, a zero byte and a zero 16-bit field form the header before the 32-bit
			// reason.
			os.WriteByte(0);
			os.WriteShort(0);
			os.WriteInt(quitMessageFromClient.Reason);
			os.Flush();
		}

		public void HandleRAPDU(ResponseAPDU responseAPDU)
		{
			Logger.Info("Writing command on Socket " + responseAPDU);
			MonitoringDataOutputStream os = GetMos();
			// Layout: code 8, a zero byte, a zero 16-bit field, the 32-bit sequence number, the
			// 32-bit data length and then the data.
			os.WriteByte(8);
			os.WriteByte(0);
			os.WriteShort(0);
			os.WriteInt(responseAPDU.SequenceNum);
			byte[] data = responseAPDU.Data;
			os.WriteInt(data.Length);
			os.Write(data);
			os.Flush();
		}
		
		/// <summary>
		/// Guarded by lock (this) so a stream set on one thread is seen by the thread that writes.
		/// </summary>
		internal void SetOs(MonitoringDataOutputStream os)
		{
			lock (this)
			{
				this.mos = os;
			}
		}

		internal MonitoringDataOutputStream GetMos()
		{
			lock (this)
			{
				return mos;
			}
		}

	}
}

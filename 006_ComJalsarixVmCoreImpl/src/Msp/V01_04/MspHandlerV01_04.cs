using System.Net.Sockets;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
using log4net;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_04
{
	/// <summary>
	/// This class handles the MSP protocol version 01.04.xx of the server.
	/// </summary>
	internal class MspHandlerV01_04 : MspHandler
	{
		/// <summary>
		/// Marks that the storage request is already out, so the next acknowledge ends the
		/// handshake.
		/// </summary>
		private bool connectionRequestSent = false;

	    /// <summary>
	    /// Combines the 01.00 hello and version PDUs with the 01.04 authentication, keep-alive,
	    /// quit and data PDUs.
	    /// </summary>
	    protected override void LoadPdus() {
		helloMsg       = new MspHelloMsgV01_00();
		versionMsgIn   = new MspVersionMsgV01_00();
		versionMsgOut  = new MspVersionMsgV01_00();
		authRdmSessionIdMsg  = new MspAuthRdmSessionIdMsgV01_04();
		authLoginMsg         = new MspAuthLoginMsgV01_04();
		authHttpSessionIdMsg = new MspAuthHttpSessionIdMsgV01_04();
		authChallengeMsg     = new MspAuthChallengeMsgV01_04();
		authResponseMsg      = new MspAuthResponseMsgV01_04();
		requestConnectionMsg = new MspRequestConnectionMsgV01_04();
		pingMsgIn       = new MspPingMsgV01_04();
		pingMsgOut      = new MspPingMsgV01_04();
		pongMsgIn       = new MspPongMsgV01_04();
		pongMsgOut      = new MspPongMsgV01_04();
		quitMsgIn       = new MspQuitMsgV01_04();
		quitMsgOut      = new MspQuitMsgV01_04();
		sendDataMsgIn        = new MspSendDataMsgV01_04();
		sendDataMsgOut       = new MspSendDataMsgV01_04();
		dataAckMsg           = new MspDataAckMsgV01_04();
		responseConnectionMsg = new MspResponseConnectionMsgV01_04();
		requestDataMsg        = new MspRequestDataMsgV01_04();
	    }

	    /// <summary>
	    /// Both handshake steps are triggered by message type 128. The first acknowledge sends the
	    /// storage request, and the second calls InitialHandshakeFinished. Other message types are
	    /// ignored.
	    /// </summary>
	    protected override void ProcessInitialHandshake(byte msgType) {
		if (msgType != 128) {	// wait for the acknowledge
		    return;
		}
		if (connectionRequestSent) {
		    InitialHandshakeFinished();
		} else {
		    // The request is not made in read-only mode, so writing to the CD stays possible.
		    SendConnectionRequest(true); // MSP Connection initialization has been successfull, now initialiaze the storage connection, not in readonly mode to enable CD writing
		    connectionRequestSent = true;
		}
	    }
	}
}

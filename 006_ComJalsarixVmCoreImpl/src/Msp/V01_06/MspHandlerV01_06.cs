using System.Net.Sockets;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
using Com.Jalsarix.VmCore.Impl.Msp.V01_04;
using log4net;
namespace Com.Jalsarix.VmCore.Impl.Msp.V01_06
{
	/// <summary>
	/// This class handles the MSP protocol version 01.06.xx of the server.
	/// </summary>
	internal class MspHandlerV01_06 : MspHandler
	{
		/// <summary>
		/// Marks that the storage connection request is already out, so the next acknowledge
		/// finishes the handshake instead of sending a second request.
		/// </summary>
		private bool connectionRequestSent = false;

	    /// <summary>
	    /// Reuses the 01.00 and 01.04 PDUs unchanged. Only the request connection, send data and
	    /// request data messages differ in 01.06, because those carry 64-bit sector fields.
	    /// </summary>
	    protected override void LoadPdus() {
		helloMsg       = new MspHelloMsgV01_00();
		versionMsgIn   = new MspVersionMsgV01_00();
		versionMsgOut  = new MspVersionMsgV01_00();
		authRdmSessionIdMsg = new MspAuthRdmSessionIdMsgV01_04();
		authLoginMsg        = new MspAuthLoginMsgV01_04();
		authHttpSessionIdMsg = new MspAuthHttpSessionIdMsgV01_04();
		authChallengeMsg     = new MspAuthChallengeMsgV01_04();
		authResponseMsg      = new MspAuthResponseMsgV01_04();
		requestConnectionMsg = new MspRequestConnectionMsgV01_06();
		pingMsgIn            = new MspPingMsgV01_04();
		pingMsgOut           = new MspPingMsgV01_04();
		pongMsgIn            = new MspPongMsgV01_04();
		pongMsgOut           = new MspPongMsgV01_04();
		quitMsgIn            = new MspQuitMsgV01_04();
		quitMsgOut           = new MspQuitMsgV01_04();
		sendDataMsgIn        = new MspSendDataMsgV01_06();
		sendDataMsgOut       = new MspSendDataMsgV01_06();
		dataAckMsg           = new MspDataAckMsgV01_04();
		responseConnectionMsg = new MspResponseConnectionMsgV01_04();
		requestDataMsg        = new MspRequestDataMsgV01_06();
    }

	    /// <summary>
	    /// Runs in two steps, each triggered by message type 128. The first acknowledge confirms
	    /// the MSP session and sends the storage request. The second acknowledge confirms storage
	    /// and ends the handshake. Any other message type is ignored while waiting.
	    /// </summary>
	    protected override void ProcessInitialHandshake(byte msgType) {
		if (msgType != 128) {	// wait for the acknowledge
		    return;
		}
		if (!connectionRequestSent) {	// MSP connection initialization successful, now establish the storage connection, but not in readonly mode to enable CD writing
		    // The argument is passed as it stands. The request is not made in read-only mode, so
		    // writing to the CD stays possible.
		    SendConnectionRequest(true);
		    connectionRequestSent = true;
		} else {	// now connection to storage device was established too
		    InitialHandshakeFinished();
		}
	    }
	}
}

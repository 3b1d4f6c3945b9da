using System.Net.Sockets;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.VmCore.Impl.Msp.Pdu;
using Com.Jalsarix.VmCore.Impl.Msp.V01_00;
namespace Com.Jalsarix.VmCore.Impl.Msp
{
	/// <summary>
	/// This class handles the MSP protocol version negotiation with the server.
	/// </summary>
	internal class MspVersionNegotiator : MspHandler
	{
	    /// <summary>
	    /// Only hello and version PDUs are loaded, because this handler is used just to agree on a
	    /// version before a versioned handler takes over.
	    /// </summary>
	    protected override void LoadPdus() {
		helloMsg       = new MspHelloMsgV01_00();
		versionMsgIn   = new MspVersionMsgV01_00();
		versionMsgOut  = new MspVersionMsgV01_00();
	    }
	}
}

using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP ping message
	/// </summary>
	internal abstract class MspPingMsg : MspMessage
	{
	}
}

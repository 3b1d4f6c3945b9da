using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP pong message
	/// </summary>
	internal abstract class MspPongMsg : MspMessage
	{
	}
}

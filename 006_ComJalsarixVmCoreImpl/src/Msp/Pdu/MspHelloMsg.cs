using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP hello message.
	/// </summary>
	internal abstract class MspHelloMsg : MspMessage
	{
	}
}

using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.VmCore.Impl.Msp.Pdu
{
	/// <summary>
	/// This class handles the MSP authentication message containing
	/// Http session ID
	/// </summary>
	internal abstract class MspAuthHttpSessionIdMsg : MspMessage
	{
	}
}

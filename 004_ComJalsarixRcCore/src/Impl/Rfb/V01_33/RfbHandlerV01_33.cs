/*
 * Extends the V01_32 handler by replacing the high-resolution pointer message with its V01_33 form
 * and reporting bit-stream version 2.
 */
using System.Runtime.CompilerServices;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_32;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_33
{
	internal class RfbHandlerV01_33 : RfbHandlerV01_32
	{
		protected override void LoadPdus()
		{
			// The base loads every other message first, and the assignment after it overrides only
			// the pointer message.
			base.LoadPdus();
			hiResPointerEventMsg = new RfbHiResPointerEventMsgV01_33();
		}

		internal override int GetEHiveBitStreamVersion()
		{
			return 2;
		}
	}
}

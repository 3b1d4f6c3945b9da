/*
 * Reads the device's table of virtual-media shares into a list of VMMountRequestResponse entries,
 * each made from two length-prefixed strings.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
	internal class RfbVMShareTableMsgV01_28 : RfbVMShareTableMsg
	{
		public RfbVMShareTableMsgV01_28()
		{
		}

		public override void Read(MonitoringDataInputStream sIn, bool skipType)
		{
			if (!skipType)
			{
				sIn.ReadByte();
			}
			// The count is a single byte, so the table holds 0–255 entries, and a count of 0
			// leaves an empty list.
			int count = sIn.ReadByte();
			VmShareList = new List<VMMountRequestResponse>(count);
			for (int i = 0; i < count; i++)
			{
				// Both length bytes come first, then both strings, e.g. lengths 3 and 5 are
				// followed by 3 bytes and then 5 bytes.
				int firstLength = sIn.ReadByte();
				int secondLength = sIn.ReadByte();
				string first = sIn.ReadString(firstLength);
				string second = sIn.ReadString(secondLength);
				VmShareList.Add(new VMMountRequestResponse(first, second));
			}
		}
	}
}

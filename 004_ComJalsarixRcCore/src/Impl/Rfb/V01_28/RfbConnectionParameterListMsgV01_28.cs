/*
 * Reads a connection parameter list as a count byte followed by that many key/value pairs, which
 * are collected in wire order.
 */
using System.Collections.Generic;

using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

using Com.Jalsarix.Core.Impl;



namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbConnectionParameterListMsgV01_28 : RfbConnectionParameterListMsg
    {
        public override void Read(MonitoringDataInputStream sIn, bool skipType)
        {
            if (!skipType)
                sIn.ReadByte(); // subType
            this.Parameters = new List<KeyValuePair<string, string>>();
            int cnt = sIn.ReadByte();
            for (int i = 0; i < cnt; ++i)
            {
                // Both lengths come before either string, so with lengths 3 and 2 the reader takes
                // a key of length 3 and then a value of length 2; each length is a single byte,
                // capping it at 255.
                int keyLen = sIn.ReadByte(); // Key length
                int valueLen = sIn.ReadByte(); // Value length
                string key = sIn.ReadString(keyLen); // Key string
                string value = sIn.ReadString(valueLen); // Value string
                Parameters.Add(new KeyValuePair<string, string>(key, value));
            }
        }
    }
}

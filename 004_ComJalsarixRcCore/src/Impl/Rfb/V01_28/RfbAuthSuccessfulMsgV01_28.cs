using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;

using Com.Jalsarix.Core.Impl;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    /// <summary>
    /// Response sent to the client if the authentication was successful.
    /// </summary>
    internal class RfbAuthSuccessfulMsgV01_28 : RfbAuthSuccessfulMsg
    {
        public override void Read(MonitoringDataInputStream sIn, bool skipType)
        {
            if (!skipType)
                sIn.ReadByte();
            // After the type byte come one reserved byte and two reserved bytes, and then the
            // 32-bit connection flags.
            sIn.ReadByte(); // reserved
            sIn.ReadUnsignedShort(); // reserved
            this.ConnectionFlags = sIn.ReadUnsignedInt();
        }
    }
}

/*
 * Parses the server's answer to a scan session request and hands it to HandleScanSessionResponse,
 * which either reports the new session or quits.
 */
namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00
{
    using Com.Jalsarix.Core.Impl;


    internal class ScanSessionResponse : MessageToCommandProducer<RspMessageHandlerV01_00>
    {
        public bool Ack { get; private set; }

        public int Reason { get; private set; }

        public int ScanReferralId { get; private set; }

        /// <summary>
        /// The default (false, -1, -1) instance only serves to call ReadMessage; parsed values come
        /// from the private constructor.
        /// </summary>
        public ScanSessionResponse()
            : this(false, -1, -1)
        {
        }

        private ScanSessionResponse(bool ack, int reason, int scanReferralId )
        {
            Ack = ack;
            Reason = reason;
            ScanReferralId = scanReferralId;
        }

        public MessageToCommandProducer<RspMessageHandlerV01_00> ReadMessage(MonitoringDataInputStream sIn)
        {
            // Fields read in order: one ack byte where any nonzero value means true, a skipped
            // short, the int reason and the int referral id.
            bool ack = (sIn.Read() & 0xff) != 0;
            sIn.ReadShort();
            int reason = sIn.ReadInt();
            int scanReferralId = sIn.ReadInt();

            return new ScanSessionResponse(ack, reason, scanReferralId);
        }

        public void Visit(RspMessageHandlerV01_00 v)
        {
            v.HandleScanSessionResponse(this);
        }
    }
}

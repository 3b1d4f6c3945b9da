/*
 * Reads the authentication challenge: a one-byte length followed by that many challenge bytes.
 */
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    internal class RfbSessionChallengeMsgV01_28 : RfbSessionChallengeMsg
    {
        public override void Read( MonitoringDataInputStream sIn, bool skipType )
        {
            if( !skipType )
            {
                sIn.ReadByte(); //  type
            }

            int challengeLen = sIn.ReadByte();
            // A zero length leaves Challenge null rather than an empty array.
            if( challengeLen > 0 )
            {
                Challenge = new byte [ challengeLen ];
                sIn.ReadFully( Challenge );
            }
            else
            {
                Challenge = null;
            }
        }
    }
}

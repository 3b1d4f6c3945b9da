/*
 * Reads an authentication challenge sent as the text "RAP CHAL=" followed by 64 raw bytes, 73
 * bytes in all. A wrong prefix throws AudioException; otherwise the 64 bytes after the prefix
 * become Challenge.
 */
using System;
using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.AudioCore.Impl.Rap.Pdu;

namespace Com.Jalsarix.AudioCore.Impl.Rap.V02_00
{
    class RapAuthChallengeMsgV02_00 : RapAuthChallengeMsg
    {
        public override void Read(MonitoringDataInputStream sIn)
        {
            int startLength = "RAP CHAL=".Length;
            
            byte[] buf = new byte[64 + startLength];
            Challenge = new byte[64];
            
            sIn.ReadFully(buf);

            // Check message integrity
            if (!StringEncoding.StringFromAnsi(buf).Substring(0, startLength).Equals("RAP CHAL="))
            {
                throw new AudioException(T.@_("Device doesn't have valid authentication challenge format"));
            }

            // Copy from buffer to byte[] 
            Array.Copy(buf, startLength, Challenge, 0, Challenge.Length);
        }
    }
}

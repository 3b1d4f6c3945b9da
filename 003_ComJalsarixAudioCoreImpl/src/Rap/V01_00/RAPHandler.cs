/*
 * Writes and reads the first two RAP handshake messages. The hello message is a fixed 11-byte ANSI
 * greeting. The version message is a 16-character line whose characters 10 to 14 carry a two-digit
 * major, a dot and a two-digit minor version. Read checks that line character by character, and
 * Write rebuilds it from VersionString.
 */
using System;
using Com.Jalsarix.AudioCore.Impl.Rap.Pdu;
using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;


namespace Com.Jalsarix.AudioCore.Impl.Rap.V01_00
{
    internal class RapHelloMsgV01_00 : RapHelloMsg
    {
        #region RapHelloMsg Members

        public override void Write(MonitoringDataOutputStream sOut)
        {
            //regular request is "e-RIC RAP Pxx"
            byte[] rq = new byte[11];
            // The greeting fills the 11-byte array; any byte it does not cover stays zero.
            byte[] str = StringEncoding.StringToAnsi("e-RIC RAP P");
            Array.Copy(str, rq, str.Length);
            base.Write(rq);
            sOut.Write(this);
        }

        #endregion
    }

    internal class RapVersionMsgV01_00 : RapVersionMsg
    {                                  
        #region RapVersionMsg Members
        
        public override void Read(MonitoringDataInputStream sIn)
        {
            string str =  sIn.ReadString(16);
            // A different prefix, a non-digit, or a missing dot or newline raises AudioException
            // before either version field changes.
            if (!str.Substring(0, 10 ).Equals("e-RIC RAP xx.xx\n".Substring(0, 10)) || 
                (str[10] < '0' || str[10] > '9') ||
                (str[11] < '0' || str[11] > '9') ||
                (str[12] != '.') ||
                (str[13] < '0' || str[13] > '9') ||
                (str[14] < '0' || str[14] > '9') ||
                (str[15] != '\n'))
            {
                throw new AudioException(T._("Device hasn't a valid server version (protocol error)"));  
            }

            // For e-RIC RAP 02.00 followed by a newline, major is 0*10+2 = 2 and minor is 0*10+0 =
            // 0.
            VersionMajor = ((str[10] - '0') * 10) + (str[11] - '0');
            VersionMinor = ((str[13] - '0') * 10) + (str[14] - '0');
        }

        public override void Write(MonitoringDataOutputStream sOut)
        {
            // VersionString pads both numbers to two digits, so major 2 and minor 0 give e-RIC RAP
            // 02.00 plus a newline, the same 16 characters Read expects; Flush sends them at once.
            string str = "e-RIC RAP xx.xx\n".Substring(0, 10) + VersionString + "\n";
            sOut.Write(StringEncoding.StringToAnsi(str));
            sOut.Flush();
        }

        #endregion
    }
}

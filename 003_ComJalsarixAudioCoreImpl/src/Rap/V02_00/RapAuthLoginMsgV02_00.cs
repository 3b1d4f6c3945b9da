/*
 * Writes the login message: type 4, a reserved zero byte, the username and password byte lengths
 * as unsigned 16-bit values, then both strings in ANSI without terminators. For example, user
 * "abc" with password "xy" gives lengths 3 and 2 and 11 bytes in all.
 */
using System;
using Com.Jalsarix.AudioCore.Impl.Rap.Pdu;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.AudioCore.Impl.Rap.V02_00
{
    class RapAuthLoginMsgV02_00 : RapAuthLoginMsg
    {
        public override void Write(MonitoringDataOutputStream sOut)
        {
            byte[] username = StringEncoding.StringToAnsi(Username);
            byte[] password = StringEncoding.StringToAnsi(Password);

            // Type
            WriteByte(4);

            // Reserved
            WriteByte(0);

            // Length user
            WriteUnsignedShort((ushort)username.Length);

            // Length Password
            WriteUnsignedShort((ushort)password.Length);

            // Username w/o trailing \0
            Write(username);

            // Password w/o trailing \0
            Write(password);

            sOut.Write(this);
        }
    }
}

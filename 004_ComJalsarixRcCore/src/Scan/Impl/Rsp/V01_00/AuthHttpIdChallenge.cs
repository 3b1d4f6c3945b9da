/*
 * Parses the device's HTTP-session authentication challenge, a fixed 73-byte record made of the
 * "RSP CHAL=" prefix and 64 challenge bytes; the parameterless instance is the template reader.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp.V01_00
{
    class AuthHttpIdChallenge : MessageToCommandProducer<object>
    {
        public byte[] Challenge { get; private set; }
        public AuthHttpIdChallenge()
            : this(null)
        {}

        public AuthHttpIdChallenge(byte[] challenge)
        {
            Challenge = challenge;
        }

        public MessageToCommandProducer<object> ReadMessage(MonitoringDataInputStream sIn)
        {
            // 73 = 9 bytes of "RSP CHAL=" + 64 bytes of challenge.
            byte[] buf = new byte[73];
            byte[] challenge = new byte[64];

            sIn.ReadFully(buf);

            var str = StringEncoding.StringFromEncoding(buf, "ISO-8859-1");

            if(!str.Substring(0, 9).Equals("RSP CHAL="))
            {
                throw new ScanCoreException("Device doesn't have valid authentication challenge format");
            }
            // Only the 64 bytes after the prefix are kept; the prefix is dropped once it has been
            // checked.
            System.Array.Copy(buf, 9, challenge, 0, challenge.Length);
            return new AuthHttpIdChallenge(challenge);
        }

        /// <summary>
        /// Visit is empty, so a dispatched challenge triggers no handler callback.
        /// </summary>
        public void Visit(object v)
        {}
    }
}

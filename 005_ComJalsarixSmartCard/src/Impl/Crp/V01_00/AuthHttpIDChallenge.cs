using System;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.SmartCard.Impl.Crp.V01_00
{
    /// <summary>
    /// Message from the Device with authentication info
    /// </summary>
    internal class AuthHttpIDChallenge : IMessageToCommandProducer<object>
    {
        private readonly byte[] _challenge;
        public byte[] Challenge
        {
            get
            {
                return _challenge;
            }
        }

        /// <remarks>
        /// Only to create ready to be deserialized message. The object will not have the member variables
        /// initialized
        /// </remarks>
        public AuthHttpIDChallenge()
            : this(null)
        {
        }

        private AuthHttpIDChallenge(byte[] challenge)
        {
            this._challenge = challenge;
        }

        public IMessageToCommandProducer<object> ReadMessage(MonitoringDataInputStream mis)
        {
            // The challenge message is 73 bytes: the 9 byte "CRP CHAL=" prefix followed by a 64
            // byte challenge.
            byte[] b = new byte[73];
            byte[] auth_chal = new byte[64];
            mis.ReadFully(b);
            if (!StringEncoding.StringFromAnsi(b).Substring(0, 9).Equals("CRP CHAL="))
            {
                throw new SmartCardException("Device doesn't have valid authentication _challenge format");
            }
            // Only the 64 challenge bytes after the prefix are kept.
            Array.Copy(b, 9, auth_chal, 0, auth_chal.Length);
            return new AuthHttpIDChallenge(auth_chal);
        }

        public void Visit(object v)
        {
            // no action
        }
    }
}

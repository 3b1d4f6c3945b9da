using System;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.SmartCard.Impl.Crp
{
    /// <summary>
    /// This particular CRP message is special as it is inherently designed to support all possible protocol version
    /// as defined after each release. 
    /// </summary>
    internal class CRPVersionMessage : IMessageToCommandProducer<object>
    {
        /// <summary>
        /// Protocol Version Minor
        /// </summary>
        private readonly int _versionMinor;
        public int VersionMinor
        {
            get { return this._versionMinor; }
        }

        /// <summary>
        /// Protocol Version Major
        /// </summary>
        private readonly int _versionMajor;
        public int VersionMajor
        {
            get { return this._versionMajor; }
        }

        /// <summary>
        /// Creates a instance. This is needed to when deserializing from the device
        /// </summary>
        public CRPVersionMessage():this(-1, -1)
        {
        }

        private CRPVersionMessage(int versionMajor, int versionMinor)
        {
            this._versionMajor = versionMajor;
            this._versionMinor = versionMinor;
        }

        public IMessageToCommandProducer<object> ReadMessage(MonitoringDataInputStream mis)
        {
            // The version message is exactly 16 bytes: a 10 byte prefix, two digits, a dot, two
            // digits and a newline.
            byte[] b = new byte[16];

            mis.ReadFully(b);
            String versionString;

            try
            {
                versionString = StringEncoding.StringFromAnsi(b);
            }
            catch (Exception ex)
            {
                throw new SmartCardException(ex);
            }

            // The digits are checked on the raw bytes, so the text decoding only matters for the
            // prefix comparison.
            if (!versionString.Substring(0, 10).Equals("e-RIC CRP xx.xx\n".Substring(0, 10))
                || b[10] < '0' || b[10] > '9' || b[11] < '0' || b[11] > '9' || b[12] != '.'
                || b[13] < '0' || b[13] > '9' || b[14] < '0' || b[14] > '9' || b[15] != '\n')
            {
                throw new SmartCardException("Incorrect protocol version format");
            }
            // 48 is the ASCII code of '0'; e.g. bytes "01.00" give major 1 and minor 0, so each
            // part ranges from 0 to 99.
            int major = (b[10] - 48) * 10 + (b[11] - 48);
            int minor = (b[13] - 48) * 10 + (b[14] - 48);
            return new CRPVersionMessage(major, minor);
        }

        public void Visit(object v)
        {
        }

        /// <summary>
        /// Returns the version as a formatted string, useful for creating the class name dynamically of the
        /// CRPHandler V**_** class
        /// </summary>
        public String GetVersionAsString()
        {
            // Produces e.g. "V01_00", which LoadProtocolHandler uses in both the namespace and the
            // class name.
            return "V" + GetFormatted(this.VersionMajor) + "_" + GetFormatted(VersionMinor);
        }

        /// <summary>
        ///  returns the formatted 2 digit number
        /// </summary>
        private static String GetFormatted(int val)
        {
            if (val < 10)
            {
                return "0" + val;
            }
            else
            {
                return val + "";
            }
        }
    }
}

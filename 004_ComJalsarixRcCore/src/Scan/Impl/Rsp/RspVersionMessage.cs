/*
 * Parses the server's 16-byte version line "e-RIC RSP MM.mm\n" into major and minor numbers, and
 * builds the folder-style name that RspHandler uses to find the version-specific handler class.
 */
using Com.Jalsarix.Core.Impl;
using System;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp
{
    class RspVersionMessage : MessageToCommandProducer<object>
    {
        private readonly int versionMajor;
        private readonly int versionMinor;

        public int VersionMajor { get { return versionMajor; } }
        public int VersionMinor { get { return versionMinor; } }

        /// <summary>
        /// For example, major 1 and minor 0 give "V01_00", the suffix of both the namespace and the
        /// handler class name.
        /// </summary>
        public string VersionAsString { get { return "V" + GetFormatted(versionMajor) + "_" + GetFormatted(versionMinor); } }

        /// <summary>
        /// The parameterless instance holds -1 for both numbers and serves only as a template whose
        /// ReadMessage returns a populated instance.
        /// </summary>
        public RspVersionMessage()
            : this(-1, -1)
        { }

        private RspVersionMessage(int versionMajor, int versionMinor)
        {
            this.versionMajor = versionMajor;
            this.versionMinor = versionMinor;
        }

        public MessageToCommandProducer<object> ReadMessage(MonitoringDataInputStream sIn)
        {
            // Exactly 16 bytes are read; ReadFully blocks until the whole line has arrived.
            byte[] bytebuf = new byte[16];
            sIn.ReadFully(bytebuf);
            string strbuf;
            try
            {
                strbuf = StringEncoding.StringFromEncoding(bytebuf, "ISO-8859-1");
            }
            catch(Exception e)
            {
                throw new ScanCoreException(e);
            }
            // The prefix, the two digit pairs, the dot and the final newline are each checked byte
            // by byte; any mismatch rejects the version line.
            if(!strbuf.Substring(0, 10).Equals("e-RIC RSP xx.xx\n".Substring(0, 10)) 
                || bytebuf[10] < '0' || bytebuf[10] > '9' || bytebuf[11] < '0' || bytebuf[11] > '9'
             || bytebuf[12] != '.' || bytebuf[13] < '0' || bytebuf[13] > '9' || bytebuf[14] < '0' || bytebuf[14] > '9'
             || bytebuf[15] != '\n')
            {
                throw new ScanCoreException("Incorrect protocol version format");
            }
            // The digits are converted by subtracting '0'; for example, "e-RIC RSP 01.02\n" gives
            // major 1 and minor 2.
            int major = (bytebuf[10] - '0') * 10 + (bytebuf[11] - '0');
            int minor = (bytebuf[13] - '0') * 10 + (bytebuf[14] - '0');
            return new RspVersionMessage(major, minor);
        }

        /// <summary>
        /// Visit does nothing, because this message is consumed directly during negotiation rather
        /// than dispatched.
        /// </summary>
        public void Visit(object v)
        {}

        private static string GetFormatted(int val)
        {
            int v = val;
            if (v < 10)
            {
                return "0" + v.ToString();
            }
            return v.ToString() + "";
        }
    }
}

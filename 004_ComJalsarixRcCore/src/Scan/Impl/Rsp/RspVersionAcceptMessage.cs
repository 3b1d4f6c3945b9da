/*
 * Writes the client's acceptance of the negotiated version as a 16-byte text line that mirrors the
 * server's version line, with both numbers padded to two digits.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp
{
    class RspVersionAcceptMessage : CommandToMessageWriter
    {
        private readonly int versionMajor;
        private readonly int versionMinor;

        public RspVersionAcceptMessage(int major, int minor)
        {
            versionMajor = major;
            versionMinor = minor;
        }

        public void WriteMessage(MonitoringDataOutputStream sOut)
        {
            // Numbers below 10 get a leading zero; for example, 1 becomes "01".
            string stringMaj = versionMajor.ToString() + "";
            if (versionMajor < 10)
            {
                stringMaj = "0" + stringMaj;
            }
            string stringMin = versionMinor.ToString() + "";
            if (versionMinor < 10)
            {
                stringMin = "0" + stringMin;
            }
            // The first 10 characters of the template are "e-RIC RSP "; for version 1.0 the line
            // is "e-RIC RSP 01.00\n", 16 bytes in total.
            string str = "e-RIC RSP xx.xx\n".Substring(0, 10) + stringMaj + '.' + stringMin + '\n';
            try
            {
                sOut.Write(StringEncoding.StringToEncoding(str, "ISO-8859-1"));
                sOut.Flush();
            }
            catch(System.Exception e)
            {
                throw new ScanCoreException(e);
            }
        }
    }
}

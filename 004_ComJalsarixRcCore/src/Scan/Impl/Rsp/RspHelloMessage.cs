/*
 * Sends the opening RSP hello: a fixed ISO-8859-1 text followed by a terminating zero byte,
 * flushed at once.
 */
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Scan.Impl.Rsp
{
    class RspHelloMessage : CommandToMessageWriter
    {
        public void WriteMessage(MonitoringDataOutputStream sOut)
        {
            try
            {
                sOut.Write(StringEncoding.StringToEncoding("e-RIC RSP P" , "ISO-8859-1"));
                sOut.WriteByte(0);
                sOut.Flush();
            }
            catch(System.Exception e)
            {
                // Any write or encoding failure surfaces as ScanCoreException, so the handshake
                // caller sees a single exception type.
                throw new ScanCoreException(e);
            }
        }
    }
}

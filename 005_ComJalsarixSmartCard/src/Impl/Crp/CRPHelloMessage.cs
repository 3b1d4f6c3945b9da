using System;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.SmartCard.Impl.Crp
{
    /// <summary>
    /// This class is responsible for writing the CRP hello message
    /// </summary>
    internal class CRPHelloMessage : ICommandToMessageWriter
    {
        public void WriteMessage(MonitoringDataOutputStream os)
        {
            try
            {
                // The hello ends with a single zero byte after the ANSI text and is flushed so the
                // device sees it before a reply is awaited.
                os.Write(StringEncoding.StringToAnsi("e-RIC CRP P"));
                os.WriteByte(0);
                os.Flush();
            }
            catch (Exception ex)
            {
                throw new SmartCardException(ex);
            }
        }

    }
}

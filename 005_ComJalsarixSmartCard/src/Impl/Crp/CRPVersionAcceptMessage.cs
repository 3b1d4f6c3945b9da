/*
 * Sends the device a line accepting a protocol version: the fixed prefix, then the major and minor
 * numbers as two digits each around a dot, then a newline, and flushes the stream.
 */
using System;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.SmartCard.Impl.Crp
{
    /// <summary>
    /// This class is responsible for writing the CRP version accept message
    /// </summary>
    internal class CRPVersionAcceptMessage : ICommandToMessageWriter
    {
        private readonly int _versionMajor;
        private readonly int _versionMinor;

        public CRPVersionAcceptMessage(int major, int minor)
        {
            this._versionMajor = major;
            this._versionMinor = minor;
        }

        public void WriteMessage(MonitoringDataOutputStream os)
        {
            String majorStr = this._versionMajor + "";
            String minorStr = this._versionMinor + "";

            // Single digits get a leading zero to fit the two-digit layout, so major 1 and minor 0
            // give "e-RIC CRP 01.00\n"; a value of 100 or more is written with three digits.
            if (this._versionMajor < 10)
            {
                majorStr = "0" + majorStr;
            }
            if (this._versionMinor < 10)
            {
                minorStr = "0" + minorStr;
            }
            String crpVersion = "e-RIC CRP xx.xx\n".Substring(0, 10) + majorStr + "." + minorStr + "\n";
            try
            {
                os.Write(StringEncoding.StringToAnsi(crpVersion));
                os.Flush();
            }
            catch (Exception ex)
            {
                throw new SmartCardException(ex);
            }
        }
    }
}

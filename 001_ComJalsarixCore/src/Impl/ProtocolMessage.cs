using System.IO;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// A protocol data unit: it collects its fields in its own buffer and is sent in one piece
    /// with sOut.Write(this).
    /// </summary>
    public abstract class ProtocolMessage : MonitoringDataOutputStream
    {
        protected ProtocolMessage() : base(new MemoryStream(), true)
        {
        }

        public virtual void Write(MonitoringDataOutputStream sOut)
        {
        }

        public virtual void Read(MonitoringDataInputStream sIn, bool skipType)
        {
        }

        public virtual void Read(MonitoringDataInputStream sIn)
        {
            Read(sIn, false);
        }

        /// <summary>
        /// An unsigned 16.16 fixed-point number sent as a 32-bit integer.
        /// </summary>
        public void WriteUnsignedFixedPointAsInt(double v)
        {
            WriteUnsignedInt((uint)(v * 65536));
        }
    }
}

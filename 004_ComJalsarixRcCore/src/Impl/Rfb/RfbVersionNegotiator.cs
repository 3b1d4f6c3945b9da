using System;
namespace Com.Jalsarix.RcCore.Impl.Rfb
{
    /// <summary>
    /// Base implementation for all RfbVersion classes. Manages the version
    /// exchange process and mediates between specific sub versions.
    /// </summary>
    internal class RfbVersionNegotiator : RfbHandler
    {
        /// <summary>
        /// Only the hello and version PDUs are loaded here, because only the version exchange takes
        /// place before a sub-version is chosen.
        /// </summary>
        protected override void LoadPdus()
        {
            helloMsg = new V01_00.RfbHelloMsgV01_00();
            versionMsgIn = new V01_00.RfbVersionMsgV01_00();
            versionMsgOut = new V01_00.RfbVersionMsgV01_00();
        }

        // The negotiator receives no framebuffer update, so the update properties are never asked.
        protected override Boolean UpdateIsZlib() { return false; }
        internal override Boolean UpdateIsChunkWise() { return false; }
        protected override Boolean UpdateRectIsZlibStreamed() { return false; }
        protected override Boolean UpdateRectIsZlibCompress() { return false; }
        protected override UInt32 GetUpdateRectEncoding() { return 0; }
        protected override UInt32 GetUpdateRectSubencoding() { return 0; }
    }
}

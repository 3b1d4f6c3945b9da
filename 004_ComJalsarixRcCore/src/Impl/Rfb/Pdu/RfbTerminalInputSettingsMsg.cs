/*
 * Abstract message that exposes TerminalBlockInputSettings, which only subclasses can assign.
 */
namespace Com.Jalsarix.RcCore.Impl.Rfb.Pdu
{
    internal abstract class RfbTerminalInputSettingsMsg : RfbMessage
    {
        /// <summary>
        /// The TerminalBlockInputSettings 
        /// </summary>
        public TerminalBlockInputSettings TerminalBlockInputSettings
        {
            get;
            // Outside code can only read the settings; subclasses fill them in.
            protected set;
        }
    }
}

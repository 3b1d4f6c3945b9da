namespace Com.Jalsarix.RcCore.Impl.Rfb.Pdu
{
    internal abstract class RfbTerminalConfigMsg : RfbMessage
    {
        /// <summary>
        /// The TerminalBlockConfig related to the power switch
        /// </summary>
        public TerminalBlockConfig TerminalBlockConfig
        {
            // Only subclasses set this, when they decode the server message.
            get;
            protected set;
        }
    }
}

namespace Com.Jalsarix.RcCore.Impl.Rfb.Pdu
{
    internal class RfbTerminalControlRequestMsg : RfbMessage
    {
        /// <summary>
        /// The TerminalBlockConfig to be set
        /// </summary>
        public TerminalBlockConfig TerminalBlockConfig
        {
            // Set by the caller before the request is written.
            get;
            set;
        }
    }
}

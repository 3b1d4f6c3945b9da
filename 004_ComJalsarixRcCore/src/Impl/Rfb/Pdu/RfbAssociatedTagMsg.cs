namespace Com.Jalsarix.RcCore.Impl.Rfb.Pdu
{
    /// <summary>
    ///  Used to tag an RFB session as a client of a JIVE that also supports MMC.
    /// </summary>
    internal class RfbAssociatedTagMsg : RfbMessage
    {
        /// <summary>
        /// The tag associated with a an jive client that also supports MMC.
        /// </summary>
        public string AssociatedTag { get; set; }
    }
}

namespace Com.Jalsarix.RcCore.Impl.Rfb.Pdu
{
    /// <summary>
    /// Generic chunk-wise fb update rect message (header)
    /// </summary>
    internal abstract class RfbFramebufferUpdateChunkRectHeaderMsg : RfbFramebufferUpdateRectMsg
    {
    }

}

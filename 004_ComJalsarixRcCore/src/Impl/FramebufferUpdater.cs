namespace Com.Jalsarix.RcCore.Impl
{
    /// <summary>
    /// Callback handed to a renderer through SetFramebufferUpdater.
    /// </summary>
    interface FramebufferUpdater
    {
        void UpdateFramebuffer();
    } // interface FramebufferUpdater
} // namespace Com.Jalsarix.RcCore.Impl

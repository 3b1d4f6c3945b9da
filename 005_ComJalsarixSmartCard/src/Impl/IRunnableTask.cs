namespace Com.Jalsarix.SmartCard.Impl
{
    /// <summary>
    /// Mimics java.lang.Runnable.
    /// </summary>
    internal interface IRunnableTask
    {
        void Run();

        /// <summary>
        /// Returns the wrapped task object.
        /// </summary>
        object GetTask();
    }
}

namespace Com.Jalsarix.SmartCard.Impl
{
    /// <summary>
    /// Mimics java.util.concurrent.Callable.
    /// </summary>
    internal interface ICallable<T> where T : class
    {
        /// <summary>
        /// Returns a reference type.
        /// </summary>
        T Call();
    }
}

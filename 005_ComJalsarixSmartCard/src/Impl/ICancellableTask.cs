namespace Com.Jalsarix.SmartCard.Impl
{
    /// <summary>
    /// Mimics java.util.concurrent.Future.
    /// </summary>
    internal interface ICancellableTask<T>
    {

        /// <summary>
        /// Cancel the task.
        /// </summary>
        /// <returns>
        /// true if the the task is cancelled
        /// false if the task could not be cancelled.
        /// </returns>
        bool Cancel();

        /// <returns>
        /// true if task was cancelled before it completed.
        /// </returns>
        bool IsCancelled();

        /// <returns>
        /// true if task completed.
        /// </returns>
        bool IsDone();

        /// <summary>
        /// Waits if necessary for task to complete.
        /// </summary>
        /// <returns>
        /// Result of task.
        /// </returns>
        T Get();
    }
}

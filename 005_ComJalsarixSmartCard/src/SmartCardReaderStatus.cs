namespace Com.Jalsarix.SmartCard
{
    /// <summary>
    /// Indicates if a card reader is present, absent or unknown.
    /// </summary>
    public enum SmartCardReaderStatus
    {
        PRESENT,
        ABSENT,
        /// <summary>
        /// Used when presence cannot be determined.
        /// </summary>
        UNKNOWN
    }
}

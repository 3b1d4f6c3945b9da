namespace Com.Jalsarix.VmCore.Impl.Media {
    /// <summary>
    /// Return codes of the native drive library, also carried as the return code of LSP replies;
    /// 0 is success.
    /// </summary>
    internal enum ReadError {
        READ_OK = 0,
        ACCESS_DENIED,
        NO_MEDIUM,
        READ_ERROR,
        NOT_SUPPORTED,
        READ_OK_WITH_WARNING,
        UNKNOWN_ERROR,
        DRIVE_LOCK_ERROR,
        MEDIUM_CHANGING
    }
}

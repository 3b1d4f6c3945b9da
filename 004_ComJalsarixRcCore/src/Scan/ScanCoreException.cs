/*
 * Exception type deriving from ProtocolException whose constructors all forward their arguments
 * unchanged to the matching base constructor, optionally adding an integer error code or a wrapped
 * inner exception.
 */
namespace Com.Jalsarix.RcCore.Scan
{
    public class ScanCoreException : Com.Jalsarix.Core.ProtocolException
    {
        public ScanCoreException() : base()
        {
        }

        public ScanCoreException(string message)
            : base(message)
        {
        }

        public ScanCoreException(int errorCode, string message)
            : base(errorCode, message)
        {
        }

        public ScanCoreException(string message, System.Exception exception)
            : base(message, exception)
        {
        }

        public ScanCoreException(int errorCode, string message, System.Exception exception)
            : base(errorCode, message, exception)
        {
        }

        /// <summary>
        /// Passes null as the message beside the wrapped exception, so what message is reported is
        /// left to the base constructor.
        /// </summary>
        public ScanCoreException(System.Exception exception)
            : base(null, exception)
        {
        }

    }

}

/*
 * Reports a failed smart card module initialization and carries an ExceptionCause that callers
 * read through GetExceptionCause.
 */
using System;

namespace Com.Jalsarix.SmartCard {

    public class SmartCardInitException : Exception {
        public enum ExceptionCause { NATIVE_LIBRARY_ERROR, NO_SUPPORTED_SMARTCARD_IMPL, UNSUPPORTED_OS, UNKNOWN_ERROR, INTERNAL_ERROR }
        private readonly ExceptionCause _cause;

        /// <summary>
        /// A message-only failure always gets cause UNKNOWN_ERROR; the message keeps the fixed
        /// prefix.
        /// </summary>
        internal SmartCardInitException(String message) : base("Smart Card Module Initialization Failed : " + message)   {
            _cause = ExceptionCause.UNKNOWN_ERROR;
        }

        internal SmartCardInitException(ExceptionCause cause)
            : this(cause, null) {
        }
        internal SmartCardInitException(Exception ex)
            : this(ExceptionCause.UNKNOWN_ERROR, ex) {
        }

        /// <summary>
        /// Here the cause's enum name follows the prefix, e.g. "Smart Card Module Initialization
        /// Failed : UNSUPPORTED_OS".
        /// </summary>
        internal SmartCardInitException(ExceptionCause cause, Exception ex)
            : base("Smart Card Module Initialization Failed : " + cause, ex) {
                _cause = cause;
        }

        public ExceptionCause GetExceptionCause() {
            return _cause;
        }
    }
}

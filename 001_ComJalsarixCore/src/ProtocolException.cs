/*
 * Base for protocol errors that may carry a numeric error code, shown in hex in front of both
 * Message and ToString. Constructors without a code leave it at -1, which GetMessage treats as
 * having no code.
 */
using System;

namespace Com.Jalsarix.Core
{
    public abstract class ProtocolException : Exception
    {
        protected ProtocolException()
        {

        }

        protected ProtocolException(string message) : base(message)
        {

        }

        protected ProtocolException(int errorCode, string message) : base(message)
        {
            this.errorCode = errorCode;
        }

        protected ProtocolException(string message, Exception exception) : base(message, exception)
        {

        }

        protected ProtocolException(int errorCode, string message, Exception exception) : base(message, exception)
        {
            this.errorCode = errorCode;
        }

        protected ProtocolException(Exception exception) : base(null, exception)
        {

        }

        public int ErrorCode
        {
            get
            {
                return this.errorCode;
            }
        }

        private string GetMessage(string message)
        {
            // Example: code 0x1F with message "bad frame" gives "[0x1F]: bad frame". A negative
            // code other than -1 prints as eight hex digits, such as FFFFFFFE for -2.
            if (errorCode != -1)
            {
                // Add error code as hex if it exists.
                // Errors without error code should set base(null, exception) instead of calling the constructors that take an error code.
                message = "[0x" + errorCode.ToString("X") + "]: " + message;
            }

            return message;
        }

        public override string ToString()
        {
            return GetMessage(base.ToString());
        }

        public override string Message
        {
            get
            {
                return GetMessage(base.Message);
            }
        }

        /// <summary>
        /// -1 marks a missing code, so a real code of -1 cannot be told apart from no code and gets
        /// no prefix.
        /// </summary>
        private readonly int errorCode = -1;
    }
}

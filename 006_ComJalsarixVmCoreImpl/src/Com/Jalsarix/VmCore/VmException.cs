using System;
using log4net;

namespace Com.Jalsarix.VmCore
{
    /// <summary>
    /// This exception class may be thrown by the VirtualMedia clients
    /// if an error occurs when connecting to or communicating with
    /// the Virtual Media Agent (VMA).
    /// </summary>
    public class VmException : Com.Jalsarix.Core.ProtocolException
    {
        // a native Windows system error code, if one was given
        private int win32Error;

        /// <summary>
        /// Only the two constructors that take a win32Error argument set this value. Every other
        /// constructor leaves the field at its default of 0, so a reader seeing 0 cannot tell
        /// whether no native code was supplied or 0 was passed explicitly.
        /// </summary>
        public int Win32Error
        {
            get
            {
                return win32Error;
            }
        }

        /// <summary>
        /// Parameterless Constructor: Generates an exception with null error message.
        /// </summary>
        public VmException()
            : base()
        {

        }

        /// <summary>
        /// Constructor: Generates an exception with the given error message.
        /// </summary>
        ///<param name="message">An error detail message shown to user.</param>
        public VmException(String message)
            : base(message)
        {

        }

        /// <summary>
        /// Constructor: Generates an exception with the given error code and error message.
        /// </summary>
        /// <param name="errorCode">An error code specific to the exception.
        /// Client may take advantage of it in the future when need to act differently for different errors.</param>
        /// <param name="message">An error detail message shown to user.</param>
        public VmException(int errorCode, String message)
            : base(errorCode, message)
        {
        }

        /// <summary>
        /// Constructor: Generates an exception with the given error code and error message.
        /// </summary>
        /// <param name="errorCode">An error code specific to the exception. Must not be 0.
        /// 0 is reserved to indicate the error is NOT a protocol error.</param>
        /// <param name="message">An error detail message shown to user.</param>
        /// <param name="win32Error">A Win32 system error code</param>
        public VmException(int errorCode, String message, int win32Error)
            : base(errorCode, message)
        {
            // The base class is never given the native code; it receives only the protocol error
            // code and message. Win32Error is the only way to read the native code back.
            this.win32Error = win32Error;
        }

        /// <summary>
        /// Constructor: Generates an exception with the given exception message and exception.
        /// </summary>
        /// <param name="message">An exception message cascaded with passed-in exception.</param>
        /// <param name="e">An exception object.</param>
        public VmException(String message, Exception e)
            : base(message, e)
        {
        }

        /// <summary>
        /// Constructor: Generates an exception with the given error code and error message.
        /// </summary>
        /// <param name="errorCode">An error code specific to the exception. Must not be 0.
        /// 0 is reserved to indicate the error is NOT a protocol error.</param>
        /// <param name="message">An error detail message shown to user.</param>
        /// <param name="e">An exception object.</param>
        public VmException(int errorCode, String message, Exception e)
            : base(errorCode, message, e)
        {

        }

        /// <summary>
        /// Constructor: Generates an exception with the given error code and error message.
        /// </summary>
        /// <param name="errorCode">An error code specific to the exception. Must not be 0.
        /// 0 is reserved to indicate the error is NOT a protocol error.</param>
        /// <param name="message">An error detail message shown to user.</param>
        /// <param name="e">An exception object.</param>
        /// <param name="win32Error">A Win32 system error code</param>
        public VmException(int errorCode, String message, Exception e, int win32Error)
            : base(errorCode, message, e)
        {
            // This matches the three-argument form, with the inner exception also passed to the
            // base. The field is assigned after the base constructor has finished, so code running
            // during base construction still sees 0 here.
            this.win32Error = win32Error;
        }

        /// <summary>
        /// Constructor: Generates an exception with the given exception object.
        /// </summary>
        /// <param name="e">An exception object.</param>
        public VmException(Exception e)
            : base(null, e)
        {
        }
    }

}

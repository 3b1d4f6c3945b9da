namespace Com.Jalsarix.AudioCore
{
	using System;
	using Com.Jalsarix;
	using Com.Jalsarix.Core;
	
	/// <summary>
	/// Encapsulates errors within the context of an audio operation. Field
	/// <c/>errorCode defines the type of error that occurred,
	/// while <c/>errorMessage describes the error in text format. Optionally
	/// an exception object may contain the exception that resulted in the
	/// audio core exception.
	/// </summary>
	public class AudioException : ProtocolException
	{
        /// <summary>
        /// Standard Constructor.
        /// </summary>
        public AudioException() 
		{
		}
	
		/// <summary>
		/// Standard Constructor.
		/// </summary>
		/// <param name="message">Exception text.</param>
		public AudioException(String message) : base(message)
		{
		}

		/// <summary>
		/// Standard Constructor.
		/// </summary>
		/// <param name="errorCode">Error code.</param>
		/// <param name="message">Exception text.</param>
		public AudioException(int errorCode, String message) : base(errorCode, message)
		{
		}
	
		/// <summary>
		/// Standard Constructor.
		/// </summary>
		/// <param name="exception">Exception object.</param>
		public AudioException(System.Exception exception)
			:base(null, exception)
        {
        }

		/// <summary>
		/// Standard Constructor.
		/// </summary>
		/// <param name="message">Exception text.</param>
		/// <param name="exception">Exception object.</param>
		public AudioException(String message, System.Exception exception)
			:base(message, exception)
        {
        }

		/// <summary>
		/// Standard Constructor.
		/// </summary>
		/// <param name="errorCode">Error code.</param>
		/// <param name="message">Exception text.</param>
		/// <param name="exception">Exception object.</param>
		public AudioException(int errorCode, String message, System.Exception exception)
			:base(errorCode, message, exception)
        {
        }
    }
}

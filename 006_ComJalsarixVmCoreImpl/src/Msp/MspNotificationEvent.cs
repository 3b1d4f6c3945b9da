/*
 * Turns MSP numeric error codes into localized user messages on top of the core notification
 * event. Instances pass flags, an error code, a client-only flag and a message to the base
 * constructors. Clone rebuilds a new event from those four values. GetMessage ignores the stored
 * message text and looks the code up in the static table, which callers can also use without an
 * instance.
 */
using Com.Jalsarix.Core;
using Com.Jalsarix.VmCore.Impl.Msp;

namespace Com.Jalsarix.VmCore.Impl.Msp
{
	/// <summary>
	/// Encapsulates an notification event
	/// </summary>
	internal class MspNotificationEvent : Core.NotificationEvent
	{
		/// <summary>
		/// Construct an notification event
		/// </summary>
		public MspNotificationEvent(int flags, int errorCode) : base(flags, errorCode)
		{
		}

		/// <summary>
		/// Construct an error event
		/// </summary>
		public MspNotificationEvent(int flags, int errorCode, bool clientOnly, string errorMessage) : base(flags, errorCode, clientOnly, errorMessage)
		{
		}

		/// <summary>
		/// This method makes a deep copy of the notification event.
		/// </summary>
		/// <returns>Returns MspNotificationEvent object</returns>
		public override Core.NotificationEvent Clone()
		{
			// Uses the four-argument constructor so that the client-only flag and the message text
			// are passed to the copy along with flags and code.
			return new MspNotificationEvent(flags, ErrorCode, base.ClientGeneratedError, errorMessage);
		}

		/// <summary>
		/// Returns the error message for a particular MspNotificationEvent.
		/// </summary>
		public override string GetMessage()
		{
			// The text depends only on ErrorCode, so 0x32020003 gives "User cancelled connection."
			// whatever message was stored.
			return GetMessageString(ErrorCode);
		}

		/// <summary>
		/// Returns the error message for given error code
		/// </summary>
		public static string GetMessageString(int errorCode)
		{
		    // The cases are not in numeric order (0x30010006 and 0x30010007 come after higher
		    // codes). A switch matches by value, so order has no effect, but the whole list must
		    // be checked before a code is added because duplicate case labels do not compile.
		    switch (errorCode) {
		    // authentication errors
		    case 0x30000001:
		    	return (T._("Virtual Media mounting on the Port denied.\nContact your system administrator."));
		    // 0x30000001 and 0x30000002 return identical text.
		    case 0x30000002:
		    	return (T._("Virtual Media mounting on the Port denied.\nContact your system administrator."));
		    case 0x30000003:
		    	return (T._("Permission to transfer files from target to the virtual drive denied.\nContact your system administrator."));

		    // other errors
		    case 0x30010001:
		    	return (T._("Virtual Media mounting on the Port failed. Please try the again.\nIf you receive this error repeatedly, contact technical support for assistance."));
		    case 0x30010002:
		    	return (T._("Virtual Media mounting on the Port unavailable.\nContact your system administrator"));
		    case 0x30010003:
		    	return (T._("There is already a Virtual Media connection established to the selected drive.\nPlease disconnect the current virtual media connection before\nre-establishing a new Virtual media connection."));
		    case 0x30010004:
		        return (T._("There is already another virtual media connection active on the selected image.\nPlease disconnect the current virtual media connection before\nre-establishing a new Virtual media connection."));
		    case 0x30010005:
		    	return (T._("Virtual Media mounting on the Port denied.\nVM Share Mode is set to OFF.\nContact your system administrator."));
		    case 0x30020001:
		    	return (T._("There was a problem with Virtual Media communication. Please try the again.\nIf you receive this error repeatedly, contact technical support for assistance."));
		    case 0x30020002:
		    	return (T._("Virtual Media mounting on the Port failed. Please try again.\nIf you receive this error repeatedly, contact technical support for assistance"));
		    case 0x30010006:
		    	return (T._("A VM connection is currently in use. Please try again later."));

	    	// connection terminated
		    case 0x32020003:
		    	return (T._("User cancelled connection."));

		    case 0x32020004:
		    	return (T._("Device cancelled connection."));

		    //Communication is lost
		    case 0x30010007:
		    	return (T._("Communication Error. Failed to connect Virtual Media to target."));

	        // Any code not listed, zero included, yields "Unknown error" rather than null, so
	        // callers always receive a string.
	        default:
	        	return (T._("Unknown error"));
		    }
		}

	}
}

using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Scan
{
    #region Scan Session Events Handler class

    /// <summary>
    /// Holds the delegate that are defined for various events in the Scan Session.
    /// </summary>
    public class ScanSessionEventsHandler
    {
        /// <summary>
        /// A delegate defining the the signature of the function that is called when the Scan core session is created.
        /// The listener must add <code>ScanSessionCreated</code> event handler to  be able to track
        /// Scan session creation.
        /// </summary>
        /// <param name="sender">The object on which the event is generated.
        ///     The application is not required to know the type of the sender object
        ///     to use the ReferralId information</param>
        /// <param name="referralId">The id of the Scan session that was created.
        /// </param>
        public delegate void ScanSessionCreatedHandler(object sender, int referralId);
    }
    #endregion
}

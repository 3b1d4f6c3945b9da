using System;

namespace Com.Jalsarix.RcCore.Scan.Impl.Commands
{
    /// <summary>
    /// This is the interface for the Visitor-Pattern + Double Dispatch for the
    /// commands executed in Session-Scan. A call of the accept-method
    /// (i.e.: AuthRDMRequest::accept) coming through the Double-dispatch will call the
    /// appropriate 'handle&lt;request name&gt;' method (i.e. 'handleAuthRDMRequest()').
    /// By implemting this class and call the accepted Requests ::accept.
    /// </summary>
    interface CommandVisitorV01_00
    {
        /// <summary>
        /// Handle a authentification request by username and password. It contains the username/password that is used for login.
        /// </summary>
        /// <param name="authNamePassRequest">
        /// @return </param>
        void HandleAuthNamePassRequest(AuthNamePassRequest authNamePassRequest);

        /// <summary>
        /// Handle an authentication request by RDM-Session-ID. It contains the RDM-SID.
        /// </summary>
        /// <param name="authRDMRequest">
        /// @return </param>
        void HandleAuthRDMRequest(AuthRDMRequest authRDMRequest);

        /// <summary>
        /// Handle a http-ID challenge request. It's contains the challenge needed by the http-SID to calculate the host-incl quit authentification
        /// </summary>
        /// <param name="authHttpIDGetChallenge">
        /// @return </param>
        void HandleHttpIDGetChallenge(AuthHttpIDGetChallenge authHttpIDGetChallenge);

        /// <summary>
        /// Handle a http-ID challenge response. It contains the challenge response of the http-SID request. (i.e. a SHA1 hash of the challenge)
        /// </summary>
        /// <param name="authHttpIDChallResponse">
        /// @return </param>
        void HandleHttpIDChallengeResponse(AuthHttpIDChallResponse authHttpIDChallResponse);

        /// <summary>
        /// Handle a quit-message from the client (discovery device). It contains a reason why the quit happens.
        /// </summary>
        /// <param name="quitMessageFromClient">
        /// @return </param>
        void HandleQuitMessageFromClient(QuitMessageFromClient quitMessageFromClient);

        /// <summary>
        /// Handle a pong-response as response of a ping request. It contains no data.
        /// </summary>
        /// <param name="pongResponse">
        /// @return </param>
        void HandlePongResponse(PongResponse pongResponse);

        /// <summary>
        /// Handle a scan-session request to scan for servers. There contains now data.
        /// </summary>
        /// <param name="scanSessionRequest">
        /// @return </param>
        void HandleScanSessionRequest(ScanSessionRequest scanSessionRequest);
    }
}

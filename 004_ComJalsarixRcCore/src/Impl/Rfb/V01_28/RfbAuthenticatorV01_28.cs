/*
 * Chooses an authentication scheme from the server's capability mask and the credentials on hand,
 * then answers the server's challenge for that scheme. SetAuthParameters must run first.
 * NegotiateAuthentication then fixes authMethod and sends the login through the RfbHandler, and
 * ProcessChallenge later builds the response for that same method. The chosen method persists in
 * the instance, so a second negotiation call resends the login for it instead of choosing again.
 * Both methods throw RcException when no scheme fits.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.IO;

using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;


namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    /// <summary>
    /// Controller for building authentication messages. 
    /// </summary>
    internal class RfbAuthenticatorV01_28
    {
        /// <summary>
        /// Sentinel meaning no scheme has been chosen yet; both selection branches test for it, and
        /// ProcessChallenge throws while it remains.
        /// </summary>
        private const int AUTH_TYPE_UNKNOWN = -1;

        /// <summary>
        /// Internal scheme ids used only for the switches; they differ from the capability bits
        /// tested against authCaps and passed to WriteLogin.
        /// </summary>
        private const int AUTH_TYPE_PLAIN = 0;
        private const int AUTH_TYPE_MD5 = 1;
        private const int AUTH_TYPE_HTTP_SESSION_ID = 2;
        private const int AUTH_TYPE_RDM_SESSION_ID = 3;

        private RfbHandler rfbHandler;
        private log4net.ILog logger;

        protected string username;
        protected string password;
        protected string httpSessionID;
        protected string rdmSessionID;

        /// <summary>
        /// Created only on the MD5 path and used only when authMethod is MD5.
        /// </summary>
        private HashAlgorithm hashAlgo;

        private uint authCaps;
        private int authMethod = AUTH_TYPE_UNKNOWN;

        public RfbAuthenticatorV01_28(RfbHandler rfbHandler, log4net.ILog logger)
        {
            this.rfbHandler = rfbHandler;
            this.logger = logger;
        }

        /// <summary>
        /// Sets parameters for authentication.
        /// </summary>
        /// <param name="authCaps">Digest capabilities mask.</param>
        /// <param name="username">Account username.</param>
        /// <param name="password">Account password.</param>
        /// <param name="httpSessionID">HTTP session id.</param>
        /// <param name="rdmSessionID">RDM session id.</param>
        public void SetAuthParameters(uint authCaps, string username, string password, string httpSessionID, string rdmSessionID)
        {
            this.authCaps = authCaps;
            this.username = username;
            this.password = password;
            this.httpSessionID = httpSessionID;
            this.rdmSessionID = rdmSessionID;
        }

        /// <summary>
        /// Gather authentication mechanism available:  MD5 > Plain > RDM > HTTP
        /// Sends first auth token with empty username to the server.
        /// </summary>
        public void NegotiateAuthentication()
        {
            // MD5 is tried first, and only when capability bit 4 is set and both username and
            // password are non-null.
            if (authMethod == AUTH_TYPE_UNKNOWN &&
                (authCaps & 4u) != 0 &&
                (username != null && password != null))
            {
                // Check if MD5 is available
                hashAlgo = HashAlgorithm.Create("MD5");
                // HashAlgorithm.Create can return null when MD5 is unavailable; authMethod then
                // stays unknown and selection falls through to the other schemes.
                if (hashAlgo != null)
                {
                    logger.Debug(T._("Using MD5 authentication"));
                    authMethod = AUTH_TYPE_MD5;
                }
                else
                {
                    logger.Warn(T._("MD5 not available."));
                }
            }

            if (authMethod == AUTH_TYPE_UNKNOWN)
            {
                // The fallback order is Plain (bit 2), then RDM session (bit 16), then HTTP
                // session (bit 1), each needing its own credential to be non-null. Example:
                // authCaps 0x11 with both session IDs set picks RDM, because RDM is tested before
                // HTTP.
                if ((authCaps & 2u) != 0 &&
                    (username != null && password != null))
                {
                    logger.Debug(T._("Using Plain authentication"));
                    authMethod = AUTH_TYPE_PLAIN;
                }
                else if ((authCaps & 16u) != 0 &&
                    (rdmSessionID != null))
                {
                    logger.Debug(T._("Using RDM Session ID authentication"));
                    authMethod = AUTH_TYPE_RDM_SESSION_ID;
                }
                else if ((authCaps & 1u) != 0 &&
                    (httpSessionID != null))
                {
                    logger.Debug(T._("Using HTTP Session ID authentication"));
                    authMethod = AUTH_TYPE_HTTP_SESSION_ID;
                }
            }

            // The second argument repeats the capability bit of the chosen scheme; the two
            // session-ID schemes send a fixed username instead of the account name.
            switch (authMethod)
            {
                case AUTH_TYPE_PLAIN:
                    rfbHandler.WriteLogin(username, 2u, 0u);
                    break;
                case AUTH_TYPE_MD5:
                    rfbHandler.WriteLogin(username, 4u, 0u);
                    break;
                case AUTH_TYPE_RDM_SESSION_ID:
                    rfbHandler.WriteLogin("super", 16u, 0u);
                    break;
                case AUTH_TYPE_HTTP_SESSION_ID:
                    rfbHandler.WriteLogin("", 1u, 0u);
                    break;
                default:
                    // Reached when no capability bit matches the credentials available, for
                    // example authCaps 4 with a null password.
                    throw new RcException(T._("No proper authentication scheme found"));
            }
        }

        /// <summary>
        /// Process authentication challenge from server and send back the response.
        /// </summary>
        /// <param name="challenge">Data received along with the authentication challenge</param>
        public void ProcessChallenge(byte[] challenge)
        {
            switch (authMethod)
            {
                case AUTH_TYPE_PLAIN:
                    // Plain expects no challenge data; any payload is a protocol error, and the
                    // password is sent as given.
                    if (challenge != null)
                    {
                        throw new RcException(T._("Protocol error: bad challenge size"));
                    }
                    rfbHandler.WriteChallengeResponse(password);
                    break;
                case AUTH_TYPE_MD5:
                    {
                        using (MemoryStream stream = new MemoryStream())
                        {
                            // A null challenge is allowed here, in which case the digest covers
                            // the password alone.
                            if (challenge != null)
                            {
                                stream.Write(challenge, 0, challenge.Length);
                            }
                            // The digest input is the challenge bytes followed by the ANSI-encoded
                            // password, and the result is sent as hex text from Util.BinToHex.
                            byte[] array = StringEncoding.StringToAnsi(password);
                            // Yes, this is not laziness, but the FennecX server was actually coded this
                            // way and that's the way the protocol requires it.
                            stream.Write(array, 0, array.Length);
                            // Writing leaves the position at the end of the stream; without this
                            // rewind ComputeHash would read nothing and hash an empty input.
                            stream.Position = 0;
                            string strHash = Util.BinToHex(hashAlgo.ComputeHash(stream));

                            rfbHandler.WriteChallengeResponse(strHash);
                        }
                    }
                    break;
                case AUTH_TYPE_HTTP_SESSION_ID:
                    // The HTTP scheme needs exactly 65 bytes, yet only the first 64 are passed to
                    // GetChallengeResponse below.
                    if (challenge == null || challenge.Length != 65)
                    {
                        throw new RcException(T._("Protocol error: bad challenge size"));
                    }

                    DigestFactory.Digest algo;
                    // A leading {SHA256} marker selects SHA-256; any other prefix falls back to
                    // MD5.
                    if (StringEncoding.StringFromAnsi(challenge).StartsWith("{SHA256}"))
                    {
                        algo = DigestFactory.Digest.SHA256;
                    }
                    else
                    {
                        algo = DigestFactory.Digest.MD5;
                    }
                    byte[] tempChallenge = new byte[64];
                    Array.Copy(challenge, tempChallenge, 64);
                    String httpChallenge = rfbHandler.GetChallengeResponse(tempChallenge, algo);

                    // The computed response is sent with a trailing NUL character appended.
                    rfbHandler.WriteChallengeResponse(httpChallenge+"\0");
                    break;
                case AUTH_TYPE_RDM_SESSION_ID:
                    if (challenge != null)
                    {
                        throw new RcException(T._("Protocol error: bad challenge size"));
                    }
                    // RDM also rejects challenge data and answers with the stored session ID plus
                    // a trailing NUL.
                    rfbHandler.WriteChallengeResponse(rdmSessionID+"\0");
                    break;

                default:
                    // Reached when ProcessChallenge runs before NegotiateAuthentication has chosen
                    // a method.
                    throw new RcException(T._("No proper authentication scheme found"));
            }
        }
    }
}

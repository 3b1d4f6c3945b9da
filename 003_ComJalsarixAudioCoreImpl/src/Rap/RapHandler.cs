/*
 * Runs the client side of the RAP audio protocol over a network connection. LoadRapHandler first
 * uses a RapVersionNegotiator to send a hello and learn the device's protocol version. It then
 * creates the subclass for that version by reflection and initializes it with the devices, formats
 * and session data. ProcessProtocol authenticates and then loops over incoming messages, handling
 * pings, notifications, audio data and replies. InitialHandshakeFinished opens local playback and
 * capture, and captured audio comes back through ConsumeAudioData to be sent. Every outgoing
 * message is written under writeMtx, and device state and format changes are reported to the
 * AudioCoreImpl.
 */
using System;
using System.Collections.Generic;

using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.AudioCore;
using Com.Jalsarix.AudioCore.Impl;
using Com.Jalsarix.AudioCore.Impl.Audio;
using Com.Jalsarix.AudioCore.Impl.Rap.Pdu;
using log4net;

namespace Com.Jalsarix.AudioCore.Impl.Rap
{
    /// <summary>
    /// Subclasses such as RapVersionNegotiator fill the protected message fields, so the message
    /// layout depends on the version. This base keeps the shared message flow, the block-size
    /// bookkeeping and the local audio objects. It is also the AudioConsumer handed to the capture.
    /// </summary>
    internal abstract class RapHandler : NetworkProtocolClient, AudioConsumer
    {
        /// <summary>
        /// Loading takes two steps. A separate negotiator talks to the device only long enough to
        /// agree on a version, and then the handler for that version is built on the same
        /// connector. The negotiated numbers are copied onto the returned handler after its Init
        /// has run.
        /// </summary>
        internal static RapHandler LoadRapHandler(NetworkConnector connector, ILog logger,
                                                 AudioCoreImpl audioCoreImpl,
                                                     AudioDevice playbackDevice, AudioFormat playbackFormat,
                                                     AudioDevice captureDevice, AudioFormat captureFormat,
                                                     uint rfbSessionId, int msIndex)
        {
            RapVersionNegotiator negotiator = new RapVersionNegotiator();
            negotiator.Init(connector, logger, audioCoreImpl, playbackDevice, playbackFormat, captureDevice, captureFormat, rfbSessionId, msIndex);
            // Sends the hello and echoes back the version the device reports; the outcome is read
            // from the negotiator's versionMajor and versionMinor.
            negotiator.NegotiateProtocolVersion();

            RapHandler rapHandler = LoadRapHandler(connector, logger, audioCoreImpl,
                    playbackDevice, playbackFormat,
                    captureDevice, captureFormat,
                    rfbSessionId, msIndex, negotiator.versionMajor, negotiator.versionMinor);
            // These are assigned after Init, so during the new handler's Init its own version
            // fields don't yet hold the negotiated numbers.
            rapHandler.versionMajor = negotiator.versionMajor;
            rapHandler.versionMinor = negotiator.versionMinor; 

            return rapHandler;
        }

        /// <summary>
        /// Builds the handler's type name from the version. For example, if GetVersionString yields
        /// "02_00", the type loaded from the calling assembly is
        /// Com.Jalsarix.AudioCore.Impl.Rap.V02_00.RapHandlerV02_00.
        /// </summary>
        private static RapHandler LoadRapHandler(NetworkConnector connector, ILog logger,
                                                 AudioCoreImpl audioCoreImpl,
                                                     AudioDevice playbackDevice, AudioFormat playbackFormat,
                                                     AudioDevice captureDevice, AudioFormat captureFormat,
                                                     uint rfbSessionId, int msIndex,
                                                     int versionMajor, int versionMinor)
        {
            RapHandler rapHandler = null;
            try
            {
                string version = GetVersionString(versionMajor, versionMinor, '_');
                string className = "Com.Jalsarix.AudioCore.Impl.Rap.V" + version + ".RapHandlerV" + version;
                logger.DebugFormat(T.@_("Trying to load protocol handler: {0}"), className);
                // Assembly.CreateInstance returns null when no type of that name exists, which
                // becomes an AudioException naming the version with dots (e.g. "02.00"). A type
                // that exists but isn't a RapHandler fails the cast and is wrapped by the general
                // catch below.
                rapHandler = (RapHandler)(System.Reflection.Assembly.GetCallingAssembly()).CreateInstance(className);
                if (rapHandler == null)
                {
                    throw new AudioException(string.Format(T.@_("Protocol handler for RAP version {0} not found"), version.Replace('_', '.')));
                }
            }
            catch (AudioException e)
            {
                // An AudioException is logged and rethrown as it is.
                logger.FatalFormat(T.@_("Unable to load protocol handler: {0}!"), e);
                throw e;
            }
            catch (Exception e)
            {
                // Any other failure is logged with its details but replaced by an AudioException
                // that carries only a generic message.
                String msg = T.@_("Unable to load protocol handler!");
                logger.FatalFormat(T.@_("Unable to load protocol handler: {0}!"), e);
                throw new AudioException(msg);
            }
            // Reached only when a handler was created, because every failure path above throws.
            rapHandler.Init(connector, logger, audioCoreImpl,
                        playbackDevice, playbackFormat,
                        captureDevice, captureFormat,
                        rfbSessionId, msIndex);
            return rapHandler;
        }

        /// <summary>
        /// Null until InitialHandshakeFinished creates a capture for a non-null capture format, and
        /// null again after Close.
        /// </summary>
        public AudioCapture Capture
        {
            get { return capture; }
        }

        /// <summary>
        /// Null until InitialHandshakeFinished creates a playback for a non-null playback format,
        /// and null again after Close.
        /// </summary>
        public AudioPlayback Playback
        {
            get { return playback; }
        }

        /// <summary>
        /// Stores the audio and session settings, then passes the connector, logger and audio core
        /// to the base's three-argument Init. rfbSessionId and msIndex are later sent in the
        /// connection request.
        /// </summary>
        public void Init(NetworkConnector connector, ILog logger, AudioCoreImpl audioCoreImpl,
                         AudioDevice playbackDevice, AudioFormat playbackFormat,
                         AudioDevice captureDevice, AudioFormat captureFormat,
                         uint rfbSessionId, int msIndex)
        {
            this.audioCoreImpl = audioCoreImpl;
            this.playbackDevice = playbackDevice;
            this.playbackFormat = playbackFormat;
            this.captureDevice = captureDevice;
            this.captureFormat = captureFormat;
            this.rfbSessionId = rfbSessionId;
            this.msIndex = msIndex;
            Init(connector, logger, audioCoreImpl);
        }

        /// <summary>
        /// Releases the base resources, then drops the references to all twenty message objects.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            helloMsg = null;
            versionMsgIn = null;
            versionMsgOut = null;
            authRdmSessionIdMsg = null;
            authLoginMsg = null;
            authHttpSessionIdMsg = null;
            authResponseMsg = null;
            authChallengeMsg = null;
            notificationMsgOut = null;
            notificationMsgIn = null;
            requestConnectionMsg = null;
            responseConnectionMsg = null;
            pingMsgIn = null;
            pingMsgOut = null;
            pongMsgIn = null;
            pongMsgOut = null;
            dataMsgIn = null;
            dataMsgOut = null;
            setBlkSizeMsg = null;
            rspBlkSizeMsg = null;
        }

        protected override string GetProtocolName()
        {
            return "RAP";
        }

        protected override ProtocolException LoadException(string s)
        {
            return new AudioException(s);
        }

        /// <summary>
        /// shouldRun is cleared first so the message loop stops at its next check. The device is
        /// then told the session is closing with ERR_CLOSED, and a failed send is ignored so that
        /// closing carries on.
        /// </summary>
        public override void Close()
        {
            if (connected)
            {
                shouldRun = false;
                try
                {
                    WriteNotificationMsg(ERR_CLOSED);
                }
                catch (Exception)
                {

                }
            }
            // After the base closes, listeners receive DISCONNECTED for both devices and null
            // formats, whether or not the connection was up.
            base.Close();

            audioCoreImpl.HandlePlaybackDeviceStateChanged(AudioCoreConstants.DeviceState.DISCONNECTED);
            audioCoreImpl.HandleCaptureDeviceStateChanged(AudioCoreConstants.DeviceState.DISCONNECTED);
            audioCoreImpl.HandlePlaybackAudioFormatChanged(null);
            audioCoreImpl.HandleCaptureAudioFormatChanged(null);

            // Errors from Close are swallowed so that Dispose still runs and the field is cleared;
            // capture below is handled the same way.
            if (playback != null)
            {
                try
                {
                    playback.Close();
                }
                catch (Exception)
                {
                    ;
                }
                playback.Dispose();
                playback = null;
            }

            if (capture != null)
            {
                try
                {
                    capture.Close();
                }
                catch (Exception)
                {
                    ;
                }
                capture.Dispose();
                capture = null;
            }
        }

        /// <summary>
        /// Reports both devices as DISCONNECTED with null formats before the base handling runs, so
        /// listeners see the same end state as after Close.
        /// </summary>
        protected override void Disconnected(bool disconnectedLocally, Exception e)
        {
            audioCoreImpl.HandlePlaybackDeviceStateChanged(AudioCoreConstants.DeviceState.DISCONNECTED);
            audioCoreImpl.HandleCaptureDeviceStateChanged(AudioCoreConstants.DeviceState.DISCONNECTED);
            audioCoreImpl.HandlePlaybackAudioFormatChanged(null);
            audioCoreImpl.HandleCaptureAudioFormatChanged(null);

            base.Disconnected(disconnectedLocally, e);
        }

        #region Protocol negotiation

        /// <summary>
        /// Sends the hello, reads the device's version message and replies with the same major and
        /// minor numbers, so the client takes whatever version the device offers. The numbers are
        /// also kept in versionMajor and versionMinor.
        /// </summary>
        protected override void NegotiateProtocolVersion()
        {
            helloMsg.Write(sOut);

            versionMsgIn.Read(sIn);
            versionMajor = versionMsgOut.VersionMajor = versionMsgIn.VersionMajor;
            versionMinor = versionMsgOut.VersionMinor = versionMsgIn.VersionMinor;
            logger.InfoFormat(T.@_("Device supports protocol version {0}"),
                              versionMsgIn.VersionString);
            versionMsgOut.Write(sOut);
        }

        #endregion

        #region Protocol handling logic in after initial contacts

        /// <summary>
        /// After the base handshake completes, local audio is opened only for directions whose
        /// format is set. The capture gets this handler as its consumer, so captured blocks arrive
        /// in ConsumeAudioData and go out as data messages. The casts require both devices to be
        /// AudioDeviceImpl instances.
        /// </summary>
        protected override void InitialHandshakeFinished()
        {
            base.InitialHandshakeFinished();

            if (playbackFormat != null)
            {
                playback = ((AudioDeviceImpl)playbackDevice).LoadPlayback(logger, playbackFormat, audioCoreImpl);
                playback.Activate();
            }

            if (captureFormat != null)
            {
                capture = ((AudioDeviceImpl)captureDevice).LoadCapture(logger, captureFormat, audioCoreImpl, this);
                capture.Activate();
            }
        }

        /// <summary>
        /// Authenticates once, then handles one message per pass until shouldRun is cleared or a
        /// handler throws. Any exception, including one for an unknown type byte, leaves the loop.
        /// </summary>
        protected override void ProcessProtocol()
        {
            // Authenticate
            Authenticate();

            // Loop for RAP messages
            while (shouldRun)
            {
                // Get next message
                byte msgtype = ReadServerMessageType();

                // If shouldRun get out
                if (!shouldRun)
                {
                    // Close can clear shouldRun while the type read is waiting, so the flag is
                    // checked again before the message is handled.
                    break;
                }

                // Process messages
                switch (msgtype)
                {
                    case MSGTYPE_RESP:
                        ProcessResponse();
                        break;
                    case MSGTYPE_PING:
                        ProcessPingMessage();
                        break;
                    case MSGTYPE_PONG:
                        ProcessPongMessage();
                        break;
                    case MSGTYPE_NOTIF:
                        ProcessNotificationMessage();
                        break;
                    case MSGTYPE_DATA:
                        ProcessDataMessage();
                        break;
                    case MSGTYPE_RSP_BLKSIZE:
                        ProcessRspBlkSizeMessage();
                        break;
                    default:
                        logger.ErrorFormat(T.@_("Unknown Protocol message received:") + " " + msgtype.ToString());
                        throw new AudioException(T.@_("Protocol Error: Unknown Protocol message received"));
                }

                // While the initial handshake is still running, each message type is also passed
                // to the subclass's ProcessInitialHandshake, after its normal handling above.
                if (inInitialHandshake)
                {
                    ProcessInitialHandshake(msgtype);
                }
            }
        }

        /// <summary>
        /// Picks one scheme in fixed priority. An RDM session ID wins, then a username with a
        /// password (both must be non-null), then an HTTP session ID. With none of these set it
        /// throws before any message is sent.
        /// </summary>
        private void Authenticate()
        {
            if (rdmSessionID != null)
            {
                // Send a RDM session ID.
                AuthenticateRdmSessionId();
            }
            else if (username != null && password != null)
            {
                // Send a username/password pair.
                AuthenticateUsername();
            }
            else if (httpSessionID != null)
            {
                // Send an HTTP session ID.
                AuthenticateHttpSessionId();
            }
            else
            {
                throw new AudioException(T.@_("No proper authentication scheme found"));
            }
        }

        private void AuthenticateRdmSessionId()
        {
            // Send RDM Session ID
            WriteAuthRdmSessionIdMsg();
        }

        private void AuthenticateUsername()
        {
            // Send Username/Password
            WriteAuthLoginMsg();
        }

        /// <summary>
        /// This is the only scheme with a challenge round: it sends the session ID, reads a 64-byte
        /// challenge, then answers with a digest response.
        /// </summary>
        private void AuthenticateHttpSessionId()
        {
            // Send SID
            WriteAuthSessionIdMsg();

            // Process Challenge
            byte[] challenge = ReadAuthChallengeMsg();
            // A challenge of any length other than exactly 64 bytes is a protocol error.
            if (challenge == null || challenge.Length != 64)
                throw new AudioException(T.@_("Protocol error: bad challenge size"));
            DigestFactory.Digest challengeChoice;
            // A challenge whose ANSI text begins with "{SHA256}" selects SHA-256; any other
            // challenge falls back to MD5.
            if (StringEncoding.StringFromAnsi(challenge).StartsWith("{SHA256}"))
                challengeChoice = DigestFactory.Digest.SHA256;
            else
                challengeChoice = DigestFactory.Digest.MD5;
            string response = GetChallengeResponse(challenge, challengeChoice);

            // Send Response
            WriteChallengeResponseMsg(response);
        }

        /// <summary>
        /// Sends both formats together with rfbSessionId and msIndex; a null format leaves that
        /// device out of the request.
        /// </summary>
        protected void SendConnectionRequest()
        {
            // Send request for connection
            WriteConnectionRequestMsg(playbackFormat, captureFormat, rfbSessionId, msIndex);
        }

        /// <summary>
        /// Called by the capture in its role as AudioConsumer. Each captured block becomes one data
        /// message, kept apart from other writes by writeMtx.
        /// </summary>
        public void ConsumeAudioData(AudioFormat format, byte[] buffer, int offset, int size)
        {
            WriteDataMsg(format, buffer, offset, size);
        }

        /// <summary>
        /// The new size stays pending until the device confirms it in a RSP_BLKSIZE reply; only
        /// then does ProcessRspBlkSizeMessage apply it to the capture.
        /// </summary>
        public void SetCaptureBlockSize(int blkSizeMs)
        {
            pendingBlockDurationCapture = blkSizeMs;
            WriteSetBlkSizeMsg(DEVICE_TYPE_CAPTURE, blkSizeMs);
        }

        /// <summary>
        /// Returns the requested size while a request is pending, otherwise the confirmed one. For
        /// example, with the default of 120, after SetCaptureBlockSize(60) this returns 60 both
        /// before and after the reply. A request of 0 looks the same as no request, so this keeps
        /// returning the confirmed value.
        /// </summary>
        public int GetCaptureBlockSize()
        {
            if (pendingBlockDurationCapture != 0)
                return pendingBlockDurationCapture;
            else
                return blockDurationCapture;
        }

        /// <summary>
        /// Follows the same pending scheme as capture, applied to playback once the device
        /// confirms.
        /// </summary>
        public void SetPlaybackBlockSize(int blkSizeMs)
        {
            pendingBlockDurationPlayback = blkSizeMs;
            WriteSetBlkSizeMsg(DEVICE_TYPE_PLAYBACK, blkSizeMs);
        }

        /// <summary>
        /// Returns the pending playback size if there is one, otherwise the confirmed size, which
        /// defaults to 40.
        /// </summary>
        public int GetPlaybackBlockSize()
        {
            if (pendingBlockDurationPlayback != 0)
                return pendingBlockDurationPlayback;
            else
                return blockDurationPlayback;
        }

        /// <summary>
        /// A successful response marks each device PLAYING, or DISABLED when its format is null,
        /// but only when connectionRequestSent is true. A failure is turned into a quit
        /// notification for listeners plus an AudioException carrying the reason, which ends
        /// ProcessProtocol.
        /// </summary>
        private void ProcessResponse()
        {
            int reason;

            // Read response
            if (ReadResponseConnectionMsg(out reason))
            {
                if (connectionRequestSent)
                {
                    audioCoreImpl.HandlePlaybackDeviceStateChanged(playbackFormat == null ? AudioCoreConstants.DeviceState.DISABLED : AudioCoreConstants.DeviceState.PLAYING);
                    audioCoreImpl.HandleCaptureDeviceStateChanged(captureFormat == null ? AudioCoreConstants.DeviceState.DISABLED : AudioCoreConstants.DeviceState.PLAYING);
                }
            }
            else
            {
                //We are getting a error on response e.g. no re-login.
                //we have to notify listener and close then connection.
                NotificationEvent e = new RapNotificationEvent(FLAG_QUIT, reason);
                audioCoreImpl.HandleReceivedNotification(e);
                throw new AudioException(reason, e.GetMessage());
            }
        }

        /// <summary>
        /// Every ping is answered with a pong straight away, written under writeMtx.
        /// </summary>
        private void ProcessPingMessage()
        {
            // Read PING
            ReadPingMsg();

            // Send Pong
            WritePongMsg();
        }

        /// <summary>
        /// Pongs are only read off the stream; nothing else reacts to them here.
        /// </summary>
        private void ProcessPongMessage()
        {
            // Read PONG
            ReadPongMsg();
        }

        /// <summary>
        /// The four capture and playback on/off codes change the reported device state and pause or
        /// resume local audio if it exists; they are not forwarded as notifications. Every other
        /// code goes to listeners, and a quit notification also raises an AudioException that ends
        /// the message loop.
        /// </summary>
        private void ProcessNotificationMessage()
        {
            // Read notification
            NotificationEvent e = ReadNotificationMsg();

            if (e.ErrorCode == NOTE_CAPTURE_ON)
            {
                audioCoreImpl.HandleCaptureDeviceStateChanged(AudioCoreConstants.DeviceState.PLAYING);
                if (capture != null)
                {
                    capture.Resume();
                }
            }
            else if (e.ErrorCode == NOTE_CAPTURE_OFF)
            {
                audioCoreImpl.HandleCaptureDeviceStateChanged(AudioCoreConstants.DeviceState.MUTED);
                if (capture != null)
                {
                    capture.Pause();
                }
            }
            else if (e.ErrorCode == NOTE_PLAYBACK_OFF)
            {
                audioCoreImpl.HandlePlaybackDeviceStateChanged(AudioCoreConstants.DeviceState.MUTED);
                if (playback != null)
                {
                    playback.Pause();
                }
            }
            else if (e.ErrorCode == NOTE_PLAYBACK_ON)
            {
                audioCoreImpl.HandlePlaybackDeviceStateChanged(AudioCoreConstants.DeviceState.PLAYING);
                if (playback != null)
                {
                    playback.Resume();
                }
            }
            else
            {
                audioCoreImpl.HandleReceivedNotification(e);
                if (e.IsQuit())
                    throw new AudioException(e.ErrorCode, e.GetMessage());
            }
        }

        /// <summary>
        /// The message is always read in full, even when there is no playback, so that the stream
        /// stays aligned on the next type byte.
        /// </summary>
        private void ProcessDataMessage()
        {
            AudioFormat format;
            byte[] buf;
            int size;

            // Read data
            ReadDataMsg(out format, out buf, out size);

            // Do not process any data if we use Audio-in only
            if (playbackFormat != null && playback != null)
            {
                // A format change first tries to reconfigure the playback, and only on success are
                // playbackFormat and the listeners updated. If reconfiguring fails, the data is
                // still passed on tagged with the old format.
                if (!playbackFormat.Equals(format))
                {
                    if (!playback.Reconfigure(format))
                    {
                        logger.Warn("Unable to reconfigure the playback to new audio format.");
                    }
                    else
                    {
                        playbackFormat = format;
                        audioCoreImpl.HandlePlaybackAudioFormatChanged(format);
                    }
                }

                // A playback failure closes the playback, ignoring errors from closing, and
                // rethrows so that the error leaves ProcessProtocol.
                try
                {
                    playback.ConsumeAudioData(playbackFormat, buf, 0, size);
                }
                catch (Exception e)
                {
                    // Close playback if anything went wrong
                    try
                    {
                        playback.Close();
                    }
                    catch (Exception)
                    {
                        ;
                    }
                    throw e;
                }
            }
        }


        /// <summary>
        /// A refused block size ends the session the same way as a failed connection response. On
        /// success the reply is matched to capture first, so if both sizes are pending, this reply
        /// settles capture and playback waits for the next reply.
        /// </summary>
        private void ProcessRspBlkSizeMessage()
        {
            int reason;
            if (!ReadRspBlkSizeMsg(out reason))
            {
                NotificationEvent e = new RapNotificationEvent(FLAG_QUIT, reason);
                audioCoreImpl.HandleReceivedNotification(e);
                throw new AudioException(reason, e.GetMessage());
            }

            if (pendingBlockDurationCapture != 0)
            {
                if (capture != null)
                {
                    capture.SetBlockDuration(pendingBlockDurationCapture);
                }
                blockDurationCapture = pendingBlockDurationCapture;
                pendingBlockDurationCapture = 0;
            }
            else if (pendingBlockDurationPlayback != 0)
            {
                if (playback != null)
                {
                    playback.SetBlockDuration(pendingBlockDurationPlayback);
                }
                blockDurationPlayback = pendingBlockDurationPlayback;
                pendingBlockDurationPlayback = 0;
            }
        }

        #endregion

        #region RAP message read methods

        /// <summary>
        /// Called directly during authentication rather than from the type switch, so no type byte
        /// has been consumed and Read takes no skip flag.
        /// </summary>
        private byte[] ReadAuthChallengeMsg()
        {
            EnsureMessage(authChallengeMsg);
            authChallengeMsg.Read(sIn);
            return authChallengeMsg.Challenge;
        }

        private bool ReadResponseConnectionMsg(out int reason)
        {
            EnsureMessage(responseConnectionMsg);

            // The next read may need to wait for the server to write the entire message,
            // as there is no additional message signaling the length of the response.
            responseConnectionMsg.Read(sIn, true);

            reason = responseConnectionMsg.Reason;
            return responseConnectionMsg.Success;
        }

        private void ReadPingMsg()
        {
            EnsureMessage(pingMsgIn);

            // The next read may need to wait for the server to write the entire message,
            // as there is no additional message signaling the length of the ping.
            pingMsgIn.Read(sIn, true);
        }

        private void ReadPongMsg()
        {
            EnsureMessage(pongMsgIn);

            // The next read may need to wait for the server to write the entire message,
            // as there is no additional message signaling the length of the pong.
            pongMsgIn.Read(sIn, true);
        }

        private NotificationEvent ReadNotificationMsg()
        {
            EnsureMessage(notificationMsgIn);

            // The next read may need to wait for the server to write the entire message,
            // as there is no other message signaling the length of the notification.
            notificationMsgIn.Read(sIn, true);

            return notificationMsgIn.Event;
        }

        private void ReadDataMsg(out AudioFormat format, out byte[] buffer, out int size)
        {
            // The true flag tells Read that ProcessProtocol already consumed the type byte. The
            // buffer handed back is the message's own DataBuffer, valid for size bytes, and a
            // later read may overwrite it.
            EnsureMessage(dataMsgIn);

            // The next read may need to wait for the server to write enough to 
            // satisfy the amount the message says it will be sending.
            dataMsgIn.Read(sIn, true);

            format = dataMsgIn.Format;
            buffer = dataMsgIn.DataBuffer;
            size = dataMsgIn.DataSize;
        }

        private bool ReadRspBlkSizeMsg(out int reason)
        {
            EnsureMessage(rspBlkSizeMsg);

            // The next read may need to wait for the server to write the rest of the message
            rspBlkSizeMsg.Read(sIn, true);

            reason = rspBlkSizeMsg.Reason;
            return rspBlkSizeMsg.Success;
        }


        #endregion

        #region RAP message write methods

        /// <summary>
        /// Each write method takes writeMtx, fills its shared message object and writes it to sOut.
        /// This keeps the bytes of data, pong, block-size and close messages from interleaving, and
        /// keeps the fields from being changed while a message is being written.
        /// </summary>
        private void WriteAuthRdmSessionIdMsg()
        {
            lock (writeMtx)
            {
                EnsureMessage(authRdmSessionIdMsg);

                authRdmSessionIdMsg.RdmSessionId = rdmSessionID;

                authRdmSessionIdMsg.Write(sOut);
            }
        }

        private void WriteAuthLoginMsg()
        {
            lock (writeMtx)
            {
                EnsureMessage(authLoginMsg);

                authLoginMsg.Username = username;
                authLoginMsg.Password = password;

                authLoginMsg.Write(sOut);
            }
        }

        private void WriteAuthSessionIdMsg()
        {
            lock (writeMtx)
            {
                EnsureMessage(authHttpSessionIdMsg);

                authHttpSessionIdMsg.Write(sOut);
            }
        }

        private void WriteChallengeResponseMsg(string response)
        {
            lock (writeMtx)
            {
                EnsureMessage(authResponseMsg);

                authResponseMsg.Response = response;

                authResponseMsg.Write(sOut);
            }
        }

        private void WriteNotificationMsg(int reason)
        {
            lock (writeMtx)
            {
                EnsureMessage(notificationMsgOut);

                notificationMsgOut.Reason = reason;

                notificationMsgOut.Write(sOut);
            }
        }

        /// <summary>
        /// Only non-null formats go into the map, keyed by DEVICE_TYPE_PLAYBACK (1) or
        /// DEVICE_TYPE_CAPTURE (2); for example, a capture-only session sends a single entry under
        /// key 2.
        /// </summary>
        private void WriteConnectionRequestMsg(AudioFormat playbackFormat, AudioFormat captureFormat, uint rfbSessionId, int msIndex)
        {
            lock (this.writeMtx)
            {
                this.EnsureMessage(this.requestConnectionMsg);

                // build the audio format map for the request
                var audioFormatMap = new Dictionary<int, AudioFormat>();
                if (playbackFormat != null)
                {
                    audioFormatMap.Add(DEVICE_TYPE_PLAYBACK, playbackFormat);
                }
                if (captureFormat != null)
                {
                    audioFormatMap.Add(DEVICE_TYPE_CAPTURE, captureFormat);
                }

                requestConnectionMsg.MsIndex = msIndex;
                requestConnectionMsg.RfbSessionId = rfbSessionId;
                requestConnectionMsg.AudioFormats = audioFormatMap;

                requestConnectionMsg.Write(sOut);
            }
        }

        private void WritePingMsg()
        {
            lock (writeMtx)
            {
                EnsureMessage(pingMsgOut);

                pingMsgOut.Write(sOut);
            }
        }

        private void WritePongMsg()
        {
            lock (writeMtx)
            {
                EnsureMessage(pongMsgOut);

                pongMsgOut.Write(sOut);
            }
        }

        /// <summary>
        /// The message keeps a reference to the caller's array together with offset and size, and
        /// writes it before the lock is released.
        /// </summary>
        private void WriteDataMsg(AudioFormat format, byte[] buffer, int offset, int size)
        {
            lock (writeMtx)
            {
                EnsureMessage(dataMsgOut);

                dataMsgOut.Format = format;
                dataMsgOut.DataBuffer = buffer;
                dataMsgOut.Offset = offset;
                dataMsgOut.DataSize = size;

                dataMsgOut.Write(sOut);
            }
        }

        /// <summary>
        /// device is DEVICE_TYPE_PLAYBACK or DEVICE_TYPE_CAPTURE, which matches how the setters
        /// call it.
        /// </summary>
        private void WriteSetBlkSizeMsg(int device, int blkSizeMs)
        {
            lock (writeMtx)
            {
                EnsureMessage(setBlkSizeMsg);

                setBlkSizeMsg.DeviceType = device;
                setBlkSizeMsg.BlkSizeMs = blkSizeMs;

                setBlkSizeMsg.Write(sOut);
            }
        }

        #endregion

        #region attributes

        /// <summary>
        /// Type bytes returned by ReadServerMessageType and dispatched in ProcessProtocol. 128 and
        /// 129 are the replies to the connection request and to the block-size request.
        /// </summary>
        private const byte MSGTYPE_PING = 0;
        private const byte MSGTYPE_PONG = 1;
        private const byte MSGTYPE_NOTIF = 2;
        private const byte MSGTYPE_DATA = 3;
        private const byte MSGTYPE_RESP = 128;
        private const byte MSGTYPE_RSP_BLKSIZE = 129;

        /// <summary>
        /// Device keys used in the connection request map and in block-size requests.
        /// </summary>
        private const int DEVICE_TYPE_PLAYBACK = 1;
        private const int DEVICE_TYPE_CAPTURE = 2;

        /// <summary>
        /// Flags value used when building quit notifications for refused replies.
        /// </summary>
        private const int FLAG_QUIT = 1;

        /// <summary>
        /// ERR_CLOSED is sent on Close; the other four codes are matched against incoming
        /// notifications in ProcessNotificationMessage.
        /// </summary>
        private const int ERR_CLOSED = -1845362685;
        private const int NOTE_CAPTURE_ON = -1845362682;
        private const int NOTE_CAPTURE_OFF = -1845362681;
        private const int NOTE_PLAYBACK_ON = -1845362680;
        private const int NOTE_PLAYBACK_OFF = -1845362679;

        /// <summary>
        /// Message objects filled by a subclass; RapVersionNegotiator sets only the hello and the
        /// two version messages.
        /// </summary>
        protected RapHelloMsg helloMsg;

        protected RapVersionMsg versionMsgIn;
        protected RapVersionMsg versionMsgOut;

        protected RapNotificationMsg notificationMsgOut;
        protected RapNotificationMsg notificationMsgIn;

        protected RapAuthRdmSessionIdMsg authRdmSessionIdMsg;
        protected RapAuthLoginMsg authLoginMsg;
        protected RapAuthHttpSessionIdMsg authHttpSessionIdMsg;
        protected RapAuthResponseMsg authResponseMsg;
        protected RapAuthChallengeMsg authChallengeMsg;

        protected RapRequestConnectionMsg requestConnectionMsg;
        protected RapResponseMsg responseConnectionMsg;

        protected RapDataMsg dataMsgIn;
        protected RapDataMsg dataMsgOut;

        protected RapPingMsg pingMsgIn;
        protected RapPingMsg pingMsgOut;
        protected RapPongMsg pongMsgIn;
        protected RapPongMsg pongMsgOut;

        protected RapSetBlkSizeMsg setBlkSizeMsg;
        protected RapRspBlkSizeMsg rspBlkSizeMsg;

        private AudioCoreImpl audioCoreImpl;
        private AudioDevice playbackDevice;
        private AudioDevice captureDevice;
        private AudioFormat playbackFormat;
        private AudioFormat captureFormat;

        /// <summary>
        /// Both are sent in the connection request.
        /// </summary>
        protected uint rfbSessionId;
        protected int msIndex;

        private AudioCapture capture = null;
        private AudioPlayback playback = null;

        /// <summary>
        /// Confirmed block durations; these defaults hold until a block-size reply confirms another
        /// value.
        /// </summary>
        protected int blockDurationCapture = 120;
        protected int blockDurationPlayback = 40;

        /// <summary>
        /// Requested block durations still waiting for a reply; 0 means nothing is pending.
        /// </summary>
        private int pendingBlockDurationCapture;
        private int pendingBlockDurationPlayback;

        /// <summary>
        /// Gates the device-state reports in ProcessResponse; it is only read in this class.
        /// </summary>
        protected bool connectionRequestSent;

        #endregion
    }
}

using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;

using log4net;

namespace Com.Jalsarix.VmCore.Impl.Msp
{
    using Media;
    using Pdu;
    using Com.Jalsarix.Core;
    using Com.Jalsarix.Core.Impl;

    /// <summary>
    /// Base of the version-specific MSP handlers. A temporary negotiator reads the device's
    /// version, and then a class named after that version is created by reflection.
    /// </summary>
    internal abstract class MspHandler : NetworkProtocolClient
    {
        // Messages
        protected MspHelloMsg helloMsg;
        protected MspVersionMsg versionMsgIn;
        protected MspVersionMsg versionMsgOut;
        protected MspAuthRdmSessionIdMsg authRdmSessionIdMsg;
        protected MspAuthLoginMsg authLoginMsg;
        protected MspAuthHttpSessionIdMsg authHttpSessionIdMsg;
        protected MspAuthChallengeMsg authChallengeMsg;
        protected MspAuthResponseMsg authResponseMsg;
        protected MspRequestConnectionMsg requestConnectionMsg;
        protected MspPingMsg pingMsgIn;
        protected MspPingMsg pingMsgOut;
        protected MspPongMsg pongMsgIn;
        protected MspPongMsg pongMsgOut;
        protected MspQuitMsg quitMsgIn;
        protected MspQuitMsg quitMsgOut;
        protected MspSendDataMsg sendDataMsgIn;
        protected MspSendDataMsg sendDataMsgOut;
        protected MspDataAckMsg dataAckMsg;
        protected MspResponseConnectionMsg responseConnectionMsg;
        protected MspRequestDataMsg requestDataMsg;

        // Parameters
        private VmCoreImpl vmCoreImpl;
        protected RedirectedObject redirectedObject;
        protected bool readOnly;
        protected uint rfbSessionId;
        protected int msIndex;

        private byte[] readBuffer;

        /// <summary>Loads the Msp handler depending on the version of the device.</summary>
        /// <param name="connector">The <see cref="NetworkConnector"/> to use for networking.</param>
        /// <param name="logger">The <see cref="ILog"/> to print debug messages (for logging).</param>
        /// <param name="vmCoreImpl">The <see cref="VmCoreImpl"/> associated to this Msp handler.</param>
        /// <param name="redirectedObject">The <see cref="RedirectedObject"/> that will be redirected to the device.</param>
        /// <param name="readOnly">TRUE if rediredted object shall be accessed read-only.</param>
        /// <param name="rfbSessionId">The session ID of the KVM session associated to this virtual medium. (0 if not associated to any KVM)</param>
        /// <param name="msIndex">The msp index for the root kvm session. This is the index of the mass storage device.</param>
        /// <returns>Msp handler for the negotiated version.</returns>
        internal static MspHandler LoadMspHandler( NetworkConnector connector, ILog logger, VmCoreImpl vmCoreImpl,
            RedirectedObject redirectedObject, bool readOnly, uint rfbSessionId, int msIndex )
        {
            // The negotiator performs the hello and version exchange on the shared connector; the
            // real handler is created only after the version is known.
            MspVersionNegotiator negotiator = new MspVersionNegotiator();
            negotiator.Init( connector, logger, vmCoreImpl, redirectedObject, readOnly, rfbSessionId, msIndex );
            negotiator.NegotiateProtocolVersion();

            MspHandler handler = LoadMspHandler( connector, logger, vmCoreImpl, redirectedObject, readOnly, rfbSessionId, msIndex,
                negotiator.versionMajor, negotiator.versionMinor );
            // The version numbers are copied because the new instance never runs the negotiation
            // itself.
            handler.versionMajor = negotiator.versionMajor;
            handler.versionMinor = negotiator.versionMinor;
            return handler;
        }

        /// <summary>Loads the Msp handler depending on the version of the device.</summary>
        /// <param name="connector">The <see cref="NetworkConnector"/> to use for networking.</param>
        /// <param name="logger">The <see cref="ILog"/> to print debug messages (for logging).</param>
        /// <param name="vmCoreImpl">The <see cref="VmCoreImpl"/> associated to this Msp handler.</param>
        /// <param name="redirectedObject">The <see cref="RedirectedObject"/> that will be redirected to the device.</param>
        /// <param name="readOnly">TRUE if rediredted object shall be accessed read-only.</param>
        /// <param name="rfbSessionId">The session ID of the KVM session associated to this virtual medium. (0 if not associated to any KVM)</param>
        /// <param name="msIndex">The msp index for the root kvm session. This is the index of the mass storage device.</param>
        /// <returns>Msp handler for the negotiated version.</returns>
        private static MspHandler LoadMspHandler( NetworkConnector connector, ILog logger, VmCoreImpl vmCoreImpl,
            RedirectedObject redirectedObject, bool readOnly, uint rfbSessionId, int msIndex, int versionMajor, int versionMinor )
        {
            MspHandler mspHandler = null;
            // Load the handler depending on the version string.
            try
            {
                string strVersion = GetVersionString( versionMajor, versionMinor, '_' );
                // For example, version 1.2 gives "...Msp.V1_2.MspHandlerV1_2", assuming
                // GetVersionString joins the parts with the separator. A class must exist under
                // exactly that name.
                string name = "Com.Jalsarix.VmCore.Impl.Msp.V" + strVersion + ".MspHandlerV" + strVersion;
                logger.DebugFormat( T._( "Trying to load protocol handler: {0}" ), name );
                // GetCallingAssembly is the assembly holding this code here, and CreateInstance
                // returns null instead of throwing when the type is missing, hence the null check.
                mspHandler = ( MspHandler ) ( Assembly.GetCallingAssembly().CreateInstance( name ) );

                if ( mspHandler == null )
                {
                    throw new VmException( string.Format(
                        T._( "Protocol handler for MSP version {0} not found" ),
                        strVersion.Replace( '_', '.' ) ) );
                }
            }
            catch ( VmException ex )
            {
                logger.FatalFormat( T._( "Unable to load protocol handler: {0}!" ), ex );
                throw ex;
            }
            catch ( Exception ex )
            {
                string msg = T._( "Unable to load protocol handler!" );
                logger.FatalFormat( T._( "Unable to load protocol handler: {0}!" ), ex );
                throw new VmException( msg );
            }
            mspHandler.Init( connector, logger, vmCoreImpl, redirectedObject, readOnly, rfbSessionId, msIndex);
            return mspHandler;
        }



        /// <summary>Initializes the handler.</summary>
        /// <param name="connector">The <see cref="NetworkConnector"/> to use for networking.</param>
        /// <param name="logger">The <see cref="ILog"/> to print debug messages (for logging).</param>
        /// <param name="vmCoreImpl">The <see cref="VmCoreImpl"/> associated to this Msp handler.</param>
        /// <param name="redirectedObject">The <see cref="RedirectedObject"/> that will be redirected to the device.</param>
        /// <param name="readOnly">TRUE if rediredted object shall be accessed read-only.</param>
        /// <param name="rfbSessionId">The session ID of the KVM session associated to this virtual medium. (0 if not associated to any KVM)</param>
        /// <param name="msIndex">The msp index for the root kvm session. This is the index of the mass storage device.</param>
        public void Init( NetworkConnector connector, ILog logger, VmCoreImpl vmCoreImpl,
            RedirectedObject redirectedObject, bool readOnly, uint rfbSessionId, int msIndex)
        {
            this.vmCoreImpl = vmCoreImpl;
            this.redirectedObject = redirectedObject;
            this.readOnly = readOnly;
            this.rfbSessionId = rfbSessionId;
            this.msIndex = msIndex;
            // The fields are set before the base Init, so they are ready if that call starts
            // protocol processing.
            Init( connector, logger, vmCoreImpl );
        }



        /// <summary>Disposes all internal resources.</summary>
        public override void Dispose()
        {
            base.Dispose();

            // Messages
            helloMsg = null;
            versionMsgIn = null;
            versionMsgOut = null;
            authRdmSessionIdMsg = null;
            authLoginMsg = null;
            authHttpSessionIdMsg = null;
            authChallengeMsg = null;
            authResponseMsg = null;
            requestConnectionMsg = null;
            pingMsgIn = null;
            pingMsgOut = null;
            pongMsgIn = null;
            pongMsgOut = null;
            quitMsgIn = null;
            quitMsgOut = null;
            sendDataMsgIn = null;
            sendDataMsgOut = null;
            dataAckMsg = null;
            responseConnectionMsg = null;
            requestDataMsg = null;

            // Parameters
            readBuffer = null;
        }



        /// <summary>The name of the used protocol.</summary>
        protected override string GetProtocolName()
        {
            return "MSP";
        }

        /// <summary>Returns a specific exception for that protocol.</summary>
        /// <param name="s">Message for the exception.</param>
        /// <returns>The exception.</returns>
        protected override ProtocolException LoadException( string s )
        {
            return new VmException( s );
        }



        /// <summary>Closes the connection to the device and releases all resources
        /// (open sockets).</summary>
        public override void Close()
        {
            // Try to send the quit message!
            if ( connected )
            {
                try
                {
                    // The quit is best effort; a broken socket must not stop base.Close from
                    // releasing resources.
                    WriteQuitMsg( ErrorCodes.PP_INFO_MSP_QUIT_USER_CANCELLED );
                }
                catch ( Exception )
                {
                }
            }
            base.Close();
        }

        /// <summary>Sends medium removed condition to the server.</summary>
        public void SendMediumRemoval()
        {
            SendConnectionRequest( false );
        }

        /// <summary>Sends medium changed condition to the server.</summary>
        public void SendMediumChange()
        {
            SendConnectionRequest( true );
        }

        /// <summary>Gets the MSP medium type.</summary>
        /// <param name="driveType">The drive type.</param>
        /// <returns>The MSP medium type mapped to the <see cref="VmCoreConstants.DriveType"/>.</returns>
        private static int GetMspMediumType( VmCoreConstants.DriveType driveType )
        {
            // Partitions count as removable and full disks as solid. Any other drive type throws,
            // which ends the connection when called from the medium check.
            if ( driveType == VmCoreConstants.DriveType.CDROM ) return MspConstants.mspDiscTypeCdRom;
            if ( driveType == VmCoreConstants.DriveType.FLOPPY ) return MspConstants.mspDiscTypeFloppy;
            if ( driveType == VmCoreConstants.DriveType.REMOVABLE ||
                 driveType == VmCoreConstants.DriveType.HARD_DISK_PARTITION ||
                 driveType == VmCoreConstants.DriveType.HARD_DISK_PARTITION_EXTERNAL )
                return MspConstants.mspDiscTypeRemovable;
            if ( driveType == VmCoreConstants.DriveType.HARD_DISK_FULL ||
                 driveType == VmCoreConstants.DriveType.HARD_DISK_FULL_EXTERNAL )
                return MspConstants.mspDiscTypeSolid;

            throw new VmException( T._( "Unknown Drive Type" ) );
        }

        /// <summary>Checks if the read buffer size is enough to cover the requested newSize.
        /// If not, the read buffer is reallocated.</summary>
        /// <param name="newSize">The new size.</param>
        private void CheckReadBufSize( int newSize )
        {
            // The buffer only grows and is reused across requests, so it may be longer than the
            // data of the current request.
            if ( readBuffer == null || readBuffer.Length < newSize )
            {
                readBuffer = new byte[ newSize ];
            }
        }


        /// <summary>Negotiates the protocol version.</summary>
        protected override void NegotiateProtocolVersion()
        {
            // Hello goes first; the device then sends its version, and the same version is echoed
            // back, so the client always takes the device's version.
            helloMsg.Write( sOut );

            // Read the version message from the remote device
            versionMsgIn.Read( sIn );

            // Prepare our version tag (same as the device's)
            versionMajor = versionMsgOut.VersionMajor = versionMsgIn.VersionMajor;
            versionMinor = versionMsgOut.VersionMinor = versionMsgIn.VersionMinor;

            logger.InfoFormat( T._( "Device supports protocol version {0}" ), versionMsgIn.VersionString );
            // Send the version message to the remote device.
            versionMsgOut.Write( sOut );
        }

        /// <summary>Processes the protocol.</summary>
        protected override void ProcessProtocol()
        {
            // Next authenticate
            Authenticate();

            // Run in a loop to receive all incoming data from the network stream
            while ( shouldRun )
            {
                // First read the type of the next message
                byte messageType = ReadServerMessageType();

                // Now read the rest of the message and process it
                switch ( messageType )
                {
                    case MspConstants.mspTypeResponseConnection:
                        ProcessConnectionResponse();
                        break;
                    case MspConstants.mspTypePing:
                        ProcessPingMessage();
                        break;
                    case MspConstants.mspTypePong:
                        ProcessPongMessage();
                        break;
                    case MspConstants.mspTypeQuitConnection:
                        ProcessQuitMessage();
                        break;
                    case MspConstants.mspTypeRequestData:
                        ProcessRequestDataMessage();
                        break;
                    case MspConstants.mspTypeSendData:
                        ProcessSendDataMessage();
                        break;
                    default:
                        logger.FatalFormat( T._( "Unknown Protocol message received: {0}" ), messageType );
                        throw new VmException( T._( "Protocol Error: Unknown Protocol message received" ) );
                }

                // Runs after the message itself has been processed, so the handshake logic sees
                // the message's effects.
                if ( inInitialHandshake )
                {
                    ProcessInitialHandshake( messageType );
                }

            } // while ( shouldRun )
        }

        /// <summary>Authenticates according to the stored credentials.</summary>
        private void Authenticate()
        {
            // Priority is RDM session, then username plus password, then erickey; a username
            // without a password falls through.
            if ( rdmSessionID != null )
            {
                AuthenticateRdmSessionId();
            }
            else if ( username != null && password != null )
            {
                AuthenticateUsername();
            }
            else if ( httpSessionID != null )
            {
                AuthenticateHttpSessionId();
            }
            else
            {
                throw new VmException( T._( "No proper authentication scheme found" ) );
            }
        }

        /// <summary>Authenticates using the RDM session ID.</summary>
        private void AuthenticateRdmSessionId()
        {
            WriteAuthRdmSessionIdMsg();
        }

        /// <summary>Authenticates using the username and password.</summary>
        private void AuthenticateUsername()
        {
            WriteAuthLoginMsg();
        }

        /// <summary>Authenticates using the erickey.</summary>
        private void AuthenticateHttpSessionId()
        {
            WriteAuthSessionIdMsg();
            
            // Now receive the challenge
            byte[] challenge = ReadAuthChallengeMsg();

            // Get the correct digest for the challenge
            if ( challenge == null || challenge.Length != MspConstants.mspChallengeSize )
            {
                throw new VmException( T._( "Protocol error: bad challenge size" ) );
            }

            // Parse challenge for digest identifier
            DigestFactory.Digest dgst;
            // The challenge names its digest with a "{SHA256}" prefix; anything else is answered
            // with MD5.
            if ( StringEncoding.StringFromAnsi( challenge ).StartsWith( "{SHA256}" ) )
            {
                dgst = DigestFactory.Digest.SHA256;
            }
            else
            {
                dgst = DigestFactory.Digest.MD5;
            }

            // Compute the challenge response.
            string response = GetChallengeResponse( challenge, dgst );

            // send Response-Message.
            WriteChallengeResponseMsg( response );
        }

        /// <summary>Sends a (new / changed) connection request to the device.</summary>
        /// <param name="haveMedium">TRUE if a new medium has been connected, FALSE for a medium removal.</param>
        protected void SendConnectionRequest( bool haveMedium )
        {
            // On removal the sector size and last sector are sent as 0.
            int mediumType = haveMedium ? GetMspMediumType( redirectedObject.DriveType ) : MspConstants.mspDiscNone;
            WriteConnectionRequestMsg( mediumType, rfbSessionId, msIndex, readOnly,
                haveMedium ? redirectedObject.GetSectorSize() : 0,
                haveMedium ? redirectedObject.GetLastSectorNo() : 0 );
        }

        /// <summary>Processes the protocol message Connection Response. This is a reply from the device indicating if we have send
        /// a erickey with the right capabilities.</summary>
        private void ProcessConnectionResponse()
        {
            int reason;
            // Rejection is reported to the GUI first, then thrown, which ends the protocol loop.
            if ( !ReadResponseConnectionMsg( out reason ) )
            {
                // Trigger received notification (shall not disconnect the mappings from the GUI).
                MspNotificationEvent mspNotification = new MspNotificationEvent( 1, reason );
                vmCoreImpl.HandleReceivedNotification( mspNotification );
                throw new VmException( reason, mspNotification.GetMessage() );
            }
        }

        /// <summary>Processes the protocol message Ping. We shall reply with a Pong message.</summary>
        private void ProcessPingMessage()
        {
            ReadPingMsg();
            WritePongMsg();
        }

        /// <summary>Processes the protocol message Pong. We are not supposed to do anything, just receive the message.</summary>
        private void ProcessPongMessage()
        {
            ReadPongMsg();
        }

        /// <summary>Processes the protocol message Quit. Client tells us that it wants to close the connection -> disconnect the UI</summary>
        private void ProcessQuitMessage()
        {
            int reason = ReadQuitMsg();

            // Trigger received notification (shall not disconnect the mappings from the GUI).
            MspNotificationEvent mspNotification = new MspNotificationEvent( 1, reason );
            vmCoreImpl.HandleReceivedNotification( mspNotification );
            // A quit from the device always ends processing through this exception, after the
            // notification has been sent.
            throw new VmException( reason, mspNotification.GetMessage() );
        }

        /// <summary>Processes the protocol message 'read sectors'. Then send the sectors to device.</summary>
        private void ProcessRequestDataMessage()
        {
            // Read parameters from sender
            int sectorCount;
            long startSector;
            ReadRequestDataMsg( out sectorCount, out startSector );

            int sectorSize = redirectedObject.GetSectorSize();

            int code = MspConstants.mspDataOkay;

            // Computed as a long so that a large count times the sector size cannot overflow
            // before the range check. For example, 8 sectors of 512 bytes give 4096.
            long requestedSize = ( long ) sectorCount * sectorSize;

            // attempt to read sectors
            try
            {
                // Rejects negative values, reads larger than an int buffer, and ranges past the
                // end. With last sector 99 and count 10, the highest valid start is 90.
                if ( sectorCount < 0 || startSector < 0 || requestedSize > int.MaxValue ||
                     startSector > redirectedObject.GetLastSectorNo() - sectorCount + 1 )
                {
                    code = MspConstants.mspDataError;
                    logger.WarnFormat( T._( "Invalid sector range requested: start {0}, count {1}" ), startSector, sectorCount );
                }
                else
                {
                    CheckReadBufSize( ( int ) requestedSize );
                    redirectedObject.ReadSectors( startSector, sectorCount, readBuffer );
                }
            }
            catch ( Exception ex )
            {
                // Mark as failed.
                code = MspConstants.mspDataNoMedium;
                logger.Warn( T._( "Could not read drive sectors." ), ex );
            }

            // Send the requested data back to the device
            if ( code != MspConstants.mspDataOkay )
            {
                // On error only the code is sent; the old buffer is passed but is described by a
                // count of zero.
                sectorCount = 0; // we send no bytes at all
            }
            WriteSendDataMsg( code, sectorCount, sectorSize, readBuffer );
        }

        /// <summary>Processes the protocol message 'send sectors'. Then write the sectors to disk.</summary>
        private void ProcessSendDataMessage()
        {
            // Read parameters from client
            int sectorCount;
            long startSector;
            byte[] writeBuf;
            ReadSendDataMsg( out sectorCount, out startSector, out writeBuf );

            bool ack = false;
            // In read-only mode writes are refused but still answered, with a negative ack, so the
            // device is never left waiting.
            if ( !readOnly )
            {
                try
                {
                    redirectedObject.WriteSectors( startSector, sectorCount, writeBuf );
                    ack = true;
                }
                catch ( Exception ex )
                {
                    logger.Warn( T._( "Could not write drive sectors." ), ex );
                }
            }
            else
            {
                logger.Info( T._( "Cannot write data because device is read only." ) );
            }

            // Return an acknowledgement so the device knows we processed its request.
            WriteDataAckMsg( ack );
        }

        /// <summary>Reads and parses the 'authentication challenge' message.</summary>
        /// <returns>The received challenge.</returns>
        private byte[] ReadAuthChallengeMsg()
        {
            EnsureMessage( authChallengeMsg );
            authChallengeMsg.Read( sIn );
            return authChallengeMsg.Challenge;
        }

        /// <summary>Reads and parses the 'response connection' message.</summary>
        /// <param name="reason">An error code as to why the connection could not be established.</param>
        /// <returns>TRUE if the remote device accepted the connection, FALSE otherwise.</returns>
        private bool ReadResponseConnectionMsg( out int reason )
        {
            EnsureMessage( responseConnectionMsg );
            responseConnectionMsg.Read( sIn, true );
            reason = responseConnectionMsg.Reason;
            return responseConnectionMsg.Success;
        }

        /// <summary>Reads and parses a 'ping' message.</summary>
        private void ReadPingMsg()
        {
            EnsureMessage( pingMsgIn );
            pingMsgIn.Read( sIn, true );
        }

        /// <summary>Reads and parses a 'pong' message.</summary>
        private void ReadPongMsg()
        {
            EnsureMessage( pongMsgIn );
            pongMsgIn.Read( sIn, true );
        }

        /// <summary>Reads and parses a 'quit' message.</summary>
        /// <returns>The reason of the quit.</returns>
        private int ReadQuitMsg()
        {
            EnsureMessage( quitMsgIn );
            quitMsgIn.Read( sIn, true );
            return quitMsgIn.Reason;
        }

        /// <summary>Reads and parses the 'request data' message.</summary>
        /// <param name="sectorCount">The number of sectors to read.</param>
        /// <param name="startSector">The sector number from where to start reading.</param>
        private void ReadRequestDataMsg( out int sectorCount, out long startSector )
        {
            EnsureMessage( requestDataMsg );
            requestDataMsg.Read( sIn, true );
            sectorCount = requestDataMsg.SectorCount;
            startSector = requestDataMsg.StartSector;
        }

        /// <summary>Reads and parses the 'send data' message.</summary>
        /// <param name="sectorCount">The number of sectors to write.</param>
        /// <param name="startSector">The sector number from where to start writing.</param>
        /// <param name="writeBuf">The write buffer.</param>
        private void ReadSendDataMsg( out int sectorCount, out long startSector, out byte[] writeBuf )
        {
            EnsureMessage( sendDataMsgIn );
            sendDataMsgIn.Read( sIn, true );
            sectorCount = sendDataMsgIn.SectorCount;
            startSector = sendDataMsgIn.StartSector;
            writeBuf = sendDataMsgIn.DataBuffer;
        }

        /// <summary>Writes a 'authentication RDM session ID' message.</summary>
        private void WriteAuthRdmSessionIdMsg()
        {
            // Every write holds writeMtx, because the protocol thread and the medium timer thread
            // both send messages on the same stream.
            lock ( writeMtx )
            {
                EnsureMessage( authRdmSessionIdMsg );
                authRdmSessionIdMsg.RdmSessionId = rdmSessionID;
                authRdmSessionIdMsg.Write( sOut );
            }
        }

        /// <summary>Writes a 'authentication username' message.</summary>
        private void WriteAuthLoginMsg()
        {
            lock ( writeMtx )
            {
                EnsureMessage( authLoginMsg );
                authLoginMsg.Username = username;
                authLoginMsg.Password = password;
                authLoginMsg.Write( sOut );
            }
        }

        /// <summary>Writes a 'authentication erickey' message.</summary>
        private void WriteAuthSessionIdMsg()
        {
            lock ( writeMtx )
            {
                EnsureMessage( authHttpSessionIdMsg );
                authHttpSessionIdMsg.Write( sOut );
            }
        }

        /// <summary>Writes a 'challenge response' message.</summary>
        /// <param name="response">The response.</param>
        private void WriteChallengeResponseMsg( string response )
        {
            lock ( writeMtx )
            {
                EnsureMessage( authResponseMsg );
                authResponseMsg.Response = response;
                authResponseMsg.Write( sOut );
            }
        }

        /// <summary>Writes a 'request connection' message.</summary>
        /// <param name="mediumType">Type of the medium.</param>
        /// <param name="rfbSessionId">The RFB session ID.</param>
        /// <param name="msIndex">The ms index for the target device.</param>
        /// <param name="readOnly">TRUE if the connection shall be accessed readonly.</param>
        /// <param name="sectorSize">Size of the sector.</param>
        /// <param name="lastSectorNo">The last sector no.</param>
        private void WriteConnectionRequestMsg( int mediumType, uint rfbSessionId, int msIndex, bool readOnly, int sectorSize, long lastSectorNo )
        {
            lock ( writeMtx )
            {
                EnsureMessage( requestConnectionMsg );
                requestConnectionMsg.MediumType = mediumType;
                requestConnectionMsg.RfbSessionId = rfbSessionId;
                requestConnectionMsg.MsIndex = msIndex; 
                requestConnectionMsg.ReadOnly = readOnly;
                requestConnectionMsg.SectorSize = sectorSize;
                requestConnectionMsg.LastSectorNo = lastSectorNo;
                requestConnectionMsg.Write( sOut );
            }
        }


        /// <summary>Writes a 'ping' message.</summary>
        private void WritePingMsg()
        {
            lock ( writeMtx )
            {
                EnsureMessage( pingMsgOut );
                pingMsgOut.Write( sOut );
            }
        }

        /// <summary>Writes a 'pong' message.</summary>
        private void WritePongMsg()
        {
            lock ( writeMtx )
            {
                EnsureMessage( pongMsgOut );
                pongMsgOut.Write( sOut );
            }
        }

        /// <summary>Writes a 'quit' message.</summary>
        /// <param name="reason">The reason for the quit.</param>
        private void WriteQuitMsg( int reason )
        {
            lock ( writeMtx )
            {
                EnsureMessage( quitMsgOut );
                quitMsgOut.Reason = reason;
                quitMsgOut.Write( sOut );
            }
        }

        /// <summary>Writes a 'send data' message.</summary>
        /// <param name="code">The return code for the device.</param>
        /// <param name="sectorCount">The number of sectors that are sent with this message.</param>
        /// <param name="sectorSize">The sector size of the redirected drive.</param>
        /// <param name="readbuf">The buffer that contains the sectors.</param>
        private void WriteSendDataMsg( int code, int sectorCount, int sectorSize, byte[] readbuf )
        {
            lock ( writeMtx )
            {
                EnsureMessage( sendDataMsgOut );
                sendDataMsgOut.RetCode = code;
                sendDataMsgOut.SectorCount = sectorCount;
                sendDataMsgOut.SectorSize = sectorSize;
                sendDataMsgOut.DataBuffer = readbuf;
                sendDataMsgOut.Write( sOut );
            }
        }

        /// <summary>Writes a 'data ack' message.</summary>
        /// <param name="ack">TRUE if the data has been sent to disk and OK.</param>
        private void WriteDataAckMsg( bool ack )
        {
            lock ( writeMtx )
            {
                EnsureMessage( dataAckMsg );
                dataAckMsg.Ack = ack;
                dataAckMsg.Write( sOut );
            }
        }
    }
}

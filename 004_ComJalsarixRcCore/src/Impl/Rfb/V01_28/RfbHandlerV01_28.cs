/*
 * Sets up and drives the V01_28 variant of the protocol. LoadPdus fills the inherited fields with
 * the encoding, the authenticator, the video settings handler and one object per message.
 * ProcessInitialHandshake moves the login and setup forward as each server message type arrives.
 * The remaining overrides say how to read the flag bits in update headers and rectangle encoding
 * words. The authenticator is the only state this class adds; it lives from LoadPdus until
 * Dispose.
 */
using System;

using Com.Jalsarix.RcCore.Impl.Rfb.V01_00;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
    class RfbHandlerV01_28 : RfbHandler
    {
        /// <summary>
        /// Created in LoadPdus with a back-reference to this handler, and released in Dispose.
        /// </summary>
        protected RfbAuthenticatorV01_28 authenticator;

        /// <summary>
        /// The encoding is created first, then the authenticator and the video settings handler,
        /// which both receive this handler. Hello and version messages reuse the V01_00 classes.
        /// Messages that travel both ways (version, UTF-8 string, ping request and ping reply) get
        /// separate In and Out instances, so a message being parsed never shares fields with one
        /// being written.
        /// </summary>
        protected override void LoadPdus()
        {
            encoding = new RfbEncodingV01_28( logger, rcCoreImpl );

            authenticator = new RfbAuthenticatorV01_28( this, logger );
            videoSettingsHandler = new RfbVideoSettingsHandlerV01_28( this );

            //  all PDUS
            helloMsg = new RfbHelloMsgV01_00();
            versionMsgIn = new RfbVersionMsgV01_00( );
            versionMsgOut = new RfbVersionMsgV01_00( );

            authCapsMsg = new RfbAuthCapsMsgV01_28();
            loginMsg = new RfbLoginMsgV01_28();
            challengeMsg = new RfbSessionChallengeMsgV01_28();
            challengeResponseMsg = new RfbChallengeResponseMsgV01_28();
            authSuccessfulMsg = new RfbAuthSuccessfulMsgV01_28();
            notificationMsg = new RfbUserNotificationEventMsgV01_28();
            utf8StringMsgIn = new RfbUtf8StringMsgV01_28();
            utf8StringMsgOut = new RfbUtf8StringMsgV01_28();
            connectionParameterMsg = new RfbConnectionParameterListMsgV01_28();
            serverRCMessageMsg = new RfbServerRCMessageMsgV01_28();
            osdStateMsg = new RfbOSDStateMsgV01_28();
            clientInitMsg = new RfbClientInitMsgV01_28();
            serverInitMsg = new RfbServerInitMsgV01_28();
            keyboardLayoutMsg = new RfbKeyboardLayoutMsgV01_28();
            serverFbFormatMsg = new RfbServerFBFormatMsgV01_28();
            serverCommandMsg = new RfbServerCommandMsgV01_28();
            pingRequestMsgIn = new RfbPingRequestMsgV01_28();
            pingRequestMsgOut = new RfbPingRequestMsgV01_28();
            pingReplyMsgIn = new RfbPingReplyMsgV01_28();
            pingReplyMsgOut = new RfbPingReplyMsgV01_28();
            ackPixelFormatMsg = new RfbAckPixelFormatMsgV01_28();
            bandwidthRequestMsg = new RfbBandwidthRequestMsgV01_28();
            bandwidthReplyMsg = new RfbBandwidthReplyMsgV01_28();
            setEncodingMsg = new RfbSetEncodingMsgV01_28();
            setPixelFormatMsg = new RfbSetPixelFormatMsgV01_28();
            framebufferUpdateRequestMsg = new RfbFramebufferUpdateRequestMsgV01_28();
            framebufferUpdateMsg = new RfbFramebufferUpdateMsgV01_28();
            framebufferUpdateRectMsg = new RfbFramebufferUpdateRectMsgV01_28();
            pointerEventMsg = new RfbPointerEventMsgV01_28();
            mouseSyncMsg = new RfbMouseSyncEventMsgV01_28();
            keyMsg = new RfbKeyEventMsgV01_28();
            userPropChangeMsg = new RfbUserPropChangeMsgV01_28();
            videoSettingsC2SMsg = new RfbVideoSettingsC2SMsgV01_28();
            videoSettingsRequestMsg = new RfbVideoSettingsRequestMsgV01_28();
            videoRefreshRequestMsg = new RfbVideoRefreshRequestMsgV01_28();
            videoSettingsS2CMsg = new RfbVideoSettingsS2CMsgV01_28();
            portListMsg = new RfbPortListMsgV01_28();
            kvmSwitchMsg = new RfbKvmSwitchEventMsgV01_28();
            vmShareTableMsg = new RfbVMShareTableMsgV01_28();
            vmMountsRspMsg = new RfbVMMountsResponseMsgV01_28();
            vmMountsReqMsg = new RfbVMMountsRequestMsgV01_28();
            setConnParamMsg = new RfbSetConnectionParameterMsgV01_28();
            usbProfSelectMsg = new RfbUsbProfileSelectMsgV01_28();
            usbProfListMsg = new RfbUsbProfileListMsgV01_28();
            vmConfigMsg = new RfbVirtualMediaConfigMsgV01_28();
        }

        public override void Dispose()
        {
            base.Dispose();
            authenticator = null;
        }

        /// <summary>
        /// Called with the type of each handshake message; any type not listed here is ignored. The
        /// switch keeps no state of its own, so the order of the steps follows the order in which
        /// the server sends them.
        /// </summary>
        protected override void ProcessInitialHandshake( Byte msgType )
        {
            switch( msgType )
            {
                case (byte) RfbMessageType.CapabilitiesMsg:
                {
                    authenticator.SetAuthParameters( authCaps, username, password, httpSessionID, rdmSessionID );
                    authenticator.NegotiateAuthentication();
                    break;
                }
                case (byte) RfbMessageType.rfbMsgChallenge:
                {
                    authenticator.ProcessChallenge( authChallenge );
                    break;
                }
                case (byte) RfbMessageType.rfbMsgInitialization :
                {
                    WriteClientInitMsg();
                    WriteKvmSwitchEventMsg( portID );
                    break;
                }
                case (byte) RfbMessageType.rfbMsgServerInitialization:
                {
                    // Encodings and pixel format are sent before the full update request, so the
                    // first update is asked for only once the server knows what the client
                    // accepts. The handshake is marked finished only after all three have gone
                    // out.
                    WriteSetEncodingsMsg( encoding.GetRfbEncodings() );
                    // The chosen format is kept in currentRfbPixelFormat as well as being sent.
                    currentRfbPixelFormat = encoding.GetRfbPixelFormat();
                    WriteSetPixelFormatMsg( currentRfbPixelFormat );
                    SendFullFramebufferUpdateRequest();
                    InitialHandshakeFinished();

                    break;
                }
            }
        }

        /// <summary>
        /// Both parameter handling and command handling defer entirely to the base handler; this
        /// version adds no names of its own.
        /// </summary>
        protected override bool ProcessConnectionParameter( string name, string value )
        {
            return base.ProcessConnectionParameter( name, value );
        }

        protected override bool ProcessServerCommand( string name, string value )
        {
            return  base.ProcessServerCommand( name, value );
        }

        /// <summary>
        /// Bit 2 (0x4) of the update header flags marks a zlib update. For example, flags 0x5 gives
        /// true and 0x1 gives false.
        /// </summary>
        protected override bool UpdateIsZlib()
        {
            if( ( framebufferUpdateFlags & 0x4 ) != 0 )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any bit from 8 to 11 (mask 0xF00) of the rectangle encoding word marks zlib streaming.
        /// For example, 0x0305 masks to 0x0300, which gives true, while 0x0005 masks to zero and
        /// gives false.
        /// </summary>
        protected override bool UpdateRectIsZlibStreamed( )
        {
           const uint flags = 0xF00;
           if( (framebufferUpdateRectEncoding & flags) != 0 )
           {
                return true;
           }
           return false;
        }
  
        /// <summary>
        /// Bit 17 (0x20000) of the same word marks zlib compression, separate from the streamed
        /// bits 8 to 11.
        /// </summary>
        protected override bool UpdateRectIsZlibCompress( )
        {
            if( ( framebufferUpdateRectEncoding & 0x20000 ) != 0 )
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Updates in this version are never delivered chunk by chunk.
        /// </summary>
        internal override bool UpdateIsChunkWise()
        {
            return false;
        }
        
        /// <summary>
        /// The encoding type sits in the low 8 bits of the word. For example, 0x20305 yields 0x05,
        /// which drops the flag bits above it.
        /// </summary>
        protected override UInt32 GetUpdateRectEncoding()
        {
            return framebufferUpdateRectEncoding & 0xFF;
        }
        protected override UInt32 GetUpdateRectSubencoding()
        {
            return RfbConstants.rfbEncodingParamGetSubenc( framebufferUpdateRectEncoding );
        }
   }
}

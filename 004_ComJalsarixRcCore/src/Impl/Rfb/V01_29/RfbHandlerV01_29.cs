/*
 * Extends the V01_28 handler with two overrides. LoadPdus fills the handler's shared message and
 * helper fields with instances, mostly of V01_28 and V01_00 classes, plus the V01_29 client-init
 * and associated-tag messages. ProcessInitialHandshake then uses those fields to answer each
 * server handshake message in turn: authentication capabilities, the session challenge,
 * acceptance, and server init. It depends on LoadPdus having filled authenticator, encoding and
 * the message fields first.
 */
using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_28;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_00;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_29
{
    using log4net;

    #region RfbHandlerV01_29

    /// <summary>
    /// Everything not overridden here is inherited from the V01_28 handler unchanged.
    /// </summary>
    internal class RfbHandlerV01_29 : RfbHandlerV01_28
    {
        /// <summary>
        /// Loads the class level PDUs
        /// </summary>
        protected override void LoadPdus()
        {
            // ProcessInitialHandshake later asks this encoding helper for the encodings and the
            // pixel format to send after server init.
            encoding = new RfbEncodingV01_28(logger, rcCoreImpl);

            // The authenticator receives this handler and the logger, and it handles both the
            // AUTHCAPS and the SESSIONCHALLENGE steps below.
            authenticator = new RfbAuthenticatorV01_28(this, logger);   
            videoSettingsHandler = new RfbVideoSettingsHandlerV01_28(this);

            // The hello and version messages stay at V01_00, and incoming and outgoing versions
            // use separate instances.
            helloMsg = new RfbHelloMsgV01_00();
            versionMsgIn = new RfbVersionMsgV01_00();
            versionMsgOut = new RfbVersionMsgV01_00();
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
            // The V01_29 client init always sets bit 0x0008 (chunk-wise updates). It adds 0x0002,
            // 0x0004 or 0x0010 for each session property present, so with only
            // MULTI_MONITOR_ASSOCIATION_ID present it writes 0x0004 | 0x0008 = 0x000C.
            clientInitMsg = new RfbClientInitMsgV01_29();  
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
            // This field is new in this version. It is written after client init when an
            // association id exists, as byte 8, byte 0, a 16-bit length and the tag's ANSI bytes.
            associatedTagMsg = new RfbAssociatedTagMsgV01_29();
        }


        /// <summary>
        /// Processes all messages related to initial protocol handshake
        /// </summary>
        /// <param name="msgType">the type of handshake message to be processed</param>
        protected override void ProcessInitialHandshake(byte msgType)
        {
            // Any msgType not listed here is ignored.
            switch (msgType)
            {
                case RfbConstants.RFBServerNumbers.SERVERMSG_AUTHCAPS:
                    // The received capabilities, credentials and session ids go to the
                    // authenticator before negotiation starts.
                    authenticator.SetAuthParameters(authCaps, username, password, httpSessionID, rdmSessionID);
                    authenticator.NegotiateAuthentication();
                    break;
                case RfbConstants.RFBServerNumbers.SERVERMSG_SESSIONCHALLENGE:
                    authenticator.ProcessChallenge(authChallenge);
                    break;
                case RfbConstants.RFBServerNumbers.SERVERMSG_ACCEPTED:
                    // After acceptance the order is client init, then the optional associated tag,
                    // then the KVM switch to portID.
                    WriteClientInitMsg();
                    // clientSessionInitProps must be non-null when acceptance arrives. The tag is
                    // sent only when the multi-monitor association id key is present.
                    if (clientSessionInitProps.ContainsKey(RcCoreConstants.ClientSessionInitProperties.MULTI_MONITOR_ASSOCIATION_ID))
                    {
                        WriteAssociatedTagMsg(clientSessionInitProps[RcCoreConstants.ClientSessionInitProperties.MULTI_MONITOR_ASSOCIATION_ID]);
                    }
                    WriteKvmSwitchEventMsg(portID);
                    break;
                case RfbConstants.RFBServerNumbers.SERVERMSG_SERVERINIT:
                    // On server init the client sends encodings, then the pixel format (kept in
                    // currentRfbPixelFormat), then a full framebuffer update request. Only after
                    // those is the handshake marked finished.
                    WriteSetEncodingsMsg(encoding.GetRfbEncodings());
                    currentRfbPixelFormat = encoding.GetRfbPixelFormat();
                    WriteSetPixelFormatMsg(currentRfbPixelFormat);
                    SendFullFramebufferUpdateRequest();
                    InitialHandshakeFinished();
                    break;
            }
        }
    }

    #endregion
}

/*
 * Sets up the message handler for protocol level 1.32 by choosing, for every protocol message,
 * which versioned class reads or writes it. It pairs the 1.32 encoding object and the two 1.32
 * terminal messages with message classes from levels 1.00 through 1.31. It also reports a
 * bit-stream version of 1.
 */
using Com.Jalsarix.RcCore;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_00;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_28;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_32
{
    /// <summary>
    /// Inherits the 1.31 handler and overrides only message construction and the bit-stream
    /// version.
    /// </summary>
    class RfbHandlerV01_32 : V01_31.RfbHandlerV01_31
    {
        /// <summary>
        /// Assigns a fresh object to every field listed here. The encoding is created with the
        /// handler's logger and core object, while the authenticator and the video settings handler
        /// receive this handler itself.
        /// </summary>
        protected override void LoadPdus()
        {
            encoding = new RfbEncodingV01_32(logger, rcCoreImpl);
            authenticator = new RfbAuthenticatorV01_28(this, logger);
            videoSettingsHandler = new RfbVideoSettingsHandlerV01_28(this);

            // Messages that travel both ways, such as the version, UTF-8 string and ping messages,
            // get separate In and Out instances, so a read and a write never share one object.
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
            clientInitMsg = new V01_29.RfbClientInitMsgV01_29();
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
            framebufferUpdateChunkRectMsg = new V01_30.RfbFramebufferUpdateChunkRectHeaderMsgV01_30();

            pointerEventMsg = new RfbPointerEventMsgV01_28();
            mouseSyncMsg = new RfbMouseSyncEventMsgV01_28();
            keyMsg = new RfbKeyEventMsgV01_28();
            userPropChangeMsg = new RfbUserPropChangeMsgV01_28();

            videoSettingsC2SMsg = new RfbVideoSettingsC2SMsgV01_28();
            videoSettingsRequestMsg = new RfbVideoSettingsRequestMsgV01_28();
            videoRefreshRequestMsg = new RfbVideoRefreshRequestMsgV01_28();
            videoSettingsS2CMsg = new RfbVideoSettingsS2CMsgV01_28();

            // portListMsg and portListExtMsg each get their own instance of the same extended 1.31
            // class.
            portListMsg = new V01_31.RfbPortListExtMsgV01_31();
            portListExtMsg = new V01_31.RfbPortListExtMsgV01_31();
            portListRequestMsg = new V01_31.RfbPortListRequestMsgV01_31();
            kvmSwitchMsg = new RfbKvmSwitchEventMsgV01_28();
            vmShareTableMsg = new RfbVMShareTableMsgV01_28();
            vmMountsRspMsg = new RfbVMMountsResponseMsgV01_28();
            vmMountsReqMsg = new RfbVMMountsRequestMsgV01_28();
            setConnParamMsg = new RfbSetConnectionParameterMsgV01_28();
            usbProfSelectMsg = new RfbUsbProfileSelectMsgV01_28();
            usbProfListMsg = new RfbUsbProfileListMsgV01_28();
            vmConfigMsg = new RfbVirtualMediaConfigMsgV01_28();
            associatedTagMsg = new V01_29.RfbAssociatedTagMsgV01_29();

            powerSwitchMsg = new V01_31.RfbPowerSwitchMsgV01_31();
            rawFramebufferDataRequestMsg = new V01_31.RfbRawFramebufferDataRequestMsgV01_31();
            rawFramebufferDataMsg = new V01_31.RfbRawFramebufferDataMsgV01_31();
            // These are the only message classes taken from level 1.32 itself. The terminal config
            // message is read from the stream and the control request is written to it.
            terminalConfigMsg = new RfbTerminalConfigMsgV01_32();
            terminalControlRequestMsg = new RfbTerminalControlRequestMsgV01_32();
        }
        /// <summary>
        /// Overrides the base class value: callers that ask this handler for its bit-stream version
        /// get the fixed number 1.
        /// </summary>
        internal override int GetEHiveBitStreamVersion()
        {
            return 1;  
        }
    }
}

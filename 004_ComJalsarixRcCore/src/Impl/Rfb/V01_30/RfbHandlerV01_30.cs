/*
 * Extends the V01_29 handler for chunk-wise framebuffer updates. LoadPdus fills the same fields as
 * V01_29, but with the V01_30 encoding and an extra chunk-rect header parser. UpdateIsChunkWise
 * checks bit 0x0008 of framebufferUpdateFlags. This is the same bit value that the reused V01_29
 * client-init message always sets as its chunk-wise bit.
 */
using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_28;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_29;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_00;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_30
{
    using log4net;
 
    #region RfbHandlerV01_30

    /// <summary>
    /// LoadPdus here does not call the base version. Any message a parent class adds to its own
    /// list must also be assigned here, or it stays unset for this version.
    /// </summary>
    internal class RfbHandlerV01_30 : RfbHandlerV01_29
    {
            /// <summary>
        /// Loads the class level PDUs
        /// </summary>
        protected override void LoadPdus()
        {
            // Only the encoding helper changes to V01_30; the authenticator and the video-settings
            // handler stay at V01_28.
            encoding = new RfbEncodingV01_30(logger, rcCoreImpl);

            authenticator = new RfbAuthenticatorV01_28(this, logger);  
            videoSettingsHandler = new RfbVideoSettingsHandlerV01_28(this);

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
            // The V01_29 client init is reused, so every session still announces chunk-wise
            // support with bit 0x0008.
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
            // This field is new in this version: it parses chunk-wise rectangle headers, alongside
            // the regular rect parser in framebufferUpdateRectMsg.
            framebufferUpdateChunkRectMsg = new RfbFramebufferUpdateChunkRectHeaderMsgV01_30();  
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
            associatedTagMsg = new V01_29.RfbAssociatedTagMsgV01_29();
        }

        /// <summary>
        /// Method that implements the RFBHandler specification part around ChunkWise FBUpdates
        /// </summary>
        /// <returns>
        /// True in case the server has initiated a ChunkWise update.
        /// </returns>
        internal override bool UpdateIsChunkWise()
        {
            // Only bit 0x0008 matters here. For example, flags 0x000C give 0x0008 and return true,
            // while flags 0x0004 give 0 and return false.
            if ((framebufferUpdateFlags & 0x0008u) != 0)
            {
                return true;
            };
            return false;
        }
    }

    #endregion
}

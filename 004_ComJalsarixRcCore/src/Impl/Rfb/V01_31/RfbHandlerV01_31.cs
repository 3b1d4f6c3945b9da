/*
 * Sets up protocol level 1.31 by choosing, for each message slot of the handler, which versioned
 * class reads or writes it, and adds the 1.31 classes for the extended port list, the port list
 * request, the power switch and the raw framebuffer snapshot. Most slots reuse 1.28 classes. The
 * encoding and the chunk rectangle header come from 1.30, client init and associated tag from
 * 1.29, and hello and version from 1.00. Outgoing messages put a one-byte type value and their
 * fields into the message with WriteByte and then pass themselves to the output stream. Incoming
 * ones may skip a leading type byte and then parse their fields in wire order.
 */
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;
using log4net;
using System.Net.Sockets;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_30;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_28;
using Com.Jalsarix.RcCore.Impl.Rfb.V01_29;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_31
{
    /// <summary>
    /// Handler for 1.31; it changes only which message objects fill the inherited slots and keeps
    /// everything else from the 1.30 handler.
    /// </summary>
    internal class RfbHandlerV01_31 : RfbHandlerV01_30
    {
        /// <summary>
        /// Gives each inherited slot a new instance. Incoming and outgoing messages of one kind
        /// (version, ping request, ping reply, UTF-8 string) get separate objects, so a read and a
        /// write never share one instance.
        /// </summary>
        protected override void LoadPdus()
        {
            // 1.31 adds no encoding class of its own; it reuses the 1.30 JPEG and low-bandwidth
            // tables.
            encoding = new RfbEncodingV01_30(logger, rcCoreImpl);
            authenticator = new Com.Jalsarix.RcCore.Impl.Rfb.V01_28.RfbAuthenticatorV01_28(this, logger);
            videoSettingsHandler = new Com.Jalsarix.RcCore.Impl.Rfb.V01_28.RfbVideoSettingsHandlerV01_28(this);

            //
            // well defined pdus
            //
            helloMsg = new Com.Jalsarix.RcCore.Impl.Rfb.V01_00.RfbHelloMsgV01_00();
            versionMsgIn = new Com.Jalsarix.RcCore.Impl.Rfb.V01_00.RfbVersionMsgV01_00();
            versionMsgOut = new Com.Jalsarix.RcCore.Impl.Rfb.V01_00.RfbVersionMsgV01_00();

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
            // Uses the 1.30 chunk header reader, which reads a 32-bit encoding after the four
            // rectangle fields.
            framebufferUpdateChunkRectMsg = new Com.Jalsarix.RcCore.Impl.Rfb.V01_30.RfbFramebufferUpdateChunkRectHeaderMsgV01_30();

            pointerEventMsg = new RfbPointerEventMsgV01_28();
            mouseSyncMsg = new RfbMouseSyncEventMsgV01_28();
            keyMsg = new RfbKeyEventMsgV01_28();
            userPropChangeMsg = new RfbUserPropChangeMsgV01_28();
            videoSettingsC2SMsg = new RfbVideoSettingsC2SMsgV01_28();
            videoSettingsRequestMsg = new RfbVideoSettingsRequestMsgV01_28();
            videoRefreshRequestMsg = new RfbVideoRefreshRequestMsgV01_28();
            videoSettingsS2CMsg = new RfbVideoSettingsS2CMsgV01_28();
            portListMsg = new RfbPortListMsgV01_28();

            // The port list messages are the first of the 1.31-specific slots; the power switch
            // and raw framebuffer messages below are the others.
            portListExtMsg = new RfbPortListExtMsgV01_31();
            portListRequestMsg = new RfbPortListRequestMsgV01_31();

            kvmSwitchMsg = new RfbKvmSwitchEventMsgV01_28();
            vmShareTableMsg = new RfbVMShareTableMsgV01_28();
            vmMountsRspMsg = new RfbVMMountsResponseMsgV01_28();
            vmMountsReqMsg = new RfbVMMountsRequestMsgV01_28();
            setConnParamMsg = new RfbSetConnectionParameterMsgV01_28();
            usbProfSelectMsg = new RfbUsbProfileSelectMsgV01_28();
            usbProfListMsg = new RfbUsbProfileListMsgV01_28();
            vmConfigMsg = new RfbVirtualMediaConfigMsgV01_28();

            associatedTagMsg = new Com.Jalsarix.RcCore.Impl.Rfb.V01_29.RfbAssociatedTagMsgV01_29();
            powerSwitchMsg = new RfbPowerSwitchMsgV01_31();

            rawFramebufferDataRequestMsg = new RfbRawFramebufferDataRequestMsgV01_31();
            rawFramebufferDataMsg = new RfbRawFramebufferDataMsgV01_31();
        }
    }

    /// <summary>
    /// Parses the extended port list: one byte that is discarded, a 16-bit port count, then one
    /// record per port.
    /// </summary>
    internal class RfbPortListExtMsgV01_31 : RfbPortListExtMsg
    {
        override public void Read(MonitoringDataInputStream sIn, bool skipType)
        {
            // When the caller has already taken the type byte, skipType avoids reading it a second
            // time.
            if (!skipType)
            {
                sIn.ReadByte();
            }
            // Read and thrown away; the count comes after it.
            sIn.ReadByte();
            int portListLen = sIn.ReadUnsignedShort();

            PortList = new KvmPortList(portListLen);

            // Each record holds three permission bytes and one padding byte, then four 16-bit
            // lengths, then the four strings in the same order. A count of zero gives an empty
            // list.
            for (int i = 0; i < portListLen; i++)
            {
                int kvmPerm = sIn.ReadByte();
                int vmPerm = sIn.ReadByte();
                int powerPerm = sIn.ReadByte();
                sIn.ReadByte(); // padding
                KvmPort.KvmPermissions kvmPermission = KvmPort.KvmPermissions.DENY;
                // Only 2 and 1 grant access; 0 and any unexpected value such as 3 become DENY.
                switch (kvmPerm)
                {
                    case 2:
                        kvmPermission = KvmPort.KvmPermissions.CONTROL;
                        break;
                    case 1:
                        kvmPermission = KvmPort.KvmPermissions.VIEW;
                        break;
                    case 0:
                    default:
                        kvmPermission = KvmPort.KvmPermissions.DENY;
                        break;
                }
                KvmPort.VmPermissions vmPermission = KvmPort.VmPermissions.DENY;
                // Same scheme for virtual media: 2 gives read-write, 1 read-only, and anything
                // else DENY.
                switch (vmPerm)
                {
                    case 2:
                        vmPermission = KvmPort.VmPermissions.READWRITE;
                        break;
                    case 1:
                        vmPermission = KvmPort.VmPermissions.READONLY;
                        break;
                    case 0:
                    default:
                        vmPermission = KvmPort.VmPermissions.DENY;
                        break;
                }
                KvmPort.PowerPermissions powerPermission;
                // Power access is granted only for exactly 1; 2 or any other value denies it.
                if (powerPerm == 1)
                {
                    powerPermission = KvmPort.PowerPermissions.ACCESS;
                }
                else
                {
                    powerPermission = KvmPort.PowerPermissions.DENY;
                }
                // two-byte lengths
                int nameLen = sIn.ReadUnsignedShort();
                int manufLen = sIn.ReadUnsignedShort();
                int modelLen = sIn.ReadUnsignedShort();
                int lastIpLen = sIn.ReadUnsignedShort();

                // The strings follow all four lengths rather than each length, so their read order
                // has to match the order of the lengths above.
                string portName = sIn.ReadString(nameLen);
                string manufacturer = sIn.ReadString(manufLen);
                string model = sIn.ReadString(modelLen);
                string lastIp = sIn.ReadString(lastIpLen);

                KvmPort kvm = new KvmPort(portName, manufacturer, model, lastIp, kvmPermission,
                vmPermission, powerPermission);
                PortList.Add(kvm);
            }
        }
    }

    /// <summary>
    /// Request carrying only the one-byte type value 170.
    /// </summary>
    internal class RfbPortListRequestMsgV01_31 : RfbPortListRequestMsg
    {
        override public void Write(MonitoringDataOutputStream sOut)
        {
            WriteByte(170);
            sOut.Write(this);
        }
    }

    /// <summary>
    /// Power switch request: type value 156 followed by the Operation byte, in that order.
    /// </summary>
    internal class RfbPowerSwitchMsgV01_31 : RfbPowerSwitchMsg
    {
        override public void Write(MonitoringDataOutputStream sOut)
        {
            WriteByte(156);
            WriteByte(Operation);
            sOut.Write(this);
        }
    }

    /// <summary>
    /// Reads a raw framebuffer snapshot: format type, width and height, two fields that are read
    /// and discarded, then a 32-bit data length and that many data bytes.
    /// </summary>
    internal class RfbRawFramebufferDataMsgV01_31 : RfbRawFramebufferDataMsg
    {
        override public void Read(MonitoringDataInputStream sIn, bool skipType)
        {
            if (!skipType)
            {
                sIn.ReadByte();
            }
            var fmtType = sIn.Read();
            var width = sIn.ReadUnsignedShort();
            var height = sIn.ReadUnsignedShort();
            // These 16-bit and 32-bit fields are consumed only to keep the stream aligned; their
            // values are not used.
            sIn.ReadUnsignedShort();
            sIn.ReadUnsignedInt();
            var dataLen = sIn.ReadUnsignedInt();
            // The length is read unsigned but the buffer needs an int length, so anything above
            // int.MaxValue, e.g. 0x80000000, is rejected before the cast.
            if (dataLen > int.MaxValue)
            {
                throw new System.IO.InvalidDataException("Snapshot data length out of range: " + dataLen);
            }
            var imageData = ReadData(sIn, (int)dataLen);
            // IsEhive is passed through unchanged from this message to the snapshot.
            this.Snapshot = new RawVideoSnapshot(fmtType, width, height, imageData, this.IsEhive);
        }

        /// <summary>
        /// Reads exactly length bytes. Lengths up to 65536, including zero, go straight into one
        /// array. Longer data is read in 64 KiB pieces into a MemoryStream and copied out at the
        /// end, so the result is always exactly length bytes.
        /// </summary>
        private static byte[] ReadData(MonitoringDataInputStream sIn, int length)
        {
            const int chunkSize = 65536;
            if (length <= chunkSize)
            {
                var data = new byte[length];
                sIn.ReadFully(data);
                return data;
            }
            using (var buffer = new System.IO.MemoryStream())
            {
                var chunk = new byte[chunkSize];
                int remaining = length;
                while (remaining > 0)
                {
                    int n = System.Math.Min(remaining, chunkSize);
                    // ReadFully gets the whole array rather than a count, so the last short piece
                    // needs an array of exactly n bytes. For length 150000, the pieces are 65536,
                    // 65536, then a new 18928-byte array.
                    if (n < chunk.Length)
                    {
                        chunk = new byte[n];
                    }
                    sIn.ReadFully(chunk);
                    buffer.Write(chunk, 0, n);
                    remaining -= n;
                }
                return buffer.ToArray();
            }
        }
    }

    /// <summary>
    /// Snapshot request: type value 157 followed by the Format byte.
    /// </summary>
    internal class RfbRawFramebufferDataRequestMsgV01_31 : RfbRawFramebufferDataRequestMsg
    {
        override public void Write(MonitoringDataOutputStream sOut)
        {
            WriteByte(157);
            WriteByte(Format);
            sOut.Write(this);
        }
    }
}

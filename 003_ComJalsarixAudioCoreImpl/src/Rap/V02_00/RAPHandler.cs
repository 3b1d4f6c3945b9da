using System.Collections.Generic;
using Com.Jalsarix.AudioCore.Impl.Rap.Pdu;
using Com.Jalsarix.AudioCore.Impl.Rap.V01_00;
using Com.Jalsarix.Core;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.AudioCore.Impl.Rap.V02_00
{
    //This class handles RAP messages generation/reception in a version 2 of the
    // rap protocol
    internal class RapHandlerV02_00 : RapHandler
    {
        /// <summary>
        /// Each direction gets its own message object so a message being read never shares buffer
        /// state with one being written; the version message still uses the 01.00 layout under
        /// protocol 02.00.
        /// </summary>
        protected override void LoadPdus()
        {
            helloMsg = new RapHelloMsgV01_00();
            versionMsgIn = new RapVersionMsgV01_00();
            versionMsgOut = new RapVersionMsgV01_00();
            authRdmSessionIdMsg = new RapAuthRdmSessionIdMsgV02_00();
            authLoginMsg = new RapAuthLoginMsgV02_00();
            authHttpSessionIdMsg = new RapAuthHttpSessionIdMsgV02_00();
            authResponseMsg = new RapAuthResponseMsgV02_00();
            authChallengeMsg = new RapAuthChallengeMsgV02_00();
            notificationMsgOut = new RapNotificationMsgV02_00();
            notificationMsgIn = new RapNotificationMsgV02_00();
            requestConnectionMsg = new RapRequestConnectionMsgV02_00();
            responseConnectionMsg = new RapResponseMsgV02_00();
            pingMsgIn = new RapPingMsgV02_00();
            pingMsgOut = new RapPingMsgV02_00();
            pongMsgIn = new RapPongMsgV02_00();
            pongMsgOut = new RapPongMsgV02_00();
            dataMsgIn = new RapDataMsgV02_00();
            dataMsgOut = new RapDataMsgV02_00();
            setBlkSizeMsg = new RapSetBlkSizeMsgV02_00();
            rspBlkSizeMsg = new RapRspBlkSizeMsgV02_00();
        }
        
        /// <summary>
        /// Only request-connection messages move the handshake forward here; any other type is
        /// ignored at this stage.
        /// </summary>
        protected override void ProcessInitialHandshake(byte msgType)
        {
            if (msgType == RapMessage.RAP_REQUEST_CONNECTION)
            {
                //handle request connection only once, this is enough to start the communication
                // maybe it will be needed to re-request on stream error. then, we may need a timeout
                // in this function to wait for a response packet.
                //now assume it will work correctly the first time
                if (!connectionRequestSent)
                {
                    // The flag is set after sending, so the next request-connection message seen
                    // is taken as the device's reply and ends the handshake.
                    SendConnectionRequest ();
                    connectionRequestSent = true;
                }
                else
                {
                    //we've got the connection request back.
                    InitialHandshakeFinished();
                }
            }
        }
    }

    /// <summary>
    /// Notification layout: type byte, event type byte, 16-bit padding, 32-bit reason.
    /// </summary>
    internal class RapNotificationMsgV02_00 : RapNotificationMsg
    {
        #region RapNotificationMsg Members
        
        public override void Read(MonitoringDataInputStream sIn, bool skipType)
        {
            // When the caller has already read the message type, skipType stops a second byte from
            // being read.
            if (!skipType)
                sIn.ReadByte();
            int type = sIn.ReadByte();
            // 16-bit padding, read and discarded to keep the stream aligned.
            sIn.ReadUnsignedShort();
            Reason = sIn.ReadInt();
            Event = new RapNotificationEvent(type, Reason);
        }
        
        public override void Write(MonitoringDataOutputStream sOut)
        {
            // Written with event type 0 and zero padding; only Reason carries information
            // outbound.
            WriteByte((byte)2);
            WriteByte((byte)0);
            WriteUnsignedShort((ushort)0);
            WriteInt(Reason);
            
            // The message body is built in this object first and then handed to the stream in one
            // write.
            sOut.Write(this);
        }

        #endregion
    }

    internal class RapPingMsgV02_00 : RapPingMsg
    {
        #region RapPingMsg Members

        /// <summary>
        /// A ping is just the single type byte with no payload.
        /// </summary>
        public override void Write(MonitoringDataOutputStream sOut)
        {
            WriteByte((byte)0);
            sOut.Write(this);
        }

        /// <summary>
        /// Pings and pongs have no body, so reading means at most consuming the type byte.
        /// </summary>
        public override void Read(MonitoringDataInputStream sIn, bool skipType)
        {
            if (!skipType)
                sIn.ReadByte();
        }

        #endregion
    }

    internal class RapPongMsgV02_00 : RapPongMsg
    {
        #region RapPongMsg Members

        /// <summary>
        /// A pong is the single type byte 1 with no payload.
        /// </summary>
        public override void Write(MonitoringDataOutputStream sOut)
        {
            WriteByte((byte)1);
            sOut.Write(this);
        }

        public override void Read(MonitoringDataInputStream sIn, bool skipType)
        {
            if (!skipType)
                sIn.ReadByte();
        }

        #endregion
    }

    internal class RapRequestConnectionMsgV02_00 : RapRequestConnectionMsg
    {
        #region RapRequestConnectionMsg Members
        
        public override void Write(MonitoringDataOutputStream sOut)
        {
            // Header: type, number of formats, MsIndex, one padding byte, then the 32-bit session
            // id, followed by one format record per entry.
            WriteByte((byte)7);
            // The count is cast to a byte, so only the low eight bits of a count above 255 reach
            // the wire.
            WriteByte((byte)AudioFormats.Count);
            WriteByte((byte)MsIndex);
            WriteByte((byte)0);  //padding8
            WriteUnsignedInt(RfbSessionId);
            //rfb_client (uint32)

            //write each AudioFormat
            foreach (KeyValuePair<int, AudioFormat> kvp in AudioFormats)
            {
                // A single format writer is reused, so records are written in the dictionary's
                // enumeration order.
                fmtMsg.DeviceType = kvp.Key;
                fmtMsg.Format = kvp.Value;
                
                fmtMsg.Write(this);
            }

            sOut.Write(this);
        }
        #endregion

        private RapAudioFormatV02_00 fmtMsg = new RapAudioFormatV02_00();
    }

    internal class RapResponseMsgV02_00 : RapResponseMsg
    {
        #region RapResponseMsg Members

        //from ACIPRap02.00
        //When supported_configs_count is not 0, it is followed by the supported device target types
        // and configurations. The device target type is required so that the client can determine the meaning
        // of the configs that follow under concurrent sessions, e.g. a configuration 48000 48 8 could either 
        // be for a 48kHz mono sample audio stream to a user or for a 48kHz stereo alert sound. With concurrent
        // sessions, a client could have active sessions of both types. A value of 0xFF indicates that the
        // target type is to be inferred by the client (even if under concurrency ambiguity). devices that
        // support a very large number of distinct configurations MAY send 0 and rely on the client trying
        // configurations until success. This client behavior may vary depending on current concurrent
        // sessions and user/alert type.

        public override void Read(MonitoringDataInputStream sIn, bool skipType)
        {
            if (!skipType)
                sIn.ReadByte();
            byte success = sIn.ReadByte();
            short padding16 = sIn.ReadShort();
            Reason = sIn.ReadInt();
            // Success needs both a nonzero success byte and this exact reason code; any other
            // reason counts as failure even when the flag is set.
            Success = success != 0 && Reason == -1845362688;
            //we don't need to read the rest, since we are not dealing with this v02.00 feature
        }

        #endregion
    }

    internal class RapRspBlkSizeMsgV02_00 : RapRspBlkSizeMsg
    {
        #region RapRspBlkSizeMsg Members

        public override void Read(MonitoringDataInputStream sIn, bool skipType)
        {
            if (!skipType)
                sIn.ReadByte();
            byte success = sIn.ReadByte();
            short padding16 = sIn.ReadShort();
            Reason = sIn.ReadInt();
            // Same success rule as the connection response: nonzero flag and this exact reason
            // code.
            Success = success != 0 && Reason == -1845362688;
        }

        #endregion
    }

    internal class RapSetBlkSizeMsgV02_00 : RapSetBlkSizeMsg
    {
        #region RapSetBlkSizeMsg Members

        public override void Write(MonitoringDataOutputStream sOut)
        {
            // Layout: type 8, device type byte, 16-bit padding, block length in milliseconds as a
            // 32-bit int.
            WriteByte((byte)8);
            WriteByte((byte)DeviceType);
            WriteShort((short)0);  //padding16
            WriteInt(BlkSizeMs);
            sOut.Write(this);
        }

        #endregion
    }
}

using Com.Jalsarix.Core;
using System;
using System.Collections.Generic;
using Com.Jalsarix.Core.Impl;

namespace Com.Jalsarix.AudioCore.Impl.Rap.Pdu
{
    /// <summary>
    /// Represend the rap 'e' pdu message
    /// </summary>
    internal abstract class RapHelloMsg : RapMessage
    {
    }

    /// <summary>
    /// Represends the rap 'v' version PDU message
    /// </summary>
    internal abstract class RapVersionMsg : RapMessage
    {
        public int VersionMajor { get; set; }

        public int VersionMinor { 
            get;
            set; }
        /// <summary>
        /// Two-digit padding, for example major 2 and minor 5 give "02.05".
        /// </summary>
        public string VersionString { get { return VersionMajor.ToString("D2") + "." + VersionMinor.ToString("D2"); } }
    }

    /// <summary>
    /// Represents the authentication using rdm session id.
    /// </summary>
    internal abstract class RapAuthRdmSessionIdMsg : RapMessage
    {
        public String RdmSessionId { get; set; }
    }

    /// <summary>
    /// Represents the authentication using login/password.
    /// </summary>
    internal abstract class RapAuthLoginMsg : RapMessage
    {
        public String Username { get; set; }
        public String Password { get; set; }  
    }

    /// <summary>
    /// Represents the authentication using http session id.
    /// </summary>
    internal abstract class RapAuthHttpSessionIdMsg : RapMessage
    {
    }

    // The client initiates a connection after the successful authentication
    // by sending request connection pdu.
    internal abstract class RapRequestConnectionMsg : RapMessage
    {
        /// <summary>
        /// Keyed by device type; each entry becomes one format record in the connection request.
        /// </summary>
        public Dictionary<int, AudioFormat> AudioFormats { get; set; }
        public UInt32 RfbSessionId { get; set; }
        public int MsIndex { get; set; }
    }

    internal abstract class RapResponseMsg : RapMessage
    {
        public Boolean Success { get; protected set; }
        public int Reason { get; protected set; }
    }

    /// <summary>
    /// Keep alive messages ping
    /// </summary>
    internal abstract class RapPingMsg : RapMessage
    {
    }
    /// <summary>
    /// Keep alive messages pong
    /// </summary>
    internal abstract class RapPongMsg : RapMessage
    {
    }

    /// <summary>
    /// Data messages.
    /// Streaming contents (audio samples)
    /// </summary>
    internal abstract class RapDataMsg : RapMessage
    {
        public Byte[] DataBuffer { get; set; }
        public int DataSize { get; set; }
        public AudioFormat Format { get; set; }
        
        public int DeviceType { get; set; }
        public int Offset { get; set; }

        /// <summary>
        /// The buffer only grows, so it can be longer than the current data; DataSize, not
        /// DataBuffer.Length, gives the valid length.
        /// </summary>
        protected void CheckDataBufSize( int newSize )
        {
            if ( this.DataBuffer == null || this.DataBuffer.Length < newSize ) 
            {
                this.DataBuffer = new Byte[newSize];
            }
        }
    }

    /// <summary>
    /// Notification version of the response message.
    /// </summary>
    internal abstract class RapNotificationMsg : RapMessage
    {
        public int Reason { get; set; }
        public NotificationEvent Event { get; protected set; }

    }

    /// <summary>
    /// This message is used to request a block size change in the current data stream.
    /// </summary>
    internal abstract class RapSetBlkSizeMsg : RapMessage
    {
        //device type (0x0, 0x1 or 0x2)
        public int DeviceType { get; set; }
        //block length in ms
        public int BlkSizeMs { get; set; }
    }

    /// <summary>
    /// This message is received as a response to a set blk size request
    /// </summary>
    internal abstract class RapRspBlkSizeMsg : RapMessage
    {
        public Boolean Success { get; protected set; }
        public int Reason { get; protected set; }
    }

    /// <summary>
    /// Step-up authentication: Message sent by client to server - authentication response.
    /// </summary>
    /// <remarks>
    /// 4802-Two step authentication
    /// </remarks>
    internal abstract class RapAuthResponseMsg : RapMessage
    {
        public String Response { get; set; }
    }

    /// <summary>
    /// Step-up authentication: Message which arrives from the server to the client - authentication challenge.
    /// </summary>
    /// <remarks>
    /// DP-4802-Two step authentication
    /// </remarks>
    internal abstract class RapAuthChallengeMsg : RapMessage
    {
        public byte[] Challenge { get; protected set; }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Com.Jalsarix.RcCore.Impl;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Pdu
{
    /// <summary>
    /// Generic hello message
    /// </summary>
    internal abstract class RfbHelloMsg : RfbMessage
    {
    }

    /// <summary>
    /// Generic RFB version message
    /// </summary>
    internal abstract class RfbVersionMsg : RfbMessage
    {
        /// <summary>
        /// Major version number
        /// </summary>
        public int VersionMajor { get; set; }

        /// <summary>
        /// Minor version number
        /// </summary>
        public int VersionMinor { get; set; }

        /// <summary>
        /// Version string
        /// </summary>
        public String VersionString 
        { 
            get 
            { 
                // Both parts are zero padded to two digits, so major 1 and minor 30 give "01.30".
                return VersionMajor.ToString("D2") + "." + VersionMinor.ToString("D2");
            }
        }
    }

    /// <summary>
    /// Generic authentication capabilities message
    /// </summary>
    internal abstract class RfbAuthCapsMsg : RfbMessage
    {
        /// <summary>
        /// Authentication methods supported by the server
        /// </summary>
        public UInt32 Capabilities { get; protected set; }
    }

    /// <summary>
    /// Generic login message
    /// </summary>
    internal abstract class RfbLoginMsg : RfbMessage
    {
        /// <summary>
        /// User name for authentication
        /// </summary>
        public String UserName { get; set; }
        /// <summary>
        /// authentication method
        /// </summary>
        public UInt32 AuthMethod { get; set; }
        /// <summary>
        /// authentication flags
        /// </summary>
        public UInt32 Flags { get; set; }
    }

    /// <summary>
    /// Generic session challenge message
    /// </summary>
    internal abstract class RfbSessionChallengeMsg : RfbMessage
    {
        /// <summary>
        /// challange token
        /// </summary>
        public Byte[] Challenge
        {
            get;
            protected set;
        }
    }

    /// <summary>
    /// Generic challange response message
    /// </summary>
    internal abstract class RfbChallengeResponseMsg : RfbMessage
    {
        /// <summary>
        /// response to challange
        /// </summary>
        public String Response { get; set; }
    }

    /// <summary>
    /// Generic authentication successful message
    /// </summary>
    internal abstract class RfbAuthSuccessfulMsg : RfbMessage
    {
        /// <summary>
        /// connection flags
        /// </summary>
        public UInt32 ConnectionFlags { get; protected set; }
    }

    /// <summary>
    /// Generic user notification event message
    /// </summary>
    internal abstract class RfbUserNotificationEventMsg : RfbMessage
    {
        /// <summary>
        /// notification event
        /// </summary>
        public NotificationEvent Event { get; protected set; }
    }

    /// <summary>
    /// Generic UTF 8 string message
    /// </summary>
    internal abstract class RfbUtf8StringMsg : RfbMessage
    {
        /// <summary>
        /// Text message
        /// </summary>
        public String Text { get; set; }
    }

    /// <summary>
    /// Generic connection parameter list message
    /// </summary>
    internal abstract class RfbConnectionParameterListMsg : RfbMessage
    {
        /// <summary>
        /// List of connection parameters in key-value pairs
        /// </summary>
        public List<KeyValuePair<String, String>> Parameters;
    }

    /// <summary>
    /// Generic Server RC Message Message
    /// </summary>
    internal abstract class RfbServerRCMessageMsg : RfbMessage
    {
        /// <summary>
        /// Text message
        /// </summary>
        public String Message { get; protected set; }
    }

    /// <summary>
    /// Generic OSD state message
    /// </summary>
    internal abstract class RfbOSDStateMsg : RfbMessage
    {
        /// <summary>
        /// Message content
        /// </summary>
        public String Message { get; protected set; }
        /// <summary>
        /// Message timeout
        /// </summary>
        public Int32 Timeout { get; protected set; }
        /// <summary>
        /// Local display blanking
        /// </summary>
        public Boolean Blanking { get; protected set; }
    }

    /// <summary>
    /// Generic Client Init Message
    /// </summary>
    internal abstract class RfbClientInitMsg : RfbMessage
    {
        /// <summary>
        /// properties supported by the client for this handshake
        /// </summary>
        public Dictionary<RcCoreConstants.ClientSessionInitProperties, String> ClientSessionInitProps { get; set; }
    }

    /// <summary>
    /// Generic Server Init Message
    /// </summary>
    internal abstract class RfbServerInitMsg : RfbMessage
    {
        /// <summary>
        /// system id
        /// </summary>
        public UInt32 ServerId { get; protected set; }
    }

    /// <summary>
    /// Generic keyboard layout message
    /// </summary>
    internal abstract class RfbKeyboardLayoutMsg : RfbMessage
    {
        /// <summary>
        /// Text message
        /// </summary>
        public String Layout { get; protected set; }
    }

    /// <summary>
    /// Generic Server FB Format Message
    /// </summary>
    internal abstract class RfbServerFBFormatMsg : RfbMessage
    {
        /// <summary>
        /// Server framebuffer format fields; they are read only outside subclasses that decode the
        /// message.
        /// </summary>
        public Boolean IsUnsupported { get; protected set; }

        public Int32 FrameBufferWidth { get; protected set; }

        public Int32 FrameBufferHeight { get; protected set; }

        public Int32 BitsPerPixel { get; protected set; }

        public Int32 Depth { get; protected set; }

        public Boolean isBigEndian { get; protected set; }

        public Boolean isTrueColour { get; protected set; }

        public Int32 RedMax { get; protected set; }

        public Int32 GreenMax { get; protected set; }

        public Int32 BlueMax { get; protected set; }

        public Int32 RedShift { get; protected set; }

        public Int32 GreenShift { get; protected set; }

        public Int32 BlueShift { get; protected set; }
    }

    /// <summary>
    /// Generic ack pixel format message
    /// </summary>
    internal abstract class RfbAckPixelFormatMsg : RfbMessage
    {
        /// <summary>
        /// pixel format
        /// </summary>
        public RfbPixelFormat PixelFormat { get; protected set; }
    }

    /// <summary>
    /// Generic server command message
    /// </summary>
    internal abstract class RfbServerCommandMsg : RfbMessage
    {
        /// <summary>
        /// Name of the command
        /// </summary>
        public String Name { get; protected set; }
        /// <summary>
        /// Value of the command
        /// </summary>
        public String Value { get; protected set; }
    }

    /// <summary>
    /// Generic user property change message
    /// </summary>
    internal abstract class RfbUserPropChangeMsg : RfbMessage
    {
        /// <summary>
        /// Key
        /// </summary>
        public String Key { get; set; }
        /// <summary>
        /// Value
        /// </summary>
        public String Value { get; set; }
    }

    /// <summary>
    /// Generic set connection parameter message
    /// </summary>
    internal abstract class RfbSetConnectionParameterMsg : RfbMessage
    {
        /// <summary>
        /// Key
        /// </summary>
        public String Key { get; set; }
        /// <summary>
        /// Value
        /// </summary>
        public String Value { get; set; }
    }

    /// <summary>
    /// Generic ping request message
    /// </summary>
    internal abstract class RfbPingRequestMsg : RfbMessage
    {
        /// <summary>
        /// serial number
        /// </summary>
        public UInt32 Serial { get; set; }
    }

    /// <summary>
    /// Generic ping reply message
    /// </summary>
    internal abstract class RfbPingReplyMsg : RfbMessage
    {
        /// <summary>
        /// serial number
        /// </summary>
        public UInt32 Serial { get; set; }
    }

    /// <summary>
    /// Generic bandwidth request message
    /// </summary>
    internal abstract class RfbBandwidthRequestMsg : RfbMessage
    {
    }

    /// <summary>
    /// Generic bandwidth reply message
    /// </summary>
    internal abstract class RfbBandwidthReplyMsg : RfbMessage
    {
        /// <summary>
        /// bandwidth level
        /// </summary>
        public Int32 Stage { get; set; }
    }

    /// <summary>
    /// Generic set encoding message
    /// </summary>
    internal abstract class RfbSetEncodingMsg : RfbMessage
    {
        /// <summary>
        /// list of encodings
        /// </summary>
        public UInt32[] Encodings;
    }

    /// <summary>
    /// Generic set pixel format message
    /// </summary>
    internal abstract class RfbSetPixelFormatMsg : RfbMessage
    {
        /// <summary>
        /// pixel format
        /// </summary>
        public RfbPixelFormat PixelFormat { get; set; }
    }

    /// <summary>
    /// Generic frame buffer update request message
    /// </summary>
    internal abstract class RfbFramebufferUpdateRequestMsg : RfbMessage
    {
        /// <summary>
        /// incremental update bit
        /// </summary>
        public Boolean Incremental { get; set; }

        /// <summary>
        /// frame buffer bounds
        /// </summary>
        protected Rectangle rect;

        /// <summary>
        /// sets the update rectangle
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="w"></param>
        /// <param name="h"></param>
        public void SetRect(Int32 x, Int32 y, Int32 w, Int32 h)
        {
            // rect is a struct field, so the fields are set in place on this message's own copy.
            rect.X = x;
            rect.Y = y;
            rect.Width = w;
            rect.Height = h;
        }
    }

    
    /// <summary>
    /// Generic fb update message
    /// </summary>
    internal abstract class RfbFramebufferUpdateMsg : RfbMessage
    {
        /// <summary>
        /// number of fb update rects that follow this message
        /// </summary>
        public Int32 NoUpdateRects { get; protected set; }
        /// <summary>
        /// size of this message
        /// </summary>
        public Int32 Size { get; protected set; }
        /// <summary>
        /// flags
        /// </summary>
        public UInt32 Flags { get; protected set; }
    }

    /// <summary>
    /// Generic fb update rect message (header)
    /// </summary>
    internal abstract class RfbFramebufferUpdateRectMsg : RfbMessage
    {
        /// <summary>
        /// Kept as a private struct so callers only get a copy through Rect and cannot change the
        /// header bounds.
        /// </summary>
        private Rectangle rect;

        /// <summary>
        /// encoding-id
        /// </summary>
        public UInt32 Encoding { get; protected set; }
        /// <summary>
        /// frame buffer bounds
        /// </summary>
        public Rectangle Rect 
        { 
            get
            {
                return rect;
            }
        }

        /// <summary>
        /// Size of only the Image data following the header.
        /// This data can be used to detect the image type.
        /// </summary>
        public Int32 Size
        {
            get;
            protected set;
        }

        /// <summary>
        /// Required to initalize the object.
        /// 
        /// <para> Sets the size field to -1.</para>
        /// </summary>
        protected RfbFramebufferUpdateRectMsg()
        {
            // -1 means no image size has been read yet, so a size of 0 still counts as a real
            // value.
            Size = -1; 
        }

        /// <summary>
        /// Sets the update rectangle.
        /// </summary>   
        protected void SetRect(Int32 x, Int32 y, Int32 w, Int32 h)
        {
            // Only subclasses call this, when they decode the rectangle header.
            rect.X = x;
            rect.Y = y;
            rect.Width = w;
            rect.Height = h;
        }
       
        /// <summary>
        /// deserializes the message from the given stream
        /// </summary>
        /// <param name="sIn">data stream</param>
        public abstract void Read(IRfbFbUpdateDataStream sIn);
    }

    /// <summary>
    /// Generic mouse sync event message
    /// </summary>
    internal abstract class RfbMouseSyncEventMsg : RfbMessage
    {
        /// <summary>
        /// sync-type
        /// </summary>
        public UInt32 Type { get; set; }
    }

    /// <summary>
    /// Generic pointer event message
    /// </summary>
    internal abstract class RfbPointerEventMsg : RfbMessage
    {
        /// <summary>
        /// x-coordinate
        /// </summary>
        protected Int32 x;
        /// <summary>
        /// y-coordinate
        /// </summary>
        protected Int32 y;
        /// <summary>
        /// wheel
        /// </summary>
        protected Int32 z;
        /// <summary>
        /// button mask
        /// </summary>
        protected UInt32 mask;
        /// <summary>
        /// relative mouse movement flag
        /// </summary>
        public Boolean Relative { get; set; }

        /// <summary>
        /// Sets the pointer coordinates.
        /// </summary>
        /// <param name="x">x-coordinate</param>
        /// <param name="y">y-coordinate</param>
        /// <param name="z">wheel</param>
        /// <param name="mask">button mask</param>
        public void SetPointer(Int32 x, Int32 y, Int32 z, UInt32 mask)
        {
            // Values are stored as given; range and relative handling belong to the subclass that
            // writes them.
            this.x = x;
            this.y = y;
            this.z = z;
            this.mask = mask;
        }
    }

    /// <summary>
    /// Generic key event message
    /// </summary>
    internal abstract class RfbKeyEventMsg : RfbMessage
    {
        /// <summary>
        /// key code
        /// </summary>
        public UInt32 KeyCode { get; set; }
        /// <summary>
        /// key release flag
        /// </summary>
        public Boolean Released { get; set; }
    }

    /// <summary>
    /// Generic kvm switch event message
    /// </summary>
    internal abstract class RfbKvmSwitchEventMsg : RfbMessage
    {
        /// <summary>
        /// port id to switch to
        /// </summary>
        public String PortId { get; set; }
    }

    /// <summary>
    /// Generic port list message
    /// </summary>
    internal abstract class RfbPortListMsg : RfbMessage
    {
        /// <summary>
        /// list of kvm ports
        /// </summary>
        public KvmPortList PortList { get; protected set; }
    }

    /// <summary>
    /// Generic video refresh request message
    /// </summary>
    internal abstract class RfbVideoRefreshRequestMsg : RfbMessage
    {
    }

    /// <summary>
    /// Generic video message from client to server.
    /// </summary>
    internal abstract class RfbVideoSettingsC2SMsg : RfbMessage
    {
        /// <summary>
        /// c2s message type.
        /// </summary>
        public UInt32 Type { get; set; }
        /// <summary>
        /// c2s message value.
        /// </summary>
        public Int32 Value { get; set; }
    }

    /// <summary>
    /// Generic video settings request message.
    /// </summary>
    internal abstract class RfbVideoSettingsRequestMsg : RfbMessage
    {
        /// <summary>
        /// Set of RCCoreConstants.VideoSettings
        /// </summary>
        public UInt32 Request { get; set; }
    }

    /// <summary>
    /// <para>Generic video message s2c.</para>
    /// <para>Permission to adjust auto-video.</para>
    /// <para>Permission to adjust brightness/noisefilter in addition to auto-video.</para>
    /// <para>max noise filter value.</para>
    /// <para>max contrast value.</para>
    /// </summary>
    internal abstract class RfbVideoSettingsS2CMsg : RfbMessage
    {
        // maximum noise filter values
        public const Int32 NoiseFilterMaxLegacy = 7;
        /// <summary>
        /// ICT platforms allow a smaller noise filter range than legacy ones (4 against 7).
        /// </summary>
        public const Int32 NoiseFilterMaxIct = 4;
        // maximum contrast values
        public const Int32 ContrastMaxLegacy = 255;
        /// <summary>
        /// ICT platforms allow a smaller contrast range than legacy ones (127 against 255).
        /// </summary>
        public const Int32 ContrastMaxIct = 127;

        /// <summary>
        /// Notification whether further changed of sync/phase are allowed
        /// </summary>
        protected bool offsetOnly;
        /// <summary>
        /// Notification that only standard user can access
        /// </summary>
        protected bool permStandard;
        /// <summary>
        /// Notification that full user can access
        /// </summary>
        protected bool permFull;
        /// <summary>
        /// Max value rc platform can accept.
        /// </summary>
        protected Int32 maxNoiseFilter;
        /// <summary>
        /// Max value rc platform can accept.
        /// </summary>
        protected Int32 maxContrast;

        /// <summary>
        /// The video Settings 
        /// </summary>
        public VideoSettings Settings { get; protected set; }

        /// <summary>
        /// configuration of the message
        /// addtional field for permission.
        /// </summary>
        public void Configure(bool offsetOnly,
                              bool permStandard,
                              bool permFull,
                              Int32 maxNoiseFilter,
                              Int32 maxContrast)
        {

            // Stores the permission and range limits that subclasses use when they build Settings.
            this.offsetOnly = offsetOnly;
            this.permStandard = permStandard;
            this.permFull = permFull;
            this.maxNoiseFilter = maxNoiseFilter;
            this.maxContrast = maxContrast;
        }
    }

    /// <summary>
    /// Access to the usb profile list.
    /// </summary>
    internal abstract class RfbUsbProfileListMsg : RfbMessage
    {
        /// <summary>
        /// Access to the USB profile list.
        /// </summary>
        public UsbProfileListImpl ProfileList { get; set; }
    }

    /// <summary>
    /// Access to the usb profile selection.
    /// </summary>
    internal abstract class RfbUsbProfileSelectMsg : RfbMessage
    {
        /// <summary>
        /// Access to the USB profile selection.
        /// </summary>
        public Int32 ProfileId { get; set; }
    }

    /// <summary>
    /// <para>Contains the virtual media configuration ( VMConfigInfo).</para>
    /// </summary>
    internal abstract class RfbVirtualMediaConfigMsg : RfbMessage
    {
        /// <summary>
        /// Set by subclasses after they decode the config, using Decode for each coded value.
        /// </summary>
        public VMConfigInfo VmConfig { get; protected set; }

        /// <summary>
        /// Maps a coded integer from the wire to a Config value; each protocol version supplies its
        /// own mapping.
        /// </summary>
        protected abstract VMConfigInfo.Config Decode(Int32 value);
    }

    /// <summary>
    /// <para>Contains the virtual media LU status ( vmLUInfo list ).</para>
    /// </summary>
    internal abstract class RfbVMShareTableMsg : RfbMessage
    {
        /// <summary>
        ///  The list of VMLUStatusRspDescs.
        /// </summary>
        public List<VMMountRequestResponse> VmShareList { get; protected set; }
    }

    /// <summary>
    /// Message to set the output of the power switch
    /// </summary>
    internal class RfbPowerSwitchMsg : RfbMessage
    {
        /// <summary>
        /// The state to be set 
        /// </summary>
        public byte Operation { get; set; }
    }

    /// <summary>
    /// Message carrying raw frame buffer data
    /// </summary>
    internal class RfbRawFramebufferDataMsg : RfbMessage
    {
        /// <summary>
        /// EHIVE flag
        /// </summary>
        public bool IsEhive { get; set; }
        /// <summary>
        /// The received video snapshot
        /// </summary>
        public RawVideoSnapshot Snapshot { get; protected set; }
    }

    /// <summary>
    /// Message requesting raw frame buffer data
    /// </summary>
    internal class RfbRawFramebufferDataRequestMsg : RfbMessage
    {
        /// <summary>
        /// Requested data format
        /// </summary>
        public byte Format { get; set; }
    }

    /// <summary>
    /// <para>Virtual media mount request message.</para>
    /// <para>This message is used to request for virtual media mount when the share is not configured to be
    /// mounted during session initialization.</para>
    /// <para>Response of this message would be VMMountsResponse message.</para>
    /// </summary>
    internal abstract class RfbVMMountsRequestMsg : RfbMessage
    {
        /// <summary>
        /// Set by the caller before writing; the server answers with a VMMountsResponse message.
        /// </summary>
        public VMMountRequestResponse Request { get; set; }
    }

    /// <summary>
    /// <para>Virtual media mount response message.</para>
    /// <para>This message is used to provide the response for VMMountRequest message having the status
    ///   and device name of the share.</para>
    /// </summary>
    internal abstract class RfbVMMountsResponseMsg : RfbMessage
    {
        /// <summary>
        /// Only subclasses set this, when they decode the server reply.
        /// </summary>
        public VMMountRequestResponse Response { get; protected set; }
    }
}

/*
 * Implements the client end of an RFB remote console session. It chooses a version-specific
 * handler class by reflection, runs the server message loop, decodes framebuffer updates into the
 * renderer, and writes input, encoding and control messages back. ProcessProtocol reads one type
 * byte per message and dispatches it to a Process method, which reads the message through a Read
 * helper into a reused message object and reports the result to rcCoreImpl or the renderer. Update
 * data goes from sIn through the zlib inflater into the sInFbUpd and sInFbUpdRect streams, then to
 * cached image decoders chosen by each rectangle's encoding. The ping, frame-count and optional
 * throttle timers start only after the initial handshake, and each Write helper takes writeMtx
 * because timer callbacks and input handlers can send while the reader loop runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Security;
using System.Timers;
using Com.Jalsarix.RcCore;
using Com.Jalsarix.Core.Impl;
using Com.Jalsarix.Core;
using Com.Jalsarix.RcCore.Impl.Keyboard;
using Com.Jalsarix.RcCore.Impl.Mouse;
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings;
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive;
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Vsc;
using Com.Jalsarix.RcCore.Impl.Rfb.Pdu;
using Com.Jalsarix.RcCore.Impl.Render;
using Com.Jalsarix.RcCore.Impl.Input;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Rfb
{
    /// <summary>
    /// Functionality for the client side of an RFB protocol connection.
    /// </summary>
    abstract partial class RfbHandler : NetworkProtocolClient, MouseEventReceiver, KeyboardEventReceiver, InputEventReceiver, FramebufferUpdater
    {
        /// <summary>
        /// RFB encodings used on this connection.
        /// </summary>
        public enum Encoding
        {
            /// <summary>
            /// Lossless run-length encoding with viewstation specific features, used for normal CCUI content.
            /// </summary>
            LRLE = 0,
            /// <summary>
            /// Progressive hardware video encoding defined by the hive group. Recommended setting.
            /// </summary>
            ICT = 1,
            /// <summary>
            /// Progressive lossy hardware video encoding defined by the hive group.
            /// </summary>
            LBE = 2,
            /// <summary>
            /// Progressive hardware video encoding for 4K mode defined by the hive group, using 4:2:0 color subsampling.
            /// </summary>
            ICT4K420 = 3,
            /// <summary>
            /// Progressive hardware video encoding for 4K mode defined by the hive group, using 4:2:2 color subsampling.
            /// </summary>
            ICT4K422 = 4,
            /// <summary>
            /// Progressive hardware video encoding for 4K mode defined by the hive group, using 4:4:4 color subsampling.
            /// </summary>
            ICT4K444 = 5,
            /// <summary>
            /// Progressive lossy hardware video encoding for 4K mode defined by the hive group, using 4:2:0 color subsampling.
            /// </summary>
            LBE4K420 = 6,
            /// <summary>
            /// Progressive lossy hardware video encoding for 4K mode defined by the hive group, using 4:2:2 color subsampling.
            /// </summary>
            LBE4K422 = 7,
            /// <summary>
            /// Progressive lossy hardware video encoding for 4K mode defined by the hive group, using 4:4:4 color subsampling.
            /// </summary>
            LBE4K444 = 8
        }

        /// <summary>
        /// Each message field holds one reusable instance per message type. Every Read or Write
        /// helper below passes its field to EnsureMessage, then fills or reads that same object
        /// again, so a message's properties reflect its most recent use. Types used in both
        /// directions have separate In and Out instances, so reading one never changes the other.
        /// </summary>
        protected RfbHelloMsg helloMsg;
        protected RfbVersionMsg versionMsgIn;
        protected RfbVersionMsg versionMsgOut;
        protected RfbAuthCapsMsg authCapsMsg;
        protected RfbLoginMsg loginMsg;
        protected RfbSessionChallengeMsg challengeMsg;
        protected RfbChallengeResponseMsg challengeResponseMsg;
        protected RfbAuthSuccessfulMsg authSuccessfulMsg;
        protected RfbUserNotificationEventMsg notificationMsg;
        protected RfbUtf8StringMsg utf8StringMsgIn;
        protected RfbUtf8StringMsg utf8StringMsgOut;
        protected RfbConnectionParameterListMsg connectionParameterMsg;
        protected RfbServerRCMessageMsg serverRCMessageMsg;
        protected RfbOSDStateMsg osdStateMsg;
        protected RfbClientInitMsg clientInitMsg;
        protected RfbServerInitMsg serverInitMsg;
        protected RfbKeyboardLayoutMsg keyboardLayoutMsg;
        protected RfbServerFBFormatMsg serverFbFormatMsg;
        protected RfbServerCommandMsg serverCommandMsg;
        protected RfbPingRequestMsg pingRequestMsgIn;
        protected RfbPingRequestMsg pingRequestMsgOut;
        protected RfbPingReplyMsg pingReplyMsgIn;
        protected RfbPingReplyMsg pingReplyMsgOut;
        protected RfbAckPixelFormatMsg ackPixelFormatMsg;
        protected RfbBandwidthRequestMsg bandwidthRequestMsg;
        protected RfbBandwidthReplyMsg bandwidthReplyMsg;
        protected RfbSetEncodingMsg setEncodingMsg;
        protected RfbSetPixelFormatMsg setPixelFormatMsg;
        protected RfbFramebufferUpdateRequestMsg framebufferUpdateRequestMsg;
        protected RfbFramebufferUpdateChunkRectHeaderMsg framebufferUpdateChunkRectMsg;
        protected RfbFramebufferUpdateMsg framebufferUpdateMsg;
        protected RfbFramebufferUpdateRectMsg framebufferUpdateRectMsg;
        protected RfbPointerEventMsg pointerEventMsg;
        protected RfbHiResPointerEventMsg hiResPointerEventMsg;
        protected RfbMouseSyncEventMsg mouseSyncMsg;
        protected RfbKeyEventMsg keyMsg;
        protected RfbUserPropChangeMsg userPropChangeMsg;
        protected RfbVideoSettingsC2SMsg videoSettingsC2SMsg;
        protected RfbVideoSettingsRequestMsg videoSettingsRequestMsg;
        protected RfbVideoRefreshRequestMsg videoRefreshRequestMsg;
        protected RfbVideoSettingsS2CMsg videoSettingsS2CMsg;
        protected RfbPortListMsg portListMsg;
        protected RfbPortListExtMsg portListExtMsg;
        protected RfbPortListRequestMsg portListRequestMsg;
        protected RfbKvmSwitchEventMsg kvmSwitchMsg;
        protected RfbVMShareTableMsg vmShareTableMsg;
        protected RfbVMMountsResponseMsg vmMountsRspMsg;
        protected RfbVMMountsRequestMsg vmMountsReqMsg;
        protected RfbSetConnectionParameterMsg setConnParamMsg;
        protected RfbUsbProfileSelectMsg usbProfSelectMsg;
        protected RfbUsbProfileListMsg usbProfListMsg;
        protected RfbVirtualMediaConfigMsg vmConfigMsg;
        protected RfbAssociatedTagMsg associatedTagMsg;
        protected RfbPowerSwitchMsg powerSwitchMsg;
        protected RfbRawFramebufferDataRequestMsg rawFramebufferDataRequestMsg;
        protected RfbRawFramebufferDataMsg rawFramebufferDataMsg;
        protected RfbTerminalConfigMsg terminalConfigMsg;
        protected RfbTerminalControlRequestMsg terminalControlRequestMsg;
        protected RfbTerminalInputSettingsMsg terminalInputSettingsMsg;
        /// <summary>
        /// Capability flags set from the video_settings, refresh_video, color_calibration, vs_type,
        /// vs_perm_std, vs_perm_adv and vs_clear_cache connection parameters.
        /// processConnectionParameterList combines them into support notifications after the whole
        /// parameter list has been read.
        /// </summary>
        protected bool videoSettingsAvailable;
        protected bool videoRefreshAvailable;
        protected bool colorCalibration;
        protected bool videoSettingsOffsetOnly;
        protected bool videoSettingsPermStandard;
        protected bool videoSettingsPermFull;
        protected bool videoSettingsClearCache;
        /// <summary>
        /// Flags of the last FramebufferUpdate message, written by ReadFramebufferUpdate through an
        /// out argument.
        /// </summary>
        protected UInt32 framebufferUpdateFlags;
        /// <summary>
        /// Encoding word from the current rectangle header; the unknown-encoding error text in
        /// ProcessFramebufferUpdateRectEncoding prints it in hex.
        /// </summary>
        protected UInt32 framebufferUpdateRectEncoding;        
        /// <summary>
        /// Byte size of the current rectangle's payload. For rectangles inflated one at a time it
        /// is replaced by the uncompressed size, and ReadHardwareEncodingPadding uses it to work
        /// out how many bytes to skip. Being protected internal, it is reachable from the whole
        /// assembly as well as from subclasses.
        /// </summary>
        protected internal int framebufferUpdateRectSize;
        /// <summary>
        /// Both sizes stay 0x0 until the first ServerFBFormat message, so update requests sent
        /// before then cover an empty rectangle. The padded size rounds each side up to a multiple
        /// of 16 and bounds the rectangle check in ProcessFramebufferUpdateRect.
        /// </summary>
        protected Size framebufferSize = new Size(0, 0);
        protected Size framebufferSizePadded = new Size(0, 0);
        /// <summary>
        /// Changed only by the current_mouse_mode server command; SetMouseMode just sends a request
        /// and leaves this field alone.
        /// </summary>
        protected RcCoreConstants.MouseMode currentMouseMode = RcCoreConstants.MouseMode.STANDARD;
        /// <summary>
        /// Supported mouse modes and lit keyboard LEDs. The Contains checks in ProcessServerCommand
        /// keep both lists free of duplicates, and the whole list object is handed to rcCoreImpl
        /// after every change.
        /// </summary>
        private List<RcCoreConstants.MouseMode> supportedMouseModes = new List<RcCoreConstants.MouseMode>();
        private List<RcCoreConstants.KeyboardLed> keyboardLeds = new List<RcCoreConstants.KeyboardLed>();
        /// <summary>
        /// The two hotkey strings come from separate connection parameters. They reach the renderer
        /// only when both are non-empty at the end of a parameter list.
        /// </summary>
        private string mouseSyncKeyCode;
        private string mouseSyncReadableCode;
        /// <summary>
        /// Authentication data read during login: authCaps from the AuthCaps message and
        /// authChallenge from the SessionChallenge message.
        /// </summary>
        protected UInt32 authCaps;
        protected byte[] authChallenge;
        /// <summary>
        /// The port list from the last PortList or extended PortList message, used to map a port
        /// number to its unique ID. portID holds the port this session targets, first set by
        /// Connect.
        /// </summary>
        protected KvmPortList portList;
        protected String portID;
        protected RcCoreImpl rcCoreImpl;
        /// <summary>
        /// Remote console renderer
        /// </summary>
        protected RemoteConsoleRenderer renderer;
        /// <summary>
        /// sInFbUpd wraps the uncompressed data of the update being processed; it is set in
        /// ProcessFramebufferUpdate and reset to null when that update is done. sInFbUpdRect is the
        /// stream for the current rectangle, either the same object or a separate stream inflated
        /// for that rectangle.
        /// </summary>
        protected IRfbFbUpdateDataStream sInFbUpd;
        protected IRfbFbUpdateDataStream sInFbUpdRect;
        /// <summary>
        /// Pixel format acknowledged by the server. It is passed to every decoder call, and
        /// ProcessAckPixelFormat refuses to store null.
        /// </summary>
        protected RfbPixelFormat currentRfbPixelFormat;
        protected RfbEncoding encoding;
        protected RfbVideoSettingsHandler videoSettingsHandler;
        /// <summary>
        /// Shared zlib inflater that wraps the raw input for compressed updates or rectangles;
        /// created in Init and disposed in Dispose.
        /// </summary>
        protected ZlibEncodingInflater inflater;
        /// <summary>
        /// Decoder cache holding one instance per Encoding value. GetImageDecoder fills it on
        /// demand, and Dispose disposes every entry.
        /// </summary>
        protected Dictionary<Encoding, ImageDecoder> imageDecoders = new Dictionary<Encoding, ImageDecoder>();
        /// <summary>
        /// fps counts updates within the current second. It is guarded by fpsMtx because
        /// ProcessFramebufferUpdate increments it on the reader thread while the fps timer reads
        /// and resets it from its own callback.
        /// </summary>
        private object fpsMtx = new object();
        private int fps;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread pool threads, so the ping and fps callbacks
        /// run alongside the reader loop.
        /// </summary>
        private System.Timers.Timer pingTimer;
        private System.Timers.Timer fpsTimer;
        /// <summary>
        /// Serial for outgoing ping requests, advanced after each request. In the default unchecked
        /// context it wraps to zero after UInt32.MaxValue.
        /// </summary>
        private UInt32 pingSerial;
        /// <summary>
        /// Non-null while throttling is configured; ProcessFramebufferUpdate tests it for null to
        /// decide whether to request the next frame itself. It is volatile because SetFpsThrottling
        /// replaces it while the reader thread reads it.
        /// </summary>
        private volatile Com.Jalsarix.Core.Impl.HighPrecisionTimer framebufferUpdateTimer;
        /// <summary>
        /// Requested frames per second, with null meaning unthrottled. The value is kept so that
        /// InitialHandshakeFinished can apply a setting made before the connection existed.
        /// </summary>
        private uint? fpsThrottling;
        /// <summary>
        /// Once the user sets a color depth or compression, these stay non-null. From then on the
        /// server's selenc, fixenc, AdvEncCR and AdvEncCD parameters no longer change the encoding.
        /// </summary>
        private RcCoreConstants.ColorDepth? customColorDepth;
        private RcCoreConstants.Compression? customCompression;
        /// <summary>
        /// Properties sent in the ClientInit message; set by SetClientSessionInitProps and null
        /// until it is called.
        /// </summary>
        protected Dictionary<RcCoreConstants.ClientSessionInitProperties, String> clientSessionInitProps;
        /// <summary>
        /// The last* fields hold the values most recently pushed to a decoder. GetImageDecoder
        /// compares them with the current values, which the public properties set, to detect a
        /// change.
        /// </summary>
        private int lastContrastEnhancement = 0;
        private int contrastEnhancement = 0;
        private bool lastClientPostprocessingEnabled = false;
        private bool clientPostprocessingEnabled = false;
        /// <summary>
        /// Subsampling of the last hardware-encoded rectangle. It is null until the first such
        /// rectangle, so that rectangle always triggers a change notification.
        /// </summary>
        private RcCoreConstants.ColorSubsampling? actualSubsampling = null;
        /// <summary>
        /// Set by the hi_res_mouse parameter. It decides whether double coordinates go out as a
        /// high-resolution pointer message or are truncated to integers.
        /// </summary>
        protected bool supportsHiResMouse = false;
        /// <summary>
        /// Created only for graphical renderers; while it is null, SetMultipleScreenConfiguration
        /// and InvalidateResolutions do nothing.
        /// </summary>
        private MultiMonitorInputEventReceiver inputReceiver = null;
        
        /// <summary>
        /// Abstract method declarations.
        /// </summary>
        protected abstract Boolean UpdateIsZlib();
        /// <summary>
        /// These are implemented per protocol version: whether updates are chunk-wise, whether
        /// whole updates or single rectangles are zlib-streamed or zlib-compressed, and the
        /// rectangle encoding and subencoding words. The whole decoding path below branches on
        /// their answers.
        /// </summary>
        internal abstract Boolean UpdateIsChunkWise();
        protected abstract Boolean UpdateRectIsZlibStreamed();
        protected abstract Boolean UpdateRectIsZlibCompress();
        protected abstract UInt32 GetUpdateRectEncoding();
        protected abstract UInt32 GetUpdateRectSubencoding();

        /// <summary>
        /// Instantiator
        /// </summary>
        internal static RfbHandler LoadRfbHandler(NetworkConnector connector, ILog logger, RcCoreImpl rcCoreImpl, 
                                                  RemoteConsoleRenderer renderer)
        {
            // A separate negotiator object first runs the version exchange on the connector,
            // because the handler class can only be chosen once the server's version is known.
            RfbVersionNegotiator negotiator = new RfbVersionNegotiator();
            negotiator.Init(connector, logger, rcCoreImpl, renderer);
            negotiator.NegotiateProtocolVersion();
            // The negotiated version selects the class and is also copied onto the new handler,
            // since the freshly created instance does not carry it.
            RfbHandler handler = RfbHandler.LoadRfbHandler(connector, logger, rcCoreImpl, renderer, negotiator.versionMajor, negotiator.versionMinor);
            handler.versionMajor = negotiator.versionMajor;
            handler.versionMinor = negotiator.versionMinor;
            return handler;
        }

        private static RfbHandler LoadRfbHandler(NetworkConnector connector, ILog logger, RcCoreImpl rcCoreImpl, 
                                                 RemoteConsoleRenderer renderer, int versionMajor, int versionMinor)
        {
            RfbHandler rfbHandler = null;
            try
            {
                //read in version number that we support
                String version = ProtocolHandler.GetVersionString(versionMajor, versionMinor, '_');
                // Builds a type name from the version, with '_' as the separator. For example,
                // version 3.22 gives Com.Jalsarix.RcCore.Impl.Rfb.V3_22.RfbHandlerV3_22. Each
                // supported version needs a class with exactly this name and a public
                // parameterless constructor.
                String rfbHandlerClassName = "Com.Jalsarix.RcCore.Impl.Rfb.V" + version + ".RfbHandlerV" + version;
                logger.DebugFormat(T._("Trying to load protocol handler: {0}"), rfbHandlerClassName);
                // GetCallingAssembly here returns the assembly of the public LoadRfbHandler
                // overload, so the type is looked up in this assembly. CreateInstance returns null
                // instead of throwing when the name is not found, and the following check turns
                // that into an RcException.
                rfbHandler = (RfbHandler) System.Reflection.Assembly.GetCallingAssembly().CreateInstance(rfbHandlerClassName);
                if (rfbHandler == null)
                {
                    throw new RcException(String.Format(T._("Protocol handler for RFB version {0} not found"), version.Replace('_', '.')));
                }
            }
            catch (RcException e)
            {
                // An RcException, including the not-found case just above, is logged and passed on
                // to the caller.
                logger.FatalFormat(T._("Unable to load protocol handler: {0}!"), e);
                throw e;
            }
            catch (Exception e)
            {
                // Any other failure, for example a constructor that throws, is logged with its
                // details and replaced by an RcException with a generic message, so callers only
                // ever see RcException from the lookup.
                String message = T._("Unable to load protocol handler!");
                logger.FatalFormat(T._("Unable to load protocol handler: {0}!"), e);
                throw new RcException(message);
            }
            // Init runs outside the try block, so exceptions from it propagate without being
            // wrapped.
            rfbHandler.Init(connector, logger, rcCoreImpl, renderer);
            return rfbHandler;
        }
        
        /// <summary>
        /// When true, the mouse, wheel, sync and keyboard handlers drop events instead of writing
        /// them, while framebuffer updates keep flowing. Init resets it to false.
        /// </summary>
        public Boolean MonitorOnly { get; set; }

        /// <summary>
        /// Setter for the contrast enhancement value. Triggers a refresh of the framebuffer, if the updated value is different to the
        /// last one. Negative values enhance brightness, positive curves darkness.
        /// </summary>
        public int ContrastEnhance
        {
            get
            {
                return contrastEnhancement;
            }
            set
            {
                // The new value is stored in every case. Decoders pick it up on the next rectangle
                // through GetImageDecoder, and raw snapshots read it in ReadRawFramebufferDataMsg.
                contrastEnhancement = value;
                // Errors from the refresh requests are swallowed, so setting the property never
                // throws to the caller.
                try
                {
                    // While disconnected only the stored value changes, and the first frames
                    // decoded after connecting use it.
                    if (connected)
                    {
                        if (videoRefreshAvailable)
                        {
                            RequestVideoRefresh();
                        }
                        else
                        {
                            SendFullFramebufferUpdateRequest();
                        }
                        SendFullFramebufferUpdateRequest();// Second needed to re-enable framebuffer updates and receive next full frame
                    }
                }
                catch (Exception)
                {
                }
            }
        }
        /// <summary>
        /// Setter for clientPostprocessingEnabled flag. Enables client side image enchancements. Triggers a refresh of the 
        /// framebuffer, if the updated value is different to the last one.
        /// </summary>
        public bool ClientPostprocessingEnabled
        {
            get
            {
                return clientPostprocessingEnabled;
            }
            set
            {
                // The value is stored and applied like ContrastEnhance: GetImageDecoder pushes it
                // to decoders and ReadRawFramebufferDataMsg copies it to snapshots. The refresh
                // requests below follow the same pattern and also swallow errors.
                clientPostprocessingEnabled = value;
                try
                {
                    if (connected)
                    {
                        if (videoRefreshAvailable)
                        {
                            RequestVideoRefresh();
                        }
                        else
                        {
                            SendFullFramebufferUpdateRequest();
                        }
                        SendFullFramebufferUpdateRequest();// Second needed to re-enable framebuffer updates and receive next full frame
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Allows one to set a preferred number of output threads (CE decoders) running in parallel in the client.
        /// The value will only apply to output types that actually use multiple threads.
        /// 
        /// This is a suggestion. If no output types are used that can take advantage of multi threading, the value will be ignored.
        /// Also, if the system does not support as many logical processors as requested, the number will be limited by this.
        /// </summary>
        public uint? PreferredNumberOfDecoderThreads { get; set; }

        #region Init and Dispose

        /// <summary>
        /// Stores the collaborators, runs the base initialisation and then wires up the renderer.
        /// The renderer gets this handler as its framebuffer updater, and its mouse and keyboard
        /// events go either to a MultiMonitorInputEventReceiver built around this handler
        /// (graphical renderers) or straight to this handler.
        /// </summary>
        public void Init(NetworkConnector connector, ILog logger, RcCoreImpl rcCoreImpl, RemoteConsoleRenderer renderer)
        {
            this.rcCoreImpl = rcCoreImpl;
            this.renderer = renderer;
            base.Init(connector, logger, rcCoreImpl);
            this.MonitorOnly = false;
            // init renderer
            renderer.SetFramebufferUpdater(this);
            if (renderer is RemoteConsoleRendererGraphical)
            {
                // The wrapper is built from this handler and the graphical renderer;
                // SetMultipleScreenConfiguration and InvalidateResolutions configure it later.
                inputReceiver = new MultiMonitorInputEventReceiver(this, (RemoteConsoleRendererGraphical) renderer);
                renderer.SetMouseEventReceiver(inputReceiver);
                renderer.SetKeyboardEventReceiver(inputReceiver);
            }
            else
            {
                renderer.SetMouseEventReceiver(this);
                renderer.SetKeyboardEventReceiver(this);
            }
            // init inflater
            inflater = new ZlibEncodingInflater(logger);
            // first of all, call callback on Coreimpl, to get SDK to update metrics
            rcCoreImpl.HandleRendererTypeChanged(renderer.GetRendererType());
        }

        /// <summary>
        /// Detaches this handler from the renderer first, runs the base disposal, then stops and
        /// disposes the fps, ping and throttle timers before dropping message objects, streams, the
        /// inflater and cached decoders.
        /// </summary>
        public override void Dispose()
        {
            if (renderer != null)
            {
                renderer.SetFramebufferUpdater(null);
            }
            base.Dispose();
            StopFpsTimer();
            StopPingTimer();
            StopFramebufferUpdateTimer();
            helloMsg = null;
            versionMsgIn = null;
            versionMsgOut = null;
            authCapsMsg = null;
            loginMsg = null;
            challengeMsg = null;
            challengeResponseMsg = null;
            authSuccessfulMsg = null;
            notificationMsg = null;
            utf8StringMsgIn = null;
            utf8StringMsgOut = null;
            connectionParameterMsg = null;
            serverRCMessageMsg = null;
            osdStateMsg = null;
            clientInitMsg = null;
            serverInitMsg = null;
            keyboardLayoutMsg = null;
            serverFbFormatMsg = null;
            serverCommandMsg = null;
            pingRequestMsgIn = null;
            pingRequestMsgOut = null;
            pingReplyMsgIn = null;
            pingReplyMsgOut = null;
            ackPixelFormatMsg = null;
            bandwidthRequestMsg = null;
            bandwidthReplyMsg = null;
            setEncodingMsg = null;
            setPixelFormatMsg = null;
            framebufferUpdateRequestMsg = null;
            framebufferUpdateMsg = null;
            framebufferUpdateRectMsg = null;
            pointerEventMsg = null;
            hiResPointerEventMsg = null;
            mouseSyncMsg = null;
            keyMsg = null;
            userPropChangeMsg = null;
            videoSettingsC2SMsg = null;
            videoSettingsRequestMsg = null;
            videoRefreshRequestMsg = null;
            videoSettingsS2CMsg = null;
            portListMsg = null;
            portListExtMsg = null;
            portListRequestMsg = null;
            kvmSwitchMsg = null;
            vmShareTableMsg = null;
            vmMountsRspMsg = null;
            vmMountsReqMsg = null;
            setConnParamMsg = null;
            usbProfSelectMsg = null;
            usbProfListMsg = null;
            vmConfigMsg = null;
            powerSwitchMsg = null;
            rawFramebufferDataRequestMsg = null;
            rawFramebufferDataMsg = null;
            terminalConfigMsg = null;
            terminalControlRequestMsg = null;
            terminalInputSettingsMsg = null;
            authChallenge = null;
            supportedMouseModes = null;
            keyboardLeds = null;
            portList = null;
            renderer = null;
            // With writeMtx set to null, the Write helpers cannot run after Dispose, because a
            // lock on a null reference throws ArgumentNullException.
            writeMtx = null;
            // The update streams are non-null only if Dispose runs while a framebuffer update is
            // being processed; otherwise both are already null.
            if (sInFbUpd != null)
            {
                sInFbUpd.Close();
                sInFbUpd = null;
            }
            if (sInFbUpdRect != null)
            {
                sInFbUpdRect.Close();
                sInFbUpdRect = null;
            }
            currentRfbPixelFormat = null;
            encoding = null;
            videoSettingsHandler = null;
            if (inflater != null)
            {
                inflater.Dispose();
                inflater = null;
            }
            // Every cached decoder is disposed before the cache is cleared, which covers each
            // encoding used during the session.
            foreach (ImageDecoder decoder in imageDecoders.Values)
            {
                decoder.Dispose();
            }
            imageDecoders.Clear();
            fpsMtx = null;
        }

        #endregion

        protected override String GetProtocolName()
        {
            return "RFB";
        }

        protected override ProtocolException LoadException(String s)
        {
            return new RcException(s);
        }

        #region RfbHandler

        public void SetClientSessionInitProps(Dictionary<RcCoreConstants.ClientSessionInitProperties, String> props)
        {
            clientSessionInitProps = props;
        }

        /// <summary>
        /// The target port is stored before the base Connect is called, so the value is in place
        /// when ProcessPortList maps it during the handshake.
        /// </summary>
        public void Connect(String portId, String username, String password, String httpSessionID, String rdmSessionID)
        {
            portID = portId;
            base.Connect(username, password, httpSessionID, rdmSessionID);
        }
        /// <summary>
        /// The value is stored first so that a call made while disconnected still takes effect
        /// later. When connected, null removes the throttle timer, and any number restarts it. The
        /// interval is 1000 / fps milliseconds with a 5 ms floor: 30 fps gives 33 ms, and 500 fps
        /// gives 2 ms raised to 5 ms, which caps the rate at 200 requests per second.
        /// </summary>
        public void SetFpsThrottling(uint? fps)
        {
            fpsThrottling = fps;
            if (!connected)
            {
                return;
            }
            if (!fps.HasValue)
            {
                StopFramebufferUpdateTimer();
                // Without a timer, ProcessFramebufferUpdate requests each next frame itself, and
                // this request starts that chain.
                SendIncrementalFramebufferUpdateRequest();
            }
            else
            {
                // An fps of 0 maps to timeout 0. StartFramebufferUpdateTimer then keeps a timer
                // that is non-null but never started, and because the field is non-null
                // ProcessFramebufferUpdate stops requesting frames too, so no incremental requests
                // are sent automatically.
                uint f = fps.Value;
                int timeout;
                if (f == 0)
                {
                    timeout = 0;
                }
                else
                {
                    timeout = Math.Max(5, (int)(1000 / f));
                }
                StartFramebufferUpdateTimer(timeout);
            }
        }

        public RcCoreConstants.MouseMode GetCurrentMouseMode()
        {
            return currentMouseMode;
        }

        /// <summary>
        /// Passes data about the screen offset and desktop resolution to the 
        /// InputEventReceiver instance, if there is one.
        /// </summary>
        /// <param name="screenOffset">Screen offset in a multi monitor setup.</param>
        /// <param name="desktopResolution">Desktop resolution in a multi monitor setup.</param>
        public void SetMultipleScreenConfiguration(Point? screenOffset, Size? desktopResolution)
        {
            if (inputReceiver != null)
            {
                inputReceiver.ScreenOffset = screenOffset;
                inputReceiver.DesktopResolution = desktopResolution;
            }
        }

        /// <summary>
        /// Passes the given remote consoles to the InputEventReceiver instance, if there is one,
        /// so it can invalidate its screen resolutions.
        /// </summary>
        /// <param name="rcCores">Remote consoles whose resolutions are affected.</param>
        public void InvalidateResolutions(IEnumerable<RcCore> rcCores)
        {
            if (inputReceiver != null)
            {
                inputReceiver.InvalidateResolutions(rcCores);
            }
        }

        #endregion

        #region fps

        private void IncreaseFps()
        {
            lock (fpsMtx)
            {
                fps++;
            }
        }

        /// <summary>
        /// Reading and resetting under one lock means no increment is lost between the two steps.
        /// The result is the number of framebuffer updates since the previous call, about one
        /// second earlier.
        /// </summary>
        private int GetAndClearFps()
        {
            lock (fpsMtx)
            {
                int result = fps;
                fps = 0;
                return result;
            }
        }

        /// <summary>
        /// Runs once a second and reports two rates: updates received by this handler, and frames
        /// the renderer counts as rendered.
        /// </summary>
        private void FpsTimerElapsed(Object source, ElapsedEventArgs e)
        {
            rcCoreImpl.HandleFramesPerSecond(GetAndClearFps());
            // renderer is cleared in Dispose; once it is null, only the received-update rate is
            // reported.
            if (renderer != null)
            {
                rcCoreImpl.HandleRenderedFramesPerSecond(renderer.GetAndClearFps());
            }
        }

        /// <summary>
        /// Any running timer is replaced, so repeated calls leave exactly one fps timer firing
        /// every 1000 ms.
        /// </summary>
        private void StartFpsTimer()
        {
            if (fpsTimer != null)
            {
                StopFpsTimer();
            }
            fpsTimer = new System.Timers.Timer(1000);
            fpsTimer.Elapsed += FpsTimerElapsed;
            fpsTimer.Start();
        }

        private void StopFpsTimer()
        {
            if (fpsTimer == null)
            {
                return;
            }
            fpsTimer.Stop();
            fpsTimer.Dispose();
            fpsTimer = null;
        }

        #endregion

        #region ping
        /// <summary>
        /// Sends a ping every 20 seconds while connected. A failed write is logged as a warning and
        /// does not end the session.
        /// </summary>
        private void PingTimerElapsed(Object source, ElapsedEventArgs e)
        {
            if (!connected)
            {
                return;
            }
            try
            {
                // The post-increment sends the current serial and then advances it, so the first
                // ping carries 0, the next 1, and so on.
                WritePingRequest(pingSerial++);
            }
            catch (Exception ex)
            {
                logger.Warn(T._("Could not write ping request"), ex);
            }
        }

        private void StartPingTimer()
        {
            if (pingTimer != null)
            {
                StopPingTimer();
            }
            // The interval is 20000 ms, which gives one ping request every 20 seconds after the
            // handshake.
            pingTimer = new System.Timers.Timer(20000);
            pingTimer.Elapsed += PingTimerElapsed;
            pingTimer.Start();
        }

        private void StopPingTimer()
        {
            if (pingTimer == null)
            {
                return;
            }
            pingTimer.Stop();
            pingTimer.Dispose();
            pingTimer = null;
        }

        #endregion

        #region framebuffer update timer
        /// <summary>
        /// Each tick sends one incremental update request for the whole framebuffer. A write error
        /// is logged and the timer keeps running.
        /// </summary>
        private void FramebufferUpdateTimerElapsed(object source, EventArgs e)
        {
            if (!connected)
            {
                return;
            }
            try
            {
                SendIncrementalFramebufferUpdateRequest();
            } catch (Exception ex)
            {
                logger.Warn(T._("Could not write framebuffer update request"), ex);
            }
        }

        /// <summary>
        /// Restarts a timer to handle the regular framebuffer update requests.
        /// </summary>
        /// <param name="timeout">Interval between update requests; 0 starts no requests.</param>
        private void StartFramebufferUpdateTimer(int timeout)
        {
            // The previous timer is stopped and disposed first, so changing the rate replaces the
            // timer instead of adding a second one.
            if (framebufferUpdateTimer != null)
            {
                StopFramebufferUpdateTimer();
            }
            framebufferUpdateTimer = new Com.Jalsarix.Core.Impl.HighPrecisionTimer();
            if (timeout != 0)
            {
                framebufferUpdateTimer = new Com.Jalsarix.Core.Impl.HighPrecisionTimer();
                framebufferUpdateTimer.Interval = timeout;
                framebufferUpdateTimer.Elapsed += FramebufferUpdateTimerElapsed;
                framebufferUpdateTimer.Start();
            }
        }

        /// <summary>
        /// Setting the field back to null is what ProcessFramebufferUpdate reads as unthrottled
        /// mode, in which it requests the next frame after each update.
        /// </summary>
        private void StopFramebufferUpdateTimer()
        {
            if (framebufferUpdateTimer == null)
            {
                return;
            }
            if (framebufferUpdateTimer.IsRunning)
            {
                framebufferUpdateTimer.Stop();
            }
            framebufferUpdateTimer.Dispose();
            framebufferUpdateTimer = null;
        }
        #endregion

        #region Common helper methods


        /// <summary>
        /// Both strings are lowered with the current culture before comparing. Either argument
        /// being null throws NullReferenceException.
        /// </summary>
        protected bool StringsEqualsIgnoreCase(String s1, String s2)
        {
            return s1.ToLower().Equals(s2.ToLower());
        }

        /// <summary>
        /// Factory method for framebuffer update data handlers.
        /// </summary>
        /// <returns>New RfbFbUpdateDataHandler for access to uncompressed FB update data.</returns>
        protected IRfbFbUpdateDataStream CreateRfbFbDataHandler(MonitoringDataInputStream sIn)
        {
            // The wrapper type must match the version's update layout, so UpdateIsChunkWise
            // decides which handler reads the data.
            if (UpdateIsChunkWise())
            {
                return new RfbFbUpdateChunkWiseDataHandler(sIn);
            }
            return new RfbFbUpdateDataHandler(this, sIn);
        }

        /// <summary>
        /// Sends an incremental framebuffer update request to the device.
        /// </summary>
        protected void SendIncrementalFramebufferUpdateRequest()
        {
            // The request always covers the whole framebuffer from (0,0); incremental=true asks
            // only for changed areas. Nothing is sent while disconnected.
            if (connected)
            {
                WriteFramebufferUpdateRequest(0, 0, framebufferSize.Width, framebufferSize.Height, true);
            }
        }

        /// <summary>
        /// Sends a full framebuffer update request to the device.
        /// </summary>
        protected void SendFullFramebufferUpdateRequest()
        {
            if (connected)
            {
                WriteFramebufferUpdateRequest(0, 0, framebufferSize.Width, framebufferSize.Height, false);
            }
        }

        #endregion

        #region Client data methods
        /// <summary>
        /// Sends the encoding list and pixel format taken from the current RfbEncoding state,
        /// followed by a full update request. The setters below call it only while connected; when
        /// disconnected they change only the encoding object.
        /// </summary>
        private void CommitEncodings()
        {
            //first send the encoding data
            WriteSetEncodingsMsg(encoding.GetRfbEncodings());
            //second, send the pixel format
            WriteSetPixelFormatMsg(encoding.GetRfbPixelFormat());
            //third, request the full frame buffer, this will also stop the automatic update requests
            SendFullFramebufferUpdateRequest();
        }
        internal void SetEncodingToAuto()
        {
            encoding.SetEncodingToAuto();
            if (connected)
            {
                CommitEncodings();
            }
        }

        internal void SetEncodingPredefine(RcCoreConstants.Predefine predefine)
        {
            encoding.SetPredefine(predefine);
            if (connected)
            {
                CommitEncodings();
            }
        }

        /// <summary>
        /// Recording customColorDepth makes ProcessConnectionParameter ignore later server encoding
        /// choices. A caller can set several values with commit=false and the last with
        /// commit=true, so only one set of messages goes out.
        /// </summary>
        internal void SetEncodingColorDepth(RcCoreConstants.ColorDepth colorDepth, bool commit)
        {
            customColorDepth = colorDepth;
            encoding.SetColorDepth(colorDepth);
            if (connected && commit)
            {
                CommitEncodings();
            }
        }

        internal void SetEncodingCompression(RcCoreConstants.Compression compression, bool commit)
        {
            customCompression = compression;
            encoding.SetCompression(compression);
            if (connected && commit)
            {
                CommitEncodings();
            }
        }

        /// <summary>
        /// Unlike depth and compression, subsampling and lossy changes do not mark the encoding as
        /// custom, so the server's encoding parameters still apply afterwards.
        /// </summary>
        internal void SetEncodingColorSubsampling(RcCoreConstants.ColorSubsampling subsampling, bool commit)
        {
            encoding.SetColorSubsampling(subsampling);
            if (connected && commit)
            {
                CommitEncodings();
            }
        }

        internal void SetEncodingLossy(bool lossy, bool commit)
        {
            encoding.SetLossy(lossy);
            if (connected && commit)
            {
                CommitEncodings();
            }
        }

        internal void SendPropertyChange(string key, string value)
        {
            if (connected)
            {
                WriteUserPropChangeEvent(key, value);
            }
        }

        /// <summary>
        /// Each video settings call from here on is forwarded to videoSettingsHandler only while
        /// connected; otherwise it is dropped without notice.
        /// </summary>
        internal void RequestVideoSettingsUpdates()
        {
            if (connected)
            {
                videoSettingsHandler.RequestVideoSettingsUpdates();
            }
        }

        internal void StopVideoSettingsUpdates()
        {
            if (connected)
            {
                videoSettingsHandler.StopVideoSettingsUpdates();
            }
        }

        internal void SetNoiseFilter(int nf)
        {
            if (connected)
            {
                videoSettingsHandler.SetNoiseFilter(nf);
            }
        }

        internal void SetVideoSettings(VideoSettings settings)
        {
            if (connected)
            {
                videoSettingsHandler.SetVideoSettings(settings);
            }
        }

        internal void RequestVideoAutoSense()
        {
            if (connected)
            {
                videoSettingsHandler.RequestVideoAutoSense();
            }
        }

        internal void RequestVideoColorCalibration()
        {
            if (connected)
            {
                videoSettingsHandler.RequestVideoColorCalibration();
            }
        }

        /// <summary>
        /// Unlike its neighbours, this writes the refresh message directly instead of going through
        /// videoSettingsHandler.
        /// </summary>
        internal void RequestVideoRefresh()
        {
            if (connected)
            {
                WriteVideoRefreshMsg();
            }
        }

        internal void SaveVideoSettings()
        {
            if (connected)
            {
                videoSettingsHandler.SaveVideoSettings();
            }
        }

        internal void CancelVideoSettings()
        {
            if (connected)
            {
                videoSettingsHandler.CancelVideoSettings();
            }
        }

        internal void ResetVideoSettingsAllModes()
        {
            if (connected)
            {
                videoSettingsHandler.ResetVideoSettingsAllModes();
            }
        }

        internal void ResetVideoSettingsThisMode()
        {
            if (connected)
            {
                videoSettingsHandler.ResetVideoSettingsThisMode();
            }
        }

        internal void ResetVideoSettingsThisPort()
        {
            if (connected)
            {
                videoSettingsHandler.ResetVideoSettingsThisPort();
            }
        }

        internal void RequestVideoSettingsClearCache()
        {
            if (connected)
            {
                videoSettingsHandler.RequestVideoSettingsClearCache();
            }
        }

        internal void SendChatMessage(String message)
        {
            if (connected)
            {
                WriteUtf8StringMsg(message);
            }
        }

        /// <summary>
        /// A port number that matches an entry's PortNo is replaced by that entry's UniquePortId.
        /// For example, an entry with PortNo "3" and UniquePortId "A3" makes SwitchKvmPort("3")
        /// send "A3", and an unmatched ID is sent unchanged. The parameter hides the portID field,
        /// so the field itself is not updated.
        /// </summary>
        internal void SwitchKvmPort(String portID)
        {
            if (connected)
            {
                if(portList != null)
                {
                    foreach (KvmPort port in portList)
                    {
                        if (!String.IsNullOrEmpty(port.PortNo) && port.PortNo.Equals(portID))
                        {
                            portID = port.UniquePortId;
                            break;
                        }
                    }
                }
                WriteKvmSwitchEventMsg(portID);
            }
        }

        /// <summary>
        /// These queries go straight to the RfbEncoding object and work whether or not a connection
        /// is up.
        /// </summary>
        internal List<RcCoreConstants.ColorDepth> GetSupportedColorDepthsForCompression(RcCoreConstants.Compression compression)
        {
            return encoding.GetSupportedColorDepthsForCompression(compression);
        }

        internal List<RcCoreConstants.Compression> GetSupportedCompressionsForColorDepth(RcCoreConstants.ColorDepth colorDepth)
        {
            return encoding.GetSupportedCompressionsForColorDepth(colorDepth);
        }

        internal RcCoreConstants.ColorDepth GetColorDepthForPredefine(RcCoreConstants.Predefine predefine)
        {
            return encoding.GetColorDepthForPredefine(predefine);
        }

        internal RcCoreConstants.Compression GetCompressionForPredefine(RcCoreConstants.Predefine predefine)
        {
            return encoding.GetCompressionForPredefine(predefine);
        }

        internal bool GetLossyForPredefine(RcCoreConstants.Predefine predefine)
        {
            return encoding.GetLossyForPredefine(predefine);
        }

        internal void MountOrUnmountRemoteIso(VMMountRequestResponse iso)
        {
            if (connected)
            {
                WriteVmMountsRequest(iso);
            }
        }

        /// <summary>
        /// Maps the mode to the strings used by the current_mouse_mode parameter: ABSOLUTE is
        /// "absolute", AUTOMATIC is "auto" and STANDARD is "direct"; any other mode returns without
        /// sending. currentMouseMode changes only when the server answers with the
        /// current_mouse_mode command.
        /// </summary>
        internal void SetMouseMode(RcCoreConstants.MouseMode mouseMode)
        {
            String modeString;
            if (mouseMode == RcCoreConstants.MouseMode.ABSOLUTE)
            {
                modeString = "absolute";
            }
            else if (mouseMode == RcCoreConstants.MouseMode.AUTOMATIC)
            {
                modeString = "auto";
            }
            else if (mouseMode == RcCoreConstants.MouseMode.STANDARD)
            {
                modeString = "direct";
            }
            else
            {
                return;
            }
            if (connected)
            {
                WriteSetConnectionParameterMsg("current_mouse_mode", modeString);
            }
        }

        internal void ChangeUsbProfile(int profileId)
        {
            if (connected)
            {
                WriteUsbProfileSelect(profileId);
            }
        }

        /// <summary>
        /// Operation bytes are POWER_ON 0, POWER_OFF 1 and POWER_CYCLE 2. Any other value throws
        /// ArgumentException, but only while connected, because the switch sits inside the
        /// connection check.
        /// </summary>
        internal void PerformPowerControl(RcCoreConstants.PowerControlOperations op)
        {
            if (connected)
            {
                byte operation;
                switch (op)
                {
                    case RcCoreConstants.PowerControlOperations.POWER_ON:
                        operation = 0;
                        break;
                    case RcCoreConstants.PowerControlOperations.POWER_OFF:
                        operation = 1;
                        break;
                    case RcCoreConstants.PowerControlOperations.POWER_CYCLE:
                        operation = 2;
                        break;
                    default:
                        throw new ArgumentException();
                }
                WritePowerSwitchMsg(operation);
            }
        }

        /// <summary>
        /// Format bytes are RGB24 0, YCBCR420 1, YCBCR422 2 and YCBCR444 3. The snapshot comes back
        /// as message 171 and is handled by ProcessRawFramebufferData.
        /// </summary>
        internal void RequestRawVideoSnapshot(RcCoreConstants.ColorFormat colorFormat)
        {
            if (connected)
            {
                byte format;
                switch (colorFormat)
                {
                    case RcCoreConstants.ColorFormat.RGB24:
                        format = 0;
                        break;
                    case RcCoreConstants.ColorFormat.YCBCR420:
                        format = 1;
                        break;
                    case RcCoreConstants.ColorFormat.YCBCR422:
                        format = 2;
                        break;
                    case RcCoreConstants.ColorFormat.YCBCR444:
                        format = 3;
                        break;
                    default:
                        throw new ArgumentException();
                }
                WriteRawFramebufferDataRequestMsg(format);
            }
        }

        internal void RequestPortListRefresh()
        {
            if (connected)
            {
                WritePortListRequestMsg();
            }
        }

        internal void UpdateTerminalBlockConfig(TerminalBlockConfig config)
        {
            if (connected)
            {
                WriteTerminalControlRequestMsg(config);
            }
        }

        /// <summary>
        /// Override to implement the function to return the eHive Version.
        /// </summary>
        internal virtual int GetEHiveBitStreamVersion()
        {
            // This base implementation throws NotSupportedException, so only handlers that
            // override it can report a version.
            throw new NotSupportedException();
        }

        #endregion

        #region Event handling
        
        /// <summary>
        /// Send an update request to the device. Use this to drive the remote console updates.
        /// </summary>
        public void UpdateFramebuffer()
        {
            // Sends the video refresh message when the server announced refresh_video, and a full
            // update request otherwise. Nothing is sent during the initial handshake, and write
            // errors are logged, not thrown.
            if (connected && !inInitialHandshake)
            {
                try
                {
                    if (videoRefreshAvailable)
                    {
                        RequestVideoRefresh();
                    }
                    else
                    {
                        SendFullFramebufferUpdateRequest();
                    }
                }
                catch (Exception e)
                {
                    logger.Fatal(T._("Could not write frame buffer update request!"), e);
                }
            }
        }

        /// <summary>
        /// All input handlers share one gate: connected, handshake finished and not MonitorOnly.
        /// Write failures are logged at fatal level and swallowed, so input callbacks do not throw
        /// into the renderer.
        /// </summary>
        public void AbsoluteMouseEventReceived(int x, int y, uint buttons)
        {
            if (connected && !inInitialHandshake && !MonitorOnly)
            {
                try
                {
                    // Absolute positions are sent with relative=false and no wheel movement (z =
                    // 0).
                    WritePointerEvent(false, x, y, 0, buttons);
                }
                catch (Exception e)
                {
                    logger.Fatal(T._("Could not write mouse event!"), e);
                }
            }
        }

        public void AbsoluteMouseEventReceived(double x, double y, uint buttons)
        {
            // Without hi_res_mouse support, the int casts truncate toward zero and the event is
            // sent as a normal pointer event; for example (10.9, -0.5) becomes (10, 0).
            if (supportsHiResMouse)
            {
                if (connected && !inInitialHandshake && !MonitorOnly)
                {
                    try
                    {
                        WriteHiResPointerEvent(x, y, 0, buttons);
                    }
                    catch (Exception e)
                    {
                        logger.Fatal(T._("Could not write mouse event!"), e);
                    }
                }
            } else
            {
                AbsoluteMouseEventReceived((int) x, (int) y, buttons);
            }
        }

        public void RelativeMouseEventReceived(int x, int y, uint buttons)
        {
            if (connected && !inInitialHandshake && !MonitorOnly)
            {
                try
                {
                    // Relative motion uses the same pointer message, with relative=true.
                    WritePointerEvent(true, x, y, 0, buttons);
                }
                catch (Exception e)
                {
                    logger.Fatal(T._("Could not write mouse event!"), e);
                }
            }
        }

        public void MouseWheelEventReceived(int rotation, uint buttons)
        {
            if (connected && !inInitialHandshake && !MonitorOnly)
            {
                try
                {
                    // A wheel event is sent as a relative pointer event with no x or y movement
                    // and the rotation in z.
                    WritePointerEvent(true, 0, 0, rotation, buttons);
                }
                catch (Exception e)
                {
                    logger.Fatal(T._("Could not write mouse event!"), e);
                }
            }
        }

        public void HandleMouseSync(RcCoreConstants.MouseSyncType type)
        {
            if (connected && !inInitialHandshake && !MonitorOnly)
            {
                UInt32 mouseSyncType;
                // Sync types on the wire are DOUBLE 2, HARD 1, and 0 for any other type.
                if (type == RcCoreConstants.MouseSyncType.DOUBLE)
                {
                    mouseSyncType = 2;
                }
                else if (type == RcCoreConstants.MouseSyncType.HARD)
                {
                    mouseSyncType = 1;
                }
                else
                {
                    mouseSyncType = 0;
                }
                try
                {
                    WriteMouseSyncEvent(mouseSyncType);
                }
                catch (Exception e)
                {
                    logger.Fatal(T._("Could not write mouse sync event!"), e);
                }
            }
        }
        
        public void KeyboardEventReceived(uint rcKeyCode, bool released)
        {
            if (connected && !inInitialHandshake && !MonitorOnly)
            {
                try
                {
                    WriteKeyboardEvent(rcKeyCode, released);
                }
                catch (Exception e)
                {
                    logger.Fatal(T._("Could not write keyboard event!"), e);
                }
            }
        }
        #endregion

        #region Protocol handler
        /// <summary>
        ///  Negotiates the protocol version of the server.
        /// </summary>
        protected override void NegotiateProtocolVersion()
        {
            // Sends hello, reads the server's version and writes back the same major and minor
            // numbers, which are also stored on this handler, so the client takes on the server's
            // version.
            helloMsg.Write(sOut);
            versionMsgIn.Read(sIn);
            this.versionMajor = this.versionMsgOut.VersionMajor = versionMsgIn.VersionMajor;
            this.versionMinor = this.versionMsgOut.VersionMinor = versionMsgIn.VersionMinor;
            logger.InfoFormat(T._("Device supports protocol version {0}"), versionMsgIn.VersionString);
            versionMsgOut.Write(sOut);
        }

        /// <summary>
        /// After the base completion step, starts the 20-second ping timer and the 1-second fps
        /// timer, applies any throttling stored earlier by SetFpsThrottling, and reports the
        /// version as a dotted string such as "3.22".
        /// </summary>
        protected override void InitialHandshakeFinished()
        {
            base.InitialHandshakeFinished();
            StartPingTimer();
            StartFpsTimer();
            SetFpsThrottling(fpsThrottling);
            rcCoreImpl.HandleProtocolVersionChanged(ProtocolHandler.GetVersionString(versionMajor, versionMinor, '.'));
        }

        /// <summary>
        /// Reader loop that runs until shouldRun is cleared or a handler throws. Each pass reads
        /// one message type byte and dispatches it. An unknown type cannot be skipped, so it is
        /// logged and thrown as a protocol error.
        /// </summary>
        protected override void ProcessProtocol()
        {
            while (shouldRun)
            {
                byte messageId = ReadServerMessageType();
                switch (messageId)
                {
                    case 5:
                        ProcessServerInit();
                        break;
                    case 4:
                        ProcessPortList(false);
                        break;
                    // Types 4 and 172 share one handler, and the flag selects the extended port
                    // list format.
                    case 172:
                        ProcessPortList(true);
                        break;
                    case 0:
                        ProcessFramebufferUpdate();
                        break;
                    case 3:
                        ProcessUserNotification();
                        break;
                    case 7:
                        ProcessUtf8String();
                        break;
                    case 8:
                        ProcessVideoSettings();
                        break;
                    case 9:
                        ProcessKeyboardLayout();
                        break;
                    case 16:
                        ProcessOSDState();
                        break;
                    case 17:
                        ProcessVideoQuality();
                        break;
                    case 18:
                        processConnectionParameterList();
                        break;
                    case 19:
                        ProcessAckPixelFormat();
                        break;
                    case 32:
                        ProcessAuthCaps();
                        break;
                    case 33:
                        ProcessSessionChallenge();
                        break;
                    case 34:
                        ProcessAuthSuccessful();
                        break;
                    case 128:
                        ProcessServerFBFormat();
                        break;
                    case 131:
                        ProcessServerRCMessage();
                        break;
                    case 132:
                        ProcessServerCommand();
                        break;
                    case 148:
                        ProcessPingRequest();
                        break;
                    case 149:
                        ProcessPingReply();
                        break;
                    case 150:
                        ProcessBandwidthRequest();
                        break;
                    case 165:
                        ProcessMouseCapsResponse();
                        break;
                    case 166:
                        ProcessVmMountsResponse();
                        break;
                    case 167:
                        ProcessVmShareTable();
                        break;
                    case 170:
                        ProcessUsbProfileList();
                        break;
                    case 168:
                        ProcessVirtualMediaConfig();
                        break;
                    case 171:
                        ProcessRawFramebufferData();
                        break;
                    case 173:
                        ProcessTerminalConfig();
                        break;
                    case 174:
                        ProcessTerminalInputSettings();
                        break;
                    default:
                        logger.FatalFormat(T._("Unknown Protocol message received: {0}"), messageId);
                        throw new RcException(T._("Protocol Error: Unknown Protocol message received"));
                }
                // During the handshake, each processed message is also passed with its type to
                // ProcessInitialHandshake, after its own handler has run.
                if (inInitialHandshake)
                {
                    ProcessInitialHandshake(messageId);
                }
            }
        }

        /// <summary>
        /// Method that processes all possible connection parameters sent in preparation to a FB update message.
        /// We need to check the BOARD_NAME so we can determine the RFB protocol length.
        /// The board name comes quite late in the FB preparation message, however, so we need to save further
        /// parameters like "use_iip" until after we know the board name.
        /// </summary>
        protected virtual bool ProcessConnectionParameter(String name, String value)
        {
            // Returns true when the name was recognised and false for unknown names; names are
            // matched case-insensitively. Because the method is virtual, subclasses can handle
            // more names and fall back to this one.
            if (StringsEqualsIgnoreCase(name, "hwenc") || 
                StringsEqualsIgnoreCase(name, "hw_enc"))
            {
                // Only the value "yes" counts as lossy support. The supported predefines, color
                // depths and compressions are then re-read from encoding and reported.
                bool hardwareEncodingLossySupported = StringsEqualsIgnoreCase(value, "yes");
                rcCoreImpl.HandleEncodingLossySupportedChanged(hardwareEncodingLossySupported);
                rcCoreImpl.HandleEncodingAutoSupportedChanged(true);
                rcCoreImpl.HandleSupportedEncodingPredefinesChanged(encoding.GetSupportedPredefines());
                rcCoreImpl.HandleSupportedEncodingColorDepthsChanged(encoding.GetSupportedColorDepths());
                rcCoreImpl.HandleSupportedEncodingCompressionsChanged(encoding.GetSupportedCompressions());
                if (encoding != null) //we need an encoding instance to check if hw encoding is available
                {
                    encoding.HwEncSupported(hardwareEncodingLossySupported);
                }
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "ict_enc"))
            {
                // The value "4k" enables both ICT and ICT 4K, "yes" enables only ICT, and anything
                // else enables neither. Lossy and automatic encoding are then reported as
                // unsupported, and the supported lists are re-read and reported.
                bool ict4K = StringsEqualsIgnoreCase(value, "4k");
                bool ict = ict4K || StringsEqualsIgnoreCase(value, "yes");
                encoding.Ict4kEncSupported(ict4K);
                encoding.IctEncSupported(ict);
                rcCoreImpl.HandleEncodingIctSupportedChanged(ict);
                rcCoreImpl.HandleEncodingIct4KSupportedChanged(ict4K);
                //make sure lossy encoding is disabled
                rcCoreImpl.HandleEncodingLossySupportedChanged(false);
                rcCoreImpl.HandleEncodingAutoSupportedChanged(false);
                rcCoreImpl.HandleSupportedEncodingPredefinesChanged(encoding.GetSupportedPredefines());
                rcCoreImpl.HandleSupportedEncodingColorDepthsChanged(encoding.GetSupportedColorDepths());
                rcCoreImpl.HandleSupportedEncodingCompressionsChanged(encoding.GetSupportedCompressions());
                rcCoreImpl.HandleSupportedEncodingColorSubsamplingsChanged(encoding.GetSupportedColorSubsamplings());
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "ict_444_for_all"))
            {
                rcCoreImpl.HandleEncodingIct4k444ForAllResolutionsSupportedChanged(StringsEqualsIgnoreCase(value, "yes"));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "selenc"))
            {
                // The four server encoding choices apply only while the user has not set a custom
                // depth or compression. Otherwise they are still consumed and reported as handled.
                if (customColorDepth == null && customCompression == null)
                {
                    encoding.SetEncodingTypeFromRfb(value);
                }
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "fixenc"))
            {
                if (customColorDepth == null && customCompression == null)
                {
                    encoding.SetEncodingPredefineFromRfb(value);
                }
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "AdvEncCR"))
            {
                if (customColorDepth == null && customCompression == null)
                {
                    encoding.SetEncodingCompressionFromRfb(value);
                }
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "AdvEncCD"))
            {
                if (customColorDepth == null && customCompression == null)
                {
                    encoding.SetEncodingColorDepthFromRfb(value);
                }
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "BOARD_NAME") ||
                StringsEqualsIgnoreCase(name, "devicename"))
            {
                rcCoreImpl.HandleDeviceNameChanged(value);//this is required to determine protocol version, process early
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "vs_enc"))
            {
                rcCoreImpl.HandleEncodingChangeAllowed(StringsEqualsIgnoreCase(value, "yes"));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "drive_redirection_no_drives"))
            {
                // Int32.Parse throws FormatException for a non-numeric value, and nothing in the
                // reader loop catches it. A count of 0 also reports virtual media as unsupported.
                int numDrives = Int32.Parse(value);
                rcCoreImpl.HandleVirtualMediaSupportChanged(numDrives != 0);
                rcCoreImpl.HandleVirtualMediaDriveCountChanged(numDrives);
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "drive_redirection_read_only"))
            {
                rcCoreImpl.HandleVirtualMediaReadOnlyChanged(StringsEqualsIgnoreCase(value, "yes"));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "audio_support"))
            {
                rcCoreImpl.HandleAudioSupportedChanged(StringsEqualsIgnoreCase(value, "yes"));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "osd_bgcolor"))
            {
                // The first character is dropped and the rest is parsed as hex, so "#00FF00" gives
                // 0x0000FF00. Color.FromArgb(int) takes the top byte as alpha, which is 0 for a
                // six-digit value.
                Color color = Color.FromArgb(Int32.Parse(value.Substring(1), System.Globalization.NumberStyles.HexNumber));
                renderer.SetOsdBgColor(color);
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "osd_fgcolor"))
            {
                Color color = Color.FromArgb(Int32.Parse(value.Substring(1), System.Globalization.NumberStyles.HexNumber));
                renderer.SetOsdFgColor(color);
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "osd_alpha"))
            {
                // osd_alpha is parsed as a decimal integer and passed to the renderer as it is.
                int alpha = Int32.Parse(value);
                renderer.SetOsdAlpha(alpha);
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "osd_position"))
            {
                renderer.SetOsdPosition(value);
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "video_settings"))
            {
                // The video settings flags are only stored here; their combined effect is reported
                // at the end of processConnectionParameterList.
                videoSettingsAvailable = StringsEqualsIgnoreCase(value, "yes");
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "refresh_video"))
            {
                videoRefreshAvailable = StringsEqualsIgnoreCase(value, "yes");
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "vs_type"))
            {
                videoSettingsOffsetOnly = StringsEqualsIgnoreCase(value, "offset");
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "vs_perm_std"))
            {
                videoSettingsPermStandard = StringsEqualsIgnoreCase(value, "yes");
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "vs_perm_adv"))
            {
                videoSettingsPermFull = StringsEqualsIgnoreCase(value, "yes");
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "color_calibration"))
            {
                colorCalibration = StringsEqualsIgnoreCase(value, "yes");
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "vs_clear_cache"))
            {
                videoSettingsClearCache = StringsEqualsIgnoreCase(value, "yes");
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "eth_gigabit"))
            {
                rcCoreImpl.HandleEthernetGigabitSupportedChanged(StringsEqualsIgnoreCase(value, "yes"));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "mousesync_key"))
            {
                // Both hotkey parts are copied and applied once the whole parameter list has been
                // processed.
                mouseSyncReadableCode = String.Copy(value);
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "mousesync_keycode"))
            {
                mouseSyncKeyCode = String.Copy(value);
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "use_iip"))
            {
                // The value "yes" enables both mouse sync support and single cursor mode support.
                rcCoreImpl.HandleMouseSyncSupportChanged(StringsEqualsIgnoreCase(value, "yes"));
                rcCoreImpl.HandleSingleCursorModeSupportChanged(StringsEqualsIgnoreCase(value, "yes"));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "EXCLUSIVE_MOUSE"))
            {
                // A match here does not return, so evaluation continues through the later checks
                // and ends with a false result for this name.
                rcCoreImpl.HandleSingleCursorModeChanged(StringsEqualsIgnoreCase(value, "yes"));
            }
            if (StringsEqualsIgnoreCase(name, "smartcard_support"))
            {
                rcCoreImpl.HandleSmartCardSupportedChanged(StringsEqualsIgnoreCase(value, "yes"));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "monitor_mode"))
            {
                // For monitor_mode, "yes" means on and changeable, "sticky" means on and not
                // changeable, and any other value means off and changeable.
                if (StringsEqualsIgnoreCase(value, "yes"))
                {
                    rcCoreImpl.HandleMonitorModeChanged(true);
                    rcCoreImpl.HandleMonitorModePermissionChanged(true);
                }
                else if (StringsEqualsIgnoreCase(value, "sticky"))
                {
                    rcCoreImpl.HandleMonitorModeChanged(true);
                    rcCoreImpl.HandleMonitorModePermissionChanged(false);
                }
                else
                {
                    rcCoreImpl.HandleMonitorModeChanged(false);
                    rcCoreImpl.HandleMonitorModePermissionChanged(true);
                }
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "exclusive_perm"))
            {
                // For exclusive_perm, "on" means active and changeable, "off" inactive and
                // changeable, "sticky" active and not changeable, and "no" inactive and not
                // changeable. Any other value changes nothing but still counts as handled.
                if (StringsEqualsIgnoreCase(value, "on"))
                {
                    rcCoreImpl.HandleExclusiveModeChanged(true);
                    rcCoreImpl.HandleExclusiveModePermissionChanged(true);
                }
                else if (StringsEqualsIgnoreCase(value, "off"))
                {
                    rcCoreImpl.HandleExclusiveModeChanged(false);
                    rcCoreImpl.HandleExclusiveModePermissionChanged(true);
                }
                else if (StringsEqualsIgnoreCase(value, "sticky"))
                {
                    rcCoreImpl.HandleExclusiveModeChanged(true);
                    rcCoreImpl.HandleExclusiveModePermissionChanged(false);
                }
                else if (StringsEqualsIgnoreCase(value, "no"))
                {
                    rcCoreImpl.HandleExclusiveModeChanged(false);
                    rcCoreImpl.HandleExclusiveModePermissionChanged(false);
                }
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "mouse_caps"))
            {
                rcCoreImpl.HandleMouseModeChangeSupportChanged(StringsEqualsIgnoreCase(value, "yes"));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "vmmount_caps"))
            {
                rcCoreImpl.HandleRemoteIsoSupportChanged(StringsEqualsIgnoreCase(value, "yes"));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "language") ||
                StringsEqualsIgnoreCase(name, "lang"))
            {
                // The language changes only when T is not locked and the value is non-empty.
                if (!T.Locked && value.Length > 0)
                {
                    Com.Jalsarix.Core.T.Language = value;
                }
                return true;
            }
            if (name.ToLower().StartsWith("license_"))
            {
                // license_feature splits into two parts and reports the feature "feature", while a
                // name with a further underscore such as license_a_b gives three parts and is
                // skipped. This branch does not return, so the method's result is false.
                String[] parts = name.Split('_');
                if (parts.Length == 2)
                {
                    rcCoreImpl.HandleLicenseFeatureSupportChanged(parts[1], StringsEqualsIgnoreCase(value, "yes"));
                }
            }
            if (StringsEqualsIgnoreCase(name, "charset"))
            {
                if (value.Length > 0)
                {
                    T.Charset = value;
                }
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "cim_lang_option"))
            {
                rcCoreImpl.HandleCimLanguageOptionsSupportedChanged(StringsEqualsIgnoreCase(value, "yes"));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "RawVideoSupport"))
            {
                // For example, "RGB24;YCbCr420" yields [RGB24, YCBCR420] with support true.
                // Unknown entries are ignored, and a value naming none of the four formats reports
                // false with an empty list.
                String[] formats = value.Split(';');
                List<RcCoreConstants.ColorFormat> supportedFormats = new List<RcCoreConstants.ColorFormat>();
                bool rawVideoSupported = false;
                foreach (String format in formats)
                {
                    if (StringsEqualsIgnoreCase(format, "YCbCr444"))
                    {
                        supportedFormats.Add(RcCoreConstants.ColorFormat.YCBCR444);
                        rawVideoSupported = true;
                    }
                    else if (StringsEqualsIgnoreCase(format, "YCbCr422"))
                    {
                        supportedFormats.Add(RcCoreConstants.ColorFormat.YCBCR422);
                        rawVideoSupported = true;
                    }
                    else if (StringsEqualsIgnoreCase(format, "YCbCr420"))
                    {
                        supportedFormats.Add(RcCoreConstants.ColorFormat.YCBCR420);
                        rawVideoSupported = true;
                    }
                    else if (StringsEqualsIgnoreCase(format, "RGB24"))
                    {
                        supportedFormats.Add(RcCoreConstants.ColorFormat.RGB24);
                        rawVideoSupported = true;
                    }
                }
                rcCoreImpl.HandleRawVideoSnapshotSupportedChanged(rawVideoSupported, supportedFormats);
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "eric_session_id"))
            {
                rcCoreImpl.HandleEricSessionIdChanged(value);
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "SUPPORT_EXTENDED_PORT_LIST"))
            {
                rcCoreImpl.HandlePortListRefreshSupportChanged(StringsEqualsIgnoreCase(value, "yes"));
            }
            if (StringsEqualsIgnoreCase(name, "terminalblock_support"))
            {
                rcCoreImpl.HandleTerminalBlockSupportedChanged(StringsEqualsIgnoreCase(value, "yes"));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "terminalblock_pulse_support"))
            {
                rcCoreImpl.HandleTerminalBlockPulseSupportedChanged(StringsEqualsIgnoreCase(value, "yes"));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "hi_res_mouse"))
            {
                // Stored for AbsoluteMouseEventReceived(double, double, uint), which sends the
                // high-resolution pointer message when this is true.
                supportsHiResMouse = StringsEqualsIgnoreCase(value, "yes");
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "port_scan_support"))
            {
                rcCoreImpl.HandlePortScanSupportChanged(StringsEqualsIgnoreCase(value, "yes"));
                return true;
            }
            return false;
        }


        /// <summary>
        /// Method that processes all commands send from the server, like "server is quitting" or "current rc users".
        /// Since these commands can be executed any time after the connection is established, we cannot
        /// call the notification functions until we have fully established the connection (we need an established        
        /// Renderer first!)
        /// </summary>
        protected virtual bool ProcessServerCommand(String name, String value)
        {
            // Uses the same matching scheme as ProcessConnectionParameter, for commands that can
            // arrive at any time. An unrecognised name returns false, and ProcessServerCommand()
            // ignores that result.
            if (StringsEqualsIgnoreCase(name, "rc_users"))
            {
                // A non-numeric user count makes Int32.Parse throw FormatException out of the
                // reader loop.
                int userCount = Int32.Parse(value);
                rcCoreImpl.HandleConnectedUsersChanged(userCount);
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "charset"))
            {
                // Unlike the connection parameter of the same name, this applies an empty value
                // too.
                T.Charset = value;
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "exclusive_mode"))
            {
                bool excl = StringsEqualsIgnoreCase(value, "active");
                rcCoreImpl.HandleExclusiveModeChanged(excl);
                return true;
            }

            if (StringsEqualsIgnoreCase(name, "support_mouse_absolute"))
            {
                if (StringsEqualsIgnoreCase(value, "yes"))
                {
                    // Each support_mouse_* command adds or removes one mode, and the full list is
                    // reported after every command, even when nothing changed. For example,
                    // absolute yes followed by direct yes gives [ABSOLUTE, STANDARD].
                    if (!supportedMouseModes.Contains(RcCoreConstants.MouseMode.ABSOLUTE))
                    {
                        supportedMouseModes.Add(RcCoreConstants.MouseMode.ABSOLUTE);
                    }
                }
                else
                {
                    if (supportedMouseModes.Contains(RcCoreConstants.MouseMode.ABSOLUTE))
                    {
                        supportedMouseModes.Remove(RcCoreConstants.MouseMode.ABSOLUTE);
                    }
                }
                rcCoreImpl.HandleSupportedMouseModesChanged(supportedMouseModes);        
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "support_mouse_auto"))
            {
                if (StringsEqualsIgnoreCase(value, "yes"))
                {
                    if (!supportedMouseModes.Contains(RcCoreConstants.MouseMode.AUTOMATIC))
                    {
                        supportedMouseModes.Add(RcCoreConstants.MouseMode.AUTOMATIC);
                    }
                }
                else
                {
                    if (supportedMouseModes.Contains(RcCoreConstants.MouseMode.AUTOMATIC))
                    {
                        supportedMouseModes.Remove(RcCoreConstants.MouseMode.AUTOMATIC);
                    }
                }
                rcCoreImpl.HandleSupportedMouseModesChanged(supportedMouseModes);        
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "support_mouse_direct"))
            {
                if (StringsEqualsIgnoreCase(value, "yes"))
                {
                    if (!supportedMouseModes.Contains(RcCoreConstants.MouseMode.STANDARD))
                    {
                        supportedMouseModes.Add(RcCoreConstants.MouseMode.STANDARD);
                    }
                }
                else
                {
                    if (supportedMouseModes.Contains(RcCoreConstants.MouseMode.STANDARD))
                    {
                        supportedMouseModes.Remove(RcCoreConstants.MouseMode.STANDARD);
                    }
                }
                rcCoreImpl.HandleSupportedMouseModesChanged(supportedMouseModes);        
                return true;
            }
            // Unknown mode strings are accepted but leave currentMouseMode unchanged and send no
            // notification.
            if (StringsEqualsIgnoreCase(name, "current_mouse_mode"))
            {
                if (StringsEqualsIgnoreCase(value, "absolute"))
                {
                    currentMouseMode = RcCoreConstants.MouseMode.ABSOLUTE;
                }
                else if (StringsEqualsIgnoreCase(value, "auto"))
                {
                    currentMouseMode = RcCoreConstants.MouseMode.AUTOMATIC;
                }
                else if (StringsEqualsIgnoreCase(value, "direct"))
                {
                    currentMouseMode = RcCoreConstants.MouseMode.STANDARD;
                }
                else
                {
                    return true;
                }
                rcCoreImpl.HandleMouseModeChanged(currentMouseMode);                
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "capslockled"))
            {
                
                // The LED commands follow the same add/remove pattern, and any value other than
                // "on" counts as off. rcCoreImpl receives the same list object each time, so later
                // commands change that object.
                if (StringsEqualsIgnoreCase(value, "on"))
                {
                    if (!keyboardLeds.Contains(RcCoreConstants.KeyboardLed.LED_CAPSLOCK))
                    {
                        keyboardLeds.Add(RcCoreConstants.KeyboardLed.LED_CAPSLOCK);
                    }
                }
                else
                {
                    if (keyboardLeds.Contains(RcCoreConstants.KeyboardLed.LED_CAPSLOCK))
                    {
                        keyboardLeds.Remove(RcCoreConstants.KeyboardLed.LED_CAPSLOCK);
                    }
                }
                rcCoreImpl.HandleKeyboardLedStateChanged(keyboardLeds);        
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "numlockled"))
            {
                if (StringsEqualsIgnoreCase(value, "on"))
                {
                    if (!keyboardLeds.Contains(RcCoreConstants.KeyboardLed.LED_NUMLOCK))
                    {
                        keyboardLeds.Add(RcCoreConstants.KeyboardLed.LED_NUMLOCK);
                    }
                }
                else
                {
                    if (keyboardLeds.Contains(RcCoreConstants.KeyboardLed.LED_NUMLOCK))
                    {
                        keyboardLeds.Remove(RcCoreConstants.KeyboardLed.LED_NUMLOCK);
                    }
                }
                rcCoreImpl.HandleKeyboardLedStateChanged(keyboardLeds);        
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "scrolllockled"))
            {
                if (StringsEqualsIgnoreCase(value, "on"))
                {
                    if (!keyboardLeds.Contains(RcCoreConstants.KeyboardLed.LED_SCROLLLOCK))
                    {
                        keyboardLeds.Add(RcCoreConstants.KeyboardLed.LED_SCROLLLOCK);
                    }
                }
                else
                {
                    if (keyboardLeds.Contains(RcCoreConstants.KeyboardLed.LED_SCROLLLOCK))
                    {
                        keyboardLeds.Remove(RcCoreConstants.KeyboardLed.LED_SCROLLLOCK);
                    }
                }
                rcCoreImpl.HandleKeyboardLedStateChanged(keyboardLeds);        
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "composeled"))
            {
                if (StringsEqualsIgnoreCase(value, "on"))
                {
                    if (!keyboardLeds.Contains(RcCoreConstants.KeyboardLed.LED_COMPOSE))
                    {
                        keyboardLeds.Add(RcCoreConstants.KeyboardLed.LED_COMPOSE);
                    }
                }
                else
                {
                    if (keyboardLeds.Contains(RcCoreConstants.KeyboardLed.LED_COMPOSE))
                    {
                        keyboardLeds.Remove(RcCoreConstants.KeyboardLed.LED_COMPOSE);
                    }
                }
                rcCoreImpl.HandleKeyboardLedStateChanged(keyboardLeds);        
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "kanaled"))
            {
                if (StringsEqualsIgnoreCase(value, "on"))
                {
                    if (!keyboardLeds.Contains(RcCoreConstants.KeyboardLed.LED_KANA))
                    {
                        keyboardLeds.Add(RcCoreConstants.KeyboardLed.LED_KANA);
                    }
                }
                else
                {
                    if (keyboardLeds.Contains(RcCoreConstants.KeyboardLed.LED_KANA))
                    {
                        keyboardLeds.Remove(RcCoreConstants.KeyboardLed.LED_KANA);
                    }
                }
                rcCoreImpl.HandleKeyboardLedStateChanged(keyboardLeds);        
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "video"))
            {
                // Unrecognised video values are consumed without a notification.
                if (StringsEqualsIgnoreCase(value, "stable"))
                {
                    rcCoreImpl.HandleVideoStatusChanged(RcCoreConstants.VideoStatus.STABLE);
                }
                else if (StringsEqualsIgnoreCase(value, "unstable"))
                {
                    rcCoreImpl.HandleVideoStatusChanged(RcCoreConstants.VideoStatus.UNSTABLE);
                }
                else if (StringsEqualsIgnoreCase(value, "unknown"))
                {
                    rcCoreImpl.HandleVideoStatusChanged(RcCoreConstants.VideoStatus.UNKNOWN);
                }
                else if (StringsEqualsIgnoreCase(value, "no"))
                {
                    rcCoreImpl.HandleVideoStatusChanged(RcCoreConstants.VideoStatus.NO_VIDEO);
                }
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "audio"))
            {
                bool spkAvailable = false;
                bool micAvailable = false;
                String spkCodec = null;
                String micCodec = null;
                // For example, "spk=true;spkformat=pcm;mic=false" gives a speaker that is
                // available with codec "pcm" and a microphone that is unavailable with codec null.
                // Parts without exactly one '=' are skipped, and a missing spk or mic entry means
                // unavailable.
                String[] parts = value.Split(';');
                foreach (String part in parts)
                {
                    String[] keyValue = part.Split('=');
                    if (keyValue.Length == 2)
                    {
                        if (StringsEqualsIgnoreCase(keyValue[0], "spk"))
                        {
                            spkAvailable = StringsEqualsIgnoreCase(keyValue[1], "true");
                        }
                        else if (StringsEqualsIgnoreCase(keyValue[0], "spkformat"))
                        {
                            spkCodec = keyValue[1];
                        }
                        else if (StringsEqualsIgnoreCase(keyValue[0], "mic"))
                        {
                            micAvailable = StringsEqualsIgnoreCase(keyValue[1], "true");
                        }
                        else if (StringsEqualsIgnoreCase(keyValue[0], "micformat"))
                        {
                            micCodec = keyValue[1];
                        }
                    }
                }
                rcCoreImpl.HandleAudioSettingsChanged(new AudioStatus(spkAvailable, spkCodec), new AudioStatus(micAvailable, micCodec));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "PowerCtrl"))
            {
                // Only the value "enable" turns power control on.
                rcCoreImpl.HandlePowerControlEnabledChanged(StringsEqualsIgnoreCase(value, "enable"));
                return true;
            }
            if (StringsEqualsIgnoreCase(name, "HideToolMenuBar"))
            {
                // This command and the two HDMI commands below report without returning, so the
                // method returns false for them.
                rcCoreImpl.HandleHideClientMenuEnforcedChanged(StringsEqualsIgnoreCase(value, "on"));
            }
            if (StringsEqualsIgnoreCase(name, "HDMI_AUDIO"))
            {
                rcCoreImpl.HandleHdmiAudioSupportedChanged(StringsEqualsIgnoreCase(value, "yes"));
            }
            if (StringsEqualsIgnoreCase(name, "HDMI_AUDIO_FORMAT"))
            {
                rcCoreImpl.HandleHdmiAudioFormatChanged(value);
            }
            return false;
        }

        /// <summary>
        /// Reads a length of one to three bytes. The first two bytes carry 7 bits each, and their
        /// high bit means another byte follows; the third byte adds all 8 bits at shift 14, for at
        /// most 22 bits. For example, 0x85 0x03 gives 5 | (3 &lt;&lt; 7) = 389.
        /// </summary>
        public int ReadCompactLen()
        {
            int segmentCount = sIn.ReadByte();
            int length = segmentCount & 0x7F;
            //maximum of 3 segments is supported
            if ((segmentCount & 0x80) != 0)
            {
                segmentCount = sIn.ReadByte();
                length |= (segmentCount & 0x7F) << 7;
                if ((segmentCount & 0x80) != 0)
                {
                    segmentCount = sIn.ReadByte();
                    length |= (segmentCount & 0xFF) << 14;
                }
            }
            return length;
        }

        #endregion

        #region Server message read methods
        /// <summary>
        /// The server session ID is passed straight to rcCoreImpl.
        /// </summary>
        protected void ProcessServerInit()
        {
            UInt32 serverId = ReadServerId();
            rcCoreImpl.HandleServerSessionIdChanged(serverId);
        }

        /// <summary>
        /// Stores and reports the new list. Only during the handshake does it also update portID:
        /// rcCoreImpl may return a port to switch to, and a port number matching an entry's PortNo
        /// is then replaced by that entry's UniquePortId.
        /// </summary>
        protected void ProcessPortList(bool extended)
        {
            portList = extended ? ReadPortListExtMsg() : ReadPortListMsg();
            String switchedPortId = rcCoreImpl.HandlePortListChanged(portList);
            if (inInitialHandshake)
            {
                if (switchedPortId != null)
                {
                    portID = switchedPortId;
                }
                foreach (KvmPort port in portList)
                {
                    if (!String.IsNullOrEmpty(port.PortNo) && port.PortNo.Equals(portID))
                    {
                        portID = port.UniquePortId;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Handles one update: counts it for the fps report, wraps the input in sInFbUpd (inflated
        /// when the version marks updates as zlib), processes every rectangle, renders once, and
        /// then releases the wrapper.
        /// </summary>
        protected void ProcessFramebufferUpdate()
        {
            // A null timer means unthrottled mode, in which each received update sends the next
            // incremental request before the current one is decoded.
            if (framebufferUpdateTimer == null)
            {
                SendIncrementalFramebufferUpdateRequest();
            }
            IncreaseFps();
            int noUpdateRects;
            int size;
            ReadFramebufferUpdate(out noUpdateRects, out size, out framebufferUpdateFlags);

            if (UpdateIsChunkWise() && UpdateIsZlib())//zlibhex combination is not supported
            {
                throw new RcException(T._("Protocol error: Chunkwise encoding combined with ZLib"));
            }

            sInFbUpd = CreateRfbFbDataHandler(
                    inflater.GetUncompressedDataStream(sIn, this, UpdateIsZlib(), false, size));

            for (int i = 0; i < noUpdateRects; i++)
            {
                ProcessFramebufferUpdateRect();
            }

            // Rendering happens once per update, after all rectangles have been drawn.
            renderer.Render();
            // The wrapper is closed only when it is not sIn itself, which leaves the connection's
            // input open for the next message.
            if (!Object.ReferenceEquals(sInFbUpd.Stream, sIn))
            {
                sInFbUpd.Close();
            }
            sInFbUpd = null;
        }
        
        /// <summary>
        /// Every notification is reported. A switch-completed code also reports the current portID,
        /// and a quit notification throws RcException with its code, which ends the reader loop.
        /// </summary>
        protected void ProcessUserNotification()
        {
            NotificationEvent notification = ReadUserNotificationMsg();
            rcCoreImpl.HandleReceivedNotification(notification);
            // check for successful maintenance mode login
            if (notification.ErrorCode == ErrorCodes.PP_INFO_RFB_SWITCH_COMPLETED)
            {
                rcCoreImpl.HandleSwitchedToPort(portID);
            }
            if (notification.IsQuit())
            {
                throw new RcException(notification.ErrorCode, notification.GetMessage());
            }
        }
        
        /// <summary>
        /// The received text is read to keep the stream aligned, but it is not passed on.
        /// </summary>
        protected void ProcessUtf8String()
        {
            ReadUtf8StringMsg();
        }

        protected void ProcessKeyboardLayout()
        {            
            String layout = ReadKeyboardLayout();
            // Only the layout name "sun", in any case, counts as Sun keyboard support.
            rcCoreImpl.HandleSunKeyboardSupported(StringsEqualsIgnoreCase(layout, "sun"));
        }

        /// <summary>
        /// The OSD text, timeout and blank flag go to the renderer; rcCoreImpl receives the text
        /// and blank flag without the timeout.
        /// </summary>
        protected void ProcessOSDState()
        {
            String osdText;
            int osdTimeout;
            bool osdBlank;
            ReadOSDStateMsg(out osdText, out osdTimeout, out osdBlank);
            logger.DebugFormat(T._("Got OSD message, message: \"{0}\", timeout: {1}, blank: {2}"), 
                                   osdText, osdTimeout, osdBlank ? T._("true") : T._("false"));
            renderer.SetOSD(osdText, osdTimeout, osdBlank);
            rcCoreImpl.HandleOsdMessageReceived(osdText, osdBlank);
        }

        /// <summary>
        /// This always throws through ReadVideoQualityMsg, so message 17 ends the session.
        /// </summary>
        protected void ProcessVideoQuality()
        {
            ReadVideoQualityMsg();
        }

        /// <summary>
        /// The settings are stored in videoSettingsHandler before rcCoreImpl is notified.
        /// </summary>
        protected void ProcessVideoSettings()
        {
            VideoSettings settings = ReadVideoSettingsMsg();
            videoSettingsHandler.SetLastVideoSettings(settings);
            rcCoreImpl.HandleVideoSettingsUpdated(settings);
        }

        /// <summary>
        /// Processes all connection parameters sent from the server in preparation for a framebuffer update.
        /// </summary>
        protected void processConnectionParameterList()
        {
            // Parameters are processed in list order, and the combined support flags are derived
            // afterwards because the flags they depend on can arrive anywhere in the list. The
            // return value of ProcessConnectionParameter is not used, so unknown names are only
            // logged.
            List<KeyValuePair<String, String>> paramList = ReadConnectionParameterMsg();
            foreach (KeyValuePair<String, String> param in paramList)
            {
                String key = param.Key;
                String value = param.Value;
                logger.DebugFormat(T._("Connection Parameter: \"{0}\" - \"{1}\""), key, value);
                ProcessConnectionParameter(key, value);
            }
            // Video settings support needs availability plus standard or advanced permission. Auto
            // adjust, color calibration and cache clearing also need full rather than offset-only
            // settings, and calibration and cache clearing each need their own flag.
            rcCoreImpl.HandleVideoSettingsSupportChanged(
                  videoSettingsAvailable && (videoSettingsPermStandard || videoSettingsPermFull));
            rcCoreImpl.HandleVideoAutoAdjustSupportChanged(videoSettingsAvailable && !videoSettingsOffsetOnly);
            rcCoreImpl.HandleColorCalibrationSupportChanged(videoSettingsAvailable && !videoSettingsOffsetOnly && colorCalibration);
            rcCoreImpl.HandleVideoRefreshSupportChanged(videoRefreshAvailable);
            rcCoreImpl.HandleVideoSettingsClearCacheSupportChanged(videoSettingsAvailable && !videoSettingsOffsetOnly && videoSettingsClearCache);
            //We can't configure the single mouse mode hotkey until we have read the mouse sync hotkey connection parameter
            //and created a renderer instance
            if (!String.IsNullOrEmpty(mouseSyncKeyCode) && !String.IsNullOrEmpty(mouseSyncReadableCode))
            {
                try
                {
                    // A FormatException from the hotkey parse only disables single mouse mode,
                    // while other exceptions propagate.
                    renderer.SetSingleMouseModeHotkey(mouseSyncReadableCode, mouseSyncKeyCode);
                }
                catch (FormatException e)
                {
                    //ignore exception
                    logger.Warn(T._("Could not parse Mouse Sync hotkey, single mouse mode not possible"), e);
                }
            }
        }

        /**
         * Reads the current pixel format from the server.
         */
        protected void ProcessAckPixelFormat() 
        {
            // When the format is null the method throws, so currentRfbPixelFormat keeps its
            // previous value.
            var pf = ReadAckPixelFormatMsg();
            if (pf == null) 
            {
                throw new RcException(T._("Invalid Pixel Format received"));
            }
            currentRfbPixelFormat = pf;
        }
        
        /// <summary>
        /// The capabilities and the challenge are only stored here; nothing is written in response
        /// by these handlers.
        /// </summary>
        protected void ProcessAuthCaps()
        {
            authCaps = ReadAuthCaps();
        }

        protected void ProcessSessionChallenge()
        {
            authChallenge = ReadSessionChallenge();
        }

        protected void ProcessAuthSuccessful()
        {
            // The returned connection flags are discarded.
            ReadAuthSuccessfulMsg();
            logger.Info(T._("Successfully logged in."));
        }

        /// <summary>
        /// For example, 1366x768 is padded to 1376x768: 1366 / 16 is 85 with a remainder, so the
        /// width becomes (85 + 1) * 16. The unpadded size goes to the renderer and rcCoreImpl, and
        /// the padded size bounds the rectangles.
        /// </summary>
        protected void ProcessServerFBFormat()
        {
            int width;
            int height;            
            ReadServerFBFormat(out width, out height);
            int paddedWidth = width;
            int paddedHeight = height;
            // framebuffer size is always a multiple of 16
            if (paddedWidth % 16 != 0)
            {
                paddedWidth = ((paddedWidth / 16) + 1) * 16;
            }
            if (paddedHeight % 16 != 0)
            {
                paddedHeight = ((paddedHeight / 16) + 1) * 16;
            }
            logger.InfoFormat(T._("New resolution: {0} x {1}"), width, height);
            framebufferSize = new Size(width, height);
            framebufferSizePadded = new Size(paddedWidth, paddedHeight);
            renderer.ScreenResolutionChanged(framebufferSize, encoding.GetColorDepth());
            rcCoreImpl.HandleResolutionChanged(framebufferSize);            
            // ask for full frame buffer
            if (!inInitialHandshake)
            {
                SendFullFramebufferUpdateRequest();
            }
        }

        protected void ProcessServerRCMessage()
        {
            // RC messages are logged at debug level and passed on as text notifications.
            String message = ReadServerRCMessageMsg();
            logger.DebugFormat(T._("Got RC message: \"{0}\""), message);
            rcCoreImpl.HandleTextNotification(message);
        }

        /// <summary>
        /// The return value of the string overload is ignored, so unknown commands are only logged.
        /// </summary>
        protected void ProcessServerCommand()
        {
            String commandName;
            String commandValue;
            ReadServerCommand(out commandName, out commandValue);
            logger.DebugFormat(T._("Got Server command: \"{0}\" - \"{1}\""), commandName, commandValue);
            ProcessServerCommand(commandName, commandValue);
        }

        protected void ProcessPingRequest()
        {
            // A server ping is answered at once with the same serial; replies to this client's own
            // pings are read and discarded.
            uint serial = ReadPingRequest();
            WritePingReply(serial);
        }

        protected void ProcessPingReply()
        {
            ReadPingReply();
        }

        protected void ProcessBandwidthRequest()
        {
            // indicate bandwidth check getting started
            WriteBandwidthReplyMsg(1);
            // we're not actually testing the bandwidth ;-), just doing what is specified in the standard..
            ReadBandwidthRequestMsg();
            // indicate bandwidth check done
            WriteBandwidthReplyMsg(2);
            logger.Info(T._("Bandwidth measurement done."));
        }

        protected void ProcessMouseCapsResponse()
        {
            // Message 165 raises NotSupportedException, which ends the reader loop.
            throw new NotSupportedException();
        }

        protected void ProcessVmMountsResponse()
        {
            // These handlers read one message and forward its content to the matching rcCoreImpl
            // callback as they find it.
            VMMountRequestResponse mount = ReadVmMountsResponse();
            rcCoreImpl.HandleRemoteIsoMountFinished(mount);
        }

        protected void ProcessVmShareTable()
        {
            List<VMMountRequestResponse> sharedVMList = ReadVmShareList();
            rcCoreImpl.HandleRemoteIsoListChanged(sharedVMList);
        }

        protected void ProcessUsbProfileList()
        {
            UsbProfileList profiles = ReadUsbProfileList();
            rcCoreImpl.HandleUsbProfileListChanged(profiles);
        }

        protected void ProcessVirtualMediaConfig()
        {
            VMConfigInfo config = ReadVirtualMediaConfig();
            rcCoreImpl.HandleVirtualMediaConfigChanged(config);
        }

        protected void ProcessRawFramebufferData()
        {
            RawVideoSnapshot snapshot = ReadRawFramebufferDataMsg();
            // Both the raw snapshot data and the image built from it, with the logger passed in,
            // go to rcCoreImpl.
            rcCoreImpl.HandleRawVideoSnapshotReceived(snapshot.GetSnapshot(), snapshot.GetImage(logger));
        }
        
        protected void ProcessTerminalConfig()
        {
            TerminalBlockConfig config = ReadTerminalConfigMsg();
            rcCoreImpl.HandleTerminalBlockConfigChanged(config);
        }

        protected void ProcessTerminalInputSettings()
        {
            TerminalBlockInputSettings config = ReadTerminalInputSettingsMsg();
            rcCoreImpl.HandleTerminalBlockInputSettingsChanged(config);
        }

        /// <summary>
        /// True when the current rectangle is zlib-streamed or zlib-compressed; such rectangles
        /// skip the padding step in the decode methods.
        /// </summary>
        protected bool UpdateRectIsZlib()
        {
            return (UpdateRectIsZlibStreamed() || UpdateRectIsZlibCompress());
        }

        /// <summary>
        /// Reads a 32-bit size from the update stream; ProcessLrleEncoding uses it when the header
        /// carried no positive size.
        /// </summary>
        protected int ReadHardwareEncodingSize()
        {
            return sInFbUpd.ReadInt();
        }

        protected void ReadHardwareEncodingPadding()
        {
            //hardware encoding pads to 4 byte multiple in RFB 3.9 and up and to 8 byte multiple in 3.22 and up
            int padding;
            // The alignment is 8 when ICT is supported and 4 otherwise. Without chunks, a
            // 1001-byte rectangle at 8-byte alignment leaves 1001 % 8 = 1, so 7 bytes are skipped,
            // and a 1000-byte one skips none. With chunks, the bytes still available modulo the
            // alignment are skipped.
            int encodingAlignment = rcCoreImpl.IsEncodingIctSupported() ? 8 : 4;
            if (UpdateIsChunkWise())//padding is done explicitly with stuffing header
            {
                padding = sInFbUpd.GetAvailableBytes() % encodingAlignment;
            }
            else
            {
                if (framebufferUpdateRectSize % encodingAlignment == 0)
                {
                    return;//no padding needed
                }
                padding = encodingAlignment - (framebufferUpdateRectSize % encodingAlignment);
            }
            for (int i = 0; i < padding; i++)
            {
                sInFbUpd.ReadByte();//discard padding data
            }
        }

        /// <summary>
        /// Reads one rectangle header from sInFbUpd, picks the stream its payload is read from,
        /// checks it against the padded framebuffer and decodes it.
        /// </summary>
        protected void ProcessFramebufferUpdateRect()
        {
            Rectangle rect;
            /* read framebuffer update header */
            if (UpdateIsChunkWise())
            {
                ReadFramebufferUpdateChunkRect(out rect, out framebufferUpdateRectEncoding);
                sInFbUpdRect = sInFbUpd;
            }
            else
            {
                ReadFramebufferUpdateRect(out rect, out framebufferUpdateRectEncoding, out framebufferUpdateRectSize);
                // A rectangle gets its own inflated stream only when the whole update is not
                // already zlib. Its size is then replaced by the uncompressed size, which the
                // decoders and the padding step use.
                if (!UpdateIsZlib() && (UpdateRectIsZlibStreamed() || UpdateRectIsZlibCompress()))
                {
                    sInFbUpdRect = CreateRfbFbDataHandler(
                        inflater.GetUncompressedDataStream(sIn, this, UpdateRectIsZlibStreamed(), UpdateRectIsZlibCompress(), framebufferUpdateRectSize));
                    framebufferUpdateRectSize = inflater.GetUncompressedSize();
                }
                else
                {
                    sInFbUpdRect = sInFbUpd;
                }
            }

            //if rectangle is outside of screen bounds, throw exception
            if (rect.X + rect.Width > framebufferSizePadded.Width ||
                    rect.Y + rect.Height > framebufferSizePadded.Height)
            {
                // The check uses the padded size. With the width padded to 1376, x = 1360 and
                // width 16 end at 1376 and pass, while x = 1361 ends at 1377 and throws.
                throw new RcException(String.Format(T._("Framebuffer update rectangle too large: {0}x{1} at ({2},{3})"), rect.Width, rect.Height, rect.X, rect.Y));
            }
            /* read and handle framebuffer update rectangle pdu */
            ProcessFramebufferUpdateRectEncoding(rect);
        }

        /// <summary>
        /// Maps the wire encoding to a decoder: 11 and 128 are LRLE; 129 is ICT; 131, 132 and 133
        /// are ICT 4K at 4:2:0, 4:2:2 and 4:4:4; 130 is LBE; 134 and 137 are LBE 4K 4:2:0; 135 is
        /// 4:2:2; 136 is 4:4:4. Decoders can change actualRect through ref, and the renderer
        /// receives both the header rectangle and actualRect.
        /// </summary>
        protected void ProcessFramebufferUpdateRectEncoding(Rectangle rect)
        {
            int[] pixels;
            Rectangle actualRect = rect;
            switch (GetUpdateRectEncoding())
            {
                case 11:
                case 128:
                    pixels = ProcessLrleEncoding(ref actualRect);
                    break;
                case 129:
                    pixels = ProcessIctEncoding(ref actualRect, Encoding.ICT);
                    break;
                case 131:
                    pixels = ProcessIctEncoding(ref actualRect, Encoding.ICT4K420);
                    break;
                case 132:
                    pixels = ProcessIctEncoding(ref actualRect, Encoding.ICT4K422);
                    break;
                case 133:
                    pixels = ProcessIctEncoding(ref actualRect, Encoding.ICT4K444);
                    break;
                case 130:
                    pixels = ProcessLbeEncoding(ref actualRect, Encoding.LBE);
                    break;
                case 134:
                case 137:
                    pixels = ProcessLbeEncoding(ref actualRect, Encoding.LBE4K420);
                    break;
                case 135:
                    pixels = ProcessLbeEncoding(ref actualRect, Encoding.LBE4K422);
                    break;
                case 136:
                    pixels = ProcessLbeEncoding(ref actualRect, Encoding.LBE4K444);
                    break;                                        
                default:
                    throw new RcException(String.Format(T._("Unknown rectangle encoding {0} found"), "0x" + framebufferUpdateRectEncoding.ToString("X")));
            }
            // pixels is null when the ICT path decoded straight into renderer memory, and that
            // null is passed to the renderer and rcCoreImpl as well.
            renderer.DrawRemoteConsoleData(rect, actualRect, pixels);
            rcCoreImpl.HandleVideoUpdate(rect, pixels);
            // A per-rectangle inflated stream is closed here, while the shared update stream stays
            // open for the next rectangle.
            if (!Object.ReferenceEquals(sInFbUpdRect, sInFbUpd))
            {
                sInFbUpdRect.Close();
                sInFbUpdRect = null;
            }
        }

        /// <summary>
        /// Returns the cached decoder for the encoding and creates it on first use. A new decoder
        /// always receives the current contrast and postprocessing values; a cached one receives
        /// them only when they differ from the values last applied.
        /// </summary>
        private ImageDecoder GetImageDecoder(Encoding enc)
        {
            ImageDecoder decoder;
            bool recreation = false;
            if (imageDecoders.ContainsKey(enc))
            {
                decoder = imageDecoders[enc];
            }
            else
            {
                switch (enc)
                {
                    case Encoding.LRLE:
                        decoder = new ImageDecoderLrle(logger, this);
                        break;
                    case Encoding.ICT:
                        decoder = ImageDecoderIct.GetDecoder(logger, this);
                        break;
                    case Encoding.ICT4K420:
                        decoder = ImageDecoderIct.GetDecoder4k420(logger, this);
                        break;
                    case Encoding.ICT4K422:
                        decoder = ImageDecoderIct.GetDecoder4k422(logger, this);
                        break;
                    case Encoding.ICT4K444:
                        decoder = ImageDecoderIct.GetDecoder4k444(logger, this);
                        break;
                    case Encoding.LBE:
                        decoder = ImageDecoderLbe.GetDecoder(logger, this);
                        break;
                    case Encoding.LBE4K420:
                        decoder = ImageDecoderLbe.GetDecoder4k420(logger, this);
                        break;
                    case Encoding.LBE4K422:
                        decoder = ImageDecoderLbe.GetDecoder4k422(logger, this);
                        break;
                    case Encoding.LBE4K444:
                        decoder = ImageDecoderLbe.GetDecoder4k444(logger, this);
                        break;
                    default:
                        throw new RcException("Unknown Encoding");
                }
                //reset smoothing for hardware encodings
                if (enc != Encoding.LRLE)
                {
                    // Creating any hardware decoder switches renderer smoothing off, while
                    // creating the LRLE decoder leaves it as it is.
                    renderer.Smoothing = RcCoreConstants.Smoothing.NONE;
                }   
                imageDecoders[enc] = decoder;
                recreation = true;
            }
            lock (this)
            {
                if (recreation || lastContrastEnhancement != contrastEnhancement)
                {
                    decoder.ContrastEnhance = contrastEnhancement;
                    if (renderer is RemoteConsoleRendererGraphical)
                    {
                        ((RemoteConsoleRendererGraphical) renderer).ContrastEnhancement = contrastEnhancement;
                    }
                    lastContrastEnhancement = contrastEnhancement;
                }
                if (recreation || lastClientPostprocessingEnabled != clientPostprocessingEnabled)
                {
                    decoder.ClientPostprocessingEnabled = clientPostprocessingEnabled;
                    lastClientPostprocessingEnabled = clientPostprocessingEnabled;
                }
            }
            return decoder;
        }

        private int[] ProcessLrleEncoding(ref Rectangle rect)
        {
            // A positive size from the rectangle header is kept. Otherwise, outside chunk-wise
            // mode, the size is read from the stream before decoding.
            if (!UpdateIsChunkWise() && framebufferUpdateRectSize <= 0)
            {
                framebufferUpdateRectSize = ReadHardwareEncodingSize();
            }
            // LRLE always decodes to ARGB and returns a pixel array.
            renderer.ColorSpace = RendererColorSpace.ARGB32;
            int[] pixels = GetImageDecoder(Encoding.LRLE).DecodeImage(
                sInFbUpdRect, GetUpdateRectEncoding(), GetUpdateRectSubencoding(), ref rect, framebufferSize, framebufferSizePadded, currentRfbPixelFormat);
            if (!UpdateRectIsZlib())
            {
                ReadHardwareEncodingPadding();
            }
            return pixels;
        }

        private int[] ProcessIctEncoding(ref Rectangle rect, Encoding enc)
        {
            // Plain ICT reports UNSPECIFIED subsampling and the 4K variants report their own. A
            // notification is sent only on a change, so two ICT4K420 rectangles in a row notify
            // once.
            RcCoreConstants.ColorSubsampling subsampling = RcCoreConstants.ColorSubsampling.UNSPECIFIED;
            switch(enc)
            {
                case Encoding.ICT4K420:
                    subsampling = RcCoreConstants.ColorSubsampling.SUB_420;
                    break;
                case Encoding.ICT4K422:
                    subsampling = RcCoreConstants.ColorSubsampling.SUB_422;
                    break;
                case Encoding.ICT4K444:
                    subsampling = RcCoreConstants.ColorSubsampling.SUB_444;
                    break;
            }
            if(subsampling != actualSubsampling)
            {
                actualSubsampling = subsampling;
                rcCoreImpl.HandleEncodingActualColorSubsamplingChanged(subsampling);
            }

            // The 4:2:2 and 4:4:4 variants use their own YCbCr color spaces, while plain ICT and
            // ICT4K420 use YCbCr 4:2:0.
            RendererColorSpace colorSpace;
            if (enc == Encoding.ICT4K422)
            {
                colorSpace = RendererColorSpace.YCBCR422;
            }
            else if (enc == Encoding.ICT4K444)
            {
                colorSpace = RendererColorSpace.YCBCR444;
            }
            else
            {
                colorSpace = RendererColorSpace.YCBCR420;                
            }

            ImageDecoder imageDecoder = GetImageDecoder(enc);
            int[] pixels = null;
            // Output paths in order of preference: planar YCbCr into the renderer's Y, Cb and Cr
            // buffers, then ARGB into the renderer's image memory, then a returned pixel array.
            // Only the last path returns pixels.
            if (renderer.IsColorSpaceSupported(colorSpace) && imageDecoder.SupportsDecodingToYCbCr()) 
            {
                renderer.ColorSpace = colorSpace;
                imageDecoder.DecodeImage(renderer.FramebufferYDirectByteBuffer, renderer.FramebufferCbDirectByteBuffer, renderer.FramebufferCrDirectByteBuffer,
                      sInFbUpdRect, GetUpdateRectEncoding(), GetUpdateRectSubencoding(), ref rect, framebufferSize, framebufferSizePadded, currentRfbPixelFormat);
            } 
            else if (imageDecoder.SupportsDecodingIntoImageBuffer() && renderer.FramebufferImageMemory != null) 
            {
                renderer.ColorSpace = RendererColorSpace.ARGB32;
                imageDecoder.DecodeImage(renderer.FramebufferImageMemory,
                      sInFbUpdRect, GetUpdateRectEncoding(), GetUpdateRectSubencoding(), ref rect, framebufferSize, framebufferSizePadded, currentRfbPixelFormat);
            } 
            else 
            {
                renderer.ColorSpace = RendererColorSpace.ARGB32;
                pixels = imageDecoder.DecodeImage(
                       sInFbUpdRect, GetUpdateRectEncoding(), GetUpdateRectSubencoding(), ref rect, framebufferSize, framebufferSizePadded, currentRfbPixelFormat);
            }
            // Padding bytes after the payload are read only for rectangles that are not zlib.
            if (!UpdateRectIsZlib()) 
            {
                ReadHardwareEncodingPadding();
            }
            return pixels;
        }

        private int[] ProcessLbeEncoding(ref Rectangle rect, Encoding enc)
        {
            // LBE tracks subsampling the same way as ICT, but it always decodes to an ARGB pixel
            // array.
            RcCoreConstants.ColorSubsampling subsampling = RcCoreConstants.ColorSubsampling.UNSPECIFIED;
            switch (enc)
            {
                case Encoding.LBE4K420:
                    subsampling = RcCoreConstants.ColorSubsampling.SUB_420;
                    break;
                case Encoding.LBE4K422:
                    subsampling = RcCoreConstants.ColorSubsampling.SUB_422;
                    break;
                case Encoding.LBE4K444:
                    subsampling = RcCoreConstants.ColorSubsampling.SUB_444;
                    break;
            }
            if (subsampling != actualSubsampling)
            {
                actualSubsampling = subsampling;
                rcCoreImpl.HandleEncodingActualColorSubsamplingChanged(subsampling);
            }

            renderer.ColorSpace = RendererColorSpace.ARGB32;
            int[] pixels = GetImageDecoder(enc).DecodeImage(
                sInFbUpdRect, GetUpdateRectEncoding(), GetUpdateRectSubencoding(), ref rect, framebufferSize, framebufferSizePadded, currentRfbPixelFormat);
            if (!UpdateRectIsZlib())
            {
                ReadHardwareEncodingPadding();
            }
            return pixels;
        }

        #endregion

        #region Message read methods
        /// <summary>
        /// Reads the server ID message from the server.
        /// </summary>
        /// <returns>The UInt32 server ID parsed from the message.</returns>
        protected UInt32 ReadServerId()
        {
            // The read helpers follow one pattern: EnsureMessage, read the reused message from
            // sIn, then return its fields. Callers get values from the same object every time, so
            // they use them before the next read of that type.
            EnsureMessage(serverInitMsg);
            serverInitMsg.Read(sIn, true);
            return serverInitMsg.ServerId;
        }

        /// <summary>
        /// Reads the authentication capabilities message from the server.
        /// </summary>
        /// <returns>The new authentication capabilities taken from the server message.</returns>
        protected UInt32 ReadAuthCaps()
        {
            EnsureMessage(authCapsMsg);
            authCapsMsg.Read(sIn, true);
            return authCapsMsg.Capabilities;
        }

        /// <summary>
        /// Reads the session challenge message from the server.
        /// </summary>
        /// <returns>The challenge taken from the server message.</returns>
        protected byte[] ReadSessionChallenge()
        {
            EnsureMessage(challengeMsg);
            challengeMsg.Read(sIn, true);
            return challengeMsg.Challenge;
        }

        /// <summary>
        /// Reads the authentication successful message from the server.
        /// </summary>
        /// <returns>The connection flags taken from the server message.</returns>
        protected UInt32 ReadAuthSuccessfulMsg()
        {
            EnsureMessage(authSuccessfulMsg);
            authSuccessfulMsg.Read(sIn, true);
            return authSuccessfulMsg.ConnectionFlags;
        }

        protected NotificationEvent ReadUserNotificationMsg()
        {
            EnsureMessage(notificationMsg);
            notificationMsg.Read(sIn, true);
            return notificationMsg.Event;
        }

        protected String ReadUtf8StringMsg()
        {
            EnsureMessage(utf8StringMsgIn);
            utf8StringMsgIn.Read(sIn, true);
            return utf8StringMsgIn.Text;
        }

        protected List<KeyValuePair<String, String>> ReadConnectionParameterMsg()
        {
            EnsureMessage(connectionParameterMsg);
            connectionParameterMsg.Read(sIn, true);
            return connectionParameterMsg.Parameters;
        }

        protected String ReadServerRCMessageMsg()
        {
            EnsureMessage(serverRCMessageMsg);
            serverRCMessageMsg.Read(sIn, true);
            return serverRCMessageMsg.Message;
        }

        protected void ReadOSDStateMsg(out String osdText, out int osdTimeout, out bool osdBlank)
        {
            EnsureMessage(osdStateMsg);
            osdStateMsg.Read(sIn, true);
            osdText = osdStateMsg.Message;
            osdTimeout = osdStateMsg.Timeout;
            osdBlank = osdStateMsg.Blanking;
        }

        protected String ReadKeyboardLayout()
        {
            EnsureMessage(keyboardLayoutMsg);
            keyboardLayoutMsg.Read(sIn, true);
            return keyboardLayoutMsg.Layout;
        }

        protected void ReadServerFBFormat(out int framebufferWidth, out int framebufferHeight)
        {
            EnsureMessage(serverFbFormatMsg);
            serverFbFormatMsg.Read(sIn, true);
            framebufferWidth = serverFbFormatMsg.FrameBufferWidth;
            framebufferHeight = serverFbFormatMsg.FrameBufferHeight;
        }

        protected void ReadServerCommand(out String commandName, out String commandValue)
        {
            EnsureMessage(serverCommandMsg);
            serverCommandMsg.Read(sIn, true);
            commandName = serverCommandMsg.Name;
            commandValue = serverCommandMsg.Value;
        }

        protected UInt32 ReadPingRequest()
        {
            EnsureMessage(pingRequestMsgIn);
            pingRequestMsgIn.Read(sIn, true);
            return pingRequestMsgIn.Serial;
        }

        protected UInt32 ReadPingReply()
        {
            EnsureMessage(pingReplyMsgIn);
            pingReplyMsgIn.Read(sIn, true);
            return pingReplyMsgIn.Serial;
        }

        protected RfbPixelFormat ReadAckPixelFormatMsg()
        {
            EnsureMessage(ackPixelFormatMsg);
            ackPixelFormatMsg.Read(sIn, true);
            return ackPixelFormatMsg.PixelFormat;
        }

        protected void ReadBandwidthRequestMsg()
        {
            EnsureMessage(bandwidthRequestMsg);
            bandwidthRequestMsg.Read(sIn, true);
        }

        /// <summary>
        /// The update header is read from sIn, but the rectangle headers below come from sInFbUpd,
        /// so they can only be read after ProcessFramebufferUpdate has created that stream.
        /// </summary>
        protected void ReadFramebufferUpdate(out int noRects, out int size, out UInt32 flags)
        {
            EnsureMessage(framebufferUpdateMsg);
            framebufferUpdateMsg.Read(sIn, true);
            noRects = framebufferUpdateMsg.NoUpdateRects;
            size = framebufferUpdateMsg.Size;
            flags = framebufferUpdateMsg.Flags;
        }

        protected void ReadFramebufferUpdateRect(out Rectangle rect, out UInt32 encoding, out int size)
        {
            EnsureMessage(framebufferUpdateRectMsg);
            framebufferUpdateRectMsg.Read(sInFbUpd);
            rect = framebufferUpdateRectMsg.Rect;
            encoding = framebufferUpdateRectMsg.Encoding;
            size = framebufferUpdateRectMsg.Size;
        }

        protected void ReadFramebufferUpdateChunkRect(out Rectangle rect, out UInt32 encoding)
        {
            // Unlike the other read helpers, this one reads without calling EnsureMessage first.
            framebufferUpdateChunkRectMsg.Read(sInFbUpd);
            rect = framebufferUpdateChunkRectMsg.Rect;
            encoding = framebufferUpdateChunkRectMsg.Encoding;
        }

        /// <summary>
        /// The video quality message has no reader in this client: its length is unknown, so the
        /// stream can't go on after it.
        /// </summary>
        protected void ReadVideoQualityMsg()
        {
            throw new RcException(T._("Protocol Error: video quality message not supported"));
        }

        protected VideoSettings ReadVideoSettingsMsg()
        {
            EnsureMessage(videoSettingsS2CMsg);
            // The last two arguments depend on ICT support: 4 and 127 with it, 7 and 255 without.
            videoSettingsS2CMsg.Configure(
                  videoSettingsOffsetOnly, videoSettingsPermStandard, videoSettingsPermFull, 
                  rcCoreImpl.IsEncodingIctSupported() ? 4 : 7, rcCoreImpl.IsEncodingIctSupported() ? 127 : 255);
            videoSettingsS2CMsg.Read(sIn, true);
            return videoSettingsS2CMsg.Settings;
        }

        protected KvmPortList ReadPortListMsg()
        {
            EnsureMessage(portListMsg);
            portListMsg.Read(sIn, true);
            return portListMsg.PortList;
        }

        protected KvmPortList ReadPortListExtMsg()
        {
            EnsureMessage(portListExtMsg);
            portListExtMsg.Read(sIn, true);
            return portListExtMsg.PortList;
        }

        protected List<VMMountRequestResponse> ReadVmShareList()
        {
            EnsureMessage(vmShareTableMsg);
            vmShareTableMsg.Read(sIn, true);
            return vmShareTableMsg.VmShareList;
        }

        protected VMMountRequestResponse ReadVmMountsResponse()
        {
            EnsureMessage(vmMountsRspMsg);
            vmMountsRspMsg.Read(sIn, true);
            return vmMountsRspMsg.Response;
        }

        protected UsbProfileList ReadUsbProfileList()
        {
            EnsureMessage(usbProfListMsg);
            usbProfListMsg.Read(sIn, true);
            // A negative Validate result throws an RcException carrying the list's own error text;
            // otherwise the list is returned.
            int result = usbProfListMsg.ProfileList.Validate();
            if (result < 0)
            {
                throw new RcException(usbProfListMsg.ProfileList.ErrorMsg);
            }
            return usbProfListMsg.ProfileList;
        }

        protected VMConfigInfo ReadVirtualMediaConfig()
        {
            EnsureMessage(vmConfigMsg);
            vmConfigMsg.Read(sIn, true);
            return vmConfigMsg.VmConfig;
        }

        protected RawVideoSnapshot ReadRawFramebufferDataMsg()
        {
            EnsureMessage(rawFramebufferDataMsg);
            // IsEhive is set from ICT 4K support before Read. After the read, the snapshot
            // receives the current postprocessing and contrast values, the same values the
            // decoders use.
            rawFramebufferDataMsg.IsEhive = rcCoreImpl.IsEncodingIct4KSupported();
            rawFramebufferDataMsg.Read(sIn, true);
            rawFramebufferDataMsg.Snapshot.ClientPostprocessingEnabled = clientPostprocessingEnabled;
            rawFramebufferDataMsg.Snapshot.ContrastEnhance = contrastEnhancement;
            return rawFramebufferDataMsg.Snapshot;
        }
        
        protected TerminalBlockConfig ReadTerminalConfigMsg()
        {
            EnsureMessage(terminalConfigMsg);
            terminalConfigMsg.Read(sIn, true);
            return terminalConfigMsg.TerminalBlockConfig;
        }

        protected TerminalBlockInputSettings ReadTerminalInputSettingsMsg()
        {
            EnsureMessage(terminalInputSettingsMsg);
            terminalInputSettingsMsg.Read(sIn, true);
            return terminalInputSettingsMsg.TerminalBlockInputSettings;
        }

        #endregion        

        #region Client message write methods

        public void WriteLogin(String userName, UInt32 authMethod, UInt32 flags)
        {
            // Every write helper locks writeMtx, fills the reused message and writes it to sOut.
            // The lock keeps the ping timer, the throttle timer, input handlers and other callers
            // from interleaving their bytes or changing the shared message object during a write.
            lock (writeMtx)
            {
                EnsureMessage(loginMsg);
                loginMsg.UserName = userName;
                loginMsg.AuthMethod = authMethod;
                loginMsg.Flags = flags;
                loginMsg.Write(sOut);
            }
        }
	
        public void WriteChallengeResponse(String response)
        {
            lock (writeMtx)
            {
                EnsureMessage(challengeResponseMsg);
                challengeResponseMsg.Response = response;
                challengeResponseMsg.Write(sOut);
            }
        }

        protected void WriteClientInitMsg()
        {
            lock (writeMtx)
            {
                EnsureMessage(clientInitMsg);
                // The properties set by SetClientSessionInitProps go out here, and they are null
                // if that method was never called.
                clientInitMsg.ClientSessionInitProps = clientSessionInitProps;

                clientInitMsg.Write(sOut);
            }
        }
	
        protected void WriteAssociatedTagMsg(String associatedTag)
        {
            lock (writeMtx)
            {
                EnsureMessage(associatedTagMsg);
                associatedTagMsg.AssociatedTag = associatedTag;
                associatedTagMsg.Write(sOut);
            }
        }

        protected void WriteKvmSwitchEventMsg(string portId)
        {
            lock (writeMtx)
            {
                EnsureMessage(kvmSwitchMsg);
                kvmSwitchMsg.PortId = portId;
                kvmSwitchMsg.Write(sOut);
            }
        }

        protected void WriteUtf8StringMsg(String msg)
        {
            lock (writeMtx)
            {
                EnsureMessage(utf8StringMsgOut);
                utf8StringMsgOut.Text = msg;
                utf8StringMsgOut.Write(sOut);
            }
        }

        protected void WritePingRequest(uint serial)
        {
            lock (writeMtx)
            {
                EnsureMessage(pingRequestMsgOut);
                pingRequestMsgOut.Serial = serial;
                pingRequestMsgOut.Write(sOut);
            }
        }

        protected void WritePingReply(uint serial)
        {
            lock (writeMtx)
            {
                EnsureMessage(pingReplyMsgOut);
                pingReplyMsgOut.Serial = serial;
                pingReplyMsgOut.Write(sOut);
            }
        }

        protected void WriteBandwidthReplyMsg(int stage)
        {
            lock (writeMtx)
            {
                EnsureMessage(bandwidthReplyMsg);
                bandwidthReplyMsg.Stage = stage;
                bandwidthReplyMsg.Write(sOut);
            }
        }

        protected void WriteSetEncodingsMsg(UInt32[] encodings)
        {
            lock (writeMtx)
            {
                EnsureMessage(setEncodingMsg);
                setEncodingMsg.Encodings = encodings;
                setEncodingMsg.Write(sOut);
            }
        }

        protected void WriteSetPixelFormatMsg(RfbPixelFormat pixelFormat)
        {
            lock (writeMtx)
            {
                EnsureMessage(setPixelFormatMsg);
                setPixelFormatMsg.PixelFormat = pixelFormat;
                setPixelFormatMsg.Write(sOut);
            }
        }

        /// <summary>
        /// The rectangle and incremental flag are set on the shared request object inside the lock,
        /// so the throttle timer and the reader thread cannot mix their values.
        /// </summary>
        protected void WriteFramebufferUpdateRequest(int x, int y, int w, int h, bool incremental)
        {
            lock (writeMtx)
            {
                EnsureMessage(framebufferUpdateRequestMsg);
                framebufferUpdateRequestMsg.SetRect(x, y, w, h);
                framebufferUpdateRequestMsg.Incremental = incremental;
                framebufferUpdateRequestMsg.Write(sOut);
            }
        }

        protected void WritePointerEvent(bool relative, int x, int y, int z, UInt32 pointerMask)
        {
            lock (writeMtx)
            {
                EnsureMessage(pointerEventMsg);
                pointerEventMsg.SetPointer(x, y, z, pointerMask);
                // Relative is set after SetPointer on the same object, and both happen under the
                // lock before Write.
                pointerEventMsg.Relative = relative;
                pointerEventMsg.Write(sOut);
            }
        }

        protected void WriteHiResPointerEvent(double x, double y, int z, UInt32 pointerMask)
        {
            lock (writeMtx)
            {
                EnsureMessage(hiResPointerEventMsg);
                hiResPointerEventMsg.SetPointer(x, y, z, pointerMask);
                hiResPointerEventMsg.Write(sOut);
            }
        }

        protected void WriteMouseSyncEvent(UInt32 type)
        {
            lock (writeMtx)
            {
                EnsureMessage(mouseSyncMsg);
                mouseSyncMsg.Type = type;
                mouseSyncMsg.Write(sOut);
            }
        }
        
        protected void WriteKeyboardEvent(uint keyCode, bool released)
        {
            lock (writeMtx)
            {
                EnsureMessage(keyMsg);
                keyMsg.KeyCode = keyCode;
                keyMsg.Released = released;
                keyMsg.Write(sOut);
            }
        }
        
        protected void WriteUserPropChangeEvent(String key, String value)
        {
            lock (writeMtx)
            {
                EnsureMessage(userPropChangeMsg);
                userPropChangeMsg.Key = key;
                userPropChangeMsg.Value = value;
                userPropChangeMsg.Write(sOut);
            }
        }

        public void WriteVideoSettingsRequest(UInt32 request)
        {
            lock (writeMtx)
            {
                EnsureMessage(videoSettingsRequestMsg);
                videoSettingsRequestMsg.Request = request;
                videoSettingsRequestMsg.Write(sOut);
            }
        }

        public void WriteVideoSettingsEvent(UInt32 type, int value)
        {
            lock (writeMtx)
            {
                EnsureMessage(videoSettingsC2SMsg);
                videoSettingsC2SMsg.Type = type;
                videoSettingsC2SMsg.Value = value;
                videoSettingsC2SMsg.Write(sOut);
            }
        }
        
        protected void WriteVideoRefreshMsg()
        {
            lock (writeMtx)
            {
                EnsureMessage(videoRefreshRequestMsg);
                // The refresh request has no fields to fill before it is written.
                videoRefreshRequestMsg.Write(sOut);
            }
        }

        protected void WriteVmMountsRequest(VMMountRequestResponse request)
        {
            lock (writeMtx)
            {
                EnsureMessage(vmMountsReqMsg);
                vmMountsReqMsg.Request = request;
                vmMountsReqMsg.Write(sOut);
            }
        }

        protected void WriteSetConnectionParameterMsg(String key, String value)
        {
            lock (writeMtx)
            {
                EnsureMessage(setConnParamMsg);
                setConnParamMsg.Key = key;
                setConnParamMsg.Value = value;
                setConnParamMsg.Write(sOut);
            }
        }

        protected void WriteUsbProfileSelect(int profileId)
        {
            lock (writeMtx)
            {
                EnsureMessage(usbProfSelectMsg);
                usbProfSelectMsg.ProfileId = profileId;
                usbProfSelectMsg.Write(sOut);
            }
        }
        
        protected void WritePowerSwitchMsg(byte operation)
        {
            lock (writeMtx)
            {
                EnsureMessage(powerSwitchMsg);
                powerSwitchMsg.Operation = operation;
                powerSwitchMsg.Write(sOut);
            }
        }

        protected void WriteRawFramebufferDataRequestMsg(byte format)
        {
            lock (writeMtx)
            {
                EnsureMessage(rawFramebufferDataRequestMsg);
                rawFramebufferDataRequestMsg.Format = format;
                rawFramebufferDataRequestMsg.Write(sOut);
            }
        }
        
        protected void WritePortListRequestMsg()
        {
            lock (writeMtx)
            {
                EnsureMessage(portListRequestMsg);
                portListRequestMsg.Write(sOut);
            }
        }
        
        protected void WriteTerminalControlRequestMsg(TerminalBlockConfig config)
        {
            lock (writeMtx)
            {
                EnsureMessage(terminalControlRequestMsg);
                terminalControlRequestMsg.TerminalBlockConfig = config;
                terminalControlRequestMsg.Write(sOut);
            }
        }

        #endregion
    }
}

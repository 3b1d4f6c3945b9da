/*
 * Holds the numeric and string codes of a remote framebuffer protocol dialect. These cover message
 * type bytes for each direction, bit flags for init, authentication, quit reasons and framebuffer
 * updates, and encoding numbers with helpers that pack parameters into the upper bits of a 32-bit
 * encoding word. They also cover the option values for sub-encodings, video settings, ports,
 * virtual media, power and terminal control. Apart from five static shift helpers, every member is
 * a constant, so there is no state and no call order to respect. RFBServerNumbers, RfbMessageType
 * and RcRfbConstants.RfbSubType re-export chosen codes under other names, so each wire value is
 * still defined in one place.
 */
using System;

namespace Com.Jalsarix.RcCore.Impl.Rfb
{
    /// <summary>
    /// Has no instance members; every value is reached through the type name, and being const each
    /// value is compiled into the code that uses it, so changing one here needs a rebuild of its
    /// users.
    /// </summary>
    class RfbConstants
    {
	/* Protocol Versions */
	internal const String rfbProtocolInitString = "e-RIC AUTH=";
	//Minor version number "xx" is replaced by a real minor version number.
	internal const String rfbProtocolVersionFormat = "e-RIC RFB xx.xx\n";

	/* Server Messages */
	internal const byte rfbFramebufferUpdate = 0;
	/// <summary>
	/// The server-to-client and client-to-server codes are numbered separately and reuse values.
	/// For example, 0 is FramebufferUpdate from the server but SetPixelFormat from the client, so a
	/// type byte can only be decoded once its direction is known.
	/// </summary>
	internal const byte rfbSetColourMapEntries = 1;
	internal const byte rfbBell = 2;
	internal const byte rfbUserNotification = 3;
	internal const byte rfbPortList = 4;
	internal const byte rfbServerInit = 5;
	internal const byte rfbUtf8String = 7;
	internal const byte rfbVideoSettingsS2CEvent = 8;
	internal const byte rfbKeyboardLayoutEvent = 9;
	internal const byte rfbOSDState = 16;
	internal const byte rfbVideoQualityS2CEvent = 17;
	internal const byte rfbConnectionParameterList = 18;
	internal const byte rfbAckPixelFormat = 19;
	internal const byte rfbAuthCaps = 32;
	internal const byte rfbSessionChallenge = 33;
	internal const byte rfbAuthSuccessful = 34;
	/// <summary>
	/// Codes from 128 up still fit the byte type; the highest server code here is 174.
	/// </summary>
	internal const byte rfbServerFBFormat = 128;
	internal const byte rfbServerRCMessage = 131;
	internal const byte rfbServerCommand = 132;
	internal const byte rfbSasEvent = 133;
	internal const byte rfbSasError = 134;
	internal const byte rfbSpTimestamp = 136;
	internal const byte rfbPingRequestEvent = 148;
	internal const byte rfbPingReply = 149;
	internal const byte rfbBandwidthRequestEvent = 150;
	internal const byte rfbRCModeReply = 161;
	internal const byte rfbSpSessionInfo = 162;
	internal const byte rfbSpCommand = 163;
	internal const byte rfbSpSetSessionTimes = 164;
	internal const byte rfbMouseCapsResponse = 165;
	internal const byte rfbVMMountsResponse = 166;
	internal const byte rfbVMShareTable = 167;
	internal const byte rfbVirtualMediaConfig = 168;
	internal const byte rfbUsbProfileList = 170;
	internal const byte rfbRawFramebufferData = 171;
	internal const byte rfbPortListExt = 172;
	internal const byte rfbTerminalConfig = 173;
	internal const byte rfbTerminalInputSettings = 174;

	/* Client Messages */
	internal const byte rfbSetPixelFormat = 0;
	internal const byte rfbFixColourMapEntries = 1;
	internal const byte rfbSetEncodings = 2;
	internal const byte rfbFramebufferUpdateRequest = 3;
	internal const byte rfbKeyEvent = 4;
	internal const byte rfbPointerEvent = 5;
	internal const byte rfbScancodeEvent = 6;
	internal const byte rfbClientInit = 7;
	internal const byte rfbAssociatedTag = 8;
	internal const byte rfbHiResPointerEvent = 9;
	internal const byte rfbLogin = 32;
	internal const byte rfbChallengeResponse = 33;
	internal const byte rfbMouseStateEvent = 133;
	internal const byte rfbMouseSyncEvent = 134;
	internal const byte rfbUserPropChange = 135;
	internal const byte rfbCursorChangeEvent = 136;
	internal const byte rfbKVMSwitchEvent = 137;
	internal const byte rfbVideoSettingsC2SEvent = 144;
	internal const byte rfbVideoSettingsReqEvent = 145;
	internal const byte rfbVideoRefreshRequest = 146;
	internal const byte rfbPointerRelativeEvent = 147;
	internal const byte rfbBandwidthReply = 151;
	internal const byte rfbVideoQualityC2SEvent = 152;
	internal const byte rfbVideoQualityReqEvent = 153;
	internal const byte rfbGlobalPropChange = 154;
	internal const byte rfbSetConnectionParameter = 155;
	internal const byte rfbPowerSwitch = 156;
	internal const byte rfbRawFramebufferDataRequest = 157;
	internal const byte rfbRCModeRequest = 160;
	/// <summary>
	/// 161 and 162 repeat the server's RCModeReply and SpSessionInfo values. MouseCaps (165) and
	/// VMMounts (166) use the same number for the request in one direction and the response in the
	/// other.
	/// </summary>
	internal const byte rfbSpSetCimId = 161;
	internal const byte rfbSpSetSession = 162;
	internal const byte rfbMouseCapsRequest = 165;
	internal const byte rfbVMMountsRequest = 166;
	internal const byte rfbUsbProfileSelect = 169;
	internal const byte rfbPortListRequest = 170;
	internal const byte rfbTerminalControlRequest = 171;

	/* Message "Structure" Flags */
	internal const int rfbInitMsgFlagsNone					= 0x00;
	/// <summary>
	/// Each init flag is its own bit, so several can be ORed into one field and tested with &amp;;
	/// for example, Scan | AssociatedTag = 0x06, and None (0) means no bit is set.
	/// </summary>
	internal const int rfbInitMsgFlagsDoInitialSwitch		= 0x01;
	internal const int rfbInitMsgFlagsScan					= 0x02;
	internal const int rfbInitMsgFlagsAssociatedTag			= 0x04;
	internal const int rfbInitMsgFlagsExtendedPortList		= 0x08;
	internal const int rfbInitMsgFlagsNoneTopLeft			= 0x10;

	/// <summary>
	/// The authentication methods are distinct bits, so a capability set fits one mask; for
	/// example, Plain | MD5 = 0x06.
	/// </summary>
	internal const int rfbAuthHttpSessionID					= 0x01;
	internal const int rfbAuthPlain							= 0x02;
	internal const int rfbAuthMD5							= 0x04;
	internal const int rfbAuthNoAuth						= 0x08;
	internal const int rfbAuthRDMsession					= 0x10;

	/// <summary>
	/// Unlike the flag groups, quit reasons are plain codes rather than bits. 0x03 is its own
	/// reason and not NoPerm | ExclAccess, and the values jump from 0x08 to 0x10, so compare them
	/// with == rather than &amp;.
	/// </summary>
	internal const int rfbQuitNoPerm							= 0x01;
	internal const int rfbQuitExclAccess						= 0x02;
	internal const int rfbQuitRejected							= 0x03;
	internal const int rfbQuitNoSrvPasswd						= 0x04;
	internal const int rfbQuitLoopback							= 0x05;
	internal const int rfbQuitAuthFailed						= 0x06;
	internal const int rfbQuitKVMPortDenied						= 0x07;
	internal const int rfbQuitTooManyClients					= 0x08;
	internal const int rfbQuitUnexpected						= 0x10;
	internal const int rfbQuitBadProtoVersion					= 0x11;
	internal const int rfbQuitProtoError						= 0x12;
	internal const int rfbQuitInternalError						= 0x13;
	internal const int rfbQuitWrongReplayParameter				= 0x14;
	internal const int rfbQuitNoForcedSSLConn					= 0x15;

	internal const int rfbBandwidthTickStage1					= 0x01;
	internal const int rfbBandwidthTickStage2					= 0x02;

	/// <summary>
	/// The update flags are bits; for example, Timestamp | ZLIB = 0x05.
	/// </summary>
	internal const int rfbFramebufferUpdateFlagTimestamp		= 0x01;
	internal const int rfbFramebufferUpdateFlagFullFrame		= 0x02;
	internal const int rfbFramebufferUpdateFlagZLIB				= 0x04;
	internal const int rfbFramebufferUpdateFlagChunkWise		= 0x08;

	internal const int rfbFramebufferUpdateChunkFlagLast		= 0x01;

	/* Encodings */

	internal const uint rfbEncodingRaw                          = 0;
	/// <summary>
	/// An encoding number occupies the low byte of the encoding word, and the rfbEncodingParam*
	/// fields further down sit above it in bits 8 to 17.
	/// </summary>
	internal const uint rfbEncodingCopyRect                     = 1;
	internal const uint rfbEncodingRRE                          = 2;
	internal const uint rfbEncodingCoRRE                        = 4;
	internal const uint rfbEncodingHextile                      = 5;
	internal const uint rfbEncodingZlib                         = 6;
	internal const uint rfbEncodingTight                        = 7;
	internal const uint rfbEncodingZlibHex                      = 8;
	internal const uint rfbEncodingUseTightCache                = 9;
	internal const uint rfbEncodingRawVSC                       = 10;
	internal const uint rfbEncodingLRLESoft                     = 11;
	internal const uint rfbEncodingJpeg                         = 12;
	/// <summary>
	/// Every encoding from 128 up has bit 0x80 set, as does AutoHw (0xFF), so e &amp;
	/// rfbEncodingIsHW is nonzero for them. It is zero for all the encodings below 128, AutoSw
	/// (127) included.
	/// </summary>
	internal const uint rfbEncodingLRLEHard                     = 128;
	internal const uint rfbEncodingICT					        = 129;
	internal const uint rfbEncodingLBE					        = 130;
	internal const uint rfbEncodingICT4K420				        = 131;
	internal const uint rfbEncodingICT4K422				        = 132;
	internal const uint rfbEncodingICT4K444				        = 133;
	internal const uint rfbEncodingLBE4K420				        = 134;
	internal const uint rfbEncodingLBE4K422				        = 135;
	internal const uint rfbEncodingLBE4K444				        = 136;
	internal const uint rfbEncodingLBE4KGrey			        = 137;
	internal const uint rfbEncodingAutoHw                       = 0xFF;
	internal const uint rfbEncodingAutoSw                       = 127;
	/// <summary>
	/// Masking with 0xFF strips the parameter fields and leaves the encoding number; for example,
	/// 0x3680 &amp; 0xFF = 0x80.
	/// </summary>
	internal const uint rfbEncodingMask                         = 0xFF;
	internal const uint rfbEncodingIsHW                         = 128;

	internal const int rfbEncodingParamZLIBShift                = 8;
	/// <summary>
	/// 0x0F &lt;&lt; 8 = 0x0F00, a 4-bit field in bits 8 to 11. The sub-encoding mask is 0xF000
	/// (bits 12 to 15), video is bit 16 (0x10000) and compress is bit 17 (0x20000), so none of the
	/// four fields overlap.
	/// </summary>
	internal const uint rfbEncodingParamZLIBMask                = (0x0F << rfbEncodingParamZLIBShift);

	internal const int rfbEncodingParamSubencShift              = 12;
	internal const uint rfbEncodingParamSubencMask              = (0x0F << rfbEncodingParamSubencShift);

	internal const int rfbEncodingParamVideoShift               = 16;
	internal const uint rfbEncodingParamVideoMask               = (0x1 << rfbEncodingParamVideoShift);

	internal const int rfbEncodingParamCompressShift            = 17;
	internal const uint rfbEncodingParamCompressMask            = (0x1 << rfbEncodingParamCompressShift);

	/// <summary>
	/// Each lossy variant here is even and its lossless twin is the next odd number, so the lowest
	/// bit alone tells them apart. All 14 values (0 to 13) fit the 4-bit sub-encoding field, and
	/// Count is Max + 1, the size of a table indexed by sub-encoding.
	/// </summary>
	internal const int rfbLRLESubenc15bitDirectLossy            = 0;
	internal const int rfbLRLESubenc15bitDirectLossless         = 1;
	internal const int rfbLRLESubenc7bitDirectLossy             = 2;
	internal const int rfbLRLESubenc7bitDirectLossless          = 3;
	internal const int rfbLRLESubenc4bitPaletteLossy            = 4;
	internal const int rfbLRLESubenc4bitPaletteLossless         = 5;
	internal const int rfbLRLESubenc4bitGreyLossy               = 6;
	internal const int rfbLRLESubenc4bitGreyLossless            = 7;
	internal const int rfbLRLESubenc3bitGreyLossy               = 8;
	internal const int rfbLRLESubenc3bitGreyLossless            = 9;
	internal const int rfbLRLESubenc2bitGreyLossy               = 10;
	internal const int rfbLRLESubenc2bitGreyLossless            = 11;
	internal const int rfbLRLESubenc1bitGreyLossy               = 12;
	internal const int rfbLRLESubenc1bitGreyLossless            = 13;
	internal const int rfbLRLESubencMax                         = 13;
	internal const int rfbLRLESubencCount                       = 14;

	/// <summary>
	/// These helpers shift without masking, so an argument must fit its field: 0 to 15 for ZLIB and
	/// Subenc, 0 or 1 for Video and Compress. Extra bits would land in the next field. Example:
	/// rfbEncodingLRLEHard | rfbEncodingParamSubenc(3) | rfbEncodingParamZLIB(6) = 0x80 | 0x3000 |
	/// 0x600 = 0x3680.
	/// </summary>
	static internal uint rfbEncodingParamZLIB(uint x)           { return x << (int)rfbEncodingParamZLIBShift; }
	static internal uint rfbEncodingParamSubenc(uint x)         { return x << (int)rfbEncodingParamSubencShift; }
	/// <summary>
	/// Reverses rfbEncodingParamSubenc: (0x3680 &amp; 0xF000) &gt;&gt; 12 = 3. The literal 12 must
	/// stay equal to rfbEncodingParamSubencShift.
	/// </summary>
	static internal uint rfbEncodingParamGetSubenc(uint x)      { return (x & rfbEncodingParamSubencMask) >> 12; }
	static internal uint rfbEncodingParamVideo(uint x)          { return x << (int)rfbEncodingParamVideoShift; }
	static internal uint rfbEncodingParamCompress(uint x)       { return x << (int)rfbEncodingParamCompressShift; }

	/// <summary>
	/// Sixteen levels numbered 0 to 15, which exactly fill the 4-bit sub-encoding field.
	/// </summary>
	internal const int rfbICTSubencQuality090                   = 0;
	internal const int rfbICTSubencQuality125                   = 1;
	internal const int rfbICTSubencQuality180                   = 2;
	internal const int rfbICTSubencQuality250                   = 3;
	internal const int rfbICTSubencQuality310                   = 4;
	internal const int rfbICTSubencQuality360                   = 5;
	internal const int rfbICTSubencQuality420                   = 6;
	internal const int rfbICTSubencQuality500                   = 7;
	internal const int rfbICTSubencQuality600                   = 8;
	internal const int rfbICTSubencQuality650                   = 9;
	internal const int rfbICTSubencQuality700                   = 10;
	internal const int rfbICTSubencQuality750                   = 11;
	internal const int rfbICTSubencQuality800                   = 12;
	internal const int rfbICTSubencQuality850                   = 13;
	internal const int rfbICTSubencQuality900                   = 14;
	internal const int rfbICTSubencQuality925                   = 15;
	
	/// <summary>
	/// The mask keeps bits 0 to 2, which hold modes 2 to 7. rfbLBEGrey (8) lies just above it, so 8
	/// &amp; 7 = 0, and the grey bit stays separate from the mode.
	/// </summary>
	internal const int rfbLBEModeMask                           = 7;

	internal const int rfbLBEModeRle233                         = 2;
	internal const int rfbLBEModeRle244                         = 3;
	internal const int rfbLBEModeRle333                         = 4;
	internal const int rfbLBEModeRle344                         = 5;
	internal const int rfbLBEModeRle433                         = 6;
	internal const int rfbLBEModeRle444                         = 7;
	internal const int rfbLBEGrey                               = 8;

	/// <summary>
	/// The 4K modes repeat 2 to 7 under the same names and add 8 to 11, which rfbLBEModeMask (7)
	/// cannot hold. Here 8 means Rle544, while in the set above 8 is rfbLBEGrey, so a value must be
	/// read against the encoding it belongs to.
	/// </summary>
	internal const int rfbLBE4KModeRle233                       = 2;
	internal const int rfbLBE4KModeRle244                       = 3;
	internal const int rfbLBE4KModeRle333                       = 4;
	internal const int rfbLBE4KModeRle344                       = 5;
	internal const int rfbLBE4KModeRle433                       = 6;
	internal const int rfbLBE4KModeRle444                       = 7;
	internal const int rfbLBE4KModeRle544                       = 8;
	internal const int rfbLBE4KModeRle555                       = 9;
	internal const int rfbLBE4KModeRle644                       = 10;
	internal const int rfbLBE4KModeRle655                       = 11;

	internal const int rfbRawVSCIsVSC                           = 0x01;
	internal const int rfbRawVSCUseServersPixelFormat           = 0x02;
	internal const int rfbRawVSCBigEndian                       = 0x04;

	/* Hextile */

	internal const int rfbHextileRaw                            = (1 << 0);
	internal const int rfbHextileBackgroundSpecified            = (1 << 1);
	internal const int rfbHextileForegroundSpecified            = (1 << 2);
	internal const int rfbHextileAnySubrects                    = (1 << 3);
	internal const int rfbHextileSubrectsColoured               = (1 << 4);
	internal const int rfbHextileZlibRaw                        = (1 << 5);
	internal const int rfbHextileZlibHex                        = (1 << 6);

	/* Tight */
	internal const int rfbTightStreamId                         = 3;
	internal const int rfbTightExplicitFilter                   = 0x07;
	internal const int rfbTightFill                             = 0x08;
	/// <summary>
	/// Several Tight names share a value: Fill and CheckForXBitFullColor are both 0x08, FillXBit
	/// and MaxSubencoding are both 0x0F, and rfbTightCacheTag below equals 4BitFullColorGrayscale
	/// (0x0C). Only the context in which a value is read decides its meaning.
	/// </summary>
	internal const int rfbTightCheckForXBitFullColor            = 0x08;
	internal const int rfbTight1BitFullColorBlackWhite          = 0x0a;
	internal const int rfbTight2BitFullColorGrayscale           = 0x0b;
	internal const int rfbTight4BitFullColorGrayscale           = 0x0c;
	internal const int rfbTight4BitFullColor16Colors            = 0x0d;
	internal const int rfbTightFillXBit                         = 0x0f;
	internal const int rfbTightMaxSubencoding                   = 0x0f;
	internal const int rfbTightFilterCopy                       = 0x00;
	internal const int rfbTightFilterPalette                    = 0x01;
	internal const int rfbTightFilterGradient                   = 0x02;
	internal const int rfbTight1BitBlackWhite                   = 0x01;
	internal const int rfbTight2BitGrayscale                    = 0x02;
	internal const int rfbTight4BitGrayscale                    = 0x03;
	internal const int rfbTight4Bit16Colors                     = 0x04;
	internal const int rfbTight8Bit256Colors                    = 0x08;
	internal const int rfbTightCacheMinComprLevel               = 0x06;
	internal const int rfbTightCacheBufferDepth                 = 8;
	internal const int rfbTightTileDimension                    = 16;

	internal const int rfbTightCacheTag                         = (0x0c);
	/// <summary>
	/// 0xFF - 0x80 = 0x7F. Taken as masks, this and rfbTightTileCached (0x80) split one byte into a
	/// cached bit and a 7-bit index; for example, 0x85 gives cached with index 5.
	/// </summary>
	internal const int rfbTightCacheClientIndex                 = (0xff - 0x80);
	internal const int rfbTightTileCached                       = 0x80;
	internal const int rfbTightTileNot_Cached                   = 0x00;

	internal const int rfbTightCacheAll                         = 0;
	internal const int rfbTightCacheNone                        = 4;
	internal const int rfbTightCacheMix                         = 8;
	internal const int rfbTightCacheMinUpdRegA                  = 16384;

	internal const int rfbTightMinToCompress                    = 12;

	internal const int rfbTightMaxRectSize                      = 65536;

	internal const int rfbMouseSyncNorm							= 0;
	internal const int rfbMouseSyncHard							= 1;
	internal const int rfbMouseSyncFast							= 2;

	internal const int rfbVSUpdateNow							= 0x01;
	internal const int rfbVSUpdateDeny							= 0x02;

	internal const int rfbVSBrightnessV1_17 					= (0);
	internal const int rfbVSContrastRedV1_17 					= (1);
	internal const int rfbVSContrastGreenV1_17 					= (2);
	internal const int rfbVSContrastBlueV1_17 					= (3);
	internal const int rfbVSClockV1_17 							= (4);
	internal const int rfbVSPhaseV1_17 							= (5);
	internal const int rfbVSXOffsetV1_17 						= (6);
	internal const int rfbVSYOffsetV1_17 						= (7);
	internal const int rfbVSResetAllV1_17 						= (8);
	internal const int rfbVSResetCurrentV1_17 					= (9);
	internal const int rfbVSSaveSettingsV1_17 					= (10);
	internal const int rfbVSCancelSettingsV1_17 				= (11);
	internal const int rfbVSAutoAdjustV1_17 					= (12);
	internal const int rfbVSColorCalibrationV1_17 				= (13);

	/// <summary>
	/// This set numbers its items differently from the V1_17 set. Contrast red is 1 there and 3
	/// here, and 8 is ResetAll there but XOffset here, so an index is only meaningful together with
	/// the set it was taken from.
	/// </summary>
	internal const int rfbVSBrightnessRedV1_20 					= (0);
	internal const int rfbVSBrightnessGreenV1_20 				= (1);
	internal const int rfbVSBrightnessBlueV1_20 				= (2);
	internal const int rfbVSContrastRedV1_20 					= (3);
	internal const int rfbVSContrastGreenV1_20 					= (4);
	internal const int rfbVSContrastBlueV1_20 					= (5);
	internal const int rfbVSClockV1_20 							= (6);
	internal const int rfbVSPhaseV1_20 							= (7);
	internal const int rfbVSXOffsetV1_20 						= (8);
	internal const int rfbVSYOffsetV1_20 						= (9);
	internal const int rfbVSAutoColorCalibV1_20 				= (10);
	internal const int rfbVSAutoAutoAdjustV1_20					= (11);
	internal const int rfbVSNoiseFilterV1_20	 				= (12);
	internal const int rfbVSResetAllV1_20 						= (13);
	internal const int rfbVSResetCurrentV1_20 					= (14);
	internal const int rfbVSResetPortV1_20 						= (15);
	internal const int rfbVSSaveSettingsV1_20 					= (16);
	internal const int rfbVSCancelSettingsV1_20 				= (17);
	internal const int rfbVSAutoAdjustV1_20 					= (18);
	internal const int rfbVSColorCalibrationV1_20 				= (19);
	internal const int rfbVSAutoClampAdjustV1_20 				= (20);
	internal const int rfbVSHighBlacklevelV1_20 				= (21);
	internal const int rfbVSClearCacheV1_20 					= (22);

	/// <summary>
	/// Each permission group starts at 0 for deny, so the same number means different things per
	/// group. For example, 1 is View for KVM, ReadOnly for virtual media and Access for power.
	/// </summary>
	internal const int rfbPortPermissionKvmDeny					= (0);
	internal const int rfbPortPermissionKvmView					= (1);
	internal const int rfbPortPermissionKvmControl				= (2);
	internal const int rfbPortPermissionVmDeny					= (0);
	internal const int rfbPortPermissionVmReadOnly				= (1);
	internal const int rfbPortPermissionVmReadWrite				= (2);
	internal const int rfbPortPermissionPowerDeny				= (0);
	internal const int rfbPortPermissionPowerAccess				= (1);

	/// <summary>
	/// The nonzero drive types are powers of two, so several fit into one mask, and 0 stands for
	/// disabled.
	/// </summary>
	internal const int rfbVirtualMediaDriveTypeDisabled			= (0);
	internal const int rfbVirtualMediaDriveTypeCD				= (1);
	internal const int rfbVirtualMediaDriveTypeFloppy			= (2);
	internal const int rfbVirtualMediaDriveTypeRemovable		= (4);
	internal const int rfbVirtualMediaDriveTypeSmartCard		= (8);
	internal const int rfbVirtualMediaDriveTypeAudio			= (16);

	internal const int rfbUsbProfileListSelected				= 0x01;
	internal const int rfbUsbProfileListPreferred				= 0x02;
	internal const int rfbUsbProfileListActive					= 0x04;

	internal const byte rfbPowerOn                              = 0;
	internal const byte rfbPowerOff                             = 1;
	internal const byte rfbPowerCycle                           = 2;

	internal const byte rfbColorFormatRGB24                     = 0;
	internal const byte rfbColorFormatYCbCr420                  = 1;
	internal const byte rfbColorFormatYCbCr422                  = 2;
	internal const byte rfbColorFormatYCbCr444                  = 3;

	internal const byte rfbTerminalControlOff                   = 0;
	internal const byte rfbTerminalControlOn                    = 1;
	internal const byte rfbTerminalControlBlink                 = 2;
	internal const byte rfbTerminalControlPulse                 = 3;
	internal const byte rfbTerminalControlKvmStatus             = 4;

	internal const byte rfbTerminalInputStateOpen               = 0;
	internal const byte rfbTerminalInputStateClosed             = 1;

	internal const byte rfbTerminalInputUserAccessFull          = 0;
	internal const byte rfbTerminalInputUserAccessVideoOnly     = 1;
	internal const byte rfbTerminalInputUserAccessNone          = 2;

	/// <summary>
	/// Same value as rfbTightTileDimension, but defined separately, so changing one does not change
	/// the other.
	/// </summary>
	internal const byte rfbTileWidth							= 16;
	internal const byte rfbTileHeight							= 16;

	internal const byte rfbHorizontalPad						= 16;
	internal const byte rfbVerticalPad							= 16;

	internal const String preconfiguredEncodingValue			= "preconf";
	/// <summary>
	/// Equals the "modem_4bit" key of Converter.predefinesMap in RfbEncoding, which maps to
	/// Predefine.MODEM_4BIT.
	/// </summary>
	internal const String fourBitColorModemValue				= "modem_4bit";

	/// <summary>
	/// The server messages of the login handshake, as switch labels.
	/// </summary>
	internal static class RFBServerNumbers
	{
	    /// <summary>
	    /// Each alias is defined from the matching RfbConstants code, so changing a wire value
	    /// there updates it here too.
	    /// </summary>
	    internal const byte SERVERMSG_SERVERINIT = rfbServerInit;
	    internal const byte SERVERMSG_AUTHCAPS = rfbAuthCaps;
	    internal const byte SERVERMSG_SESSIONCHALLENGE = rfbSessionChallenge;
	    internal const byte SERVERMSG_ACCEPTED = rfbAuthSuccessful;
	}
    }

    /// <summary>
    /// The type bytes of the messages as the PDU classes name them: the client's messages, and the
    /// server's handshake messages that the handlers switch on.
    /// </summary>
    internal enum RfbMessageType : byte
    {
        /// <summary>
        /// Client and server codes share this enum and some values collide. rfbMsgPointerEvent and
        /// rfbMsgServerInitialization are both 5, and rfbMsgLogin and CapabilitiesMsg are both 32.
        /// A cast byte then equals both names, and ToString may print either one.
        /// </summary>
        rfbMsgSetPixelFormat = RfbConstants.rfbSetPixelFormat,
        rfbMsgSetEncoding = RfbConstants.rfbSetEncodings,
        rfbMsgGetFrameBufferUpdate = RfbConstants.rfbFramebufferUpdateRequest,
        rfbMsgKeyEvent = RfbConstants.rfbKeyEvent,
        rfbMsgPointerEvent = RfbConstants.rfbPointerEvent,
        rfbMsgUtf8String = RfbConstants.rfbUtf8String,
        rfbMsgLogin = RfbConstants.rfbLogin,
        rfbMsgMouseSync = RfbConstants.rfbMouseSyncEvent,
        rfbMsgUserPropChange = RfbConstants.rfbUserPropChange,
        rfbMsgKvmSwitch = RfbConstants.rfbKVMSwitchEvent,
        rfbMsgChangeVideoMode = RfbConstants.rfbVideoSettingsC2SEvent,
        rfbMsgRequestNewVideoMode = RfbConstants.rfbVideoRefreshRequest,
        rfbMsgRLVPointerEvent = RfbConstants.rfbPointerRelativeEvent,
        rfbMsgClientPing = RfbConstants.rfbPingRequestEvent,
        rfbMsgClientPong = RfbConstants.rfbPingReply,
        rfbMsgConnectionParameters = RfbConstants.rfbSetConnectionParameter,
        rfbMsgUsbProfileSelect = RfbConstants.rfbUsbProfileSelect,
        rfbMsgServerInitialization = RfbConstants.rfbServerInit,
        CapabilitiesMsg = RfbConstants.rfbAuthCaps,
        rfbMsgChallenge = RfbConstants.rfbSessionChallenge,
        rfbMsgInitialization = RfbConstants.rfbAuthSuccessful
    }

    internal static class RcRfbConstants
    {
        /// <summary>
        /// Its single member is 33, the same number as rfbMsgChallenge in RfbMessageType and the
        /// server's rfbSessionChallenge.
        /// </summary>
        internal enum RfbSubType : byte
        {
            CHALLENGE_RESPONSE = RfbConstants.rfbChallengeResponse
        }
    }
}

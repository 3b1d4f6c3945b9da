using System;
using log4net;
using System.Collections.Generic;
using System.Text;
using System.Resources;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.RcCore.Impl.Rfb.V01_28
{
	internal class RfbEncodingV01_28 : RfbEncoding
	{
		private static object converterLock = new object();
		private static RfbEncoding.Converter converter = null;

		private const int ENCODING_TYPE_NOT_SET = 0;
		private const int ENCODING_TYPE_AUTO = 1;
		private const int ENCODING_TYPE_PREDEFINED = 2;
		private const int ENCODING_TYPE_ADVANCED = 3;

		// Indicates if the client shall encode the RFB data manually or use automatic mode. Uses the
		// above ENCODING_TYPE_xyz constants.
		protected int encodingType;

		protected RcCoreConstants.ColorDepth colorDepth = RcCoreConstants.ColorDepth.COLOR_16_BIT;
		protected RcCoreConstants.Compression compression = RcCoreConstants.Compression.UNCOMPRESSED;
		protected RcCoreConstants.ColorSubsampling subsampling;
		protected bool lossy = false;

		// Pre-defined encoding profiles when either hardware or software encoding is used, defined by colors,
		// compression and lossliness
		protected List<Predefine> predefinesHw;
		protected List<Predefine> predefinesSw;
		protected List<Predefine> predefinesIct;
		protected List<Predefine> predefinesIct4k;

		// Maps each compression mode to some additional related information.
		// One list per encoder type (hw, sw, ICT, ICT 4K)
		protected List<Compression> compressionsHw;
		protected List<Compression> compressionsSw;
		protected List<Compression> compressionsIct;
		protected List<Compression> compressionsIct4k;

		// Maps each color depth to some additional related information.
		// One list per encoder type (hw, sw, ICT, ICT 4K)
		protected List<ColorDepth> colorDepthsHw;
		protected List<ColorDepth> colorDepthsSw;
		protected List<ColorDepth> colorDepthsIct;
		protected List<ColorDepth> colorDepthsIct4k;

		protected class Predefine
		{
			public RcCoreConstants.Predefine Predef { get; private set; }
			public RcCoreConstants.Compression Comp { get; private set; }
			public RcCoreConstants.ColorDepth Depth { get; private set; }
			public bool Lossy { get; private set; }

			public Predefine(RcCoreConstants.Predefine predefine, RcCoreConstants.Compression compression, RcCoreConstants.ColorDepth colorDepth, bool lossy)
			{
				Predef = predefine;
				Comp = compression;
				Depth = colorDepth;
				Lossy = lossy;
			}
		}

		protected class Compression
		{
			public RcCoreConstants.Compression Comp { get; private set; }

			// Possible color depths that can be combined.
			public List<RcCoreConstants.ColorDepth> PossibleColorDepths { get; private set; }

			// The RFB encoding, optionally associated zlib compression level.
			public uint RfbEncoding { get; private set; }
			public uint RfbCompressionLevel { get; private set; }

			public Compression(RcCoreConstants.Compression comp,
							   List<RcCoreConstants.ColorDepth> possibleColorDepths, // possible colors that can be combined.
							   uint rfbEncoding,
							   uint rfbCompressionLevel)
			{
				Comp = comp;
				PossibleColorDepths = possibleColorDepths;
				RfbEncoding = rfbEncoding;
				RfbCompressionLevel = rfbCompressionLevel;
			}

			/**
			 * Short constructor; use this entry if the RFB encoding doesn't matter (at all) for
			 * the combination of software and compression mode.
			 */
			public Compression(RcCoreConstants.Compression comp,
							   List<RcCoreConstants.ColorDepth> possibleColorDepths)
				: this(comp, possibleColorDepths, 0, 0)
			{
			}
		}

		protected class ColorDepth
		{
			public RcCoreConstants.ColorDepth Depth { get; private set; }

			// Possible compressions that can be combined.
			public List<RcCoreConstants.Compression> PossibleCompressions { get; private set; }

			public uint RfbSubencSw { get; private set; }
			public uint RfbLrleSubencLossy { get; private set; }
			public uint RfbLrleSubencLossless { get; private set; }

			public RfbPixelFormat PixelFormat { get; private set; }

			public ColorDepth(RcCoreConstants.ColorDepth depth,
							  List<RcCoreConstants.Compression> possibleCompressions,
							  uint rfbSubencSw,
							  uint rfbLrleSubencLossy,
							  uint rfbLrleSubencLossless,
							  RfbPixelFormat rfbPixelFormat)
			{
				Depth = depth;
				PossibleCompressions = possibleCompressions;
				RfbSubencSw = rfbSubencSw;
				RfbLrleSubencLossy = rfbLrleSubencLossy;
				RfbLrleSubencLossless = rfbLrleSubencLossless;
				PixelFormat = rfbPixelFormat;
			}

			/**
			 * Short constructor; use this entry if the subencodings don't matter at all for
			 * the combination of software and compression mode.
			 */
			public ColorDepth(RcCoreConstants.ColorDepth depth,
							  List<RcCoreConstants.Compression> possibleCompressions)
				: this(depth, possibleCompressions, 0, 0, 0, RfbPixelFormat.rfbPixelFormat16Bit)
			{
			}
		}

		private static void LoadConverter()
		{
			// The converter is created lazily, once, and shared by all instances. The lock keeps
			// concurrent first calls from creating two.
			lock (converterLock)
			{
				if (converter == null)
					converter = new RfbEncoding.Converter();
			}
		}

		private static RcCoreConstants.ColorDepth GetColorDepthFromString(string s)
		{
			LoadConverter();
			return converter.GetColorDepthFromString(s);
		}

		private static RcCoreConstants.Compression GetCompressionFromString(string s)
		{
			LoadConverter();
			return converter.GetCompressionFromString(s);
		}

		private static RcCoreConstants.Predefine GetPredefineFromString(string s)
		{
			LoadConverter();
			return converter.GetPredefineFromString(s);
		}

		public RfbEncodingV01_28(ILog logger, RcCoreImpl rcCoreImpl) : base(logger, rcCoreImpl)
		{
			// Add all known encodings and their defaults once - to there's no need to
			// do it repeatedly during connect as with the old servers
			AddHardwareEncodings();
			AddSoftwareEncodings();
			AddIctEncodings();
			AddIct4kEncodings();
		}

		private void AddHardwareEncodings()
		{
			// Default encodings for some of the predefined values are adjusted
			// according to the issue tracker definitions

			predefinesHw = new List<Predefine>();
			// Each hardware profile names a compression and depth that also appear in
			// compressionsHw and colorDepthsHw. Keep that true, or GetRfbEncodings will fall back
			// to defaults for the profile.
			predefinesHw.Add(new Predefine(RcCoreConstants.Predefine.LAN_HICOLOR, RcCoreConstants.Compression.UNCOMPRESSED, RcCoreConstants.ColorDepth.COLOR_16_BIT, false));
			predefinesHw.Add(new Predefine(RcCoreConstants.Predefine.LAN, RcCoreConstants.Compression.UNCOMPRESSED, RcCoreConstants.ColorDepth.COLOR_8_BIT, false));
			predefinesHw.Add(new Predefine(RcCoreConstants.Predefine.DSL, RcCoreConstants.Compression.LEVEL_2, RcCoreConstants.ColorDepth.COLOR_8_BIT, false));
			predefinesHw.Add(new Predefine(RcCoreConstants.Predefine.UMTS, RcCoreConstants.Compression.LEVEL_4, RcCoreConstants.ColorDepth.COLOR_8_BIT, true));
			predefinesHw.Add(new Predefine(RcCoreConstants.Predefine.ISDN, RcCoreConstants.Compression.LEVEL_6, RcCoreConstants.ColorDepth.COLOR_4_BIT, true));
			predefinesHw.Add(new Predefine(RcCoreConstants.Predefine.MODEM, RcCoreConstants.Compression.LEVEL_7, RcCoreConstants.ColorDepth.GREY_2_BIT, true));

			// Add some simple aliases for 4 and 16 color modes; for 16 colors the highest compression is choosen as:
			// - the old code compressed more than for 8 colors; and setting 8 bit seems to give us advantage in speed
			// - the lossiness is really of no concern
			// Since there are no RCM predefines by now anyway, also no harm done to RCM here and compatibility at least
			// was RC-local.
			predefinesHw.Add(new Predefine(RcCoreConstants.Predefine.MODEM_4BIT, RcCoreConstants.Compression.LEVEL_8, RcCoreConstants.ColorDepth.GREY_4_BIT, true));

			// GPRS uses the same depth as MODEM but one compression level higher.
			predefinesHw.Add(new Predefine(RcCoreConstants.Predefine.GPRS, RcCoreConstants.Compression.LEVEL_8, RcCoreConstants.ColorDepth.GREY_2_BIT, true));
			predefinesHw.Add(new Predefine(RcCoreConstants.Predefine.GSM, RcCoreConstants.Compression.LEVEL_9, RcCoreConstants.ColorDepth.BW_1_BIT, true));

			// Helpers for mapping compression modes to valid color depths
			List<RcCoreConstants.ColorDepth> allDepths = new List<RcCoreConstants.ColorDepth>();
			allDepths.Add(RcCoreConstants.ColorDepth.COLOR_16_BIT);
			allDepths.Add(RcCoreConstants.ColorDepth.COLOR_8_BIT);
			allDepths.Add(RcCoreConstants.ColorDepth.COLOR_4_BIT);
			allDepths.Add(RcCoreConstants.ColorDepth.GREY_4_BIT);
			allDepths.Add(RcCoreConstants.ColorDepth.GREY_2_BIT);
			allDepths.Add(RcCoreConstants.ColorDepth.BW_1_BIT);

			// Compression modes

			compressionsHw = new List<Compression>();

			// Plain RFB encoding

			compressionsHw.Add(new Compression(RcCoreConstants.Compression.UNCOMPRESSED,
			                                   allDepths,
			                                   128,
			                                   0));

			// zlib-based RFB encodings

			compressionsHw.Add(new Compression(RcCoreConstants.Compression.LEVEL_1,
			                                   allDepths,
			                                   128,
			                                   1));
			compressionsHw.Add(new Compression(RcCoreConstants.Compression.LEVEL_2,
			                                   allDepths,
			                                   128,
			                                   2));
			compressionsHw.Add(new Compression(RcCoreConstants.Compression.LEVEL_3,
			                                   allDepths,
			                                   128,
			                                   3));
			compressionsHw.Add(new Compression(RcCoreConstants.Compression.LEVEL_4,
			                                   allDepths,
			                                   128,
			                                   4));
			compressionsHw.Add(new Compression(RcCoreConstants.Compression.LEVEL_5,
			                                   allDepths,
			                                   128,
			                                   5));
			compressionsHw.Add(new Compression(RcCoreConstants.Compression.LEVEL_6,
			                                   allDepths,
			                                   128,
			                                   6));
			compressionsHw.Add(new Compression(RcCoreConstants.Compression.LEVEL_7,
			                                   allDepths,
			                                   128,
			                                   7));
			compressionsHw.Add(new Compression(RcCoreConstants.Compression.LEVEL_8,
			                                   allDepths,
			                                   128,
			                                   8));
			compressionsHw.Add(new Compression(RcCoreConstants.Compression.LEVEL_9,
			                                   allDepths,
			                                   128,
			                                   9));

			// Color depths

			List<RcCoreConstants.Compression> allCompressions = new List<RcCoreConstants.Compression>();

			allCompressions.Add(RcCoreConstants.Compression.UNCOMPRESSED);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_1);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_2);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_3);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_4);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_5);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_6);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_7);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_8);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_9);

			colorDepthsHw = new List<ColorDepth>();

			// The software RFB subencodings here are irrelevant since they are only used in sw enc.

			colorDepthsHw.Add(new ColorDepth(RcCoreConstants.ColorDepth.COLOR_16_BIT,
			                                 allCompressions,
			                                 0,
			                                 0,
			                                 1,
			                                 RfbPixelFormat.rfbPixelFormat16Bit));

			colorDepthsHw.Add(new ColorDepth(RcCoreConstants.ColorDepth.COLOR_8_BIT,
			                                 allCompressions,
			                                 8,
			                                 2,
			                                 3,
			                                 RfbPixelFormat.rfbPixelFormat16Bit));

			colorDepthsHw.Add(new ColorDepth(RcCoreConstants.ColorDepth.COLOR_4_BIT,
			                                 allCompressions,
			                                 4,
			                                 4,
			                                 5,
			                                 RfbPixelFormat.rfbPixelFormat16Bit));

			colorDepthsHw.Add(new ColorDepth(RcCoreConstants.ColorDepth.GREY_4_BIT,
			                                 allCompressions,
			                                 3,
			                                 6,
			                                 7,
			                                 RfbPixelFormat.rfbPixelFormat16Bit));

			colorDepthsHw.Add(new ColorDepth(RcCoreConstants.ColorDepth.GREY_2_BIT,
			                                 allCompressions,
			                                 2,
			                                 10,
			                                 11,
			                                 RfbPixelFormat.rfbPixelFormat16Bit));

			colorDepthsHw.Add(new ColorDepth(RcCoreConstants.ColorDepth.BW_1_BIT,
			                                 allCompressions,
			                                 1,
			                                 12,
			                                 13,
			                                 RfbPixelFormat.rfbPixelFormat16Bit));
		}

		/**
		 * Add ICT specific encodings.
		 */
		protected virtual void AddIctEncodings()
		{
			// Use empty list, to have at least an empty slot.
			predefinesIct = new List<Predefine>();
			compressionsIct = new List<Compression>();
			colorDepthsIct = new List<ColorDepth>();
		}

		/**
		 * Add ICT specific encodings for UHD4K encoders.
		 */
		protected virtual void AddIct4kEncodings()
		{
			// Use empty list, to have at least an empty slot.
			predefinesIct4k = new List<Predefine>();
			compressionsIct4k = new List<Compression>();
			colorDepthsIct4k = new List<ColorDepth>();
		}

		private void AddSoftwareEncodings()
		{
			// Pre-defined encodings

			predefinesSw = new List<Predefine>();
			predefinesSw.Add(new Predefine(RcCoreConstants.Predefine.VIDEO_HICOLOR, RcCoreConstants.Compression.VIDEO_OPTIMIZED, RcCoreConstants.ColorDepth.COLOR_16_BIT, false));
			predefinesSw.Add(new Predefine(RcCoreConstants.Predefine.VIDEO, RcCoreConstants.Compression.VIDEO_OPTIMIZED, RcCoreConstants.ColorDepth.COLOR_8_BIT, false));
			predefinesSw.Add(new Predefine(RcCoreConstants.Predefine.LAN_HICOLOR, RcCoreConstants.Compression.UNCOMPRESSED, RcCoreConstants.ColorDepth.COLOR_16_BIT, false));
			predefinesSw.Add(new Predefine(RcCoreConstants.Predefine.LAN, RcCoreConstants.Compression.UNCOMPRESSED, RcCoreConstants.ColorDepth.COLOR_8_BIT, false));
			predefinesSw.Add(new Predefine(RcCoreConstants.Predefine.DSL, RcCoreConstants.Compression.LEVEL_2, RcCoreConstants.ColorDepth.COLOR_8_BIT, false));
			predefinesSw.Add(new Predefine(RcCoreConstants.Predefine.UMTS, RcCoreConstants.Compression.LEVEL_4, RcCoreConstants.ColorDepth.COLOR_8_BIT, true));
			predefinesSw.Add(new Predefine(RcCoreConstants.Predefine.ISDN, RcCoreConstants.Compression.LEVEL_6, RcCoreConstants.ColorDepth.COLOR_4_BIT, true));
			predefinesSw.Add(new Predefine(RcCoreConstants.Predefine.MODEM, RcCoreConstants.Compression.LEVEL_7, RcCoreConstants.ColorDepth.GREY_2_BIT, true));
			predefinesSw.Add(new Predefine(RcCoreConstants.Predefine.GPRS, RcCoreConstants.Compression.LEVEL_8, RcCoreConstants.ColorDepth.GREY_2_BIT, true));
			predefinesSw.Add(new Predefine(RcCoreConstants.Predefine.GSM, RcCoreConstants.Compression.LEVEL_9, RcCoreConstants.ColorDepth.BW_1_BIT, true));

			// Definitions of valid combinations for SW mode
			// We use different lists containing the names of the possible combinations, so all possible
			// comp/color combinations are named manually.

			List<RcCoreConstants.ColorDepth> allDepths = new List<RcCoreConstants.ColorDepth>();
			allDepths.Add(RcCoreConstants.ColorDepth.COLOR_8_BIT);
			allDepths.Add(RcCoreConstants.ColorDepth.COLOR_4_BIT);
			allDepths.Add(RcCoreConstants.ColorDepth.GREY_4_BIT);
			allDepths.Add(RcCoreConstants.ColorDepth.GREY_2_BIT);
			allDepths.Add(RcCoreConstants.ColorDepth.BW_1_BIT);

			// UNCOMPRESSED and VIDEO_OPTIMIZED accept only 16 and 8 bit. The lists must stay
			// consistent with uncCompressions on the colour-depth side.
			List<RcCoreConstants.ColorDepth> uncDepths = new List<RcCoreConstants.ColorDepth>();
			uncDepths.Add(RcCoreConstants.ColorDepth.COLOR_16_BIT);
			uncDepths.Add(RcCoreConstants.ColorDepth.COLOR_8_BIT);

			// Compression modes

			compressionsSw = new List<Compression>();

			// Video-Optimized compression; only with 8/16bits availiable - since only those colors are possible at all.
			compressionsSw.Add(new Compression(RcCoreConstants.Compression.VIDEO_OPTIMIZED,
			                                   uncDepths,
			                                   10,
			                                   0));

			// Uncompressed only possible with 8/16bits
			compressionsSw.Add(new Compression(RcCoreConstants.Compression.UNCOMPRESSED,
			                                   uncDepths,
			                                   5,
			                                   0));

			compressionsSw.Add(new Compression(RcCoreConstants.Compression.LEVEL_1,
			                                   allDepths,
			                                   7,
			                                   1));
			compressionsSw.Add(new Compression(RcCoreConstants.Compression.LEVEL_2,
			                                   allDepths,
			                                   7,
			                                   2));
			compressionsSw.Add(new Compression(RcCoreConstants.Compression.LEVEL_3,
			                                   allDepths,
			                                   7,
			                                   3));
			compressionsSw.Add(new Compression(RcCoreConstants.Compression.LEVEL_4,
			                                   allDepths,
			                                   7,
			                                   4));
			compressionsSw.Add(new Compression(RcCoreConstants.Compression.LEVEL_5,
			                                   allDepths,
			                                   7,
			                                   5));
			compressionsSw.Add(new Compression(RcCoreConstants.Compression.LEVEL_6,
			                                   allDepths,
			                                   7,
			                                   6));
			compressionsSw.Add(new Compression(RcCoreConstants.Compression.LEVEL_7,
			                                   allDepths,
			                                   7,
			                                   7));
			compressionsSw.Add(new Compression(RcCoreConstants.Compression.LEVEL_8,
			                                   allDepths,
			                                   7,
			                                   8));
			compressionsSw.Add(new Compression(RcCoreConstants.Compression.LEVEL_9,
			                                   allDepths,
			                                   7,
			                                   9));

			// Color depths

			List<RcCoreConstants.Compression> allCompressions = new List<RcCoreConstants.Compression>();

			allCompressions.Add(RcCoreConstants.Compression.VIDEO_OPTIMIZED);
			allCompressions.Add(RcCoreConstants.Compression.UNCOMPRESSED);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_1);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_2);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_3);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_4);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_5);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_6);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_7);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_8);
			allCompressions.Add(RcCoreConstants.Compression.LEVEL_9);

			List<RcCoreConstants.Compression> uncCompressions = new List<RcCoreConstants.Compression>();

			uncCompressions.Add(RcCoreConstants.Compression.VIDEO_OPTIMIZED);
			uncCompressions.Add(RcCoreConstants.Compression.UNCOMPRESSED);

			// The name says lossy, but the list simply holds all zlib levels. Depths below 8 bit
			// are offered only with these.
			List<RcCoreConstants.Compression> lossyCompressions = new List<RcCoreConstants.Compression>();

			lossyCompressions.Add(RcCoreConstants.Compression.LEVEL_1);
			lossyCompressions.Add(RcCoreConstants.Compression.LEVEL_2);
			lossyCompressions.Add(RcCoreConstants.Compression.LEVEL_3);
			lossyCompressions.Add(RcCoreConstants.Compression.LEVEL_4);
			lossyCompressions.Add(RcCoreConstants.Compression.LEVEL_5);
			lossyCompressions.Add(RcCoreConstants.Compression.LEVEL_6);
			lossyCompressions.Add(RcCoreConstants.Compression.LEVEL_7);
			lossyCompressions.Add(RcCoreConstants.Compression.LEVEL_8);
			lossyCompressions.Add(RcCoreConstants.Compression.LEVEL_9);

			colorDepthsSw = new List<ColorDepth>();
			// Software 16 bit is only paired with the two uncompressed modes. Any LEVEL_n combined
			// with it is reported as unsupported by GetSupportedCompressionsForColorDepth.
			colorDepthsSw.Add(new ColorDepth(RcCoreConstants.ColorDepth.COLOR_16_BIT,
			                                 uncCompressions,
			                                 0,
			                                 0,
			                                 0,
			                                 RfbPixelFormat.rfbPixelFormat16Bit));
			// For software, the third value is the subencoding that GetRfbEncodings uses. The two
			// LRLE values are 0 and are never read in software mode.
			colorDepthsSw.Add(new ColorDepth(RcCoreConstants.ColorDepth.COLOR_8_BIT,
			                                 allCompressions,
			                                 8,
			                                 0,
			                                 0,
			                                 RfbPixelFormat.rfbPixelFormat8Bit));
			colorDepthsSw.Add(new ColorDepth(RcCoreConstants.ColorDepth.COLOR_4_BIT,
			                                 lossyCompressions,
			                                 4,
			                                 0,
			                                 0,
			                                 RfbPixelFormat.rfbPixelFormat8Bit));
			colorDepthsSw.Add(new ColorDepth(RcCoreConstants.ColorDepth.GREY_4_BIT,
			                                 lossyCompressions,
			                                 3,
			                                 0,
			                                 0,
			                                 RfbPixelFormat.rfbPixelFormat8Bit));
			colorDepthsSw.Add(new ColorDepth(RcCoreConstants.ColorDepth.GREY_2_BIT,
			                                 lossyCompressions,
			                                 2,
			                                 0,
			                                 0,
			                                 RfbPixelFormat.rfbPixelFormat8Bit));
			colorDepthsSw.Add(new ColorDepth(RcCoreConstants.ColorDepth.BW_1_BIT,
			                                 lossyCompressions,
			                                 1,
			                                 0,
			                                 0,
			                                 RfbPixelFormat.rfbPixelFormat8Bit));
		}

		/// <summary>
		/// When ICT is switched on, the current settings are converted in place to ICT-compatible
		/// values. Every value is then reported to rcCoreImpl, because the conversion may have
		/// changed any of them.
		/// </summary>
		public override void IctEncSupported(bool supportIctEnc)
		{
			base.IctEncSupported(supportIctEnc);

			if (supportIctEnc)
			{
				// ICT is never lossy
				lossy = false;
				// Compression and depth are converted here but subsampling is not. Subsampling is
				// reported unchanged.
				ConvertIctCompression();
				ConvertIctColorDepth();

				rcCoreImpl.HandleEncodingColorDepthChanged(colorDepth);
				rcCoreImpl.HandleEncodingCompressionChanged(compression);
				rcCoreImpl.HandleEncodingLossyChanged(lossy);
				rcCoreImpl.HandleEncodingColorSubsamplingChanged(subsampling);
			}
		}

		/**
		 * Convert compression mode to the ICT/WebM specific JPEG ones as ICT does only support
		 * this compression type.
		 * --> overwrites existing compression!
		 */
		protected virtual void ConvertIctCompression()
		{
			// Any mode whose enum name already starts with "JPEG_" is left as it is. Other modes
			// not listed in the switch also keep their value.
			if (!compression.ToString ().StartsWith ("JPEG_"))
			{
				switch (compression)
				{
					// The mapping is monotonic: higher zlib levels map to lower JPEG quality, for
					// example LEVEL_4 becomes JPEG_50 and LEVEL_9 becomes JPEG_6_25.
					case RcCoreConstants.Compression.UNCOMPRESSED: compression = RcCoreConstants.Compression.JPEG_93_75; break;
					case RcCoreConstants.Compression.LEVEL_1: compression = RcCoreConstants.Compression.JPEG_93_75; break;
					case RcCoreConstants.Compression.LEVEL_2: compression = RcCoreConstants.Compression.JPEG_87_5; break;
					case RcCoreConstants.Compression.VIDEO_OPTIMIZED:
					case RcCoreConstants.Compression.LEVEL_3: compression = RcCoreConstants.Compression.JPEG_75; break;
					case RcCoreConstants.Compression.LEVEL_4: compression = RcCoreConstants.Compression.JPEG_50; break;
					case RcCoreConstants.Compression.LEVEL_5:
					case RcCoreConstants.Compression.LEVEL_6: compression = RcCoreConstants.Compression.JPEG_25; break;
					case RcCoreConstants.Compression.LEVEL_7: compression = RcCoreConstants.Compression.JPEG_12_5; break;
					case RcCoreConstants.Compression.LEVEL_8:
					case RcCoreConstants.Compression.LEVEL_9: compression = RcCoreConstants.Compression.JPEG_6_25; break;
				}
			}
		}

		/**
		 * Convert color to the ICT/WebM specific ones as ICT does only support
		 * this color subsampling.
		 */
		protected void ConvertIctColorDepth()
		{
			// Depths not listed here, such as COLOR_24_BIT, GREY_4_BIT and GREY_2_BIT, are kept
			// unchanged.
			switch (colorDepth)
			{
				// In this switch a COLOR_ depth becomes COLOR_24_BIT or SUB_YCBCR_444, so the
				// colorDepth field can end up holding a subsampling mode.
				case RcCoreConstants.ColorDepth.COLOR_32_BIT:
				case RcCoreConstants.ColorDepth.COLOR_16_BIT:
				{
					colorDepth = RcCoreConstants.ColorDepth.COLOR_24_BIT;
					break;
				}
				case RcCoreConstants.ColorDepth.COLOR_8_BIT:
				case RcCoreConstants.ColorDepth.COLOR_4_BIT:
				{
					colorDepth = RcCoreConstants.ColorDepth.SUB_YCBCR_444;
					break;
				}
				case RcCoreConstants.ColorDepth.GREY_8_BIT:
				{
					colorDepth = RcCoreConstants.ColorDepth.GREY_4_BIT;
					break;
				}
				case RcCoreConstants.ColorDepth.BW_1_BIT:
				{
					colorDepth = RcCoreConstants.ColorDepth.GREY_2_BIT;
					break;
				}
			}
		}

		/**
		 * Find the predefined profile (color, compression, lossiness) for the given mode
		 * @param predefine Predefined mode
		 * @return Profile
		 */
		private Predefine LookupPredefine(RcCoreConstants.Predefine predefine)
		{
			// Selection order is ICT 4K, then ICT, then hardware, then software. A set ICT 4K flag
			// wins over all others. The ICT and ICT 4K tables stay empty unless a subclass fills
			// them, so lookups there throw.
			List<Predefine> list = supportIct4kEnc ? predefinesIct4k : (supportIctEnc ? predefinesIct : (supportHwEnc ? predefinesHw : predefinesSw));

			foreach (Predefine p in list)
				if (p.Predef == predefine)
					return p;

			// Thrown for any profile missing from the active table. GetColorDepthForPredefine,
			// GetCompressionForPredefine, GetLossyForPredefine and SetPredefine all propagate it
			// to their callers.
			throw new ArgumentException(T._("Predefined encoding not found"));
		}

		/**
		 * Find the definition for a compression mode
		 * @param compression Mode
		 * @return Definition
		 */
		private Compression LookupCompression(RcCoreConstants.Compression compression)
		{
			List<Compression> list = supportIct4kEnc ? compressionsIct4k : (supportIctEnc ? compressionsIct : (supportHwEnc ? compressionsHw : compressionsSw));

			foreach (Compression c in list)
				if (c.Comp == compression)
					return c;

			// Thrown when the compression is not in the active encoder's table, for example a JPEG
			// mode while software encoding is active. GetRfbEncodings catches it and falls back to
			// defaults; GetSupportedColorDepthsForCompression does not.
			throw new ArgumentException();
		}

		/**
		 * Find the definition for a color depth
		 * @param colorDepth Depth
		 * @return Definition
		 */
		private ColorDepth LookupColorDepth(RcCoreConstants.ColorDepth colorDepth)
		{
			List<ColorDepth> list = supportIct4kEnc ? colorDepthsIct4k : (supportIctEnc ? colorDepthsIct : (supportHwEnc ? colorDepthsHw : colorDepthsSw));

			foreach (ColorDepth c in list)
				if (c.Depth == colorDepth)
					return c;

			// Thrown when the depth is not in the active encoder's table, for example COLOR_16_BIT
			// with LEVEL_n in software is allowed, but COLOR_24_BIT is not in any table here.
			throw new ArgumentException();
		}
		
		public override List<RcCoreConstants.Predefine> GetSupportedPredefines()
		{
			List<RcCoreConstants.Predefine> predefSupported = new List<RcCoreConstants.Predefine>();

			List<Predefine> predef = supportIct4kEnc ? predefinesIct4k : (supportIctEnc ? predefinesIct : (supportHwEnc ? predefinesHw : predefinesSw));
			foreach (Predefine predefine in predef)
				predefSupported.Add(predefine.Predef);

			return predefSupported;
		}

		public override List<RcCoreConstants.ColorDepth> GetSupportedColorDepths()
		{
			List<RcCoreConstants.ColorDepth> depthSupported = new List<RcCoreConstants.ColorDepth>();

			List<ColorDepth> depths = supportIct4kEnc ? colorDepthsIct4k : (supportIctEnc ? colorDepthsIct : (supportHwEnc ? colorDepthsHw : colorDepthsSw));
			foreach (ColorDepth depth in depths)
				depthSupported.Add(depth.Depth);

			return depthSupported;
		}

		public override List<RcCoreConstants.Compression> GetSupportedCompressions()
		{
			List<RcCoreConstants.Compression> compSupported = new List<RcCoreConstants.Compression>();

			List<Compression> comp = supportIct4kEnc ? compressionsIct4k : (supportIctEnc ? compressionsIct : (supportHwEnc ? compressionsHw : compressionsSw));
			foreach (Compression c in comp)
				compSupported.Add(c.Comp);

			return compSupported;
		}

		public override List<RcCoreConstants.ColorSubsampling> GetSupportedColorSubsamplings()
		{
			// Only for ICT 4K, hard-coded values for now!
			return new List<RcCoreConstants.ColorSubsampling>() { RcCoreConstants.ColorSubsampling.UNSPECIFIED };
		}

		public override List<RcCoreConstants.Smoothing> GetSupportedSmoothingValues()
		{
			List<RcCoreConstants.Smoothing> smSupported = new List<RcCoreConstants.Smoothing>();

			// ICT offers only NONE, while other encoders offer every value of the Smoothing enum.
			if (supportIctEnc)
				smSupported.Add(RcCoreConstants.Smoothing.NONE);
			else
				smSupported.AddRange((IEnumerable<RcCoreConstants.Smoothing>)Enum.GetValues(typeof(RcCoreConstants.Smoothing)));

			return smSupported;

		}

		public override List<RcCoreConstants.ColorDepth> GetSupportedColorDepthsForCompression(RcCoreConstants.Compression compression)
		{
			Compression c = LookupCompression(compression);

			// This returns the shared list instance from the table, not a copy. Changing it would
			// alter the allowed combinations for every later caller.
			return c.PossibleColorDepths;
		}

		public override List<RcCoreConstants.Compression> GetSupportedCompressionsForColorDepth(RcCoreConstants.ColorDepth colorDepth)
		{
			ColorDepth c = LookupColorDepth(colorDepth);

			// This also returns the shared table list, not a copy.
			return c.PossibleCompressions;
		}

		public override RcCoreConstants.ColorDepth  GetColorDepthForPredefine(RcCoreConstants.Predefine predefine)
		{
			Predefine p = LookupPredefine(predefine);

			return p.Depth;
		}

		public override RcCoreConstants.Compression GetCompressionForPredefine(RcCoreConstants.Predefine predefine)
		{
			Predefine p = LookupPredefine(predefine);

			return p.Comp;
		}

		public override bool GetLossyForPredefine(RcCoreConstants.Predefine predefine)
		{
			Predefine p = LookupPredefine(predefine);

			return p.Lossy;
		}

		public override void SetPredefine(RcCoreConstants.Predefine predefine)
		{
			Predefine p = LookupPredefine(predefine);

			// Applying a profile switches to PREDEFINED and overwrites all three settings
			// together. Subsampling is left untouched.
			encodingType = ENCODING_TYPE_PREDEFINED;
			colorDepth = p.Depth;
			compression = p.Comp;
			lossy = p.Lossy;
		}

		public override void SetEncodingToAuto()
		{
			encodingType = ENCODING_TYPE_AUTO;
		}

		public override void SetColorDepth(RcCoreConstants.ColorDepth colorDepth)
		{
			// We don't check whether this color depth is valid for the current compression mode or not. This may result in
			// an invalid combination, which is fixed later anyway by changing this combination to a valid one

			encodingType =  ENCODING_TYPE_ADVANCED;
			this.colorDepth = colorDepth;
		}

		public override void SetLossy(bool lossy)
		{
			// Unlike the other setters, this leaves encodingType unchanged.
			this.lossy = lossy;
		}

		public override void SetCompression(RcCoreConstants.Compression compression)
		{
			// We don't check whether this compression mode is valid for the current color depth or not. This may result in
			// an invalid combination, which is fixed later anyway by changing this combination to a valid one

			encodingType = ENCODING_TYPE_ADVANCED;
			this.compression = compression;
		}

		public override void SetColorSubsampling(RcCoreConstants.ColorSubsampling subsampling)
		{
			// We don't check whether this subsampling is valid for the current color depth or not. This may result in
			// an invalid combination, which is fixed later anyway by changing this combination to a valid one

			encodingType =  ENCODING_TYPE_ADVANCED;
			this.subsampling = subsampling;
		}

		public override void SetEncodingTypeFromRfb(string type)
		{
			// Ignore changes if encodings are set by user or as predefinition
			if (encodingType != ENCODING_TYPE_NOT_SET)
				return;

			logger.DebugFormat(T._("Using encoding type {0}"), type);

			// Matching is case-insensitive. A null type throws here, and any unknown text falls
			// back to auto.
			if (type.ToLower().Equals("auto"))
				encodingType = ENCODING_TYPE_AUTO;
			else if (type.ToLower().Equals("preconf"))
				encodingType = ENCODING_TYPE_PREDEFINED;
			else if (type.ToLower().Equals("manual"))
				encodingType = ENCODING_TYPE_ADVANCED;
			else
			{
				logger.WarnFormat(T._("Unknown RFB encoding type received: {0}, using Auto"), type);

				encodingType = ENCODING_TYPE_AUTO;
			}

			rcCoreImpl.HandleEncodingAutoChanged(encodingType == ENCODING_TYPE_AUTO);
		}

		public override void SetEncodingPredefineFromRfb(string predefine)
		{
			// The profile from the server is only applied when the mode is PREDEFINED, which is
			// set by SetEncodingTypeFromRfb or SetPredefine. Otherwise it is ignored.
			if (encodingType == ENCODING_TYPE_PREDEFINED)
			{
				logger.DebugFormat(T._("Using predefined encoding {0}"), predefine);

				// Converting the name goes through the shared converter. An unknown profile name
				// throws from LookupPredefine, which is not caught here.
				SetPredefine(GetPredefineFromString(predefine));

				rcCoreImpl.HandleEncodingColorDepthChanged(colorDepth);
				rcCoreImpl.HandleEncodingCompressionChanged(compression);
				rcCoreImpl.HandleEncodingLossyChanged(lossy);
			}
		}

		public override void SetEncodingCompressionFromRfb(string compression)
		{
			SetEncodingCompression(GetCompressionFromString(compression));
		}

		private void SetEncodingCompression(RcCoreConstants.Compression compression)
		{
			// The server's compression is only taken in ADVANCED mode. In other modes it is
			// discarded and nothing is reported.
			if (encodingType == ENCODING_TYPE_ADVANCED)
			{
				logger.DebugFormat(T._("Using compression {0}"), compression);

				SetCompression(compression);
				
				rcCoreImpl.HandleEncodingCompressionChanged(this.compression);
			}
		}
		
		public override void SetEncodingColorDepthFromRfb(string colorDepth)
		{
			SetEncodingColorDepth(GetColorDepthFromString(colorDepth));
		}

		private void SetEncodingColorDepth(RcCoreConstants.ColorDepth colorDepth)
		{
			// The server's colour depth is only taken in ADVANCED mode. In other modes it is
			// discarded and nothing is reported.
			if (encodingType == ENCODING_TYPE_ADVANCED)
			{
				logger.DebugFormat(T._("Using color depth {0}"), colorDepth);

				SetColorDepth(colorDepth);

				rcCoreImpl.HandleEncodingColorDepthChanged(this.colorDepth);
			}
		}

		public override RcCoreConstants.ColorDepth GetColorDepth()
		{
			return colorDepth;
		}

		public override RcCoreConstants.Compression GetCompression()
		{
			return compression;
		}

		/**
		 * Encode the given inputs to the ICT encoding vector
		 * @param compression Mode to set
		 * @param colorDepth Depth to set
		 * @return Encoding vector field
		 */
		protected virtual uint GetIctEnc(RcCoreConstants.Compression compression, RcCoreConstants.ColorDepth colorDepth)
		{
			throw new System.InvalidOperationException();
		}

		/**
		 * Encode the given inputs to the ICT 4k encoding vector
		 * @param compression Mode to set
		 * @param colorDepth Depth to set
		 * @param colorSubsampling Subsampling to set
		 * @return Encoding vector field
		 */
		protected virtual uint GetIct4kEnc(RcCoreConstants.Compression compression, RcCoreConstants.ColorDepth colorDepth, RcCoreConstants.ColorSubsampling subsampling)
		{
			throw new System.InvalidOperationException();
		}

		public override uint[] GetRfbEncodings()
		{
			// Four slots are allocated, but only slots 0 and 1 are ever written here. The rest
			// stay 0.
			uint[] rfbEncodings = new uint[4];

			// If no auto mode is supported for the encoder, fallback to manual mode with predefined settings
			if (encodingType == ENCODING_TYPE_AUTO && !rcCoreImpl.IsEncodingAutoSupported())
			{
				encodingType = ENCODING_TYPE_ADVANCED;
				rcCoreImpl.HandleEncodingAutoChanged(false);
				rcCoreImpl.HandleEncodingColorDepthChanged(colorDepth);
				rcCoreImpl.HandleEncodingCompressionChanged(compression);
				rcCoreImpl.HandleEncodingLossyChanged(lossy);
			}

			// Automatic encoding settings

			if (encodingType == ENCODING_TYPE_AUTO)
			{
				if (supportIct4kEnc)
				{
					// This is not a JPEG standard procedure, but a workaround!
					// Enable all possible encodings with no color, but if color is enabled, set it to JPEG! JPEG can code without color too...
					rfbEncodings[0] = 255;

					// ICT4k allows dynamic changes of parameters: Don't set a predefined value, but choose a reasonable one
					rfbEncodings[1] |= GetIct4kEnc(RcCoreConstants.Compression.JPEG_75, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.UNSPECIFIED);
				}
				else if (supportIctEnc)
				{
					// This is no JPEG standard procedure, but a workaround!
					// Enable all possible encodings with no color, but if color is enabled, set it to JPEG! JPEG can code without color too...
					rfbEncodings[0] = 255;

					// ICT allows dynamic changes of parameters: Don't set a predefined value, but choose a reasonable one
					rfbEncodings[1] |= GetIctEnc(RcCoreConstants.Compression.JPEG_75, RcCoreConstants.ColorDepth.COLOR_24_BIT);
				}
				else
				{
					// Automatic encodings quality and colors depend on the software/hardware state

					// Software encoding, automatic settings: Use LEVEL_5 because it is lossy and has a good tradeoff between speed and
					// compression ratio.
					Compression c = LookupCompression(RcCoreConstants.Compression.LEVEL_5);
					// The color depth in automatic mode is set to max -> COLOR_8_BIT
					ColorDepth d = LookupColorDepth(RcCoreConstants.ColorDepth.COLOR_8_BIT);

					if (supportHwEnc)
					{
						// Hardware encoding
						rfbEncodings[0] = 255;

						// Hardware auto request for LEVEL_5 with COLOR_8_BIT: encoding 128
						// combined with zlib level 5 and lossless subencoding 3. The lossy flag is
						// not consulted here.
						rfbEncodings[1] =
								c.RfbEncoding |
								RfbConstants.rfbEncodingParamZLIB(c.RfbCompressionLevel) |
								RfbConstants.rfbEncodingParamSubenc(d.RfbLrleSubencLossless);
					}
					else
					{
						// Software encoding
						rfbEncodings[0] = 127;

						// Software auto request for LEVEL_5 with COLOR_8_BIT: encoding 7 combined
						// with zlib level 5 and software subencoding 8.
						rfbEncodings[1] =
								c.RfbEncoding |
								RfbConstants.rfbEncodingParamZLIB(c.RfbCompressionLevel) |
								RfbConstants.rfbEncodingParamSubenc(d.RfbSubencSw);
					}
				}
			}
			else // encodingType != AUTO
			{
				try
				{
					// Manual encodings settings

					Compression c = LookupCompression(compression);
					ColorDepth d = LookupColorDepth(colorDepth);

					if (supportIct4kEnc)
					{
						// ICT4k: Everything in one field
						rfbEncodings[0] = GetIct4kEnc(compression, colorDepth, subsampling);
					}
					else if (supportIctEnc)
					{
						// ICT: Everything in one field
						rfbEncodings[0] = GetIctEnc(compression, colorDepth);
					}
					else
					{
						// SW/HW: RFB encoding and combination mode
						rfbEncodings[0] =
						(c.RfbEncoding | RfbConstants.rfbEncodingParamZLIB(c.RfbCompressionLevel));

						// SW/HW : In SW mode, the software subencoding is used. In HW mode, we select either
						// the lossy or lossless RLE encoding.
						if (!supportHwEnc)
							rfbEncodings[0] |= RfbConstants.rfbEncodingParamSubenc(d.RfbSubencSw);
						else if (lossy)
							rfbEncodings[0] |= RfbConstants.rfbEncodingParamSubenc(d.RfbLrleSubencLossy);
						else
							rfbEncodings[0] |= RfbConstants.rfbEncodingParamSubenc(d.RfbLrleSubencLossless);
					}
				}
				catch (Exception)
				{
					logger.Warn("Invalid encoding settings found, using default ones");

					// SW/HW encoding

					if (supportIct4kEnc)
					{
						rfbEncodings[0] = GetIct4kEnc(RcCoreConstants.Compression.JPEG_75, RcCoreConstants.ColorDepth.COLOR_24_BIT, RcCoreConstants.ColorSubsampling.UNSPECIFIED);
					}
					else if (supportIctEnc)
					{
						rfbEncodings[0] = GetIctEnc(RcCoreConstants.Compression.JPEG_75, RcCoreConstants.ColorDepth.COLOR_24_BIT);
					}
					else if (supportHwEnc)
					{
						// LRLE with the lossless 16 bit subencoding
						rfbEncodings[0] = 128 | RfbConstants.rfbEncodingParamSubenc(1);
					}
					else
					{
						// Software fallback is encoding 5, the value the software table gives
						// UNCOMPRESSED. No zlib level or subencoding is added.
						rfbEncodings[0] = 5;
					}
				}
			}

			return rfbEncodings;
		}

		public override RfbPixelFormat GetRfbPixelFormat()
		{
			try
			{
				// Automatic mode will always use 8 bit encoding
				if (encodingType == ENCODING_TYPE_AUTO && !supportIctEnc)
				{
					ColorDepth d = LookupColorDepth(RcCoreConstants.ColorDepth.COLOR_8_BIT);

					return d.PixelFormat;
				}
				else
				{
					ColorDepth d = LookupColorDepth(colorDepth);
					
					return d.PixelFormat;
				}
			}
			catch (Exception)
			{
				// Exception may occur before signal is handled, ignore it in that case and use default value
				logger.Warn("Invalid encoding settings found, using default ones");

				// Falls back to the 16-bit format when the depth is not in the active table. The
				// hardware table uses 16 bit for every depth.
				return RfbPixelFormat.rfbPixelFormat16Bit;
			}
		}
	}
}

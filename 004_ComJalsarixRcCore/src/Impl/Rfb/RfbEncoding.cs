/*
 * Declares the abstract contract for a model of the stream's encoding settings. A concrete
 * subclass reports the predefines, color depths, compressions, subsamplings and smoothing values
 * it supports. It takes settings either as enum values or as strings received over RFB, and turns
 * the current choice into an RFB encoding list and pixel format. The base class itself only stores
 * a logger, the core object and three support flags for subclasses. The nested Converter maps RFB
 * strings to enum values and falls back to a fixed default for unknown text.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Rfb
{
    abstract class RfbEncoding
    {
    	protected ILog logger;
    	protected RcCoreImpl rcCoreImpl;

    	/// <summary>
    	/// All three flags start false, so a subclass sees no hardware, ICT or 4K ICT support until
    	/// the matching setter runs.
    	/// </summary>
    	protected Boolean supportHwEnc = false;
    	protected Boolean supportIctEnc = false;
    	protected Boolean supportIct4kEnc = false;

    	/// <summary>
    	/// Stores both arguments as given, with no null check.
    	/// </summary>
    	public RfbEncoding(ILog logger, RcCoreImpl rcCoreImpl)
    	{
    		this.logger = logger;
    		this.rcCoreImpl = rcCoreImpl;
    	}

    	/**
    	 * Method has to be called before querying the supported predefines
         *
    	 * @param supportHwEnc
    	 */
    	public void HwEncSupported(Boolean supportHwEnc)
    	{
    		this.supportHwEnc = supportHwEnc;
    	}


    	/// <summary>
    	/// Unlike HwEncSupported, the ICT setters are virtual, so a subclass can override them to
    	/// do more than store the flag.
    	/// </summary>
    	public virtual void IctEncSupported(Boolean supportIctEnc)
    	{
    		this.supportIctEnc = supportIctEnc;
    	}

    	public virtual void Ict4kEncSupported(Boolean supportIct4kEnc)
    	{
    		this.supportIct4kEnc = supportIct4kEnc;
    	}

    	public abstract List<RcCoreConstants.Predefine> GetSupportedPredefines();

    	public abstract List<RcCoreConstants.ColorDepth> GetSupportedColorDepths();

    	public abstract List<RcCoreConstants.Compression> GetSupportedCompressions();
    	
    	public abstract List<RcCoreConstants.ColorSubsampling> GetSupportedColorSubsamplings();

        public abstract List<RcCoreConstants.Smoothing> GetSupportedSmoothingValues();

        /// <summary>
        /// These two cross queries narrow one setting given a choice in the other: depths valid for
        /// a compression, and compressions valid for a depth.
        /// </summary>
        public abstract List<RcCoreConstants.ColorDepth> GetSupportedColorDepthsForCompression(RcCoreConstants.Compression compression);

    	public abstract List<RcCoreConstants.Compression> GetSupportedCompressionsForColorDepth(RcCoreConstants.ColorDepth colorDepth);
    	
    	public abstract RcCoreConstants.ColorDepth GetColorDepthForPredefine(RcCoreConstants.Predefine predefine);

        public abstract RcCoreConstants.Compression GetCompressionForPredefine(RcCoreConstants.Predefine predefine);
    	
    	public abstract Boolean GetLossyForPredefine(RcCoreConstants.Predefine predefine);

    	public abstract void SetColorDepth(RcCoreConstants.ColorDepth colorDepth);

        public abstract void SetCompression(RcCoreConstants.Compression compression);
    	
    	public abstract void SetColorSubsampling(RcCoreConstants.ColorSubsampling subsampling);

    	public abstract void SetLossy(Boolean lossy);
    	
    	public abstract void SetPredefine(RcCoreConstants.Predefine predefine);
    	
    	public abstract void SetEncodingToAuto();

    	/// <summary>
    	/// These receive the RFB text forms that Converter below maps onto ColorDepth, Compression
    	/// and Predefine.
    	/// </summary>
    	public abstract void SetEncodingTypeFromRfb(String type);

    	public abstract void SetEncodingPredefineFromRfb(String predefine);

    	public abstract void SetEncodingCompressionFromRfb(String compression);

    	public abstract void SetEncodingColorDepthFromRfb(String colorDepth);
    	
    	/// <summary>
    	/// The uint elements match the type of the rfbEncoding* constants and the rfbEncodingParam*
    	/// helpers in RfbConstants.
    	/// </summary>
    	public abstract uint[] GetRfbEncodings();
    	
    	public abstract	RfbPixelFormat GetRfbPixelFormat();
    	
    	public abstract RcCoreConstants.ColorDepth GetColorDepth();

        public abstract RcCoreConstants.Compression GetCompression();


    	/// <summary>
    	/// Each instance builds its own three lookup tables in the constructor and never changes
    	/// them afterwards.
    	/// </summary>
    	protected class Converter
    	{
	    	private Dictionary<String, RcCoreConstants.ColorDepth>	colorMap;
	    	private Dictionary<String, RcCoreConstants.Compression>	compressionMap;
	    	private Dictionary<String, RcCoreConstants.Predefine>	predefinesMap;

	    	public Converter()
	    	{
	    		colorMap = new Dictionary<String, RcCoreConstants.ColorDepth>();
                // Dictionary.Add throws on a repeated key, so each new entry needs a string not
                // already in its map. Keys are compared case-sensitively, so "Color_32bpp" does
                // not match "color_32bpp".
                colorMap.Add("color_32bpp", RcCoreConstants.ColorDepth.COLOR_32_BIT);
                colorMap.Add("color_24bpp", RcCoreConstants.ColorDepth.COLOR_24_BIT);
                colorMap.Add("color_16bpp", RcCoreConstants.ColorDepth.COLOR_16_BIT);
                colorMap.Add("color_8bpp", RcCoreConstants.ColorDepth.COLOR_8_BIT);
                colorMap.Add("color_4bpp", RcCoreConstants.ColorDepth.COLOR_4_BIT);
                colorMap.Add("grey_8bpp", RcCoreConstants.ColorDepth.GREY_8_BIT);
                colorMap.Add("grey_4bpp", RcCoreConstants.ColorDepth.GREY_4_BIT);
                colorMap.Add("grey_3bpp", RcCoreConstants.ColorDepth.GREY_3_BIT);
                colorMap.Add("grey_2bpp", RcCoreConstants.ColorDepth.GREY_2_BIT);
                colorMap.Add("grey_1bpp", RcCoreConstants.ColorDepth.BW_1_BIT);
                colorMap.Add("ycbcr_233", RcCoreConstants.ColorDepth.SUB_YCBCR_233);
                colorMap.Add("ycbcr_244", RcCoreConstants.ColorDepth.SUB_YCBCR_244);
                colorMap.Add("ycbcr_333", RcCoreConstants.ColorDepth.SUB_YCBCR_333);
                colorMap.Add("ycbcr_344", RcCoreConstants.ColorDepth.SUB_YCBCR_344);
                colorMap.Add("ycbcr_433", RcCoreConstants.ColorDepth.SUB_YCBCR_433);
                colorMap.Add("ycbcr_444", RcCoreConstants.ColorDepth.SUB_YCBCR_444);

	    		compressionMap = new Dictionary<String, RcCoreConstants.Compression>();
                compressionMap.Add("uncompressed", RcCoreConstants.Compression.UNCOMPRESSED);
                compressionMap.Add("comp1", RcCoreConstants.Compression.LEVEL_1);
                compressionMap.Add("comp2", RcCoreConstants.Compression.LEVEL_2);
                compressionMap.Add("comp3", RcCoreConstants.Compression.LEVEL_3);
                compressionMap.Add("comp4", RcCoreConstants.Compression.LEVEL_4);
                compressionMap.Add("comp5", RcCoreConstants.Compression.LEVEL_5);
                compressionMap.Add("comp6", RcCoreConstants.Compression.LEVEL_6);
                compressionMap.Add("comp7", RcCoreConstants.Compression.LEVEL_7);
                compressionMap.Add("comp8", RcCoreConstants.Compression.LEVEL_8);
                compressionMap.Add("comp9", RcCoreConstants.Compression.LEVEL_9);
                compressionMap.Add("jpeg_6_25", RcCoreConstants.Compression.JPEG_6_25);
                compressionMap.Add("jpeg_9", RcCoreConstants.Compression.JPEG_9);
                compressionMap.Add("jpeg_12_5", RcCoreConstants.Compression.JPEG_12_5);
                compressionMap.Add("jpeg_18", RcCoreConstants.Compression.JPEG_18);
                compressionMap.Add("jpeg_25", RcCoreConstants.Compression.JPEG_25);
                compressionMap.Add("jpeg_31", RcCoreConstants.Compression.JPEG_31);
                compressionMap.Add("jpeg_36", RcCoreConstants.Compression.JPEG_36);
                compressionMap.Add("jpeg_42", RcCoreConstants.Compression.JPEG_42);
                compressionMap.Add("jpeg_50", RcCoreConstants.Compression.JPEG_50);
                compressionMap.Add("jpeg_60", RcCoreConstants.Compression.JPEG_60);
                compressionMap.Add("jpeg_65", RcCoreConstants.Compression.JPEG_65);
                compressionMap.Add("jpeg_70", RcCoreConstants.Compression.JPEG_70);
                compressionMap.Add("jpeg_75", RcCoreConstants.Compression.JPEG_75);
                compressionMap.Add("jpeg_80", RcCoreConstants.Compression.JPEG_80);
                compressionMap.Add("jpeg_85", RcCoreConstants.Compression.JPEG_85);
                compressionMap.Add("jpeg_87_5", RcCoreConstants.Compression.JPEG_87_5);
                compressionMap.Add("jpeg_90", RcCoreConstants.Compression.JPEG_90);
                compressionMap.Add("jpeg_92_5", RcCoreConstants.Compression.JPEG_92_5);
                compressionMap.Add("jpeg_93_75", RcCoreConstants.Compression.JPEG_93_75);
                compressionMap.Add("jpeg_lossless", RcCoreConstants.Compression.JPEG_LOSSLESS);
                compressionMap.Add("lbe", RcCoreConstants.Compression.LOW_BANDWIDTH_MODE);

	    		predefinesMap = new Dictionary<String, RcCoreConstants.Predefine>();
                // Two strings lead to each of LAN_HICOLOR ("videohi", "lanhi") and LAN ("video",
                // "lan"), so a Predefine cannot be mapped back to one unique string.
                predefinesMap.Add("videohi", RcCoreConstants.Predefine.LAN_HICOLOR);
                predefinesMap.Add("video", RcCoreConstants.Predefine.LAN);
                predefinesMap.Add("lanhi", RcCoreConstants.Predefine.LAN_HICOLOR);
                predefinesMap.Add("lan", RcCoreConstants.Predefine.LAN);
                predefinesMap.Add("dsl", RcCoreConstants.Predefine.DSL);
                predefinesMap.Add("umts", RcCoreConstants.Predefine.UMTS);
                predefinesMap.Add("isdn", RcCoreConstants.Predefine.ISDN);
                predefinesMap.Add("modem", RcCoreConstants.Predefine.MODEM);
                // Same text as RfbConstants.fourBitColorModemValue.
                predefinesMap.Add("modem_4bit", RcCoreConstants.Predefine.MODEM_4BIT);
                predefinesMap.Add("gprs", RcCoreConstants.Predefine.GPRS);
                predefinesMap.Add("gsm", RcCoreConstants.Predefine.GSM);
	    	}

	    	/// <summary>
	    	/// A missing key makes the indexer throw KeyNotFoundException, which is caught and
	    	/// turned into COLOR_16_BIT. For example, "color_15bpp" yields COLOR_16_BIT. A null
	    	/// string throws ArgumentNullException instead, which is not caught.
	    	/// </summary>
	    	public RcCoreConstants.ColorDepth GetColorDepthFromString(String s)
	    	{
	    		try
	    		{
	    			return colorMap[s];
				}
				catch (KeyNotFoundException)
	    		{
	    			return RcCoreConstants.ColorDepth.COLOR_16_BIT;
	    		}
	    	}

	    	/// <summary>
	    	/// The same pattern applies here: unknown text such as "comp10" yields UNCOMPRESSED,
	    	/// and null still throws.
	    	/// </summary>
	    	public RcCoreConstants.Compression GetCompressionFromString(String s)
	    	{
	    		try
	    		{
	    			return compressionMap[s];
				}
				catch (KeyNotFoundException)
	    		{
	    			return RcCoreConstants.Compression.UNCOMPRESSED;
	    		}
	    	}

	    	/// <summary>
	    	/// An unknown string yields LAN_HICOLOR, the same result as "videohi" or "lanhi", so a
	    	/// caller cannot tell an unrecognized name from those two.
	    	/// </summary>
	    	public RcCoreConstants.Predefine GetPredefineFromString(String s)
	    	{
	    		try
	    		{
	    			return predefinesMap[s];
				}
				catch (KeyNotFoundException)
	    		{
	    			return RcCoreConstants.Predefine.LAN_HICOLOR;
	    		}
	    	}
	    }
    }
}

/*
 * Chooses between a native and a managed LBE decoder for each of four variants: the default one
 * and the 4k 4:2:0, 4:2:2 and 4:4:4 ones. Each static factory first asks NativeImageDecodingHelper
 * whether native decoding should be used. If so, it constructs and returns the native class. If
 * that constructor throws RcException, it falls through to the managed class of the same variant.
 * The abstract class itself only forwards its constructor arguments to ImageDecoderHive.
 */
using Com.Jalsarix.Core;
using log4net;
using Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Ehive;
using System.Security.Cryptography;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive
{
    abstract class ImageDecoderLbe : ImageDecoderHive
    {
        protected ImageDecoderLbe(ILog logger, RfbHandler rfbHandler, int bitstreamFormat) : base(logger, rfbHandler, bitstreamFormat)
        {
        }

        /// <summary>
        /// Only RcException triggers the fallback; any other exception thrown while constructing
        /// the native decoder reaches the caller.
        /// </summary>
        public static ImageDecoderLbe GetDecoder(ILog logger, RfbHandler rfbHandler)
        {
            if (NativeImageDecodingHelper.UseNativeDecoder(logger))
            {
                try
                {
                    // The message is written before the constructor runs, so a failed native
                    // attempt logs it and then the managed-decoder message as well.
                    logger.Info("Using hardware accelerated native LBE decoder");
                    return new ImageDecoderLbeNative(logger, rfbHandler);
                }
                catch (RcException)
                {
                    // fall back to the C# decoder
                }
            }

            logger.Info("Using C# LBE decoder");
            return new ImageDecoderLbeCs(logger, rfbHandler);
        }
        /// <summary>
        /// Same selection as GetDecoder, applied to the 4k 4:2:0 classes.
        /// </summary>
        public static ImageDecoderLbe GetDecoder4k420(ILog logger, RfbHandler rfbHandler)
        {
            if (NativeImageDecodingHelper.UseNativeDecoder(logger))
            {
                try
                {
                    logger.Info("Using hardware accelerated native LBE 4:2:0 decoder");
                    return new ImageDecoderLbe4k420Native(logger, rfbHandler);
                }
                catch (RcException)
                {
                    // fall back to the C# decoder
                }
            }

            logger.Info("Using C# LBE 4:2:0 decoder");
            return new ImageDecoderLbe4k420Cs(logger, rfbHandler);
        }
        /// <summary>
        /// Same selection as GetDecoder, applied to the 4k 4:2:2 classes.
        /// </summary>
        public static ImageDecoderLbe GetDecoder4k422(ILog logger, RfbHandler rfbHandler)
        {
            if (NativeImageDecodingHelper.UseNativeDecoder(logger))
            {
                try
                {
                    logger.Info("Using hardware accelerated native LBE 4:2:2 decoder");
                    return new ImageDecoderLbe4k422Native(logger, rfbHandler);
                }
                catch (RcException)
                {
                    // fall back to the C# decoder
                }
            }

            logger.Info("Using C# LBE 4:2:2 decoder");
            return new ImageDecoderLbe4k422Cs(logger, rfbHandler);
        }

        /// <summary>
        /// Same selection as GetDecoder, applied to the 4k 4:4:4 classes.
        /// </summary>
        public static ImageDecoderLbe GetDecoder4k444(ILog logger, RfbHandler rfbHandler)
        {
            if (NativeImageDecodingHelper.UseNativeDecoder(logger))
            {
                try
                {
                    logger.Info("Using hardware accelerated native LBE 4:4:4 decoder");
                    return new ImageDecoderLbe4k444Native(logger, rfbHandler);
                }
                catch (RcException)
                {
                    // fall back to the C# decoder
                }
            }

            logger.Info("Using C# LBE 4:4:4 decoder");
            return new ImageDecoderLbe4k444Cs(logger, rfbHandler);
        }
    }
}

/*
 * Defines the contract for converting YCbCr image planes into RGB pixels in an int framebuffer.
 * There are plain variants for 4:2:0, 4:2:2 and 4:4:4 chroma layouts, and quantized variants that
 * take luma bytes and a single ushort chroma array with their sizes. The factory picks the native
 * implementation when the library check passes and the managed one otherwise.
 */
using System;
using log4net;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings
{
    /// <summary>
    /// Abstraction of rendering YCbCr images to RGB
    /// </summary>
    abstract class YCbCrRenderer : IDisposable
    {
        public abstract int ContrastEnhance
        {
            set;
        }
        public abstract bool ClientPostprocessingEnabled
        {
            set;
        }

        public static YCbCrRenderer GetYCbCrRenderer(ILog logger)
        {
            // The native check is cached process-wide, so all renderers created in one process
            // take the same branch here.
            if (NativeImageDecodingHelper.UseNativeDecoder(logger))
            {
                // The info line is logged before construction, so it appears even when the
                // constructor fails. Only an RcException triggers the fallback to the managed
                // renderer; any other exception propagates to the caller.
                try
                {
                    logger.Info("Using hardware accelerated native YCbCr renderer");
                    return new YCbCrRendererNative(logger);
                }
                catch (RcException)
                {
                    // fall through
                }
            }
            logger.Info("Using C# YCbCr renderer");
            return new YCbCrRendererCs(logger);
        }

        public abstract void DrawDataYCbCr420(int[] buffer, int framebufwidth, int framebufheight,
                int x, int y, int w, int h, int updateWidth, byte[] pY, byte[] pCb, byte[] pCr,
                byte[] skipTiles);

        public abstract void DrawDataYCbCr422(int[] buffer, int framebufwidth, int framebufheight,
                int x, int y, int w, int h, int updateWidth, byte[] pY, byte[] pCb, byte[] pCr,
                byte[] skipTiles);

        public abstract void DrawDataYCbCr444(int[] buffer, int framebufwidth, int framebufheight,
                int x, int y, int w, int h, int updateWidth, byte[] pY, byte[] pCb, byte[] pCr,
                byte[] skipTiles);

        public abstract void DrawDataYCbCr420Quantized(int[] buffer, int framebufwidth, int framebufheight,
                int ySize, int cSize, int x, int y, int w, int h, int updateWidth, byte[] pY, ushort[] pC,
                byte[] skipTiles);

        public abstract void DrawDataYCbCr422Quantized(int[] buffer, int framebufwidth, int framebufheight, 
                int ySize, int cSize, int x, int y, int w, int h, int updateWidth, byte[] pY, ushort[] pC,
                byte[] skipTiles);
        public abstract void DrawDataYCbCr444Quantized(int[] buffer, int framebufwidth, int framebufheight,
                int ySize, int cSize, int x, int y, int w, int h, int updateWidth, byte[] pY, ushort[] pC,
                byte[] skipTiles);

        /// <summary>
        /// Does nothing by default; implementations that hold resources can override it.
        /// </summary>
        public virtual void Dispose() { }
    }
}

/*
 * Decodes LBE rectangles through a native library instead of managed code. A static constructor
 * picks the x86 or x64 binding by pointer size. Each instance creates a NativeImageDecodingHelper
 * and, from its renderer, stream buffer and logger pointers, a native decoder handle. DecodeImage
 * points the helper at the update stream, pins the ARGB buffer and passes the whole rectangle to
 * one native call, whose 64-bit result carries either -1 or the region to report. Contrast and
 * post-processing settings go straight to the native renderer, and Dispose releases the decoder
 * handle before the helper.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Com.Jalsarix.Core;
using log4net;
using System.Drawing;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive
{
    class ImageDecoderLbeNative : ImageDecoderLbe
    {
        /// <summary>
        /// Chunk size used when the update is received chunk-wise
        /// </summary>
        private const int defaultChunkFetchSize = 32768;
        /// <summary>
        /// Native helper with buffer for streams
        /// </summary>
        private readonly NativeImageDecodingHelper nativeHelper;

        /// <summary>
        /// Native handle used to call native methods
        /// </summary>
        private IntPtr imageDecoderLBE;

        /// <summary>
        /// Forwarded to the native renderer held by nativeHelper; the managed side stores no copy
        /// of the value.
        /// </summary>
        public override int ContrastEnhance
        {
            set
            {
                SetContrastEnhance(nativeHelper.RCRenderer, value);
            }
        }

        public override bool ClientPostprocessingEnabled
        {
            set
            {
                SetClientPostprocessingEnabled(nativeHelper.RCRenderer, value);
            }
        }

#region dllimports

        /// <summary>
        /// Only the file matching the process architecture is loaded, and only when its first entry
        /// point is called.
        /// </summary>
        public const string LibNameX86 = "libimagedecoder_x86.dll";
        public const string LibNameX64 = "libimagedecoder_x64.dll";
        /// <summary>
        /// Every DllImport below uses cdecl, so the native exports must use that convention too.
        /// </summary>
        public const CallingConvention Convention = CallingConvention.Cdecl;
        
        /// <summary>
        /// One abstract member per native entry point. Each subclass binds the same entry point
        /// names to a different library file, because a DllImport takes its library name as a
        /// compile-time constant.
        /// </summary>
        private abstract class NativeLbeApi
        {
            protected const string CreateImageDecoderEntryPoint = "csharp_ImageDecoderLBE_createImageDecoder";
            protected const string DeleteImageDecoderEntryPoint = "csharp_ImageDecoderLBE_deleteImageDecoder";
            protected const string SetContrastEnhanceEntryPoint = "csharp_ImageDecoderLBE_setContrastEnhance";
            protected const string SetClientPostprocessingEnabledEntryPoint = "csharp_ImageDecoderLBE_setClientPostprocessingEnabled";
            protected const string PerformLBEEntryPoint = "csharp_ImageDecoderLBE_performLBE";

            /// <summary>
            /// Returns the native decoder handle; bitstreamFormat and mode are passed through
            /// unchanged from the constructor.
            /// </summary>
            internal abstract IntPtr CreateImageDecoder(IntPtr pRenderer, IntPtr pStreambuffer, IntPtr pLogger, Int32 numberOfThreads, Int32 bitstreamFormat, Int32 mode);

            internal abstract void DeleteImageDecoder(IntPtr pImageDecoder);

            internal abstract void SetContrastEnhance(IntPtr pRenderer, int contrast);

            internal abstract void SetClientPostprocessingEnabled(IntPtr pRenderer, bool enabled);

            /// <summary>
            /// Decodes one rectangle into destbuf and returns -1 on failure or a packed region that
            /// DecodeImage unpacks.
            /// </summary>
            internal abstract Int64 PerformLBE(Int32 streamsize, IntPtr destbuf, Int32 encoding,
                          Int32 framebufwidth, Int32 framebufheight,
                          Int32 x, Int32 y, Int32 w, Int32 h,
                          IntPtr pStreambuffer, IntPtr pRCRenderer, IntPtr pImageDecoder, IntPtr pLog);
        }

        /// <summary>
        /// x86 binding; each override only forwards to its DllImport declaration.
        /// </summary>
        private class NativeLbeApiX86 : NativeLbeApi
        {
            private const string LibName = LibNameX86;

            [DllImport(LibNameX86, CallingConvention = Convention, EntryPoint = CreateImageDecoderEntryPoint)]
            private static extern IntPtr CreateImageDecoderNative(IntPtr pRenderer, IntPtr pStreambuffer, IntPtr pLogger, Int32 numberOfThreads, Int32 bitstreamFormat, Int32 mode);
            internal override IntPtr CreateImageDecoder(IntPtr pRenderer, IntPtr pStreambuffer, IntPtr pLogger, Int32 numberOfThreads, Int32 bitstreamFormat, Int32 mode)
            {
                return CreateImageDecoderNative(pRenderer, pStreambuffer, pLogger, numberOfThreads, bitstreamFormat, mode);
            }
            
            [DllImport(LibNameX86, CallingConvention = Convention, EntryPoint = DeleteImageDecoderEntryPoint)]
            private static extern void DeleteImageDecoderNative(IntPtr pImageDecoder);
            internal override void DeleteImageDecoder(IntPtr pImageDecoder)
            {
                DeleteImageDecoderNative(pImageDecoder);
            }

            [DllImport(LibNameX86, CallingConvention = Convention, EntryPoint = SetContrastEnhanceEntryPoint)]
            private static extern IntPtr SetContrastEnhanceNative(IntPtr pRenderer, int contrast);
            internal override void SetContrastEnhance(IntPtr pRenderer, int contrast)
            {
                SetContrastEnhanceNative(pRenderer, contrast);
            }

            [DllImport(LibNameX86, CallingConvention = Convention, EntryPoint = SetClientPostprocessingEnabledEntryPoint)]
            private static extern IntPtr SetClientPostprocessingEnabledNative(IntPtr pRenderer, bool enabled);
            internal override void SetClientPostprocessingEnabled(IntPtr pRenderer, bool enabled)
            {
                SetClientPostprocessingEnabledNative(pRenderer, enabled);
            }

            [DllImport(LibNameX86, CallingConvention = Convention, EntryPoint = PerformLBEEntryPoint)]
            private static extern Int64 PerformLBEEntryNative(Int32 streamsize, IntPtr destbuf, Int32 encoding,
                          Int32 framebufwidth, Int32 framebufheight,
                          Int32 x, Int32 y, Int32 w, Int32 h,
                          IntPtr pStreambuffer, IntPtr pRCRenderer, IntPtr pImageDecoder, IntPtr pLog);
            internal override Int64 PerformLBE(Int32 streamsize, IntPtr destbuf, Int32 encoding,
                          Int32 framebufwidth, Int32 framebufheight,
                          Int32 x, Int32 y, Int32 w, Int32 h,
                          IntPtr pStreambuffer, IntPtr pRCRenderer, IntPtr pImageDecoder, IntPtr pLog)
            {
                return PerformLBEEntryNative(streamsize, destbuf, encoding,
                    framebufwidth, framebufheight,
                    x, y, w, h,
                    pStreambuffer, pRCRenderer, pImageDecoder, pLog);
            }
        }

        /// <summary>
        /// x64 binding, the same as the x86 one apart from the library name.
        /// </summary>
        private class NativeLbeApiX64 : NativeLbeApi
        {
            private const string LibName = LibNameX64;

            [DllImport(LibNameX64, CallingConvention = Convention, EntryPoint = CreateImageDecoderEntryPoint)]
            private static extern IntPtr CreateImageDecoderNative(IntPtr pRenderer, IntPtr pStreambuffer, IntPtr pLogger, Int32 numberOfThreads, Int32 bitstreamFormat, Int32 mode);
            internal override IntPtr CreateImageDecoder(IntPtr pRenderer, IntPtr pStreambuffer, IntPtr pLogger, Int32 numberOfThreads, Int32 bitstreamFormat, Int32 mode)
            {
                return CreateImageDecoderNative(pRenderer, pStreambuffer, pLogger, numberOfThreads, bitstreamFormat, mode);
            }
            
            [DllImport(LibNameX64, CallingConvention = Convention, EntryPoint = DeleteImageDecoderEntryPoint)]
            private static extern void DeleteImageDecoderNative(IntPtr pImageDecoder);
            internal override void DeleteImageDecoder(IntPtr pImageDecoder)
            {
                DeleteImageDecoderNative(pImageDecoder);
            }

            [DllImport(LibNameX64, CallingConvention = Convention, EntryPoint = SetContrastEnhanceEntryPoint)]
            private static extern IntPtr SetContrastEnhanceNative(IntPtr pRenderer, int contrast);
            internal override void SetContrastEnhance(IntPtr pRenderer, int contrast)
            {
                SetContrastEnhanceNative(pRenderer, contrast);
            }

            [DllImport(LibNameX64, CallingConvention = Convention, EntryPoint = SetClientPostprocessingEnabledEntryPoint)]
            private static extern IntPtr SetClientPostprocessingEnabledNative(IntPtr pRenderer, bool enabled);
            internal override void SetClientPostprocessingEnabled(IntPtr pRenderer, bool enabled)
            {
                SetClientPostprocessingEnabledNative(pRenderer, enabled);
            }

            [DllImport(LibNameX64, CallingConvention = Convention, EntryPoint = PerformLBEEntryPoint)]
            private static extern Int64 PerformLBENative(Int32 streamsize, IntPtr destbuf, Int32 encoding,
                          Int32 framebufwidth, Int32 framebufheight,
                          Int32 x, Int32 y, Int32 w, Int32 h,
                          IntPtr pStreambuffer, IntPtr pRCRenderer, IntPtr pImageDecoder, IntPtr pLog);
            internal override Int64 PerformLBE(Int32 streamsize, IntPtr destbuf, Int32 encoding,
                          Int32 framebufwidth, Int32 framebufheight,
                          Int32 x, Int32 y, Int32 w, Int32 h,
                          IntPtr pStreambuffer, IntPtr pRCRenderer, IntPtr pImageDecoder, IntPtr pLog)
            {
                return PerformLBENative(streamsize, destbuf, encoding,
                    framebufwidth, framebufheight,
                    x, y, w, h,
                    pStreambuffer, pRCRenderer, pImageDecoder, pLog);
            }
        }

        /// <summary>
        /// Set once by the static constructor and shared by every instance.
        /// </summary>
        private static NativeLbeApi nativeApi;

        /// <summary>
        /// IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so this reflects the running
        /// process rather than the operating system.
        /// </summary>
        public static bool Is64Bit()
        {
            return IntPtr.Size == 8;
        }

        /// <summary>
        /// Only creates the binding object. The library is resolved on the first native call, so a
        /// missing file shows up as an exception from CreateImageDecoder in the constructor.
        /// </summary>
        private static void LoadApi()
        {
            if (ImageDecoderLbeNative.Is64Bit())
            {
                nativeApi = new NativeLbeApiX64();
            }
            else
            {
                nativeApi = new NativeLbeApiX86();
            }
        }

        /// <summary>
        /// These instance wrappers route each call through nativeApi, so the rest of the class does
        /// not depend on which architecture was bound.
        /// </summary>
        private IntPtr CreateImageDecoder(IntPtr pRenderer, IntPtr pStreambuffer, IntPtr pLogger, Int32 numberOfThreads, Int32 bitstreamFormat, Int32 mode)
        {
            return nativeApi.CreateImageDecoder(pRenderer, pStreambuffer, pLogger, numberOfThreads, bitstreamFormat, mode);
        }

        private void DeleteImageDecoder(IntPtr pImageDecoder)
        {
            nativeApi.DeleteImageDecoder(pImageDecoder);
        }

        private void SetContrastEnhance(IntPtr pRenderer, int contrast)
        {
            nativeApi.SetContrastEnhance(pRenderer, contrast);
        }

        private void SetClientPostprocessingEnabled(IntPtr pRenderer, bool enabled)
        {
            nativeApi.SetClientPostprocessingEnabled(pRenderer, enabled);
        }

        private Int64 PerformLBE(Int32 streamsize, IntPtr destbuf, Int32 encoding,
                      Int32 framebufwidth, Int32 framebufheight,
                      Int32 x, Int32 y, Int32 w, Int32 h,
                      IntPtr pStreambuffer, IntPtr pRCRenderer, IntPtr pImageDecoder, IntPtr pLog)
        {
            return nativeApi.PerformLBE(streamsize, destbuf, encoding,
                framebufwidth, framebufheight,
                x, y, w, h,
                pStreambuffer, pRCRenderer, pImageDecoder, pLog);
        }
#endregion //dllimports

#region public interface
        /// <summary>
        /// Runs once before the type is first used, so nativeApi is bound before any constructor
        /// calls into it.
        /// </summary>
        static ImageDecoderLbeNative()
        {
            LoadApi();
        }
        /// <summary>
        /// Throws RcException when native decoding is unsupported, which lets the ImageDecoderLbe
        /// factories fall back. Any other failure during setup is logged as fatal and rethrown.
        /// </summary>
        protected ImageDecoderLbeNative(ILog logger, RfbHandler rfbHandler, int bitstreamFormat, int mode) : base(logger, rfbHandler, bitstreamFormat)
        {
            logger.Debug(T._("LBE loading"));
            if (!NativeImageDecodingHelper.IsSupported())
            {
                throw new RcException(T._("Native code not supported"));
            }
            try
            {
                // the native decoder is deleted in Dispose()
                nativeHelper = new NativeImageDecodingHelper(logger, rfbHandler);
                // The handle is created from the helper's renderer, stream buffer and logger
                // pointers, and PerformLBE is later handed the same pointers again.
                imageDecoderLBE = CreateImageDecoder(nativeHelper.RCRenderer, nativeHelper.StreamBuffer, nativeHelper.Logger, nativeHelper.GetPreferredNumberOfDecoderThreads(), bitstreamFormat, mode);
            }
            catch (Exception e)
            {
                logger.Fatal(T._("Could not run native code for initialization of LBE!"), e);
                // throw; keeps the original exception and stack trace, so an exception other than
                // RcException passes the factories' fallback and reaches their caller.
                throw;
            }
            logger.Debug(T._("LBE finished creating"));
        }

        public ImageDecoderLbeNative(ILog logger, RfbHandler rfbHandler) : 
            this(logger, rfbHandler, 0 /*bitstreamFormat*/, 0 /*mode*/) { }

        /// <summary>
        /// The decoder handle is released before the helper whose pointers it was created with. It
        /// is then zeroed so the field no longer holds the deleted handle.
        /// </summary>
        public override void Dispose()
        {
            DeleteImageDecoder(imageDecoderLBE);
            imageDecoderLBE = IntPtr.Zero;

            nativeHelper.Dispose();

            base.Dispose();
        }

        /// <summary>
        /// Decodes a whole rectangle in one native call and returns argbDecodeBuffer; rect is
        /// replaced by the region the native code reports.
        /// </summary>
        public override int[] DecodeImage(IRfbFbUpdateDataStream stream, uint encoding, uint subencoding, ref Rectangle rect,
                                          Size fbSize, Size fbSizePadded, RfbPixelFormat currentRfbPixelFormat)
        {
            CheckDecodeBuffer(rect);

            int chunkFetchSize;
            int rectEncodedSizeInBytes;
            
            // Chunk-wise updates have no known total size, so the helper fetches 32768 bytes at a
            // time and gets -1 as the encoded size. Otherwise the announced rectangle size serves
            // as both the fetch size and the total.
            if (rfbHandler.UpdateIsChunkWise())
            {
                chunkFetchSize = defaultChunkFetchSize;
                rectEncodedSizeInBytes = -1;
            }
            else
            {
                rectEncodedSizeInBytes = chunkFetchSize = rfbHandler.framebufferUpdateRectSize;
            }
            // The stream is attached before PerformLBE, which receives nativeHelper.StreamBuffer.
            nativeHelper.SetStream(stream, chunkFetchSize, rectEncodedSizeInBytes);

            unsafe
            {
                // Pinning stops the garbage collector from moving argbDecodeBuffer while native
                // code writes through the pointer, which stays valid only inside this block.
                // Taking &argbDecodeBuffer[0] needs at least one element.
                fixed (Int32* pArgbDecodeBuffer = &argbDecodeBuffer[0])
                {
                    Int32 x = rect.X;
                    Int32 y = rect.Y;
                    Int32 w = rect.Width;
                    Int32 h = rect.Height;

                    // Framebuffer dimensions come from fbSizePadded rather than fbSize, the
                    // subencoding goes in as the encoding argument, and streamsize is the chunk
                    // fetch size.
                    Int64 ret = PerformLBE(chunkFetchSize, (IntPtr)pArgbDecodeBuffer, (int)subencoding,
                            fbSizePadded.Width, fbSizePadded.Height,
                            x, y, w, h,
                            nativeHelper.StreamBuffer, nativeHelper.RCRenderer, imageDecoderLBE, nativeHelper.Logger);

                    // -1 is the only result treated as failure; any other value is read as a
                    // region.
                    if (ret == -1)
                    {
                        throw new RcException("LBE decoding error");
                    }

                    // Four 16-bit fields, high to low: left, top, width, height. For example,
                    // 0x0010002000400030 gives left 16, top 32, width 64, height 48.
                    rect = new Rectangle(
                    /*left*/   (int)((ret >> 48) & 0xffff),
                    /*top*/    (int)((ret >> 32) & 0xffff),
                    /*width*/  (int)((ret >> 16) & 0xffff),
                    /*height*/ (int)(ret & 0xffff));
                }
            }
            // The returned array is the decoder's own buffer, not a copy.
            return argbDecodeBuffer;
        }

        /// <summary>
        /// DecodeImage in this class does all decoding in native code and does not call
        /// HandleUpdate; any call to it throws.
        /// </summary>
        protected override void HandleUpdate(uint subencoding, ref Rectangle rect)
        {
            throw new NotSupportedException();
        }
#endregion //public interface
    }
}

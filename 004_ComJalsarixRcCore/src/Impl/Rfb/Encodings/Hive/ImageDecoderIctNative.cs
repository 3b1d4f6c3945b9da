/*
 * Performs ICT decoding through a native library instead of managed code. The static constructor
 * picks the x86 or x64 import set once per process, based on pointer size. Each instance checks
 * NativeImageDecodingHelper support and builds a helper. It then creates a native decoder handle
 * from the helper's renderer, stream buffer and logger pointers. Each DecodeImage call sets the
 * helper's stream and fetch size, pins the destination arrays and calls PerformICT. It then
 * unpacks the packed 64-bit result into the updated rectangle. Dispose releases the native handle
 * before the helper whose pointers it was given.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings.Hive
{
    class ImageDecoderIctNative : ImageDecoderIct
    {
        /// <summary>
        /// These library names are referenced by the DllImport attributes of the two nested API
        /// classes. Only the set matching the process bitness is used.
        /// </summary>
        public const String LibNameX86 = "libimagedecoder_x86.dll";
        public const String LibNameX64 = "libimagedecoder_x64.dll";
        public const CallingConvention Convention = CallingConvention.Cdecl;
        /// <summary>
        /// This field is shared by all instances and assigned once in the static constructor.
        /// </summary>
        private static NativeIctApi nativeApi;
        /// <summary>
        /// The fetch size used for chunk-wise updates: 262144 bytes, which is 256 KiB.
        /// </summary>
        private const int defaultChunkFetchSize = 262144;

        /// <summary>
        /// Only chooses the import class here. P/Invoke binds the library on first call, so a
        /// missing DLL surfaces later, during CreateImageDecoder in the instance constructor.
        /// </summary>
        static ImageDecoderIctNative()
        {
            LoadApi();
        }

        /// <summary>
        /// Throws RcException when native decoding is unsupported. Any exception while creating the
        /// helper or the native decoder is logged as fatal and rethrown, so no instance is created
        /// in that case.
        /// </summary>
        protected ImageDecoderIctNative(log4net.ILog logger, RfbHandler rfbHandler, int bitstreamFormat, int mode)
            : base(logger, rfbHandler, bitstreamFormat)
        {
            logger.Debug(Core.T._("ICT loading"));

            if (!NativeImageDecodingHelper.IsSupported())
            {
                throw new RcException(Core.T._("Native code not supported"));
            }

            try
            {
                nativeHelper = new NativeImageDecodingHelper(logger, rfbHandler);
                // The thread count comes from the helper; bitstreamFormat and mode are passed
                // unchanged to the native factory.
                imageDecoderICT = CreateImageDecoder(nativeHelper.RCRenderer, nativeHelper.StreamBuffer, nativeHelper.Logger, nativeHelper.GetPreferredNumberOfDecoderThreads(),
                    bitstreamFormat, mode);
            }
            catch (Exception ex)
            {
                // a runtime exception can occur if the dll is not available when running with FDS deployment:
                logger.Fatal(Core.T._("Could not run native code for initialization of ICT!"), ex);
                throw;
            }

            logger.Debug(Core.T._("ICT finished creating"));
        }

        /// <summary>
        /// This public constructor uses bitstream format 0 and mode 0.
        /// </summary>
        public ImageDecoderIctNative(log4net.ILog logger, RfbHandler rfbHandler) :
            this(logger, rfbHandler, 0, 0)
        {
        }

        public override void Dispose()
        {
            // The native decoder is deleted first because it was created with the helper's
            // renderer, stream buffer and logger. The handle is then zeroed.
            DeleteImageDecoder(imageDecoderICT);
            imageDecoderICT = IntPtr.Zero;
            nativeHelper.Dispose();
            base.Dispose();
        }

        public override int[] DecodeImage(IRfbFbUpdateDataStream stream, uint encoding, uint subencoding, ref System.Drawing.Rectangle rect, System.Drawing.Size fbSize, System.Drawing.Size fbSizePadded, RfbPixelFormat currentRfbPixelFormat)
        {
            // CheckDecodeBuffer is called with rect before decoding into argbDecodeBuffer, and
            // that same array is returned to the caller.
            CheckDecodeBuffer(rect);
            DecodeImage(argbDecodeBuffer, stream, encoding, subencoding, ref rect, fbSize, fbSizePadded, currentRfbPixelFormat);
            return argbDecodeBuffer;
        }

        public override void DecodeImage(int[] framebufferMemory, IRfbFbUpdateDataStream stream, uint encoding, uint subencoding, ref System.Drawing.Rectangle rect, System.Drawing.Size fbSize, System.Drawing.Size fbSizePadded, RfbPixelFormat currentRfbPixelFormat)
        {
            int fetchsize;
            int maxsize;

            // Chunk-wise updates fetch 256 KiB at a time with a maximum of -1. Otherwise the fetch
            // size and the maximum both equal the whole update rectangle size.
            if (rfbHandler.UpdateIsChunkWise())
            {
                fetchsize = defaultChunkFetchSize;
                maxsize = -1;
            }
            else
            {
                fetchsize = maxsize = rfbHandler.framebufferUpdateRectSize;
            }

            nativeHelper.SetStream(stream, fetchsize, maxsize);

            unsafe
            {
                // The array is pinned for the duration of the native call. &framebufferMemory[0]
                // requires at least one element.
                fixed (int* argbDestbufAsIntPtr = &framebufferMemory[0])
                {
                    // Passing the ARGB pointer with null Y, Cb and Cr pointers selects ARGB
                    // output; subencoding and the padded framebuffer size go to the library
                    // unchanged.
                    long retval = PerformICT(fetchsize,
                                             new System.IntPtr(argbDestbufAsIntPtr),
                                             IntPtr.Zero,
                                             IntPtr.Zero,
                                             IntPtr.Zero,
                                             (int)subencoding,
                                             fbSizePadded.Width, fbSizePadded.Height,
                                             rect.X, rect.Y, rect.Width, rect.Height,
                                             nativeHelper.StreamBuffer,
                                             nativeHelper.RCRenderer,
                                             imageDecoderICT,
                                             nativeHelper.Logger
                                             );

                    // -1 (all 64 bits set) signals failure and is checked before unpacking,
                    // because it would otherwise decode as four fields of 65535.
                    if (retval == -1)
                    {
                        throw new RcException("ICT decoding error");
                    }

                    // The result packs x, y, width and height as 16-bit fields from high to low.
                    // For example, 0x0010002000400030 gives x = 16, y = 32, w = 64, h = 48.
                    rect = new System.Drawing.Rectangle((int)((retval >> 48) & 0xffff),
                                                        (int)((retval >> 32) & 0xffff),
                                                        (int)((retval >> 16) & 0xffff),
                                                        (int)((retval >> 0) & 0xffff));
                }
            }
        }

        /// <summary>
        /// Has the same stream setup as the ARGB overload, but fills separate Y, Cb and Cr planes.
        /// All three arrays must be non-empty because each first element is pinned.
        /// </summary>
        public override void DecodeImage(byte[] fbYData, byte[] fbCbData, byte[] fbCrData, IRfbFbUpdateDataStream stream, uint encoding, uint subencoding, ref System.Drawing.Rectangle rect, System.Drawing.Size fbSize, System.Drawing.Size fbSizePadded, RfbPixelFormat currentRfbPixelFormat)
        {
            int fetchsize;
            int maxsize;

            if (rfbHandler.UpdateIsChunkWise())
            {
                fetchsize = defaultChunkFetchSize;
                maxsize = -1;
            }
            else
            {
                fetchsize = maxsize = rfbHandler.framebufferUpdateRectSize;
            }

            nativeHelper.SetStream(stream, fetchsize, maxsize);

            unsafe
            {
                fixed (byte* fbYDataAsIntPtr = &fbYData[0], fbCbDataAsIntPtr = &fbCbData[0], fbCrDataAsIntPtr = &fbCrData[0])
                {
                    // A null ARGB pointer with the three plane pointers set selects planar output.
                    long retval = PerformICT(fetchsize,
                        IntPtr.Zero,
                        new System.IntPtr(fbYDataAsIntPtr),
                        new System.IntPtr(fbCbDataAsIntPtr),
                        new System.IntPtr(fbCrDataAsIntPtr),
                        (int)subencoding,
                        fbSizePadded.Width, fbSizePadded.Height,
                        rect.X, rect.Y, rect.Width, rect.Height,
                        nativeHelper.StreamBuffer,
                        nativeHelper.RCRenderer,
                        imageDecoderICT,
                        nativeHelper.Logger
                        );

                    if (retval == -1)
                    {
                        throw new RcException("ICT decoding error");
                    }

                    // Unpacks the same 16-bit x, y, width and height fields as the ARGB path.
                    rect = new Rectangle((int)((retval >> 48) & 0xffff),
                                          (int)((retval >> 32) & 0xffff),
                                          (int)((retval >> 16) & 0xffff),
                                          (int)(retval & 0xffff));
                }
            }
        }

        /// <summary>
        /// Tile decoding happens entirely inside PerformICT, so the managed per-tile path is never
        /// used here.
        /// </summary>
        protected override void HandleUpdate(uint subencoding, ref Rectangle rect)
        {
            throw new NotSupportedException();
        }

        public override bool SupportsDecodingIntoImageBuffer()
        {
            return true;
        }

        public override bool SupportsDecodingToYCbCr()
        {
            return true;
        }

        /// <summary>
        /// IntPtr is 8 bytes in a 64-bit process and 4 in a 32-bit one.
        /// </summary>
        public static bool Is64Bit()
        {
            return IntPtr.Size == 8;
        }

        private static void LoadApi()
        {
            if (Is64Bit())
            {
                nativeApi = new NativeIctApiX64();
            }
            else
            {
                nativeApi = new NativeIctApiX86();
            }
        }

        public override int ContrastEnhance
        {
            set
            {
                // Values outside 0..100 inclusive throw before reaching the native renderer; 0 and
                // 100 are accepted.
                if ((value < 0) || (value > 100))
                {
                    throw new ArgumentOutOfRangeException();
                }
                SetContrastEnhance(nativeHelper.RCRenderer, value);
            }
        }

        public override bool ClientPostprocessingEnabled
        {
            set
            {
                // Forwarded to the native renderer without any checks.
                SetClientPostprocessingEnabled(nativeHelper.RCRenderer, value);
            }
        }

        /// <summary>
        /// These private wrappers route each call through whichever NativeIctApi the static
        /// constructor chose.
        /// </summary>
        private IntPtr CreateImageDecoder(IntPtr pRenderer, IntPtr pStreambuffer, IntPtr pLogger, int numberOfThreads, int bitstreamFormat, int mode)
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

        private long PerformICT(int streamsize,
                                  IntPtr argbDestbuf, IntPtr yDestbuf, IntPtr cbDestbuf, IntPtr crDestbuf,
                                  int encoding,
                                  int framebufwidth, int framebufheight,
                                  int x, int y, int w, int h,
                                  IntPtr pStreambuffer,
                                  IntPtr pRCRenderer,
                                  IntPtr pImageDecoder,
                                  IntPtr pLog)
        {
            return nativeApi.PerformICT(streamsize, argbDestbuf, yDestbuf, cbDestbuf, crDestbuf, encoding, framebufwidth, framebufheight, x, y, w, h, pStreambuffer, pRCRenderer, pImageDecoder, pLog);
        }

        /// <summary>
        /// This native handle is owned by the instance; Dispose deletes it and sets it to
        /// IntPtr.Zero.
        /// </summary>
        private IntPtr imageDecoderICT;
        private readonly NativeImageDecodingHelper nativeHelper;

        #region x86/x64 platform

        /// <summary>
        /// Gives both library builds one call surface. The shared entry point names are bound per
        /// subclass to its own DLL name.
        /// </summary>
        private abstract class NativeIctApi
        {
            protected const string CreateImageDecoderEntryPoint = "csharp_ImageDecoderICT_createImageDecoder";
            protected const string DeleteImageDecoderEntryPoint = "csharp_ImageDecoderICT_deleteImageDecoder";
            protected const string SetContrastEnhanceEntryPoint = "csharp_ImageDecoderICT_setContrastEnhance";
            protected const string SetClientPostprocessingEnabledEntryPoint = "csharp_ImageDecoderICT_setClientPostprocessingEnabled";
            protected const string PerformICTEntryPoint = "csharp_ImageDecoderICT_performICT";

            internal abstract IntPtr CreateImageDecoder(IntPtr pRenderer, IntPtr pStreambuffer, IntPtr pLogger, int numberOfThreads, int bitstreamFormat, int mode);

            internal abstract void DeleteImageDecoder(IntPtr pImageDecoder);

            internal abstract void SetContrastEnhance(IntPtr pRenderer, int contrast);

            internal abstract void SetClientPostprocessingEnabled(IntPtr pRenderer, bool enabled);

            internal abstract long PerformICT(int streamsize,
                                    IntPtr argbDestbuf, IntPtr yDestbuf, IntPtr cbDestbuf, IntPtr crDestbuf,
                                    int encoding,
                                    int framebufwidth, int framebufheight,
                                    int x, int y, int w, int h,
                                    IntPtr pStreambuffer,
                                    IntPtr pRCRenderer,
                                    IntPtr pImageDecoder,
                                    IntPtr pLog);
        }

        /// <summary>
        /// Imports the entry points from LibNameX86 with the cdecl convention. This class is used
        /// when IntPtr.Size is not 8.
        /// </summary>
        private class NativeIctApiX86 : NativeIctApi
        {
            private const String LibName = LibNameX86;

            #region import from native lib
            [DllImport(LibName, EntryPoint = CreateImageDecoderEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr CreateImageDecoderNative(IntPtr pRenderer, IntPtr pStreambuffer, IntPtr pLogger, int numberOfThreads, int bitstreamFormat, int mode);

            [DllImport(LibName, EntryPoint = DeleteImageDecoderEntryPoint, CallingConvention = Convention)]
            private static extern void DeleteImageDecoderNative(IntPtr pImageDecoder);

            [DllImport(LibName, EntryPoint = SetContrastEnhanceEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr SetContrastEnhanceNative(IntPtr pRenderer, int contrast);

            [DllImport(LibName, EntryPoint = SetClientPostprocessingEnabledEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr SetClientPostprocessingEnabledNative(IntPtr pRenderer, bool enabled);

            [DllImport(LibName, EntryPoint = PerformICTEntryPoint, CallingConvention = Convention)]
            private static extern long PerformICTEntryNative(int streamsize,
                                            IntPtr argbDestbuf, IntPtr yDestbuf, IntPtr cbDestbuf, IntPtr crDestbuf,
                                            int encoding,
                                            int framebufwidth, int framebufheight,
                                            int x, int y, int w, int h,
                                            IntPtr pStreambuffer,
                                            IntPtr pRCRenderer,
                                            IntPtr pImageDecoder,
                                            IntPtr pLog);
            #endregion

            internal override IntPtr CreateImageDecoder(IntPtr pRenderer, IntPtr pStreambuffer, IntPtr pLogger, int numberOfThreads, int bitstreamFormat, int mode)
            {
                return CreateImageDecoderNative(pRenderer, pStreambuffer, pLogger, numberOfThreads, bitstreamFormat, mode);
            }

            internal override void DeleteImageDecoder(IntPtr pImageDecoder)
            {
                DeleteImageDecoderNative(pImageDecoder);
            }

            internal override void SetContrastEnhance(IntPtr pRenderer, int contrast)
            {
                SetContrastEnhanceNative(pRenderer, contrast);
            }

            internal override void SetClientPostprocessingEnabled(IntPtr pRenderer, bool enabled)
            {
                SetClientPostprocessingEnabledNative(pRenderer, enabled);
            }

            internal override long PerformICT(int streamsize,
                                              IntPtr argbDestbuf, IntPtr yDestbuf, IntPtr cbDestbuf, IntPtr crDestbuf,
                                              int encoding,
                                              int framebufwidth, int framebufheight,
                                              int x, int y, int w, int h,
                                              IntPtr pStreambuffer,
                                              IntPtr pRCRenderer,
                                              IntPtr pImageDecoder,
                                              IntPtr pLog)
            {
                return PerformICTEntryNative(streamsize, argbDestbuf, yDestbuf, cbDestbuf, crDestbuf, encoding, framebufwidth, framebufheight, x, y, w, h, pStreambuffer, pRCRenderer, pImageDecoder, pLog);
            }
        }

        /// <summary>
        /// Imports the same entry points from LibNameX64. This class is chosen when Is64Bit returns
        /// true.
        /// </summary>
        private class NativeIctApiX64 : NativeIctApi
        {
            private const String LibName = LibNameX64;

            #region import from native lib
            [DllImport(LibName, EntryPoint = CreateImageDecoderEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr CreateImageDecoderNative(IntPtr pRenderer, IntPtr pStreambuffer, IntPtr pLogger, int numberOfThreads, int bitstreamFormat, int mode);

            [DllImport(LibName, EntryPoint = DeleteImageDecoderEntryPoint, CallingConvention = Convention)]
            private static extern void DeleteImageDecoderNative(IntPtr pImageDecoder);

            [DllImport(LibName, EntryPoint = SetContrastEnhanceEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr SetContrastEnhanceNative(IntPtr pRenderer, int contrast);

            [DllImport(LibName, EntryPoint = SetClientPostprocessingEnabledEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr SetClientPostprocessingEnabledNative(IntPtr pRenderer, bool enabled);

            [DllImport(LibName, EntryPoint = PerformICTEntryPoint, CallingConvention = Convention)]
            private static extern long PerformICTNative(int streamsize,
                                            IntPtr argbDestbuf, IntPtr yDestbuf, IntPtr cbDestbuf, IntPtr crDestbuf,
                                            int encoding,
                                            int framebufwidth, int framebufheight,
                                            int x, int y, int w, int h,
                                            IntPtr pStreambuffer,
                                            IntPtr pRCRenderer,
                                            IntPtr pImageDecoder,
                                            IntPtr pLog);
            #endregion

            internal override IntPtr CreateImageDecoder(IntPtr pRenderer, IntPtr pStreambuffer, IntPtr pLogger, int numberOfThreads, int bitstreamFormat, int mode)
            {
                return CreateImageDecoderNative(pRenderer, pStreambuffer, pLogger, numberOfThreads, bitstreamFormat, mode);
            }

            internal override void DeleteImageDecoder(IntPtr pImageDecoder)
            {
                DeleteImageDecoderNative(pImageDecoder);
            }

            internal override void SetContrastEnhance(IntPtr pRenderer, int contrast)
            {
                SetContrastEnhanceNative(pRenderer, contrast);
            }

            internal override void SetClientPostprocessingEnabled(IntPtr pRenderer, bool enabled)
            {
                SetClientPostprocessingEnabledNative(pRenderer, enabled);
            }

            internal override long PerformICT(int streamsize,
                                              IntPtr argbDestbuf, IntPtr yDestbuf, IntPtr cbDestbuf, IntPtr crDestbuf,
                                              int encoding,
                                              int framebufwidth, int framebufheight,
                                              int x, int y, int w, int h,
                                              IntPtr pStreambuffer,
                                              IntPtr pRCRenderer,
                                              IntPtr pImageDecoder,
                                              IntPtr pLog)
            {
                return PerformICTNative(streamsize, argbDestbuf, yDestbuf, cbDestbuf, crDestbuf, encoding, framebufwidth, framebufheight, x, y, w, h, pStreambuffer, pRCRenderer, pImageDecoder, pLog);
            }
        }
        #endregion
    }
}

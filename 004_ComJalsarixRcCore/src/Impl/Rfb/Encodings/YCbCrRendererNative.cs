/*
 * Renders YCbCr 4:2:0, 4:2:2 and 4:4:4 image data, plain or quantized, into an Int32 framebuffer
 * by calling a native image-decoding library. The static constructor picks the 32-bit or 64-bit
 * binding once per process from the pointer size. Every draw call runs from a public override,
 * through a private instance wrapper, to that shared binding. Each instance owns a
 * NativeImageDecodingHelper whose RCRenderer and Logger handles are passed to every native call,
 * so the helper has to live until Dispose. Managed arrays are pinned only for the length of one
 * native call, and a nonzero native result becomes an RcException.
 */
using Com.Jalsarix.Core;
using log4net;
using System;
using System.Runtime.InteropServices;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings
{
    /// <summary>
    /// Concrete YCbCrRenderer that delegates all drawing and both post-processing settings to
    /// native code. No instance can be created when the helper reports native code as unsupported.
    /// </summary>
    class YCbCrRendererNative : YCbCrRenderer
    {
        /// <summary>
        /// Created in the constructor and disposed in Dispose. Its RCRenderer and Logger handles
        /// are the first two arguments of every native draw call, and RCRenderer is also the target
        /// of both setters.
        /// </summary>
        readonly NativeImageDecodingHelper nativeHelper;

        /// <summary>
        /// Runs before the first instance is built or any static member is used, so nativeApi is
        /// set before any private wrapper below dereferences it.
        /// </summary>
        static YCbCrRendererNative()
        {
            LoadApi();
        }

        /// <summary>
        /// Fails fast with RcException when native decoding is reported unsupported, before any
        /// native renderer is set up.
        /// </summary>
        public YCbCrRendererNative(ILog logger)
        {
            if (!NativeImageDecodingHelper.IsSupported())
            {
                throw new RcException(T._("Native code not supported"));
            }

            try
            {
                nativeHelper = new NativeImageDecodingHelper(logger, null);
            }
            catch (Exception e)
            {
                // Logs at fatal level with the exception attached. The bare throw then rethrows
                // the original exception with its stack trace, so the caller never receives a
                // half-built renderer.
                logger.Fatal(T._("Could not run native code for initialization of YCbCrRenderer!"), e);
                throw;
            }
        }

        public override void Dispose()
        {
            // The native helper is released first and the base class cleans up after it. Once this
            // returns, no draw method or setter should be called on this instance, since every one
            // of them reads nativeHelper.
            nativeHelper.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Each nested binding class takes its LibName from exactly one of these constants, so a
        /// binding only ever refers to the library of its own bitness.
        /// </summary>
        public const string LibNameX86 = "libimagedecoder_x86.dll";
        public const string LibNameX64 = "libimagedecoder_x64.dll";
        /// <summary>
        /// Shared by every DllImport below. It has to match how the native exports are declared,
        /// because on x86 a calling-convention mismatch unbalances the stack.
        /// </summary>
        public const CallingConvention Convention = CallingConvention.Cdecl;

        /// <summary>
        /// Forwards the value unchanged to the native renderer through the active binding, with no
        /// range check on the managed side.
        /// </summary>
        public override int ContrastEnhance
        {
            // set the parameter of the contrast enhancement of the clients post processing.
            set { SetContrastEnhance(nativeHelper.RCRenderer, value); }
        }

        /// <summary>
        /// Passes the flag straight to the native renderer. The binding marshals bool in the
        /// default DllImport form, a four-byte integer.
        /// </summary>
        public override bool ClientPostprocessingEnabled
        {
            // enable or disable client side post processing.
            set { SetClientPostprocessingEnabled(nativeHelper.RCRenderer, value); }
        }

        /// <summary>
        /// Draws a w by h region at x, y from three separate 4:2:0 planes into buffer. How
        /// updateWidth and the plane layout are read is decided entirely by native code.
        /// </summary>
        public override void DrawDataYCbCr420(Int32[] buffer, Int32 framebufwidth, Int32 framebufheight,
            int x, int y, int w, int h, int updateWidth, Byte[] pY, Byte[] pCb, Byte[] pCr, Byte[] skipTiles)
        {
            // A null skipTiles becomes a zeroed array with one byte per 256 framebuffer pixels,
            // using integer division. For example, 1920x1080 gives 2073600 / 256 = 8100 bytes, and
            // 1000x10 gives 10000 / 256 = 39.
            if (skipTiles == null)
            {
                skipTiles = new byte[framebufwidth * framebufheight / 256];
            }

            unsafe
            {
                // fixed pins each array so the garbage collector cannot move it while native code
                // reads or writes through the raw pointers. The pointers are valid only inside
                // this block. Taking &array[0] throws IndexOutOfRangeException for an empty array
                // and NullReferenceException for a null one, so all planes and the buffer must be
                // non-empty.
                fixed (Int32* pDestbuf = &buffer[0])
                fixed (Byte* pYNative = &pY[0], pCbNative = &pCb[0], pCrNative = &pCr[0], pSkipNative = &skipTiles[0])
                {
                    // Zero from native code means success. Any other value is reported as a
                    // generic RcException that does not carry the native code.
                    if (DrawDataYCbCr420(nativeHelper.RCRenderer, nativeHelper.Logger, (IntPtr)pDestbuf, framebufwidth, framebufheight, x, y, w, h, updateWidth, (IntPtr)pYNative, (IntPtr)pCbNative, (IntPtr)pCrNative, (IntPtr)pSkipNative) != 0)
                    {
                        throw new RcException(T._("YCbCr rendering failed"));
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the 4:2:0 method, but the planes are 4:2:2 and the call goes to the 4:2:2
        /// entry point.
        /// </summary>
        public override void DrawDataYCbCr422(Int32[] buffer, Int32 framebufwidth, Int32 framebufheight,
             int x, int y, int w, int h, int updateWidth, Byte[] pY, Byte[] pCb, Byte[] pCr, Byte[] skipTiles)
        {
            // Same fallback as above: when no tile array is given, a zeroed one of framebufwidth *
            // framebufheight / 256 bytes is used.
            if (skipTiles == null)
            {
                skipTiles = new byte[framebufwidth * framebufheight / 256];
            }

            unsafe
            {
                // The destination and all four byte arrays stay pinned together until the native
                // call below returns.
                fixed (Int32* pDestbuf = &buffer[0])
                fixed (Byte* pYNative = &pY[0], pCbNative = &pCb[0], pCrNative = &pCr[0], pSkipTiles = &skipTiles[0])
                {
                    // A nonzero native result is turned into RcException, exactly as in the 4:2:0
                    // path.
                    if (DrawDataYCbCr422(nativeHelper.RCRenderer, nativeHelper.Logger, (IntPtr)pDestbuf, framebufwidth, framebufheight, x, y, w, h, updateWidth, (IntPtr)pYNative, (IntPtr)pCbNative, (IntPtr)pCrNative, (IntPtr)pSkipTiles) != 0)
                    {
                        throw new RcException(T._("YCbCr rendering failed"));

                    }
                }
            }
        }

        /// <summary>
        /// 4:4:4 counterpart of the two methods above. It has the same argument order, the same
        /// skipTiles fallback and the same error rule.
        /// </summary>
        public override void DrawDataYCbCr444(Int32[] buffer, Int32 framebufwidth, Int32 framebufheight,
             int x, int y, int w, int h, int updateWidth, Byte[] pY, Byte[] pCb, Byte[] pCr, Byte[] skipTiles)
        {
            // Allocated per call when missing, so repeated calls without skipTiles each create a
            // new zeroed array of the same size.
            if (skipTiles == null)
            {
                skipTiles = new byte[framebufwidth * framebufheight / 256];
            }

            unsafe
            {
                fixed (Int32* pDestbuf = &buffer[0])
                fixed (Byte* pYNative = &pY[0], pCbNative = &pCb[0], pCrNative = &pCr[0], pSkipTiles = &skipTiles[0])
                {
                    // Routed through the private wrapper to whichever binding LoadApi chose for
                    // this process.
                    if (DrawDataYCbCr444(nativeHelper.RCRenderer, nativeHelper.Logger, (IntPtr)pDestbuf, framebufwidth, framebufheight, x, y, w, h, updateWidth, (IntPtr)pYNative, (IntPtr)pCbNative, (IntPtr)pCrNative, (IntPtr)pSkipTiles) != 0)
                    {
                        throw new RcException(T._("YCbCr rendering failed"));
                    }
                }
            }
        }

        /// <summary>
        /// Quantized variant. Luma comes from pY and chroma from the single UInt16 array pC, and
        /// ySize and cSize go to native code unchanged. skipTiles is pinned directly with no null
        /// fallback, so callers must pass a non-empty array here.
        /// </summary>
        public override void DrawDataYCbCr420Quantized(Int32[] buffer, Int32 framebufwidth, Int32 framebufheight, int ySize, int cSize,
            int x, int y, int w, int h, int updateWidth, Byte[] pY, UInt16[] pC, Byte[] skipTiles)
        {
            unsafe
            {
                // Three fixed statements are needed because the pointers have different element
                // types, and one fixed statement can only declare pointers of a single type.
                fixed (Int32* pDestbuf = &buffer[0])
                fixed (Byte* pYNative = &pY[0], pSkipNative = &skipTiles[0])
                fixed (UInt16* pCNative = &pC[0])
                {
                    // Note the extra ySize and cSize arguments between the framebuffer size and x.
                    // The order must match the native signature, since arguments are passed by
                    // position.
                    if (DrawDataYCbCr420Quantized(nativeHelper.RCRenderer, nativeHelper.Logger, (IntPtr)pDestbuf, framebufwidth, framebufheight, ySize, cSize, x, y, w, h, updateWidth, (IntPtr)pYNative, (IntPtr)pCNative, (IntPtr)pSkipNative) != 0)
                    {
                        throw new RcException(T._("YCbCr rendering failed"));
                    }
                }
            }
        }

        /// <summary>
        /// 4:2:2 quantized counterpart, with the same precondition that skipTiles, pY, pC and
        /// buffer are all non-empty.
        /// </summary>
        public override void DrawDataYCbCr422Quantized(Int32[] buffer, Int32 framebufwidth, Int32 framebufheight, int ySize, int cSize,
            int x, int y, int w, int h, int updateWidth, Byte[] pY, UInt16[] pC, Byte[] skipTiles)
        {
            unsafe
            {
                fixed (Int32* pDestbuf = &buffer[0])
                fixed (Byte* pYNative = &pY[0], pSkipNative = &skipTiles[0])
                fixed (UInt16* pCNative = &pC[0])
                {
                    // A nonzero native result raises RcException, and nothing drawn before the
                    // failure is rolled back on the managed side.
                    if (DrawDataYCbCr422Quantized(nativeHelper.RCRenderer, nativeHelper.Logger, (IntPtr)pDestbuf, framebufwidth, framebufheight, ySize, cSize, x, y, w, h, updateWidth, (IntPtr)pYNative, (IntPtr)pCNative, (IntPtr)pSkipNative) != 0)
                    {
                        throw new RcException(T._("YCbCr rendering failed"));
                    }
                }
            }
        }

        /// <summary>
        /// 4:4:4 quantized counterpart, following the same pin, call and check sequence as the two
        /// methods above.
        /// </summary>
        public override void DrawDataYCbCr444Quantized(Int32[] buffer, Int32 framebufwidth, Int32 framebufheight, int ySize, int cSize,
            int x, int y, int w, int h, int updateWidth, Byte[] pY, UInt16[] pC, Byte[] skipTiles)
        {
            unsafe
            {
                fixed (Int32* pDestbuf = &buffer[0])
                fixed (Byte* pYNative = &pY[0], pSkipNative = &skipTiles[0])
                fixed (UInt16* pCNative = &pC[0])
                {
                    // This is the last draw path. As in the others, the native result is checked,
                    // but only for zero versus nonzero.
                    if (DrawDataYCbCr444Quantized(nativeHelper.RCRenderer, nativeHelper.Logger, (IntPtr)pDestbuf, framebufwidth, framebufheight, ySize, cSize, x, y, w, h, updateWidth, (IntPtr)pYNative, (IntPtr)pCNative, (IntPtr)pSkipNative) != 0)
                    {
                        throw new RcException(T._("YCbCr rendering failed"));
                    }
                }
            }
        }


        /// <summary>
        /// Declares the native calls once, so the renderer can reach either binding through a
        /// single reference. The entry-point names are shared because both libraries are called
        /// through the same exported symbols.
        /// </summary>
        abstract class NativeYCbCrApi
        {
            protected const string DrawDataYCbCr420EntryPoint = "csharp_YCbCrRenderer_drawDataYCBCR420";
            protected const string DrawDataYCbCr422EntryPoint = "csharp_YCbCrRenderer_drawDataYCBCR422";
            protected const string DrawDataYCbCr444EntryPoint = "csharp_YCbCrRenderer_drawDataYCBCR444";
            protected const string DrawDataYCbCr420QuantizedEntryPoint = "csharp_YCbCrRenderer_drawDataYCBCR420Quantized";
            protected const string DrawDataYCbCr422QuantizedEntryPoint = "csharp_YCbCrRenderer_drawDataYCBCR422Quantized";
            protected const string DrawDataYCbCr444QuantizedEntryPoint = "csharp_YCbCrRenderer_drawDataYCBCR444Quantized";
            protected const string SetContrastEnhanceEntryPoint = "csharp_YCbCrRenderer_setContrastEnhance";
            protected const string SetClientPostprocessingEnabledEntryPoint = "csharp_YCbCrRenderer_setClientPostprocessingEnabled";

            /// <summary>
            /// Abstract so that each subclass can supply a DllImport bound to its own library,
            /// since a DllImport library name must be a compile-time constant.
            /// </summary>
            internal abstract void SetContrastEnhance(IntPtr pRenderer, int contrast);
            internal abstract void SetClientPostprocessingEnabled(IntPtr pRenderer, bool enabled);

            internal abstract int DrawDataYCbCr420(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles);
            internal abstract int DrawDataYCbCr422(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles);
            internal abstract int DrawDataYCbCr444(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles);

            internal abstract int DrawDataYCbCr420Quantized(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles);
            internal abstract int DrawDataYCbCr422Quantized(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles);
            internal abstract int DrawDataYCbCr444Quantized(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles);
        }

        /// <summary>
        /// Binding for 32-bit processes. DllImport resolves the library on the first call to one of
        /// its methods, so only the library of the binding actually chosen is loaded.
        /// </summary>
        class NativeYCbCrApiX86 : NativeYCbCrApi
        {
            private const string LibName = LibNameX86;

            /// <summary>
            /// Both setter imports are declared as returning IntPtr, and the overrides below
            /// discard that value.
            /// </summary>
            [DllImport(LibName, EntryPoint = SetContrastEnhanceEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr SetContrastEnhanceNative(IntPtr pRenderer, int contrast);
            [DllImport(LibName, EntryPoint = SetClientPostprocessingEnabledEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr SetClientPostprocessingEnabledNative(IntPtr pRenderer, bool enabled);

            /// <summary>
            /// Each draw import uses the same parameter list as the abstract method it backs, so
            /// the override can pass its arguments straight through.
            /// </summary>
            [DllImport(LibName, EntryPoint = DrawDataYCbCr420EntryPoint, CallingConvention = Convention)]
            private static extern int DrawDataYCbCr420Native(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles);
            [DllImport(LibName, EntryPoint = DrawDataYCbCr422EntryPoint, CallingConvention = Convention)]
            private static extern int DrawDataYCbCr422Native(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles);
            [DllImport(LibName, EntryPoint = DrawDataYCbCr444EntryPoint, CallingConvention = Convention)]
            private static extern int DrawDataYCbCr444Native(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles);
            [DllImport(LibName, EntryPoint = DrawDataYCbCr420QuantizedEntryPoint, CallingConvention = Convention)]
            private static extern int DrawDataYCbCr420QuantizedNative(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles);
            [DllImport(LibName, EntryPoint = DrawDataYCbCr422QuantizedEntryPoint, CallingConvention = Convention)]
            private static extern int DrawDataYCbCr422QuantizedNative(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles);
            [DllImport(LibName, EntryPoint = DrawDataYCbCr444QuantizedEntryPoint, CallingConvention = Convention)]
            private static extern int DrawDataYCbCr444QuantizedNative(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles);

            /// <summary>
            /// Overrides only forward the arguments in the same order. Any change to a native
            /// signature has to be made in the abstract method, in both bindings and in the private
            /// wrapper together.
            /// </summary>
            internal override void SetContrastEnhance(IntPtr pRenderer, int contrast) { SetContrastEnhanceNative(pRenderer, contrast); }
            internal override void SetClientPostprocessingEnabled(IntPtr pRenderer, bool enabled) { SetClientPostprocessingEnabledNative(pRenderer, enabled); }

            internal override int DrawDataYCbCr420(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles) { return DrawDataYCbCr420Native(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, x, y, w, h, updateWidth, pY, pCb, pCr, skipTiles); }
            internal override int DrawDataYCbCr422(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles) { return DrawDataYCbCr422Native(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, x, y, w, h, updateWidth, pY, pCb, pCr, skipTiles); }
            internal override int DrawDataYCbCr444(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles) { return DrawDataYCbCr444Native(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, x, y, w, h, updateWidth, pY, pCb, pCr, skipTiles); }

            internal override int DrawDataYCbCr420Quantized(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles) { return DrawDataYCbCr420QuantizedNative(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, ySize, cSize, x, y, w, h, updateWidth, pY, pC, skipTiles); }
            internal override int DrawDataYCbCr422Quantized(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles) { return DrawDataYCbCr422QuantizedNative(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, ySize, cSize, x, y, w, h, updateWidth, pY, pC, skipTiles); }
            internal override int DrawDataYCbCr444Quantized(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles) { return DrawDataYCbCr444QuantizedNative(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, ySize, cSize, x, y, w, h, updateWidth, pY, pC, skipTiles); }
        }

        /// <summary>
        /// Mirror of the x86 binding: identical entry points and signatures, bound to the 64-bit
        /// library.
        /// </summary>
        class NativeYCbCrApiX64 : NativeYCbCrApi
        {
            private const string LibName = LibNameX64;

            /// <summary>
            /// Declared with an IntPtr return like its x86 twin; the override discards the value.
            /// </summary>
            [DllImport(LibName, EntryPoint = SetContrastEnhanceEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr SetContrastEnhanceNative(IntPtr pRenderer, int contrast);
            [DllImport(LibName, EntryPoint = SetClientPostprocessingEnabledEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr SetClientPostprocessingEnabledNative(IntPtr pRenderer, bool enabled);

            [DllImport(LibName, EntryPoint = DrawDataYCbCr420EntryPoint, CallingConvention = Convention)]
            private static extern int DrawDataYCbCr420Native(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles);
            [DllImport(LibName, EntryPoint = DrawDataYCbCr422EntryPoint, CallingConvention = Convention)]
            private static extern int DrawDataYCbCr422Native(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles);
            [DllImport(LibName, EntryPoint = DrawDataYCbCr444EntryPoint, CallingConvention = Convention)]
            private static extern int DrawDataYCbCr444Native(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles);
            [DllImport(LibName, EntryPoint = DrawDataYCbCr420QuantizedEntryPoint, CallingConvention = Convention)]
            private static extern int DrawDataYCbCr420QuantizedNative(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles);
            [DllImport(LibName, EntryPoint = DrawDataYCbCr422QuantizedEntryPoint, CallingConvention = Convention)]
            private static extern int DrawDataYCbCr422QuantizedNative(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles);
            [DllImport(LibName, EntryPoint = DrawDataYCbCr444QuantizedEntryPoint, CallingConvention = Convention)]
            private static extern int DrawDataYCbCr444QuantizedNative(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles);

            /// <summary>
            /// Setters ignore the native return value, so a failure inside them is not reported to
            /// the managed caller.
            /// </summary>
            internal override void SetContrastEnhance(IntPtr pRenderer, int contrast) { SetContrastEnhanceNative(pRenderer, contrast); }
            internal override void SetClientPostprocessingEnabled(IntPtr pRenderer, bool enabled) { SetClientPostprocessingEnabledNative(pRenderer, enabled); }

            /// <summary>
            /// Direct forwards to the 64-bit imports, with arguments in the same order as the x86
            /// binding.
            /// </summary>
            internal override int DrawDataYCbCr420(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles) { return DrawDataYCbCr420Native(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, x, y, w, h, updateWidth, pY, pCb, pCr, skipTiles); }
            internal override int DrawDataYCbCr422(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles) { return DrawDataYCbCr422Native(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, x, y, w, h, updateWidth, pY, pCb, pCr, skipTiles); }
            internal override int DrawDataYCbCr444(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles) { return DrawDataYCbCr444Native(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, x, y, w, h, updateWidth, pY, pCb, pCr, skipTiles); }

            /// <summary>
            /// The quantized forwards also keep ySize and cSize between the framebuffer size and
            /// the region coordinates.
            /// </summary>
            internal override int DrawDataYCbCr420Quantized(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles) { return DrawDataYCbCr420QuantizedNative(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, ySize, cSize, x, y, w, h, updateWidth, pY, pC, skipTiles); }
            internal override int DrawDataYCbCr422Quantized(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles) { return DrawDataYCbCr422QuantizedNative(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, ySize, cSize, x, y, w, h, updateWidth, pY, pC, skipTiles); }
            internal override int DrawDataYCbCr444Quantized(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles) { return DrawDataYCbCr444QuantizedNative(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, ySize, cSize, x, y, w, h, updateWidth, pY, pC, skipTiles); }
        }

        /// <summary>
        /// Assigned once by LoadApi from the static constructor and shared by every instance in the
        /// process.
        /// </summary>
        static NativeYCbCrApi nativeApi;
        /// <summary>
        /// True in a 64-bit process, where pointers are eight bytes. It follows the running
        /// process, not the operating system.
        /// </summary>
        public static bool Is64Bit() { return System.IntPtr.Size == 8; }
        /// <summary>
        /// Chooses the binding by process bitness. For example, a 32-bit process on 64-bit Windows
        /// gets the x86 library.
        /// </summary>
        static void LoadApi()
        {
            if (Is64Bit())
            {
                nativeApi = new NativeYCbCrApiX64();
            }
            else
            {
                nativeApi = new NativeYCbCrApiX86();
            }
        }

        /// <summary>
        /// The private instance wrappers hide which binding is active. Each one only forwards to
        /// nativeApi.
        /// </summary>
        private void SetContrastEnhance(IntPtr pRenderer, int contrast)
        {
            nativeApi.SetContrastEnhance(pRenderer, contrast);
        }

        /// <summary>
        /// Forwards the post-processing flag. Like the contrast setter, it gets no result back.
        /// </summary>
        private void SetClientPostprocessingEnabled(IntPtr pRenderer, bool enabled)
        {
            nativeApi.SetClientPostprocessingEnabled(pRenderer, enabled);
        }

        /// <summary>
        /// Returns the native status unchanged, and the public 4:2:0 method turns a nonzero status
        /// into an exception.
        /// </summary>
        private int DrawDataYCbCr420(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles)
        {
            return nativeApi.DrawDataYCbCr420(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, x, y, w, h, updateWidth, pY, pCb, pCr, skipTiles);
        }

        /// <summary>
        /// Same forward for 4:2:2, returning the native status to the public method.
        /// </summary>
        private int DrawDataYCbCr422(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles)
        {
            return nativeApi.DrawDataYCbCr422(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, x, y, w, h, updateWidth, pY, pCb, pCr, skipTiles);
        }

        /// <summary>
        /// Same forward for 4:4:4; the status is checked by the caller.
        /// </summary>
        private int DrawDataYCbCr444(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pCb, IntPtr pCr, IntPtr skipTiles)
        {
            return nativeApi.DrawDataYCbCr444(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, x, y, w, h, updateWidth, pY, pCb, pCr, skipTiles);
        }


        /// <summary>
        /// Quantized 4:2:0 forward, keeping the ySize and cSize order expected by the binding.
        /// </summary>
        private int DrawDataYCbCr420Quantized(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles)
        {
            return nativeApi.DrawDataYCbCr420Quantized(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, ySize, cSize, x, y, w, h, updateWidth, pY, pC, skipTiles);
        }

        /// <summary>
        /// Quantized 4:2:2 forward; the status goes back unchanged.
        /// </summary>
        private int DrawDataYCbCr422Quantized(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles)
        {
            return nativeApi.DrawDataYCbCr422Quantized(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, ySize, cSize, x, y, w, h, updateWidth, pY, pC, skipTiles);
        }

        /// <summary>
        /// Quantized 4:4:4 forward, the last of the wrappers. It relies on nativeApi having been
        /// set by the static constructor.
        /// </summary>
        private int DrawDataYCbCr444Quantized(IntPtr pRCRenderer, IntPtr pLogger, IntPtr destbuf, Int32 framebufwidth, Int32 framebufheight, Int32 ySize, Int32 cSize, Int32 x, Int32 y, Int32 w, Int32 h, Int32 updateWidth, IntPtr pY, IntPtr pC, IntPtr skipTiles)
        {
            return nativeApi.DrawDataYCbCr444Quantized(pRCRenderer, pLogger, destbuf, framebufwidth, framebufheight, ySize, cSize, x, y, w, h, updateWidth, pY, pC, skipTiles);
        }
    }
}

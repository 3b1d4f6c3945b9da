/*
 * Bridges managed code to a native image-decoding library. A static constructor picks the x86 or
 * x64 binding by pointer size, and UseNativeDecoder caches whether the loaded library reports the
 * expected version. Each instance lazily creates native logger, stream-buffer and renderer
 * handles, and hands the native side managed delegates for logging, reading and stalling. The
 * native stream buffer pulls bytes through Read from the stream and byte budget set by SetStream,
 * and gives bytes back through Stall. Dispose frees the handles in reverse order of their
 * dependencies.
 */
using log4net;
using System;
using System.Runtime.InteropServices;

namespace Com.Jalsarix.RcCore.Impl.Rfb.Encodings
{
    /// <summary>
    /// Helper class to interface with native libimagedecoder library.
    /// 
    /// How to call libimagedecoder.dll:
    ///       -> NativeImageDecodingHelper.GetVersion()
    ///       -> NativeImageDecodingHelper.CreateLogger()
    /// 
    ///       -> For other updates (Cursor) stream directly via NativeImageDecodingHelper.CreateStreambuffer()
    /// 
    ///       -> NativeImageDecodingHelper.DeleteStreambuffer()
    ///       -> NativeImageDecodingHelper.DeleteLogger()
    /// 
    /// </summary>
    internal class NativeImageDecodingHelper : IDisposable
    {
        /// <summary>
        /// Exact version IsSupported requires from the native library; any other reported number,
        /// lower or higher, makes UseNativeDecoder return false.
        /// </summary>
        private const int LIB_VERSION = 9;
        /// <summary>
        /// Upper cap on the computed thread count on machines with more than two cores; a count
        /// supplied by the RfbHandler bypasses it.
        /// </summary>
        private const int MAX_NUMBER_OF_DECODER_THREADS = 3;
        private readonly ILog logger;
        private readonly RfbHandler rfbHandler;

        // Do not move below two fields to the stream: Buffer might get deleted if the only 
        // reference is the one from the stream which gets garbage collected. Then native code
        // tries to access a not existing of deleted buffer
        private int maxDecoderRead;
        private IRfbFbUpdateDataStream stream;

        /// <summary>
        /// Native handles start as IntPtr.Zero, which the getters treat as "not yet created" and
        /// Dispose treats as "nothing to free".
        /// </summary>
        private IntPtr loggerNative;
        private IntPtr streamBufferNative;

        private IntPtr rcRendererNative;

        /// <summary>
        /// Process-wide cache for UseNativeDecoder: null until the first check, then that check's
        /// result for every later caller and instance.
        /// </summary>
        private static bool? nativeSupported = null;

        public IntPtr Logger
        {
            get
            {
                // Created on first access only. StreamBuffer and RCRenderer both read this
                // property, so either of them creates the logger before passing it to native code.
                if (loggerNative == IntPtr.Zero)
                {
                    loggerNative = CreateLogger(loggerDel);
                }

                return loggerNative;
            }
        }

        public IntPtr StreamBuffer
        {
            get
            {
                if (streamBufferNative == IntPtr.Zero)
                {
                    // Wires the native buffer to this instance's read and stall delegates; from
                    // then on, native code pulls data through Read and returns data through Stall.
                    streamBufferNative = CreateStreambuffer(Logger, readDel, stallDel);
                }
                return streamBufferNative;
            }
        }

        public IntPtr RCRenderer
        {
            get
            {
                if (rcRendererNative == IntPtr.Zero)
                {
                    rcRendererNative = CreateRCRenderer(Logger);
                }
                return rcRendererNative;
            }
        }

        /// <summary>
        /// Select the libimagedecoder API with the correct dll name (x86/x64)
        /// </summary>
        static NativeImageDecodingHelper()
        {
            // IntPtr.Size is 8 in a 64-bit process, so the x64 binding is chosen there and the x86
            // one otherwise; the DLL itself is loaded only on the first native call.
            LoadApi();
        }

        internal static bool IsSupported()
        {
            // Calls into the native library, so a missing or unloadable DLL surfaces here as an
            // exception rather than as a false result.
            return GetVersion() == LIB_VERSION;
        }

        internal static bool UseNativeDecoder( ILog logger)
        {
            // Only the first call probes the library; later calls return the cached value, even if
            // they pass a different logger.
            if (!nativeSupported.HasValue)
            {
                try
                {
                    nativeSupported = IsSupported();
                }
                catch (Exception ex)
                {
                    logger.Warn("Could not load native code for initialization of native decoding!", ex);
                    // A load failure is cached as false as well, so the library is not probed
                    // again and callers fall back to managed code.
                    nativeSupported = false;
                }
            }

            return nativeSupported.Value;
        }

        public NativeImageDecodingHelper(ILog logger, RfbHandler rfbHandler)
        {
            this.logger = logger;
            this.rfbHandler = rfbHandler;
            // Ensure we can't get garbage collected...
            loggerDel = Print;
            readDel = Read;
            stallDel = Stall;
        }

        /// <summary>
        /// Points the read and stall callbacks at a new update stream and resets the byte budget;
        /// Read relies on both values.
        /// </summary>
        public void SetStream(IRfbFbUpdateDataStream stream, int fetchSize, int maxDecoderRead)
        {
            this.stream = stream;
            this.maxDecoderRead = maxDecoderRead;
        }

        public void Dispose()
        {
            // Renderer and stream buffer are freed before the logger because both were created
            // with the logger handle. Each handle is zeroed after it is freed, so a second Dispose
            // skips it and a later getter access creates a fresh one.
            if (rcRendererNative != IntPtr.Zero)
            {
                DeleteRCRenderer(rcRendererNative);
                rcRendererNative = IntPtr.Zero;
            }
            if (streamBufferNative != IntPtr.Zero)
            {
                DeleteStreambuffer(streamBufferNative);
                streamBufferNative = IntPtr.Zero;
            }
            if (loggerNative != IntPtr.Zero)
            {
                DeleteLogger(loggerNative);
                loggerNative = IntPtr.Zero;
            }
        }

        internal int GetPreferredNumberOfDecoderThreads()
        {

            uint? tmp;
            // A count supplied by the handler is returned unchanged; otherwise the count is
            // derived from the number of cores.
            if (rfbHandler != null && (tmp = rfbHandler.PreferredNumberOfDecoderThreads).HasValue)
            {
                return (int)tmp.Value;
            }

            // Examples: 1 core gives 0, 2 cores give 2, 3 cores give min(2, 3) = 2, and 8 cores
            // give min(7, 3) = 3.
            int numCores = Environment.ProcessorCount;
            if (numCores <= 1)
            {
                return 0;
            }
            else if (numCores == 2)
            {
                return 2;
            }
            else
            {
                return Math.Min(numCores - 1, MAX_NUMBER_OF_DECODER_THREADS);
            }
        }


        // This is the log callback for C code
        private void Print(string msg)
        {
            // Each message goes both to the log at Info level and to the console, with the same
            // prefix.
            logger.Info("ICT-Interop:" + msg);
            Console.WriteLine("ICT-Interop:" + msg);
        }

        // C read callback for the ict decoder class
        private int Read(byte[] buffer, int streamsize)
        {
            try
            {
                // Non-chunk-wise updates are bounded by maxDecoderRead; chunk-wise updates instead
                // end when the stream reports that it is finished.
                if (!rfbHandler.UpdateIsChunkWise())
                {
                    // Clamps the request: asking for 4096 bytes with 100 left reads at most 100.
                    // Once the budget is 0 or less, 0 is returned without touching the stream.
                    streamsize = maxDecoderRead > streamsize ? streamsize : maxDecoderRead;

                    if (streamsize <= 0)
                    {
                        return 0;
                    }
                }
                else
                {
                    if (stream.IsFinished())
                    {
                        return 0;
                    }
                }
                // stream.Read may return fewer bytes than were requested; the budget is reduced by
                // the actual count, not the requested one.
                int readCount = stream.Read(buffer, 0, streamsize);
                maxDecoderRead -= readCount;
                return readCount;
            }
            catch (Exception)
            {
                // Any exception becomes -1 for the native caller, so native code sees an error
                // code instead of a managed exception.
                return -1;
            }
        }

        /// <summary>
        /// Reused scratch buffer for the pointer-based Read. It only grows, and is replaced
        /// whenever a request is larger than its length.
        /// </summary>
        private byte[] readBuf;
        // C read callback for the rc decoder class
        private int Read(IntPtr buffer, int streamsize)
        {
            if (readBuf == null || readBuf.Length < streamsize)
            {
                readBuf = new byte[streamsize];
            }
            int len = Read(readBuf, streamsize);
            if (len > 0)
            {
                Marshal.Copy(readBuf, 0, buffer, len);
            }
            return len;
        }

        // C stall callback for the ict decoder class
        private void Stall(byte[] buffer, int off, int bytes)
        {
            // Bytes handed back are returned to the stream only for chunk-wise updates; otherwise
            // they are dropped.
            if (rfbHandler.UpdateIsChunkWise())
            {
                stream.Stall(buffer, off, bytes);
            }
        }

        /// <summary>
        /// Grow-only reusable buffer, like readBuf, for bytes handed back through Stall.
        /// </summary>
        private byte[] stallBuf;
        // C stall callback for the rc decoder class
        private void Stall(IntPtr buffer, int off, int bytes)
        {
            if (stallBuf == null || stallBuf.Length < bytes)
            {
                stallBuf = new byte[bytes];
            }
            // The offset is applied to the native pointer, so stallBuf receives the bytes starting
            // at index 0 and is forwarded with offset 0. For example, off 16 and bytes 8 copy
            // native bytes 16 to 23 into stallBuf[0..7].
            Marshal.Copy(new IntPtr(buffer.ToInt64() + off), stallBuf, 0, bytes);
            Stall(stallBuf, 0, bytes);
        }

        public static bool Is64Bit()
        {
            return IntPtr.Size == 8;
        }

        #region API_LOADING

        private static NativeIctApi nativeApi;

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

        /// <summary>
        /// Keeps the entry-point names in one place. The two subclasses differ only in the DLL
        /// name, because DllImport needs a compile-time constant library name.
        /// </summary>
        private abstract class NativeIctApi
        {
            protected const string GetVersionEntryPoint = "csharp_NativeImageDecodingHelper_getVersion";
            protected const string CreateLoggerEntryPoint = "csharp_NativeImageDecodingHelper_createLogger";
            protected const string CreateStreambufferEntryPoint = "csharp_NativeImageDecodingHelper_createStreambuffer";
            protected const string CreateRCRendererEntryPoint = "csharp_NativeImageDecodingHelper_createRCRenderer";
            protected const string DeleteLoggerEntryPoint = "csharp_NativeImageDecodingHelper_deleteLogger";
            protected const string DeleteStreambufferEntryPoint = "csharp_NativeImageDecodingHelper_deleteStreambuffer";
            protected const string DeleteRCRendererEntryPoint = "csharp_NativeImageDecodingHelper_deleteRCRenderer";

            internal abstract int GetVersion();
            internal abstract IntPtr CreateLogger(NativeImageDecodingHelper.LoggerDel logFn);
            internal abstract IntPtr CreateStreambuffer(IntPtr pLogger, ReadDel readFn, StallDel stallFn);
            internal abstract IntPtr CreateRCRenderer(IntPtr pLogger);
            internal abstract void DeleteLogger(IntPtr pLogger);
            internal abstract void DeleteStreambuffer(IntPtr pStreambuffer);
            internal abstract void DeleteRCRenderer(IntPtr pRCRenderer);
        }

        private class NativeIctApiX86 : NativeIctApi
        {
            private const string LibName = "libimagedecoder_x86.dll";

            [DllImport(LibName, EntryPoint = GetVersionEntryPoint, CallingConvention = Convention)]
            private static extern int GetVersionNative();

            [DllImport(LibName, EntryPoint = CreateLoggerEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr CreateLoggerNative(LoggerDel logFn);

            [DllImport(LibName, EntryPoint = CreateStreambufferEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr CreateStreambufferNative(IntPtr pLogger, ReadDel readFn, StallDel stallFn);

            [DllImport(LibName, EntryPoint = CreateRCRendererEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr CreateRCRendererNative(IntPtr pLogger);

            [DllImport(LibName, EntryPoint = DeleteLoggerEntryPoint, CallingConvention = Convention)]
            private static extern void DeleteLoggerNative(IntPtr pLogger);

            [DllImport(LibName, EntryPoint = DeleteStreambufferEntryPoint, CallingConvention = Convention)]
            private static extern void DeleteStreambufferNative(IntPtr pStreambuffer);

            [DllImport(LibName, EntryPoint = DeleteRCRendererEntryPoint, CallingConvention = Convention)]
            private static extern void DeleteRCRendererNative(IntPtr pRCRenderer);

            internal override int GetVersion()
            {
                return NativeIctApiX86.GetVersionNative();
            }
            internal override IntPtr CreateLogger(NativeImageDecodingHelper.LoggerDel logFn)
            {
                return NativeIctApiX86.CreateLoggerNative(logFn);
            }
            internal override IntPtr CreateStreambuffer(IntPtr pLogger, NativeImageDecodingHelper.ReadDel readFn, NativeImageDecodingHelper.StallDel stallFn)
            {
                return NativeIctApiX86.CreateStreambufferNative(pLogger, readFn, stallFn);
            }

            internal override IntPtr CreateRCRenderer(IntPtr pLogger)
            {
                return NativeIctApiX86.CreateRCRendererNative(pLogger);
            }

            internal override void DeleteLogger(IntPtr pLogger)
            {
                NativeIctApiX86.DeleteLoggerNative(pLogger);
            }

            internal override void DeleteStreambuffer(IntPtr pStreambuffer)
            {
                NativeIctApiX86.DeleteStreambufferNative(pStreambuffer);
            }

            internal override void DeleteRCRenderer(IntPtr pRCRenderer)
            {
                NativeIctApiX86.DeleteRCRendererNative(pRCRenderer);
            }
        }

        private class NativeIctApiX64 : NativeIctApi
        {
            private const string LibName = "libimagedecoder_x64.dll";

            [DllImport(LibName, EntryPoint = GetVersionEntryPoint, CallingConvention = Convention)]
            private static extern int GetVersionNative();

            [DllImport(LibName, EntryPoint = CreateLoggerEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr CreateLoggerNative(LoggerDel logFn);

            [DllImport(LibName, EntryPoint = CreateStreambufferEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr CreateStreambufferNative(IntPtr pLogger, ReadDel readFn, StallDel stallFn);

            [DllImport(LibName, EntryPoint = CreateRCRendererEntryPoint, CallingConvention = Convention)]
            private static extern IntPtr CreateRCRendererNative(IntPtr pLogger);

            [DllImport(LibName, EntryPoint = DeleteLoggerEntryPoint, CallingConvention = Convention)]
            private static extern void DeleteLoggerNative(IntPtr pLogger);

            [DllImport(LibName, EntryPoint = DeleteStreambufferEntryPoint, CallingConvention = Convention)]
            private static extern void DeleteStreambufferNative(IntPtr pStreambuffer);

            [DllImport(LibName, EntryPoint = DeleteRCRendererEntryPoint, CallingConvention = Convention)]
            private static extern void DeleteRCRendererNative(IntPtr pRCRenderer);

            internal override int GetVersion()
            {
                return NativeIctApiX64.GetVersionNative();
            }
            internal override IntPtr CreateLogger(NativeImageDecodingHelper.LoggerDel logFn)
            {
                return NativeIctApiX64.CreateLoggerNative(logFn);
            }
            internal override IntPtr CreateStreambuffer(IntPtr pLogger, NativeImageDecodingHelper.ReadDel readFn, NativeImageDecodingHelper.StallDel stallFn)
            {
                return NativeIctApiX64.CreateStreambufferNative(pLogger, readFn, stallFn);
            }

            internal override IntPtr CreateRCRenderer(IntPtr pLogger)
            {
                return NativeIctApiX64.CreateRCRendererNative(pLogger);
            }

            internal override void DeleteLogger(IntPtr pLogger)
            {
                NativeIctApiX64.DeleteLoggerNative(pLogger);
            }

            internal override void DeleteStreambuffer(IntPtr pStreambuffer)
            {
                NativeIctApiX64.DeleteStreambufferNative(pStreambuffer);
            }

            internal override void DeleteRCRenderer(IntPtr pRCRenderer)
            {
                NativeIctApiX64.DeleteRCRendererNative(pRCRenderer);
            }
        }

        #endregion

        #region STATIC_CALLBACK_METHODS

        public const string LibNameX86 = "libimagedecoder_x86.dll";
        public const string LibNameX64 = "libimagedecoder_x64.dll";

        /// <summary>
        /// Cdecl is shared by every import and by the callback delegates, so calls in both
        /// directions use the same convention.
        /// </summary>
        public const System.Runtime.InteropServices.CallingConvention Convention = System.Runtime.InteropServices.CallingConvention.Cdecl;

        /// <summary>
        /// Native code invokes these delegates through function pointers, so the attribute gives
        /// them the same convention as the imports.
        /// </summary>
        [UnmanagedFunctionPointer(Convention)]
        private delegate void LoggerDel(String s);
        /// <summary>
        /// Holds the delegate instance for as long as this helper lives, because native code keeps
        /// only a raw function pointer to it.
        /// </summary>
        private LoggerDel loggerDel;

        [UnmanagedFunctionPointer(Convention)]
        private delegate int ReadDel(IntPtr array,int len);
        private ReadDel readDel;

        [UnmanagedFunctionPointer(Convention)]
        private delegate void StallDel(IntPtr array, int off, int len);
        private StallDel stallDel;

        /// <summary>
        /// Static because UseNativeDecoder reaches it through IsSupported before any instance
        /// exists.
        /// </summary>
        private static int GetVersion()
        {
            return nativeApi.GetVersion();
        }

        private IntPtr CreateLogger(LoggerDel logFn)
        {
            return nativeApi.CreateLogger(logFn);
        }

        private IntPtr CreateStreambuffer(IntPtr pLogger, ReadDel readFn, StallDel stallFn)
        {
            return nativeApi.CreateStreambuffer(pLogger, readFn, stallFn);
        }

        private IntPtr CreateRCRenderer(IntPtr pLogger)
        {
            return nativeApi.CreateRCRenderer(pLogger);
        }

        private void DeleteLogger(IntPtr pLogger)
        {
            nativeApi.DeleteLogger(pLogger);
        }

        private void DeleteStreambuffer(IntPtr pStreambuffer)
        {
            nativeApi.DeleteStreambuffer(pStreambuffer);
        }

        private void DeleteRCRenderer(IntPtr pRCRenderer)
        {
            nativeApi.DeleteRCRenderer(pRCRenderer);
        }

        #endregion
    }
}

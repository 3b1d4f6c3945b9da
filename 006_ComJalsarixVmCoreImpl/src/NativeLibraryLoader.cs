using System;
using System.Runtime.InteropServices;
using Com.Jalsarix.Core;

namespace Com.Jalsarix.VmCore.Impl
{
    /// <summary>
    /// This class provides loading the native library. The native functions and 
    /// classes are provided to the C# side by external functions.
    /// 
    /// <para>Prior to the loading, it is checked if the library is actually supported by the
    /// underlying operation system. This must be enforced, because the native library
    /// checks some APIs, that are not available on other systems like Windows 2000.</para>
    /// 
    /// <para>The DLL has to be manually written when adding a method to native code </para>
    /// </summary>
    internal class NativeLibraryLoader
    {
        /* native library names */
        public const String LibNameX86 = "DrvRedirNative2_x86.dll";
        /// <summary>
        /// These names must match the LibName constants in the DllImport classes, which repeat them
        /// because attribute arguments need literals.
        /// </summary>
        public const String LibNameX64 = "DrvRedirNative2_x64.dll";
        /// <summary>
        /// The native exports use cdecl; a mismatch would corrupt the stack on return.
        /// </summary>
        public const CallingConvention Convention = CallingConvention.Cdecl;

        private abstract class NativeLibraryLoaderAPI
        {
            protected const string GetVersionMajorEntryPoint = "csharp_NativeLibraryLoader_getVersionMajor";
            protected const string GetVersionMinorEntryPoint = "csharp_NativeLibraryLoader_getVersionMinor";
            protected const string IsSupportedByOsVersionEntryPoint = "csharp_NativeLibraryLoader_isSupportedByOSVersion";

            abstract internal int GetVersionMajor();
            abstract internal int GetVersionMinor();
            abstract internal bool IsSupportedByOsVersion();
        }

        private class NativeLibraryLoaderAPIx86 : NativeLibraryLoaderAPI
        {
            private const string LibName = "DrvRedirNative2_x86.dll";

            /// <summary>
            /// Defines the return value for the "csharp_NativeLibraryLoader_getVersionMajor()" function in 
            /// the native DLL 
            /// </summary>
            [DllImport(LibName, EntryPoint = GetVersionMajorEntryPoint, CallingConvention = Convention)]
            private static extern int GetVersionMajorNative();

            /// <summary>
            /// Defines the return value for the "csharp_NativeLibraryLoader_getVersionMinor()" function in 
            /// the native DLL 
            /// </summary>
            [DllImport(LibName, EntryPoint = GetVersionMinorEntryPoint, CallingConvention = Convention)]
            private static extern int GetVersionMinorNative();

            /// <summary>
            /// Defines the return value for the "csharp_NativeLibraryLoader_isSupportedByOSVersion()" function in
            /// the native DLL
            /// </summary>
            [DllImport(LibName, EntryPoint = IsSupportedByOsVersionEntryPoint, CallingConvention = Convention)]
            private static extern bool IsSupportedByOsVersionNative();

            internal override int GetVersionMajor()
            {
                return GetVersionMajorNative();
            }

            internal override int GetVersionMinor()
            {
                return GetVersionMinorNative();
            }

            internal override bool IsSupportedByOsVersion()
            {
                return IsSupportedByOsVersionNative();
            }
        }

        private class NativeLibraryLoaderAPIx64 : NativeLibraryLoaderAPI
        {
            private const string LibName = "DrvRedirNative2_x64.dll";

            /// <summary>
            /// Defines the return value for the "csharp_NativeLibraryLoader_getVersionMajor()" function in 
            /// the native DLL 
            /// </summary>
            [DllImport(LibName, EntryPoint = GetVersionMajorEntryPoint, CallingConvention = Convention)]
            private static extern int GetVersionMajorNative();

            /// <summary>
            /// Defines the return value for the "csharp_NativeLibraryLoader_getVersionMinor()" function in 
            /// the native DLL 
            /// </summary>
            [DllImport(LibName, EntryPoint = GetVersionMinorEntryPoint, CallingConvention = Convention)]
            private static extern int GetVersionMinorNative();

            /// <summary>
            /// Defines the return value for the "csharp_NativeLibraryLoader_isSupportedByOSVersion()" function in
            /// the native DLL
            /// </summary>
            [DllImport(LibName, EntryPoint = IsSupportedByOsVersionEntryPoint, CallingConvention = Convention)]
            private static extern bool IsSupportedByOsVersionNative();

            internal override int GetVersionMajor()
            {
                return GetVersionMajorNative();
            }

            internal override int GetVersionMinor()
            {
                return GetVersionMinorNative();
            }

            internal override bool IsSupportedByOsVersion()
            {
                return IsSupportedByOsVersionNative();
            }
        }

        public static bool Is64Bit()
        {
            // An 8-byte pointer means a 64-bit process, which can only load the x64 DLL.
            return IntPtr.Size == 8;
        }

        private static NativeLibraryLoaderAPI nativeApi;

        private static void LoadApi()
        {
            // The chosen API object is cached for the process, so the bitness check runs once.
            if (nativeApi != null)
            {
                return;
            }

            if (Is64Bit())
            {
                nativeApi = new NativeLibraryLoaderAPIx64();
            }
            else
            {
                nativeApi = new NativeLibraryLoaderAPIx86();
            }
        }

        /// <summary>
        /// Native library version
        /// </summary>
        private const int libraryMajor = 1;
        /// <summary>
        /// Both major and minor must match exactly; a newer minor version of the DLL is rejected
        /// too.
        /// </summary>
        private const int libraryMinor = 1;

        private int GetVersionMajor()
        {
            return nativeApi.GetVersionMajor();
        }

        private int GetVersionMinor()
        {
            return nativeApi.GetVersionMinor();
        }

        private bool IsSupportedByOsVersion()
        {
            return nativeApi.IsSupportedByOsVersion();
        }

        /// <summary>
        /// Load the native library and check if the version is compatible with our code
        /// and if the native library is supported by the underlying operation system.
        /// </summary>
        public void LoadNativeLibrary()
        {
            LoadApi();

            // check library versions
            int version_major = GetVersionMajor();
            int version_minor = GetVersionMinor();

            // Example: a DLL reporting 1.2 fails against 1.1 even though the major versions agree.
            if ((version_major != libraryMajor) || (version_minor != libraryMinor))
            {
                throw new VmException(T._("Native library version mismatch"));
            }

            // Checked after the version so an OS check from an incompatible library is never
            // trusted.
            if (!IsSupportedByOsVersion())
            {
                throw new VmException(T._("Native implementation not supported by Operation System."));
            }
        }
    }
}

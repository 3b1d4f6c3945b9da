/*
 * Declares the ANSI DirectSound enumeration functions and the callback that they call once per
 * device with its GUID pointer, description and module name.
 */
using System;
using System.Runtime.InteropServices;

namespace Com.Jalsarix.AudioCore.Impl.Audio.PInvoke
{
    /// <summary>
    /// The device enumeration of dsound.dll.
    /// </summary>
    internal static class DSound
    {
        private const string Lib = "dsound.dll";

        /// <summary>Called once for each device; returning false stops the enumeration.</summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate bool DSEnumCallback(IntPtr lpGuid, string lpcstrDescription, string lpcstrModule, IntPtr lpContext);

        /// <summary>
        /// The A entry points match the Ansi strings of the callback. The int result is an HRESULT,
        /// and DeviceEnumeratorDirectSound does not read it.
        /// </summary>
        [DllImport(Lib, EntryPoint = "DirectSoundEnumerateA")]
        public static extern int DirectSoundEnumerate(DSEnumCallback lpDSEnumCallback, IntPtr lpContext);

        [DllImport(Lib, EntryPoint = "DirectSoundCaptureEnumerateA")]
        public static extern int DirectSoundCaptureEnumerate(DSEnumCallback lpDSEnumCallback, IntPtr lpContext);
    }
}

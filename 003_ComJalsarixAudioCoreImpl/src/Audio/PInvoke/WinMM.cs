/*
 * Binds the waveOut and waveIn functions of winmm.dll for use without callbacks, so callers poll
 * for completion. Check turns any non-zero result into an AudioException naming the call. Callers
 * build a WAVEFORMATEX from an AudioFormat to open a device, then prepare and queue WaveBuffers
 * and poll Done. On teardown they reset the device, then unprepare the headers, dispose the
 * buffers and close the device.
 */
using System;
using System.Runtime.InteropServices;

namespace Com.Jalsarix.AudioCore.Impl.Audio.PInvoke
{
    /// <summary>
    /// The waveOut and waveIn calls of winmm.dll, and the structures they take.
    /// </summary>
    internal static class WinMM
    {
        private const string Lib = "winmm.dll";

        public const int MMSYSERR_NOERROR = 0;
        public const int CALLBACK_NULL = 0;
        public const ushort WAVE_FORMAT_PCM = 1;
        public const uint WHDR_DONE = 1;

        /// <summary>
        /// Pack = 2 puts the fields at offsets 0, 2, 4, 8, 12, 14 and 16, for 18 bytes in all.
        /// Because it is a class, it is passed to the open calls by pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        public class WAVEFORMATEX
        {
            public ushort wFormatTag;
            public ushort nChannels;
            public uint nSamplesPerSec;
            public uint nAvgBytesPerSec;
            public ushort nBlockAlign;
            public ushort wBitsPerSample;
            public ushort cbSize;

            /// <summary>
            /// cbSize stays 0, so no extra format bytes follow. For 44100 Hz, 16 bit, stereo this
            /// gives nBlockAlign 4 and nAvgBytesPerSec 176400.
            /// </summary>
            public WAVEFORMATEX(AudioFormat format)
            {
                wFormatTag = WAVE_FORMAT_PCM;
                nChannels = (ushort)format.Channels;
                nSamplesPerSec = (uint)format.SampleRate;
                nAvgBytesPerSec = (uint)format.AverageBytesPerSecond;
                nBlockAlign = (ushort)format.BlockAlign;
                wBitsPerSample = (ushort)format.BitsPerSample;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength;
            public uint dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags;
            public uint dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        [DllImport(Lib)]
        public static extern uint waveOutGetNumDevs();

        [DllImport(Lib)]
        public static extern int waveOutOpen(out IntPtr hWaveOut, uint uDeviceID, WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, uint dwFlags);

        [DllImport(Lib)]
        public static extern int waveOutPrepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, uint uSize);

        [DllImport(Lib)]
        public static extern int waveOutWrite(IntPtr hWaveOut, IntPtr lpWaveOutHdr, uint uSize);

        [DllImport(Lib)]
        public static extern int waveOutUnprepareHeader(IntPtr hWaveOut, IntPtr lpWaveOutHdr, uint uSize);

        [DllImport(Lib)]
        public static extern int waveOutReset(IntPtr hWaveOut);

        [DllImport(Lib)]
        public static extern int waveOutClose(IntPtr hWaveOut);

        [DllImport(Lib)]
        public static extern uint waveInGetNumDevs();

        [DllImport(Lib)]
        public static extern int waveInOpen(out IntPtr hWaveIn, uint uDeviceID, WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, uint dwFlags);

        [DllImport(Lib)]
        public static extern int waveInPrepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, uint uSize);

        [DllImport(Lib)]
        public static extern int waveInAddBuffer(IntPtr hWaveIn, IntPtr lpWaveInHdr, uint uSize);

        [DllImport(Lib)]
        public static extern int waveInUnprepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, uint uSize);

        [DllImport(Lib)]
        public static extern int waveInStart(IntPtr hWaveIn);

        [DllImport(Lib)]
        public static extern int waveInReset(IntPtr hWaveIn);

        [DllImport(Lib)]
        public static extern int waveInClose(IntPtr hWaveIn);

        /// <summary>
        /// Any result other than MMSYSERR_NOERROR throws. For example, result 5 from waveOutOpen
        /// gives the message "waveOutOpen failed with error 5".
        /// </summary>
        public static void Check(int result, string call)
        {
            if (result != MMSYSERR_NOERROR)
            {
                throw new AudioException(call + " failed with error " + result);
            }
        }

        /// <summary>
        /// Wave buffers in unmanaged memory, as winmm keeps using them after the call returns.
        /// </summary>
        public class WaveBuffer : IDisposable
        {
            /// <summary>
            /// The device is given this pointer itself, so its writes to the flags and the byte
            /// count show up in Done and Recorded.
            /// </summary>
            public readonly IntPtr Header;
            public readonly int Size;
            public static readonly uint HeaderSize = (uint)Marshal.SizeOf(typeof(WAVEHDR));
            /// <summary>
            /// The offsets are computed once, so single fields can be read and written in place
            /// while the device may still hold the header.
            /// </summary>
            private static readonly int FlagsOffset = (int)Marshal.OffsetOf(typeof(WAVEHDR), "dwFlags");
            private static readonly int RecordedOffset = (int)Marshal.OffsetOf(typeof(WAVEHDR), "dwBytesRecorded");
            private static readonly int LengthOffset = (int)Marshal.OffsetOf(typeof(WAVEHDR), "dwBufferLength");

            public WaveBuffer(int size)
            {
                Size = size;
                WAVEHDR h = new WAVEHDR();
                h.lpData = Marshal.AllocHGlobal(size);
                h.dwBufferLength = (uint)size;
                // The header is written with the done flag set, so Done reads true until Fill
                // first clears it.
                h.dwFlags = WHDR_DONE;
                Header = Marshal.AllocHGlobal((int)HeaderSize);
                Marshal.StructureToPtr(h, Header, false);
            }

            /// <summary>
            /// Offset 0 is lpData, because it is the first field of WAVEHDR.
            /// </summary>
            public IntPtr Data { get { return Marshal.ReadIntPtr(Header); } }
            public bool Done { get { return (Marshal.ReadInt32(Header, FlagsOffset) & WHDR_DONE) != 0; } }
            public int Recorded { get { return Marshal.ReadInt32(Header, RecordedOffset); } }

            /// <summary>Sets the length of the data to play and clears the done flag.</summary>
            public void Fill(byte[] data, int length)
            {
                // Nothing checks length against Size, so callers must keep it within the buffer.
                // Marshal.Copy throws if length exceeds data.Length.
                Marshal.Copy(data, 0, Data, length);
                Marshal.WriteInt32(Header, LengthOffset, length);
                // Clears only the done bit and keeps any other flag bits.
                Marshal.WriteInt32(Header, FlagsOffset, Marshal.ReadInt32(Header, FlagsOffset) & ~(int)WHDR_DONE);
            }

            public void Dispose()
            {
                // Data is read through Header, so the sample memory has to be freed before the
                // header. Callers reset the device and unprepare the header before this.
                Marshal.FreeHGlobal(Data);
                Marshal.FreeHGlobal(Header);
            }
        }
    }
}

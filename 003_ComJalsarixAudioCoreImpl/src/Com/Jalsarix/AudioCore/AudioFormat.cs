using System;
using System.Text.RegularExpressions;

namespace Com.Jalsarix.AudioCore
{
    /// <summary>
    /// A PCM format: sample rate, bits per sample and channels. Two formats with the same values
    /// are equal.
    /// </summary>
    public class AudioFormat
    {
        public int SampleRate { get; private set; }
        public int BitsPerSample { get; private set; }
        public int Channels { get; private set; }

        public AudioFormat(int sampleRate, int bitsPerSample, int channels)
        {
            SampleRate = sampleRate;
            BitsPerSample = bitsPerSample;
            Channels = channels;
        }

        /// <summary>Bytes of one sample frame, e.g. 4 for 16 bit stereo.</summary>
        public int BlockAlign { get { return Channels * BitsPerSample / 8; } }

        public int AverageBytesPerSecond { get { return SampleRate * BlockAlign; } }

        public override bool Equals(object obj)
        {
            AudioFormat f = obj as AudioFormat;
            return f != null && f.SampleRate == SampleRate && f.BitsPerSample == BitsPerSample && f.Channels == Channels;
        }

        public override int GetHashCode()
        {
            return (SampleRate * 64 + BitsPerSample) * 16 + Channels;
        }

        public override string ToString()
        {
            return String.Format("{0} Hz, {1} bit, {2}", SampleRate, BitsPerSample, Channels == 1 ? "mono" : Channels == 2 ? "stereo" : Channels + " channels");
        }

        /// <summary>
        /// The form kept in the preferences and sent by the device: "rate/bits/channels", e.g. "44100/16/2".
        /// </summary>
        public string ToShortString()
        {
            return SampleRate + "/" + BitsPerSample + "/" + Channels;
        }

        /// <summary>
        /// Reads the three numbers of a short string, whatever separates them.
        /// </summary>
        public static AudioFormat FromShortString(string s)
        {
            MatchCollection m = Regex.Matches(s ?? "", "[0-9]+");
            if (m.Count != 3)
            {
                throw new FormatException("Not an audio format: " + s);
            }
            return new AudioFormat(int.Parse(m[0].Value), int.Parse(m[1].Value), int.Parse(m[2].Value));
        }
    }
}

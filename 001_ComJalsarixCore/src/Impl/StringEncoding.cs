using System.Text;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// String to byte conversions of the protocols. "ANSI" is pinned to ISO-8859-1 (one byte per
    /// character on every platform); no terminator is added.
    /// </summary>
    public static class StringEncoding
    {
        private const string ANSI = "ISO-8859-1";

        public static byte[] StringToAnsi(string s)
        {
            return StringToEncoding(s, ANSI);
        }

        public static string StringFromAnsi(byte[] b)
        {
            return StringFromEncoding(b, ANSI);
        }

        public static byte[] StringToEncoding(string s, string charset)
        {
            return Encoding.GetEncoding(charset).GetBytes(s);
        }

        public static string StringFromEncoding(byte[] b, string charset)
        {
            return Encoding.GetEncoding(charset).GetString(b);
        }
    }
}

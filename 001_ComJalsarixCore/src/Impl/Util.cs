using System.Security.Cryptography;
using System.Text;

namespace Com.Jalsarix.Core.Impl
{
    public static class Util
    {
        /// <summary>
        /// Lower-case hex digits, two per byte.
        /// </summary>
        public static string BinToHex(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The answer to a session challenge: the hex digest of the challenge followed by the
        /// session id.
        /// </summary>
        public static string GetChallengeResponse(byte[] challenge, DigestFactory.Digest digest, string httpSessionId)
        {
            byte[] id = StringEncoding.StringToAnsi(httpSessionId ?? "");
            byte[] data = new byte[challenge.Length + id.Length];
            challenge.CopyTo(data, 0);
            id.CopyTo(data, challenge.Length);
            using (HashAlgorithm h = DigestFactory.Create(digest))
            {
                return BinToHex(h.ComputeHash(data));
            }
        }
    }
}

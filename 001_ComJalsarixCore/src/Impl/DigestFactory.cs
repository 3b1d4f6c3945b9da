/*
 * Maps a Digest value to a new hash algorithm instance from System.Security.Cryptography; MD5 is
 * also what any value not matched by the two SHA cases gets.
 */
using System.Security.Cryptography;

namespace Com.Jalsarix.Core.Impl
{
    /// <summary>
    /// The hash algorithms of the challenge-response logins.
    /// </summary>
    public class DigestFactory
    {
        public enum Digest
        {
            MD5,
            SHA1,
            SHA256,
            /// <summary>
            /// SHA_1 and SHA_256 share the numeric values of SHA1 and SHA256, so they select the
            /// same cases in Create.
            /// </summary>
            SHA_1 = SHA1,
            SHA_256 = SHA256
        }

        public static HashAlgorithm Create(Digest digest)
        {
            switch (digest)
            {
                case Digest.SHA1:
                    return System.Security.Cryptography.SHA1.Create();
                case Digest.SHA256:
                    return System.Security.Cryptography.SHA256.Create();
                default:
                    return System.Security.Cryptography.MD5.Create();
            }
        }
    }
}

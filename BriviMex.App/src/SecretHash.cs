using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace BriviMex.App
{
    /// <summary>SHA-256 of a secret's UTF-16 code units. The plaintext is read in place
    /// (AsBytes) and never copied into a managed array: only the digest crosses back.</summary>
    public static class SecretHash
    {
        public static byte[] Of(string? str)
        {
            // Null in gives null out, which Equal treats as never matching.
            if (str == null) return null;
            // Hashes the raw UTF-16 bytes, so the digest differs from SHA-256 of the UTF-8 form of
            // the same text.
            return SHA256.HashData(MemoryMarshal.AsBytes(str.AsSpan()));
        }

        public static byte[] Of(char[] chars)
        {
            if (chars == null) return null;
            return SHA256.HashData(MemoryMarshal.AsBytes(new ReadOnlySpan<char>(chars)));
        }

        /// <summary>Constant time over the digests, never over the subject.</summary>
        public static bool Equal(byte[] a, byte[] b) => a != null && b != null && CryptographicOperations.FixedTimeEquals(a, b);
    }
}

// Stand-in for the KeePassLib library (not served by NuGet): the master key of a vault.
using System;
using System.Security.Cryptography;

namespace KeePassLib.Keys
{
    /// <summary>Master password plus an optional key file, each kept only as its SHA-256.</summary>
    public sealed class CompositeKey
    {
        private readonly byte[] m_pbPasswordHash;
        private readonly byte[] m_pbKeyFileHash;

        public CompositeKey(byte[] pbPasswordUtf8, byte[] pbKeyFile)
        {
            m_pbPasswordHash = SHA256.HashData(pbPasswordUtf8 ?? Array.Empty<byte>());
            m_pbKeyFileHash = pbKeyFile != null ? SHA256.HashData(pbKeyFile) : null;
        }

        public bool HasKeyFile => m_pbKeyFileHash != null;

        /// <summary>The key material PBKDF2 derives the file key from.</summary>
        internal byte[] GetRawKey()
        {
            byte[] pbRaw = new byte[m_pbKeyFileHash != null ? 64 : 32];
            m_pbPasswordHash.CopyTo(pbRaw, 0);
            if (m_pbKeyFileHash != null) m_pbKeyFileHash.CopyTo(pbRaw, 32);
            return pbRaw;
        }

        public void Clear()
        {
            CryptographicOperations.ZeroMemory(m_pbPasswordHash);
            if (m_pbKeyFileHash != null) CryptographicOperations.ZeroMemory(m_pbKeyFileHash);
        }
    }

    /// <summary>Thrown when a vault is opened with the wrong password or key file.</summary>
    public sealed class InvalidCompositeKeyException : Exception
    {
        public InvalidCompositeKeyException()
            : base("La clave maestra no es correcta.")
        {
        }
    }
}

// Stand-in for the KeePassLib library (not served by NuGet): its own encrypted file format. The file
// starts with the KDBX signature, but only this stand-in reads it.
//
// Layout: signature (4) | "BMX1" (4) | salt (32) | PBKDF2 iterations (int32 LE) | key check (32) |
// nonce (12) | tag (16) | AES-256-GCM ciphertext of the database as UTF-8 JSON. The header up to the
// tag is the authenticated data.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using KeePassLib.Keys;

namespace KeePassLib.Serialization
{
    public static class KdbxFile
    {
        public static readonly byte[] Signature = { 0x03, 0xD9, 0xA2, 0x9A };
        private static readonly byte[] FormatTag = { (byte)'B', (byte)'M', (byte)'X', (byte)'1' };
        public const int DefaultIterations = 100000;
        private const int HeaderLength = 4 + 4 + 32 + 4 + 32 + 12;
        private const int TagLength = 16;

        public static byte[] Write(PwDatabase pd, CompositeKey key)
        {
            byte[] pbPlain = JsonSerializer.SerializeToUtf8Bytes(pd);
            byte[] pbHeader = new byte[HeaderLength];
            Signature.CopyTo(pbHeader, 0);
            FormatTag.CopyTo(pbHeader, 4);
            RandomNumberGenerator.Fill(pbHeader.AsSpan(8, 32));
            BinaryPrimitives.WriteInt32LittleEndian(pbHeader.AsSpan(40, 4), DefaultIterations);
            RandomNumberGenerator.Fill(pbHeader.AsSpan(76, 12));

            byte[] pbKey = DeriveKey(key, pbHeader.AsSpan(8, 32).ToArray(), DefaultIterations, pbHeader.AsSpan(44, 32));
            byte[] pbOut = new byte[HeaderLength + TagLength + pbPlain.Length];
            try
            {
                pbHeader.CopyTo(pbOut, 0);
                using var aes = new AesGcm(pbKey, TagLength);
                aes.Encrypt(pbHeader.AsSpan(76, 12), pbPlain, pbOut.AsSpan(HeaderLength + TagLength),
                    pbOut.AsSpan(HeaderLength, TagLength), pbHeader);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(pbKey);
                CryptographicOperations.ZeroMemory(pbPlain);
            }
            return pbOut;
        }

        /// <summary>Throws InvalidCompositeKeyException for a wrong key, InvalidDataException or
        /// CryptographicException for a damaged file.</summary>
        public static PwDatabase Read(byte[] pbFile, CompositeKey key)
        {
            if (pbFile == null || pbFile.Length < HeaderLength + TagLength
                || !pbFile.AsSpan(0, 4).SequenceEqual(Signature) || !pbFile.AsSpan(4, 4).SequenceEqual(FormatTag))
                throw new InvalidDataException("El fichero no es una base de datos BRIVIMEX válida.");

            int nIterations = BinaryPrimitives.ReadInt32LittleEndian(pbFile.AsSpan(40, 4));
            if (nIterations < 1) throw new InvalidDataException("Cabecera dañada.");
            byte[] pbCheck = new byte[32];
            byte[] pbKey = DeriveKey(key, pbFile.AsSpan(8, 32).ToArray(), nIterations, pbCheck);
            byte[] pbPlain = new byte[pbFile.Length - HeaderLength - TagLength];
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(pbCheck, pbFile.AsSpan(44, 32)))
                    throw new InvalidCompositeKeyException();
                using var aes = new AesGcm(pbKey, TagLength);
                aes.Decrypt(pbFile.AsSpan(76, 12), pbFile.AsSpan(HeaderLength + TagLength),
                    pbFile.AsSpan(HeaderLength, TagLength), pbPlain, pbFile.AsSpan(0, HeaderLength));
                PwDatabase pd = JsonSerializer.Deserialize<PwDatabase>(pbPlain)
                    ?? throw new InvalidDataException("Contenido vacío.");
                pd.LinkParents();
                return pd;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(pbKey);
                CryptographicOperations.ZeroMemory(pbPlain);
            }
        }

        /// <summary>PBKDF2-SHA256 gives 64 bytes: the AES key, then a value whose hash tells a wrong
        /// key apart from a damaged file.</summary>
        private static byte[] DeriveKey(CompositeKey key, byte[] pbSalt, int nIterations, Span<byte> pbCheckOut)
        {
            byte[] pbRaw = key.GetRawKey();
            byte[] pbDerived = Rfc2898DeriveBytes.Pbkdf2(pbRaw, pbSalt, nIterations, HashAlgorithmName.SHA256, 64);
            CryptographicOperations.ZeroMemory(pbRaw);
            SHA256.HashData(pbDerived.AsSpan(32, 32), pbCheckOut);
            byte[] pbKey = pbDerived.AsSpan(0, 32).ToArray();
            CryptographicOperations.ZeroMemory(pbDerived);
            return pbKey;
        }
    }
}

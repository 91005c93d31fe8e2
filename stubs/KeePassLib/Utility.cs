// Stand-in for the KeePassLib library (not served by NuGet): the helpers the BRIVIMEX code calls.
using System;
using System.Security.Cryptography;
using System.Text;

namespace KeePassLib.Utility
{
    public static class MemUtil
    {
        public static void ZeroByteArray(byte[] pbArray)
        {
            if (pbArray != null) CryptographicOperations.ZeroMemory(pbArray);
        }
    }

    public static class StrUtil
    {
        /// <summary>UTF-8 without a byte order mark.</summary>
        public static readonly Encoding Utf8 = new UTF8Encoding(false);
    }
}

namespace KeePassLib.Interfaces
{
    /// <summary>Progress reporting; the BRIVIMEX code only ever passes null.</summary>
    public interface IStatusLogger
    {
    }
}

using System;
using System.Globalization;
using System.Security.Cryptography;

namespace BriviMex.Shared
{
    /// <summary>Bad TOTP input: a secret that is not Base32, or an otpauth URI that cannot be used.</summary>
    public sealed class OtpFormatException : FormatException
    {
        public OtpFormatException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Supplies the current time that GetCode and SecondsRemaining turn into a counter, so any
    /// fixed or shifted clock can stand in for the real one.
    /// </summary>
    public interface IOtpClock
    {
        DateTimeOffset UtcNow { get; }
    }

    public sealed class SystemOtpClock : IOtpClock
    {
        public static readonly SystemOtpClock Instance = new SystemOtpClock();

        /// <summary>
        /// The private constructor leaves Instance as the only SystemOtpClock.
        /// </summary>
        private SystemOtpClock()
        {
        }

        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }

    public sealed class TotpSettings
    {
        /// <summary>
        /// These values are not checked here; TotpKey's constructor refuses digits outside 6 to 8,
        /// periods outside 1 to 3600 and other algorithms.
        /// </summary>
        public int Digits { get; set; } = 6;
        public int PeriodSeconds { get; set; } = 30;
        /// <summary>SHA1, SHA256 or SHA512 (the HMAC variants RFC 6238 names).</summary>
        public HashAlgorithmName Algorithm { get; set; } = HashAlgorithmName.SHA1;
    }

    /// <summary>
    /// One TOTP secret (RFC 6238). It keeps its own copy of the secret, so the caller may wipe
    /// theirs, and zeroes that copy on Dispose.
    /// </summary>
    public sealed class TotpKey : IDisposable
    {
        /// <summary>
        /// Null means disposed: GetCode, SecondsRemaining and IsDisposed all test this field
        /// instead of a separate flag.
        /// </summary>
        private byte[] m_pbSecret;
        private readonly int m_nDigits;
        private readonly int m_nPeriod;
        private readonly HashAlgorithmName m_alg;

        public TotpKey(byte[] secret, TotpSettings s)
        {
            if (secret == null) throw new ArgumentNullException(nameof(secret));
            if (s == null) throw new ArgumentNullException(nameof(s));
            if (secret.Length == 0) throw new OtpFormatException("El secreto TOTP está vacío.");
            // 6 to 8 digits is what RFC 6238 and authenticator apps use.
            if (s.Digits < 6 || s.Digits > 8)
                throw new OtpFormatException("Un código TOTP tiene de 6 a 8 dígitos.");
            // The lower bound matters because GetCode and SecondsRemaining divide by the period;
            // zero would throw there.
            if (s.PeriodSeconds < 1 || s.PeriodSeconds > 3600)
                throw new OtpFormatException("El periodo TOTP debe estar entre 1 y 3600 segundos.");
            if (s.Algorithm != HashAlgorithmName.SHA1 && s.Algorithm != HashAlgorithmName.SHA256
                && s.Algorithm != HashAlgorithmName.SHA512)
                throw new OtpFormatException("Algoritmo TOTP no admitido: " + s.Algorithm.Name + ".");

            m_pbSecret = (byte[])secret.Clone();
            m_nDigits = s.Digits;
            m_nPeriod = s.PeriodSeconds;
            m_alg = s.Algorithm;
        }

        public bool IsDisposed => m_pbSecret == null;

        public string GetCode(IOtpClock clock)
        {
            if (clock == null) throw new ArgumentNullException(nameof(clock));
            // Reading the field once into a local means the null test and the HMAC use the same
            // array.
            byte[] pbKey = m_pbSecret ?? throw new ObjectDisposedException(nameof(TotpKey));

            // Times before 1970 clamp to counter 0. Example: 1,000,000,059 s with a 30 s period
            // gives counter 33,333,335.
            long lCounter = Math.Max(0L, clock.UtcNow.ToUnixTimeSeconds()) / m_nPeriod;
            byte[] pbCounter = new byte[8];
            // Writes the counter as 8 big-endian bytes, lowest byte last, as RFC 4226 requires;
            // counter 1 becomes seven zero bytes then 0x01.
            for (int i = 7; i >= 0; --i)
            {
                pbCounter[i] = (byte)(lCounter & 0xFF);
                lCounter >>= 8;
            }

            byte[] pbHash;
            // The constructor admits only these three algorithms, so the final branch is reached
            // only for SHA1.
            if (m_alg == HashAlgorithmName.SHA256) pbHash = HMACSHA256.HashData(pbKey, pbCounter);
            else if (m_alg == HashAlgorithmName.SHA512) pbHash = HMACSHA512.HashData(pbKey, pbCounter);
            else pbHash = HMACSHA1.HashData(pbKey, pbCounter);

            try
            {
                // Dynamic truncation (RFC 4226 section 5.3).
                int iOffset = pbHash[pbHash.Length - 1] & 0x0F;
                // Masking the top byte with 0x7F clears the sign bit, so nBin is never negative.
                // The offset is at most 15, so bytes up to index 18 are read, within even SHA1's
                // 20-byte hash.
                int nBin = ((pbHash[iOffset] & 0x7F) << 24) | (pbHash[iOffset + 1] << 16)
                    | (pbHash[iOffset + 2] << 8) | pbHash[iOffset + 3];
                // 10 to the power of the digit count; 8 digits give 100,000,000, which fits in an
                // int. Example: nBin 1,234,567,890 with 6 digits gives 567890, and a remainder of
                // 42 is padded to 000042.
                int nMod = 1;
                for (int i = 0; i < m_nDigits; ++i) nMod *= 10;
                return (nBin % nMod).ToString(CultureInfo.InvariantCulture).PadLeft(m_nDigits, '0');
            }
            finally
            {
                // The finally wipes the full hash even if truncation or formatting throws.
                CryptographicOperations.ZeroMemory(pbHash);
            }
        }

        public int SecondsRemaining(IOtpClock clock)
        {
            if (clock == null) throw new ArgumentNullException(nameof(clock));
            if (m_pbSecret == null) throw new ObjectDisposedException(nameof(TotpKey));
            long lNow = Math.Max(0L, clock.UtcNow.ToUnixTimeSeconds());
            // The result runs from 1 to the period, never 0: with a 30 s period, second 59 gives 1
            // and second 60 gives 30.
            return m_nPeriod - (int)(lNow % m_nPeriod);
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (m_pbSecret == null) return;
            CryptographicOperations.ZeroMemory(m_pbSecret);
            m_pbSecret = null;
        }
    }

    /// <summary>RFC 4648 Base32, as authenticator secrets are written.</summary>
    public static class Base32
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        /// <summary>
        /// Letters in either case; spaces and hyphens (the groups secrets are shown in) and
        /// trailing '=' padding are skipped. Works on the span so the secret never becomes a string.
        /// </summary>
        public static byte[] Decode(ReadOnlySpan<char> text)
        {
            // A first pass validates and counts symbols, so the output array can be sized exactly
            // before any bits are decoded.
            int nSymbols = 0;
            bool bPadding = false;
            foreach (char ch in text)
            {
                // Tabs are skipped too, and a skipped separator does not end the padding zone.
                if (ch == ' ' || ch == '-' || ch == '\t') continue;
                if (ch == '=')
                {
                    bPadding = true;
                    continue;
                }
                // Once '=' has appeared, any real symbol after it is refused, whatever separators
                // lie between.
                if (bPadding) throw new OtpFormatException("Base32 no válido: hay datos después del relleno '='.");
                if (Alphabet.IndexOf(char.ToUpperInvariant(ch)) < 0)
                    throw new OtpFormatException("Base32 no válido: el carácter '" + ch + "' no pertenece al alfabeto.");
                ++nSymbols;
            }
            // Whole bytes leave 0, 2, 4, 5 or 7 symbols in the last group of 8; 1, 3 or 6 cannot
            // come from any encoder, so the text is cut or mistyped.
            int nRest = nSymbols % 8;
            if (nRest == 1 || nRest == 3 || nRest == 6)
                throw new OtpFormatException("Base32 no válido: la longitud no corresponde a bytes completos.");

            // Five bits per symbol, rounded down: 16 symbols give 10 bytes, 7 symbols give 4 bytes
            // and their 3 spare bits are dropped.
            byte[] pbOut = new byte[nSymbols * 5 / 8];
            int nBuffer = 0, nBits = 0, iOut = 0;
            foreach (char ch in text)
            {
                // The second pass needs no checks: the first one left only alphabet letters,
                // separators and '=', and the last two give -1 here.
                int nVal = Alphabet.IndexOf(char.ToUpperInvariant(ch));
                if (nVal < 0) continue;
                // Bits collect in nBuffer; each time 8 or more are held, the top 8 become a byte
                // and only the leftover bits stay. Example: symbols 12 then 24 give 408 over 10
                // bits, so 102 is written and 0 remains.
                nBuffer = (nBuffer << 5) | nVal;
                nBits += 5;
                if (nBits >= 8)
                {
                    nBits -= 8;
                    pbOut[iOut++] = (byte)(nBuffer >> nBits);
                    nBuffer &= (1 << nBits) - 1;
                }
            }
            return pbOut;
        }
    }

    /// <summary>otpauth://totp/Label?secret=...&amp;digits=&amp;period=&amp;algorithm= (Key URI format).</summary>
    public static class OtpAuthUri
    {
        private const string Prefix = "otpauth://";

        public static TotpKey Parse(ReadOnlySpan<char> uri)
        {
            // Surrounding whitespace is dropped and the scheme is matched without regard to case.
            uri = uri.Trim();
            if (!uri.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                throw new OtpFormatException("La dirección no empieza por otpauth://.");
            ReadOnlySpan<char> rest = uri.Slice(Prefix.Length);
            int iSlash = rest.IndexOf('/');
            ReadOnlySpan<char> type = iSlash < 0 ? rest : rest.Slice(0, iSlash);
            if (!type.Equals("totp", StringComparison.OrdinalIgnoreCase))
                throw new OtpFormatException("Solo se admiten claves TOTP (otpauth://totp/...).");

            // The label between the type and '?' is neither read nor checked.
            int iQuery = rest.IndexOf('?');
            if (iQuery < 0) throw new OtpFormatException("La dirección otpauth no tiene el parámetro secret.");
            ReadOnlySpan<char> query = rest.Slice(iQuery + 1);
            // A fragment is cut off so it cannot end up inside the last parameter's value.
            int iFragment = query.IndexOf('#');
            if (iFragment >= 0) query = query.Slice(0, iFragment);

            TotpSettings s = new TotpSettings();
            byte[] pbSecret = null;
            try
            {
                // Pairs without '=' and unknown names are skipped; a repeated digits, period or
                // algorithm keeps the last value, while a repeated secret throws.
                while (!query.IsEmpty)
                {
                    int iAmp = query.IndexOf('&');
                    ReadOnlySpan<char> pair = iAmp < 0 ? query : query.Slice(0, iAmp);
                    query = iAmp < 0 ? ReadOnlySpan<char>.Empty : query.Slice(iAmp + 1);
                    int iEq = pair.IndexOf('=');
                    if (iEq < 0) continue;
                    ReadOnlySpan<char> name = pair.Slice(0, iEq);
                    ReadOnlySpan<char> value = pair.Slice(iEq + 1);

                    if (name.Equals("secret", StringComparison.OrdinalIgnoreCase))
                    {
                        if (pbSecret != null) throw new OtpFormatException("La dirección otpauth repite el parámetro secret.");
                        // Base32 needs no percent-escaping except for '=' padding (%3D), which
                        // Decode does not need, so escaped padding is cut off; any other escape
                        // is refused rather than decoded into a string.
                        while (value.EndsWith("%3D", StringComparison.OrdinalIgnoreCase))
                            value = value.Slice(0, value.Length - 3);
                        // Any '%' left after stripping trailing %3D means an escape this parser
                        // does not decode.
                        if (value.IndexOf('%') >= 0)
                            throw new OtpFormatException("Base32 no válido: el secreto lleva caracteres escapados.");
                        // If Decode throws, pbSecret is still null here, since a second secret
                        // throws before reaching this line.
                        pbSecret = Base32.Decode(value);
                    }
                    else if (name.Equals("digits", StringComparison.OrdinalIgnoreCase))
                        s.Digits = ParseInt(value, "digits");
                    else if (name.Equals("period", StringComparison.OrdinalIgnoreCase))
                        s.PeriodSeconds = ParseInt(value, "period");
                    else if (name.Equals("algorithm", StringComparison.OrdinalIgnoreCase))
                        s.Algorithm = ParseAlgorithm(value);
                    // issuer, image and other parameters only label the key; the code does not
                    // depend on them.
                }

                // Range checks on digits and period happen in TotpKey's constructor, so an
                // out-of-range value surfaces there as OtpFormatException.
                if (pbSecret == null) throw new OtpFormatException("La dirección otpauth no tiene el parámetro secret.");
                return new TotpKey(pbSecret, s);
            }
            finally
            {
                // TotpKey copied the secret, so this buffer is wiped on success and on every
                // failure after decoding, including a constructor that rejects the settings.
                if (pbSecret != null) CryptographicOperations.ZeroMemory(pbSecret);
            }
        }

        private static int ParseInt(ReadOnlySpan<char> value, string strName)
        {
            // NumberStyles.None refuses signs, spaces and separators, so -30 or " 6" throw; values
            // beyond int range fail TryParse as well.
            if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int n))
                throw new OtpFormatException("El parámetro " + strName + " de la dirección otpauth no es un número.");
            return n;
        }

        private static HashAlgorithmName ParseAlgorithm(ReadOnlySpan<char> value)
        {
            // Only these exact names are accepted, in any case; a spelling such as SHA-256 is
            // refused.
            if (value.Equals("SHA1", StringComparison.OrdinalIgnoreCase)) return HashAlgorithmName.SHA1;
            if (value.Equals("SHA256", StringComparison.OrdinalIgnoreCase)) return HashAlgorithmName.SHA256;
            if (value.Equals("SHA512", StringComparison.OrdinalIgnoreCase)) return HashAlgorithmName.SHA512;
            throw new OtpFormatException("Algoritmo TOTP no admitido: " + value.ToString() + ".");
        }
    }
}

/*
 * Reads certificate bytes and reports what they contain without keeping any key. InspectBytes
 * picks the format (PEM text first, then PKCS#12 by content type, otherwise DER), loads an
 * X509Certificate2, and hands it to Describe for the expiry, key, thumbprint and extension
 * details. The certificate is then disposed, and any failure becomes a result with ValidFormat
 * false. ParseFenmeLiaVaultBundle reads the JSON bundle and turns its PEM text or Base64 into
 * bytes. It runs InspectBytes on those bytes and throws FormatException when that fails; otherwise
 * it builds the import record, naming the file from the subject when the bundle gives no name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace BriviMex.Shared
{
    /// <summary>
    /// Chosen by Describe from the time left: zero or less is Expired, up to ExpiringSoonDays is
    /// ExpiringSoon, and anything more is Valid.
    /// </summary>
    public enum CertExpiryState
    {
        Valid,
        ExpiringSoon,
        Expired
    }

    /// <summary>What the inspector read from one certificate file; never holds key material.</summary>
    public sealed class CertInspectionResult
    {
        /// <summary>
        /// False only in results built by Invalid, which fill in nothing but ErrorMessage.
        /// </summary>
        public bool ValidFormat { get; init; }
        public string ErrorMessage { get; init; } = string.Empty;
        /// <summary>PEM, DER or PKCS#12.</summary>
        public string Format { get; init; } = string.Empty;
        public bool HasPrivateKey { get; init; }
        public string Subject { get; init; } = string.Empty;
        public string Issuer { get; init; } = string.Empty;
        public string SerialHex { get; init; } = string.Empty;
        /// <summary>
        /// Already converted to UTC by Describe.
        /// </summary>
        public DateTime NotAfterUtc { get; init; }
        /// <summary>Whole days left; negative once expired.</summary>
        public int DaysRemaining { get; init; }
        public CertExpiryState ExpiryState { get; init; }
        public string KeyAlgorithm { get; init; } = string.Empty;
        public int KeySizeBits { get; init; }
        /// <summary>
        /// Hex text of the SHA-256 hash of the certificate, from GetCertHashString.
        /// </summary>
        public string Sha256Thumbprint { get; init; } = string.Empty;
        public IReadOnlyList<string> ExtendedKeyUsages { get; init; } = Array.Empty<string>();
        /// <summary>
        /// Holds only DNS names and IP addresses, written with "DNS:" and "IP:" prefixes; other
        /// name types are not listed.
        /// </summary>
        public IReadOnlyList<string> SubjectAlternativeNames { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Reads X.509 certificates (PEM, DER, PKCS#12) for the detail panel, the hygiene report, the
    /// MCP server and the certificate bundle import.
    /// </summary>
    public static class CertificateInspector
    {
        /// <summary>Certificates closer than this to their end date are reported as expiring soon.</summary>
        public const int ExpiringSoonDays = 30;

        /// <summary>
        /// Compared without regard to case by LooksLikeCertificateFile.
        /// </summary>
        private static readonly string[] CertExtensions = { ".pfx", ".p12", ".pem", ".crt", ".cer", ".der" };

        public static bool LooksLikeCertificateFile(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string strExt = Path.GetExtension(name.Trim());
            // Only the last extension of the trimmed name counts: "Clave.PFX " matches, while
            // "cert.pem.txt" and a name with no extension do not.
            return Array.Exists(CertExtensions, x => string.Equals(x, strExt, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Never throws for bad input: every failure comes back as ValidFormat false with a Spanish
        /// ErrorMessage, because callers show it in a panel rather than handling exceptions.
        /// </summary>
        public static CertInspectionResult InspectBytes(byte[] data, ReadOnlySpan<char> password = default,
            DateTime? nowUtc = null)
        {
            if (data == null || data.Length == 0)
                return Invalid("No hay datos de certificado.");

            X509Certificate2 cert = null;
            try
            {
                string strFormat;
                bool bPrivateKey;
                // The PEM marker is searched for anywhere in the bytes, so text with a preamble
                // before the block is still read as PEM.
                if (LooksLikePem(data))
                {
                    strFormat = "PEM";
                    cert = LoadFromPem(data, out bPrivateKey);
                    if (cert == null)
                        return Invalid("El texto PEM no contiene ningún bloque CERTIFICATE.");
                }
                else if (X509Certificate2.GetCertContentType(data) == X509ContentType.Pkcs12)
                {
                    strFormat = "PKCS#12";
                    try
                    {
                        // The password span goes straight to the loader; a wrong password surfaces
                        // as CryptographicException and gets its own message.
                        cert = X509CertificateLoader.LoadPkcs12(data, password, Pkcs12KeyFlags());
                    }
                    catch (CryptographicException)
                    {
                        return Invalid("No se pudo abrir el PKCS#12: contraseña incorrecta o archivo dañado.");
                    }
                    bPrivateKey = cert.HasPrivateKey;
                }
                else
                {
                    // Anything that is neither PEM nor PKCS#12 is tried as DER; if that load
                    // throws, the outer catch reports an unrecognized format with the exception
                    // text.
                    strFormat = "DER";
                    bPrivateKey = false;
                    cert = X509CertificateLoader.LoadCertificate(data);
                }

                // Describe copies every value into the result before the finally block disposes
                // the certificate.
                return Describe(cert, strFormat, bPrivateKey, nowUtc ?? DateTime.UtcNow);
            }
            catch (Exception ex)
            {
                return Invalid("Formato de certificado no reconocido (" + ex.Message + ").");
            }
            finally
            {
                // Runs on every path, including the early returns for PEM with no certificate
                // block and for a failed PKCS#12 open.
                cert?.Dispose();
            }
        }

        /// <summary>
        /// Parses a certificate bundle (AINCERT and FENMELIA name the same format):
        /// {"fileName": "...", "certificatePem": "..."} or {"fileName": "...", "certificateBase64": "..."}
        /// (DER, or PKCS#12 opened with <paramref name="password"/>). Bad JSON or a bad certificate
        /// throws FormatException with a Spanish message.
        /// </summary>
        public static FenmeLiaBundleImport ParseFenmeLiaVaultBundle(string json, ReadOnlySpan<char> password = default)
        {
            string strFileName, strPem, strBase64;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json ?? string.Empty);
                // A root that is an array or a plain value is refused. The FormatException thrown
                // here, or by ReadString, passes the catch below untouched, since that catch only
                // turns JsonException into FormatException.
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    throw new FormatException("El paquete de certificado debe ser un objeto JSON.");
                strFileName = ReadString(doc.RootElement, "fileName");
                strPem = ReadString(doc.RootElement, "certificatePem");
                strBase64 = ReadString(doc.RootElement, "certificateBase64");
            }
            catch (JsonException ex)
            {
                // Also reached for a null or empty json, which is parsed as empty text and does
                // not form a document.
                throw new FormatException("El paquete de certificado no es JSON válido: " + ex.Message, ex);
            }

            byte[] pbCert;
            // PEM wins when both fields are present; its UTF-8 bytes, not decoded DER, are what
            // InspectBytes reads and what the import stores.
            if (!string.IsNullOrWhiteSpace(strPem))
                pbCert = Encoding.UTF8.GetBytes(strPem);
            else if (!string.IsNullOrWhiteSpace(strBase64))
            {
                // Whitespace around the Base64 is trimmed before decoding.
                try { pbCert = Convert.FromBase64String(strBase64.Trim()); }
                catch (FormatException)
                {
                    throw new FormatException("certificateBase64 no es Base64 válido.");
                }
            }
            else
                throw new FormatException("El paquete no trae certificatePem ni certificateBase64.");

            // No time is passed, so the expiry details are computed as of the current time.
            CertInspectionResult r = InspectBytes(pbCert, password);
            if (!r.ValidFormat)
                throw new FormatException(r.ErrorMessage);

            // AttachmentBytes is the same byte array that was inspected. NotAfterUtc already holds
            // UTC, so SpecifyKind only marks the kind before it becomes a zero-offset
            // DateTimeOffset.
            return new FenmeLiaBundleImport
            {
                Subject = r.Subject,
                Issuer = r.Issuer,
                NotAfterUtc = new DateTimeOffset(DateTime.SpecifyKind(r.NotAfterUtc, DateTimeKind.Utc)),
                SuggestedFileName = string.IsNullOrWhiteSpace(strFileName)
                    ? FileNameFromSubject(r.Subject, r.Format)
                    : strFileName.Trim(),
                AttachmentBytes = pbCert,
                HasPrivateKey = r.HasPrivateKey,
                Sha256Thumbprint = r.Sha256Thumbprint
            };
        }

        private static CertInspectionResult Describe(X509Certificate2 cert, string strFormat, bool bPrivateKey,
            DateTime dtNowUtc)
        {
            // NotAfter comes back in local time and is converted here.
            DateTime dtNotAfter = cert.NotAfter.ToUniversalTime();
            // A Local time is converted, while a time of Unspecified kind is taken as already UTC.
            if (dtNowUtc.Kind == DateTimeKind.Local) dtNowUtc = dtNowUtc.ToUniversalTime();
            TimeSpan tsLeft = dtNotAfter - dtNowUtc;

            // Example with now at noon: an end 30 days later is ExpiringSoon, 30 days and one hour
            // later is Valid, and an end at noon today is Expired.
            CertExpiryState state = tsLeft <= TimeSpan.Zero ? CertExpiryState.Expired
                : tsLeft <= TimeSpan.FromDays(ExpiringSoonDays) ? CertExpiryState.ExpiringSoon
                : CertExpiryState.Valid;

            string strAlg = string.Empty;
            int nBits = 0;
            // ECDSA is asked for only when there is no RSA key, and the using blocks dispose
            // whichever key was obtained. Any other key type gets its OID name and a size of 0.
            using (RSA rsa = cert.GetRSAPublicKey())
            using (ECDsa ec = rsa == null ? cert.GetECDsaPublicKey() : null)
            {
                if (rsa != null) { strAlg = "RSA"; nBits = rsa.KeySize; }
                else if (ec != null) { strAlg = "ECDSA"; nBits = ec.KeySize; }
                else strAlg = cert.PublicKey.Oid.FriendlyName ?? cert.PublicKey.Oid.Value ?? string.Empty;
            }

            var lEku = new List<string>();
            var lSan = new List<string>();
            foreach (X509Extension ext in cert.Extensions)
            {
                if (ext is X509EnhancedKeyUsageExtension eku)
                {
                    // A usage with no friendly name falls back to its dotted OID.
                    foreach (Oid oid in eku.EnhancedKeyUsages)
                        lEku.Add(string.IsNullOrEmpty(oid.FriendlyName) ? oid.Value : oid.FriendlyName);
                }
                else if (ext is X509SubjectAlternativeNameExtension san)
                {
                    foreach (string strDns in san.EnumerateDnsNames()) lSan.Add("DNS:" + strDns);
                    foreach (System.Net.IPAddress ip in san.EnumerateIPAddresses()) lSan.Add("IP:" + ip);
                }
            }

            // DaysRemaining floors the fractional days: 29.6 days left gives 29, and half a day
            // past the end gives -1.
            return new CertInspectionResult
            {
                ValidFormat = true,
                Format = strFormat,
                HasPrivateKey = bPrivateKey,
                Subject = cert.Subject,
                Issuer = cert.Issuer,
                SerialHex = cert.SerialNumber,
                NotAfterUtc = dtNotAfter,
                DaysRemaining = (int)Math.Floor(tsLeft.TotalDays),
                ExpiryState = state,
                KeyAlgorithm = strAlg,
                KeySizeBits = nBits,
                Sha256Thumbprint = cert.GetCertHashString(HashAlgorithmName.SHA256),
                ExtendedKeyUsages = lEku,
                SubjectAlternativeNames = lSan
            };
        }

        private static bool LooksLikePem(byte[] data)
        {
            // A byte search for the ASCII marker, so the data need not be decoded to tell PEM
            // apart.
            ReadOnlySpan<byte> marker = "-----BEGIN "u8;
            return data.AsSpan().IndexOf(marker) >= 0;
        }

        /// <summary>
        /// Takes the first CERTIFICATE block; any private-key block in the same text is reported, so
        /// the MCP import can refuse a bundle that would store a key.
        /// </summary>
        private static X509Certificate2 LoadFromPem(byte[] data, out bool bPrivateKey)
        {
            bPrivateKey = false;
            X509Certificate2 cert = null;
            // The whole input is decoded, and invalid UTF-8 bytes become replacement characters
            // rather than an error.
            ReadOnlySpan<char> text = Encoding.UTF8.GetString(data).AsSpan();
            while (PemEncoding.TryFind(text, out PemFields f))
            {
                ReadOnlySpan<char> label = text[f.Label];
                // EndsWith catches every label ending in PRIVATE KEY, such as "RSA PRIVATE KEY" or
                // "ENCRYPTED PRIVATE KEY". Only the first CERTIFICATE block is loaded, but the
                // scan goes on, so a key placed after it is still seen.
                if (label.EndsWith("PRIVATE KEY", StringComparison.Ordinal))
                    bPrivateKey = true;
                else if (cert == null && label.SequenceEqual("CERTIFICATE"))
                    cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(text[f.Base64Data].ToString()));
                // Resumes after the block just found, so each block is visited once; bad Base64 or
                // DER inside a certificate block throws out to the general catch in InspectBytes.
                text = text[f.Location.End..];
            }
            return cert;
        }

        /// <summary>
        /// An ephemeral key set keeps a PKCS#12 key from being written to the user's key store on
        /// inspection; macOS does not support it.
        /// </summary>
        private static X509KeyStorageFlags Pkcs12KeyFlags() =>
            OperatingSystem.IsMacOS() ? X509KeyStorageFlags.DefaultKeySet : X509KeyStorageFlags.EphemeralKeySet;

        private static string ReadString(JsonElement obj, string strName)
        {
            // A missing property and an explicit null both read as empty, so the caller treats
            // them as absent.
            if (!obj.TryGetProperty(strName, out JsonElement el) || el.ValueKind == JsonValueKind.Null)
                return string.Empty;
            // A number, object or array here is a FormatException, not an empty value.
            if (el.ValueKind != JsonValueKind.String)
                throw new FormatException("El campo " + strName + " del paquete debe ser texto.");
            return el.GetString() ?? string.Empty;
        }

        private static string FileNameFromSubject(string strSubject, string strFormat)
        {
            string strName = "certificado";
            // Takes the first "CN=" match, ignoring case, and reads up to the next comma.
            int iCn = strSubject.IndexOf("CN=", StringComparison.OrdinalIgnoreCase);
            if (iCn >= 0)
            {
                string strCn = strSubject.Substring(iCn + 3);
                int iEnd = strCn.IndexOf(',');
                if (iEnd >= 0) strCn = strCn.Substring(0, iEnd);
                // Quotes at the ends are trimmed, then every character other than a letter, digit,
                // '-', '_' or '.' becomes '_'; for example "CN=mi servidor, O=X" in PKCS#12 gives
                // "mi_servidor.pfx".
                var sb = new StringBuilder(strCn.Length);
                foreach (char ch in strCn.Trim().Trim('"'))
                    sb.Append(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == '.' ? ch : '_');
                // Dots at both ends are removed; a CN made only of dots leaves nothing and keeps
                // the default name.
                string strClean = sb.ToString().Trim('.');
                if (strClean.Length > 0) strName = strClean;
            }
            // DER, and any other format name, gets ".cer".
            string strExt = strFormat == "PKCS#12" ? ".pfx" : strFormat == "PEM" ? ".pem" : ".cer";
            return strName + strExt;
        }

        private static CertInspectionResult Invalid(string strMessage) =>
            new CertInspectionResult { ValidFormat = false, ErrorMessage = strMessage };
    }
}

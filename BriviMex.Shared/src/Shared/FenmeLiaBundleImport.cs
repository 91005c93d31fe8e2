using System;

namespace BriviMex.Shared
{
    /// <summary>
    /// A parsed certificate bundle, ready to become a certificate entry. AINCERT and FENMELIA are
    /// two names of this one bundle; see CertificateInspector.ParseFenmeLiaVaultBundle.
    /// </summary>
    public sealed class FenmeLiaBundleImport
    {
        public string Subject { get; init; } = string.Empty;
        public string Issuer { get; init; } = string.Empty;
        public DateTimeOffset NotAfterUtc { get; init; }
        /// <summary>The bundle's fileName, else a name made from the subject's CN.</summary>
        public string SuggestedFileName { get; init; } = string.Empty;
        /// <summary>The certificate exactly as the bundle carried it (PEM text, DER or PKCS#12).</summary>
        public byte[] AttachmentBytes { get; init; } = Array.Empty<byte>();
        public bool HasPrivateKey { get; init; }
        public string Sha256Thumbprint { get; init; } = string.Empty;
    }
}

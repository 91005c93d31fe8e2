using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BriviMex.Shared;
using Xunit;

namespace BriviMex.Tests;

public class CertHygieneTests
{
    internal static X509Certificate2 MakeCert(string strCn, int nDays, RSA rsa)
    {
        var req = new CertificateRequest("CN=" + strCn, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(nDays));
    }

    [Fact]
    public void InspectorAndBundleParserReadEachFormatAndRefuseBadInput()
    {
        using RSA rsa = RSA.Create(2048);
        using X509Certificate2 c = MakeCert("srv.test", 100, rsa);
        byte[] pbPem = Encoding.UTF8.GetBytes(c.ExportCertificatePem());
        byte[] pbPfx = c.Export(X509ContentType.Pfx, "pfx-pw");

        CertInspectionResult der = CertificateInspector.InspectBytes(c.RawData);
        Assert.Equal(("DER", false, "CN=srv.test", c.SerialNumber, "RSA", 2048, CertExpiryState.Valid, 99),
            (der.Format, der.HasPrivateKey, der.Subject, der.SerialHex, der.KeyAlgorithm, der.KeySizeBits, der.ExpiryState, der.DaysRemaining));
        CertInspectionResult pfx = CertificateInspector.InspectBytes(pbPfx, "pfx-pw");
        Assert.Equal(("PKCS#12", true, der.Sha256Thumbprint), (pfx.Format, pfx.HasPrivateKey, pfx.Sha256Thumbprint));

        // The state follows the clock given: the last 30 days are "soon".
        CertInspectionResult soon = CertificateInspector.InspectBytes(pbPem, default, DateTime.UtcNow.AddDays(71));
        Assert.Equal(("PEM", CertExpiryState.ExpiringSoon), (soon.Format, soon.ExpiryState));
        Assert.Equal(CertExpiryState.Expired, CertificateInspector.InspectBytes(pbPem, default, DateTime.UtcNow.AddDays(101)).ExpiryState);

        byte[][] aBad = { null, new byte[] { 0x30, 3, 1, 2 }, Encoding.UTF8.GetBytes("-----BEGIN PRIVATE KEY-----\nAA==\n-----END PRIVATE KEY-----"), pbPfx };
        foreach (byte[] pb in aBad)
            Assert.NotEmpty(CertificateInspector.InspectBytes(pb, "wrong").ErrorMessage);
        Assert.Equal(new[] { true, true, false, false }, new[] { "a.PFX", "b.crt", "c.txt", null }.Select(CertificateInspector.LooksLikeCertificateFile));

        // No fileName: the bundle is named from the subject.
        string strPfx = Convert.ToBase64String(pbPfx);
        FenmeLiaBundleImport b = CertificateInspector.ParseFenmeLiaVaultBundle("{\"certificateBase64\":\"" + strPfx + "\"}", "pfx-pw");
        Assert.Equal(("srv.test.pfx", true, c.NotAfter.ToUniversalTime()), (b.SuggestedFileName, b.HasPrivateKey, b.NotAfterUtc.UtcDateTime));
        foreach (string strBad in new[] { "{oops", "[]", "{\"fileName\":\"x.cer\"}", "{\"certificateBase64\":\"%%\"}", "{\"certificateBase64\":\"" + strPfx + "\"}" })
            Assert.Throws<FormatException>(() => CertificateInspector.ParseFenmeLiaVaultBundle(strBad));
    }

    private readonly List<byte[]> m_read = new();

    private HygieneEntrySnapshot Snap(string strTitle, string strPw, bool bExpired = false, byte[] pbCert = null) => new()
    {
        Title = strTitle,
        Expires = bExpired,
        ExpiryTimeUtc = DateTime.UtcNow.AddDays(-1),
        ReadPasswordUtf8 = () => { byte[] pb = Encoding.UTF8.GetBytes(strPw); m_read.Add(pb); return pb; },
        ReadCertAttachments = () => pbCert == null ? new (string, byte[])[0] : new[] { ("c.cer", pbCert) }
    };

    [Fact]
    public void HygieneAnalyzerAppliesEachRuleAndState()
    {
        Assert.Equal(HygieneUiState.Empty, VaultHygieneAnalyzer.Analyze(Array.Empty<HygieneEntrySnapshot>()).State);
        VaultHygieneReport ideal = VaultHygieneAnalyzer.Analyze(new[] { Snap("ok", "abcdefghij1$") });
        Assert.Equal((HygieneUiState.Ideal, 100), (ideal.State, ideal.Score));

        using RSA rsa = RSA.Create(2048);
        using X509Certificate2 c = MakeCert("soon.test", 10, rsa);
        VaultHygieneReport rep = VaultHygieneAnalyzer.Analyze(new[]
        {
            Snap("a", "Ab1$Ab1$Ab1"),  // 11 characters, 4 classes: weak
            Snap("b", "abcdefghijk1"), // 12 characters, 2 classes: weak
            Snap("c", "Unique-pass-77", true),
            Snap("d", "", false, c.RawData),
            Snap("e", "Another-pass-88"),
        });
        Assert.Equal((HygieneUiState.Edge, 20, 5, 2, 0, 1, 1), (rep.State, rep.Score, rep.TotalEntries, rep.WeakPasswordCount,
            rep.ReusedPasswordCount, rep.ExpiredEntryCount, rep.ExpiringCertificateCount));
        Assert.Equal(new[] { "WeakPassword", "WeakPassword", "Expired", "CertificateExpiringSoon" }, rep.Findings.Select(f => f.Kind));
        Assert.All(m_read.SelectMany(pb => pb), b => Assert.Equal(0, b));

        VaultHygieneReport err = VaultHygieneAnalyzer.Analyze(new[] { new HygieneEntrySnapshot { ReadPasswordUtf8 = () => throw new InvalidOperationException("boom") } });
        Assert.Equal((HygieneUiState.Error, "boom"), (err.State, err.ErrorMessage));
    }
}

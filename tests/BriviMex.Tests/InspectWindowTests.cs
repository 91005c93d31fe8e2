using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using BriviMex.App;
using BriviMex.Shared;
using BriviMex.Shell;
using Xunit;
using static BriviMex.Tests.WindowTestSupport;

namespace BriviMex.Tests;

/// <summary>Issue 9's jobs A19 to A22 through the window: hygiene panel, certificate inspector, bundle import, TOTP.</summary>
public sealed class InspectWindowTests : IDisposable
{
    private const string Pw = "maestra";
    private const string Rfc = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ"; // "12345678901234567890", RFC 6238's key
    private readonly WindowTestSupport m_t = new WindowTestSupport();

    public void Dispose() => m_t.Dispose();

    private static byte[] U(string str) => Encoding.UTF8.GetBytes(str);

    /// <summary>A window unlocked on a vault the session filled and saved first.</summary>
    private MainWindow Filled(Action<VaultSession> fill) => m_t.UnlockedOn(m_t.CreateVault(Pw, fill: fill), Pw);

    private static VaultEntry Add(VaultSession s, string strTitle, string strPw, string strNotes = null,
        DateTime? dtExpiry = null, string strTotp = null) =>
        s.CreateEntry(null, new VaultEntryFields { Title = strTitle, Notes = strNotes, Expires = dtExpiry.HasValue, ExpiryTimeUtc = dtExpiry },
            U(strPw), strTotp == null ? null : new Dictionary<string, byte[]> { ["TotpSecret"] = U(strTotp) });

    private static void Select(Window w, string strTitle)
    {
        var lb = Find<ListBox>(w, "EntryList");
        lb.SelectedItem = lb.Items.Cast<VaultEntry>().Single(e => e.Title == strTitle);
    }

    private static X509Certificate2 SelfSigned(string strCn)
    {
        using RSA rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=" + strCn, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(400));
    }

    private static string Summary(X509Certificate2 c) =>
        "Sujeto: " + c.Subject + "\nEmisor: " + c.Issuer + "\nSerie: ";

    private static string Sha256(X509Certificate2 c) => Convert.ToHexString(SHA256.HashData(c.RawData));

    [AvaloniaFact]
    public void HygienePanelCountsWeakReusedAndExpiredAndListsThem()
    {
        MainWindow w = Filled(s =>
        {
            Add(s, "Débil", "abc");
            Add(s, "Uno", "Repetida-Fuerte-2024!");
            Add(s, "Dos", "Repetida-Fuerte-2024!");
            Add(s, "Vieja", "Unica-Fuerte-2024!x", null, DateTime.UtcNow.AddDays(-3));
            Add(s, "Sana", "Otra-Unica-Fuerte-77#");
        });
        Click(Find<Button>(w, "HygieneBtn"));
        Assert.True(Find<Control>(w, "HygienePanel").IsEffectivelyVisible);
        Assert.Equal("▲ " + UiStrings.Format("hygiene.state.edge", "es", 1, 2, 1, 0), Text(w, "HygieneStateText"));
        string[] astrRows = Find<StackPanel>(w, "HygieneFindingsList").Children.Cast<TextBlock>().Select(t => t.Text).ToArray();
        Assert.Equal(4, astrRows.Length);
        foreach (string strRow in new[] { "• Débil [WeakPassword]", "• Uno [ReusedPassword]", "• Dos [ReusedPassword]", "• Vieja [Expired]" })
            Assert.Contains(astrRows, r => r.StartsWith(strRow));
        Assert.DoesNotContain(astrRows, r => r.Contains("Sana") || r.Contains("Repetida"));
    }

    [AvaloniaFact]
    public void CertificateInspectorShowsAttachedAndNotesPemAndTheErrorOfABadOne()
    {
        X509Certificate2 cA = SelfSigned("adjunto.brivimex.test"), cN = SelfSigned("notas.brivimex.test");
        MainWindow w = Filled(s =>
        {
            s.SetEntryAttachment(Add(s, "Adjunto", ""), "server.pem", U(cA.ExportCertificatePem()));
            Add(s, "EnNotas", "", "Certificado del servidor:\n" + cN.ExportCertificatePem());
            s.SetEntryAttachment(Add(s, "Roto", ""), "roto.crt", U("no es un certificado"));
        });

        foreach ((string strTitle, X509Certificate2 c, string strSource) in new[] { ("Adjunto", cA, "server.pem"), ("EnNotas", cN, "Notes") })
        {
            Select(w, strTitle);
            Assert.True(Find<Control>(w, "DCertInspectorPanel").IsEffectivelyVisible);
            Assert.Equal("✓ " + UiStrings.Format("cert.state.valid", "es", (int)(c.NotAfter.ToUniversalTime() - DateTime.UtcNow).TotalDays),
                Text(w, "DCertStatusText"));
            string strSum = Text(w, "DCertSummaryText");
            Assert.StartsWith("Archivo: " + strSource + " · Formato: PEM", strSum);
            Assert.Contains(Summary(c), strSum);
            Assert.Contains(" · Vence UTC: " + c.NotAfter.ToUniversalTime().ToString("yyyy-MM-dd"), strSum);
            Assert.Contains("\nSHA-256: " + Sha256(c), strSum);
        }

        Select(w, "Roto");
        string strErr = CertificateInspector.InspectBytes(U("no es un certificado")).ErrorMessage;
        Assert.False(string.IsNullOrEmpty(strErr));
        Assert.Equal("✕ " + UiStrings.Format("hygiene.state.error", "es", strErr), Text(w, "DCertStatusText"));
        Assert.Equal("roto.crt", Text(w, "DCertSummaryText"));
    }

    [AvaloniaFact]
    public void BundleImportCreatesCertificateEntryWithAttachmentAndBannerAndReportsABadFile()
    {
        MainWindow w = Filled(s => { });
        X509Certificate2 c = SelfSigned("paquete.brivimex.test");
        string strPem = c.ExportCertificatePem();
        string strGood = Path.Combine(m_t.Dir, "paquete.json"), strBad = Path.Combine(m_t.Dir, "malo.json");
        File.WriteAllText(strGood, JsonSerializer.Serialize(new { fileName = "servidor.cer", certificatePem = strPem }));
        File.WriteAllText(strBad, "{\"fileName\": \"vacio.cer\"}");
        string strPick = strGood;
        w.AinCertBundlePickerAsync = () => Task.FromResult(strPick);

        Click(Find<Button>(w, "ImportFenmeLiaBundleBtn"));
        Until(() => Find<Control>(w, "SaveBanner").IsEffectivelyVisible, "import banner");
        Assert.Equal("Certificado FENMELIA importado: " + c.Subject, Text(w, "SaveBannerText"));
        VaultEntry ve = Find<ListBox>(w, "EntryList").Items.Cast<VaultEntry>().Single();
        Assert.Equal((c.Subject, "certificate"), (ve.Title, ve.TypeId));
        Assert.Equal(U(strPem), ve.ReadAttachmentBytes("servidor.cer"));
        Assert.Equal(c.Issuer, ve.ReadCustomVisibleField("Issuer"));
        Assert.True(ve.Expires);
        Assert.Contains("SHA-256: " + Sha256(c), Text(w, "DCertSummaryText"));

        strPick = strBad;
        Click(Find<Button>(w, "ImportFenmeLiaBundleBtn"));
        Until(() => Text(w, "SaveBannerText") == "El paquete no trae certificatePem ni certificateBase64.", "error banner");
        Assert.Single(Find<ListBox>(w, "EntryList").Items);
    }

    /// <summary>RFC 6238 with HMAC-SHA1, 6 digits, 30 s, for the given Unix time.</summary>
    private static string Rfc6238(long nUnix)
    {
        byte[] pbCounter = BitConverter.GetBytes(nUnix / 30);
        if (BitConverter.IsLittleEndian) Array.Reverse(pbCounter);
        byte[] pbHash = HMACSHA1.HashData(U("12345678901234567890"), pbCounter);
        int o = pbHash[^1] & 0xF;
        int n = ((pbHash[o] & 0x7F) << 24) | (pbHash[o + 1] << 16) | (pbHash[o + 2] << 8) | pbHash[o + 3];
        return (n % 1000000).ToString("D6");
    }

    [AvaloniaFact]
    public void TotpShowsTheRfcCodeAndCountdownForSecretAndOtpauthFlagsInvalidAndCopies()
    {
        MainWindow w = Filled(s =>
        {
            Add(s, "Base32", "x", null, null, Rfc);
            Add(s, "Uri", "x", null, null, "otpauth://totp/BRIVIMEX:ana?secret=" + Rfc + "&issuer=BRIVIMEX&digits=6&period=30");
            Add(s, "Mal", "x", null, null, "¡esto no es base32!");
        });

        foreach (string strTitle in new[] { "Base32", "Uri" })
        {
            long nBefore = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Select(w, strTitle);
            string strCode = Text(w, "DTotpCodeText");
            long nAfter = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            Assert.True(Find<Control>(w, "DTotpPanel").IsEffectivelyVisible);
            Assert.Matches("^[0-9]{6}$", strCode);
            Assert.Contains(strCode, new[] { Rfc6238(nBefore), Rfc6238(nAfter) });
            string strLeft = Text(w, "DTotpCountdownText");
            Assert.Contains(Enumerable.Range(1, 30), n => strLeft == UiStrings.Format("detail.totp_remaining", "es", n));
        }

        long nNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Click(Find<Button>(w, "DTotpCopyBtn"));
        Until(() => Text(w, "StatusText").StartsWith("TOTP en el portapapeles"), "copy status");
        Task<string> tClip = w.Clipboard.TryGetTextAsync();
        Until(() => tClip.IsCompleted, "clipboard read");
        Assert.Contains(tClip.Result, new[] { Rfc6238(nNow), Rfc6238(DateTimeOffset.UtcNow.ToUnixTimeSeconds()) });

        Select(w, "Mal");
        Assert.True(Find<Control>(w, "DTotpPanel").IsEffectivelyVisible);
        Assert.Equal("TOTP inválido", Text(w, "DTotpCodeText"));
        Assert.Equal(string.Empty, Text(w, "DTotpCountdownText"));
    }
}

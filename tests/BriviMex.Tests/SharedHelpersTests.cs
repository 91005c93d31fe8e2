using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BriviMex.Shared;
using Microsoft.Win32;
using Xunit;

namespace BriviMex.Tests;

public class SharedHelpersTests : IDisposable
{
    private sealed record FixedClock(DateTimeOffset UtcNow) : IOtpClock;

    private readonly string m_strDir = Path.Combine(Path.GetTempPath(), "bmx-" + Guid.NewGuid().ToString("N"));

    public SharedHelpersTests() => Directory.CreateDirectory(m_strDir);

    public void Dispose() => Directory.Delete(m_strDir, true);

    private static string SourcePath([CallerFilePath] string strPath = "") => strPath;

    private static FixedClock At(long lUnix) => new(DateTimeOffset.FromUnixTimeSeconds(lUnix));

    [Fact]
    public void Totp_MatchesRfc6238Vectors_FromBase32AndOtpAuthUri()
    {
        // RFC 6238 appendix B: SHA-1 secret "1234567890" x2, T = 59 gives 94287082 (6 digits: 287082).
        using TotpKey k1 = new TotpKey(Base32.Decode("gezd gnbv gy3t qojq gezd gnbv gy3t qojq"), new TotpSettings());
        Assert.Equal("287082", k1.GetCode(At(59)));
        Assert.Equal(1, k1.SecondsRemaining(At(59)));

        TotpKey k2 = OtpAuthUri.Parse("otpauth://totp/A:b?issuer=A&secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZA%3D%3D%3D%3D&digits=8&algorithm=SHA256&period=30");
        Assert.Equal("46119246", k2.GetCode(At(59)));
        Assert.Equal("68084774", k2.GetCode(At(1111111109)));
        k2.Dispose();
        Assert.True(k2.IsDisposed);
        Assert.Throws<ObjectDisposedException>(() => k2.GetCode(At(59)));
    }

    [Fact]
    public void Totp_BadInput_ThrowsOtpFormatException()
    {
        Assert.Throws<OtpFormatException>(() => Base32.Decode("GEZD1NBV"));
        Assert.Throws<OtpFormatException>(() => Base32.Decode("GEZ"));
        Assert.Throws<OtpFormatException>(() => OtpAuthUri.Parse("otpauth://hotp/x?secret=GEZDGNBV"));
        Assert.Throws<OtpFormatException>(() => OtpAuthUri.Parse("otpauth://totp/x?digits=6"));
        Assert.Throws<OtpFormatException>(() => OtpAuthUri.Parse("otpauth://totp/x?secret=GEZDGNBV&algorithm=MD5"));
    }

    [Fact]
    public void PasswordGenerator_KeepsLengthSetsAndAmbiguityRules_AndRefusesImpossibleOptions()
    {
        for (int i = 0; i < 50; ++i)
        {
            string str = new string(PasswordGenerator.Generate(new PasswordGenOptions { Length = 8, AvoidAmbiguous = true }));
            Assert.Equal(8, str.Length);
            Assert.Contains(str, char.IsLower);
            Assert.Contains(str, char.IsUpper);
            Assert.Contains(str, char.IsDigit);
            Assert.Contains(str, ch => !char.IsLetterOrDigit(ch));
            Assert.DoesNotContain(str, ch => "0Oo1lI|".IndexOf(ch) >= 0);
        }
        Assert.Matches("^[0-9]{20}$", new string(PasswordGenerator.Generate(new PasswordGenOptions { Sets = PasswordCharSets.Digits })));

        Assert.ThrowsAny<ArgumentException>(() => PasswordGenerator.Generate(new PasswordGenOptions { Sets = PasswordCharSets.None }));
        Assert.ThrowsAny<ArgumentException>(() => PasswordGenerator.Generate(new PasswordGenOptions { Length = 3 }));
        Assert.ThrowsAny<ArgumentException>(() => PasswordGenerator.Generate(new PasswordGenOptions { Length = 100000 }));
        Assert.Contains("grupos", Assert.ThrowsAny<ArgumentException>(() =>
            PasswordGenerator.Generate(new PasswordGenOptions { Length = 6, MinPerSet = 2 })).Message);
    }

    [Fact]
    public void Passphrase_HasTheAskedNumberOfListWords()
    {
        string str = new string(PasswordGenerator.GeneratePassphrase(new PassphraseGenOptions { WordCount = 7 }));
        Assert.Matches("^[a-z]+(-[a-z]+){6}$", str);
        Assert.Equal(5, new string(PasswordGenerator.GeneratePassphrase(new PassphraseGenOptions())).Split('-').Length);
        Assert.ThrowsAny<ArgumentException>(() => PasswordGenerator.GeneratePassphrase(new PassphraseGenOptions { WordCount = 0 }));
        Assert.ThrowsAny<ArgumentException>(() => PasswordGenerator.GeneratePassphrase(new PassphraseGenOptions { WordCount = 500 }));
    }

    [Fact]
    public void SettingsAndTemplates_SurviveSaveAndLoad_AndMissingOrBrokenFilesGiveDefaults()
    {
        string strSettings = Path.Combine(m_strDir, "sub", "settings.json");
        UiSettingsStore.Save(new UiSettings { Language = "en", Theme = "light", WarnAttachmentBytes = 7, MaxAttachmentBytes = 9 }, strSettings);
        UiSettings s = UiSettingsStore.Load(strSettings);
        Assert.Equal(("en", "light", 7L, 9L), (s.Language, s.Theme, s.WarnAttachmentBytes, s.MaxAttachmentBytes));
        File.WriteAllText(strSettings, "{ not json");
        UiSettings d = UiSettingsStore.Load(strSettings);
        Assert.Equal(("es", "dark"), (d.Language, d.Theme));
        Assert.True(d.MaxAttachmentBytes > d.WarnAttachmentBytes && d.WarnAttachmentBytes > 0);
        Assert.Equal("es", UiSettingsStore.Load(Path.Combine(m_strDir, "none.json")).Language);

        string strTpl = Path.Combine(m_strDir, "templates.json");
        Assert.Empty(CustomEntryTemplateStore.Load(strTpl));
        CustomEntryTemplate ct = new CustomEntryTemplate { Id = "mi-banco", Name = "Mi Banco" };
        // The editor's combo names: "Secreto protegido" must give a Secret field, "Multilínea" a MultiLine one.
        ct.Fields.Add(new EntryFieldTemplate("Pin", "Pin", labelEn: "PIN", EntryFieldKind.Protected, true, false, false));
        ct.Fields.Add(new EntryFieldTemplate("Iban", "Cuenta", "Account", EntryFieldKind.MultilineProtected, false, false, true, true));
        CustomEntryTemplateStore.Save(new List<CustomEntryTemplate> { ct }, strTpl);

        CustomEntryTemplate r = Assert.Single(CustomEntryTemplateStore.Load(strTpl));
        Assert.Equal(("mi-banco", "Mi Banco", 2), (r.Id, r.Name, r.Fields.Count));
        EntryFieldTemplate f0 = r.Fields[0], f1 = r.Fields[1];
        Assert.Equal(("Pin", "PIN", EntryFieldKind.Secret, true), (f0.GetLabel("es"), f0.GetLabel("en"), f0.Kind, f0.IsProtected));
        Assert.Equal((EntryFieldKind.MultiLine, true, true, false), (f1.Kind, f1.IsRequired, f1.IsMaskedDisplay, f1.IsStandardKdbx));
    }

    [Fact]
    public void Catalog_GetById_FindsBuiltInUserTemplateAndFallsBackToCustom()
    {
        var lTpl = new List<CustomEntryTemplate> { new CustomEntryTemplate { Id = "mi-banco", Name = "Mi Banco" } };
        EntryTypeDefinition cert = EntryTypeCatalog.GetById("CERTIFICATE", lTpl);
        Assert.Equal(("certificate", 8), (cert.Id, cert.Number));
        Assert.True(cert.Fields.Single(f => f.Key == "CertificatePassword").IsProtected);
        Assert.True(EntryTypeCatalog.GetById("login", lTpl).Fields.Single(f => f.Key == "TotpSecret").IsProtected);
        Assert.Equal(Enumerable.Range(1, EntryTypeCatalog.All.Count), EntryTypeCatalog.All.Select(t => t.Number));

        EntryTypeDefinition user = EntryTypeCatalog.GetById("custom:mi-banco", lTpl);
        Assert.Equal(("custom:mi-banco", "Mi Banco", true), (user.Id, user.GetName("en"), user.IsUserCustom));
        Assert.Equal("custom", EntryTypeCatalog.GetById("custom:gone", lTpl).Id);
        Assert.Equal("custom", EntryTypeCatalog.GetById("nope", lTpl).Id);
    }

    [Fact]
    public void Masks_ShowOnlyTheLastFourCharacters()
    {
        Assert.Equal("•••• •••• •••• •••• •••• 1332", EntryTypeCatalog.MaskIban("ES91 2100 0418 4502 0005 1332"));
        Assert.Equal("•••• •••• •••• 0366", EntryTypeCatalog.MaskCardNumber("4111-1111-1111-0366"));
        Assert.Equal("•••", EntryTypeCatalog.MaskCardNumber("123"));
    }

    [Fact]
    public void LockEvents_MapLockAndSuspendToLocking_AndUnlockToNone()
    {
        Assert.True(LockEvents.ShouldLock(LockEvents.FromSessionSwitch(SessionSwitchReason.SessionLock)));
        Assert.True(LockEvents.ShouldLock(LockEvents.FromSessionSwitch(SessionSwitchReason.RemoteDisconnect)));
        Assert.Equal(LockReason.Suspend, LockEvents.FromPowerMode(PowerModes.Suspend));
        Assert.Equal(LockReason.None, LockEvents.FromSessionSwitch(SessionSwitchReason.SessionUnlock));
        Assert.Equal(LockReason.None, LockEvents.FromPowerMode(PowerModes.Resume));
        Assert.False(LockEvents.ShouldLock(LockReason.None));
    }

    [Fact]
    public void UiStrings_EveryKeyTheWindowReadsHasSpanishAndEnglish()
    {
        // The window's sources sit two folders above this file, wherever the build puts its output.
        string strRoot = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourcePath()), "..", ".."));
        var hsKeys = new HashSet<string> { "about.body" };
        foreach (string strFile in Directory.GetFiles(Path.Combine(strRoot, "001_BriviMexApp", "src"), "*.cs"))
        {
            // A literal, a ternary of two, or the "theme." prefix.
            foreach (Match m in Regex.Matches(File.ReadAllText(strFile), @"UiStrings\.(?:Get|Format)\(([^,]*),"))
                foreach (Match l in Regex.Matches(m.Groups[1].Value, "\"([^\"]*)\""))
                    hsKeys.UnionWith(l.Groups[1].Value.EndsWith(".") ? new[] { "dark", "light" }.Select(t => l.Groups[1].Value + t) : new[] { l.Groups[1].Value });
        }
        Assert.True(hsKeys.Count > 50);
        foreach (string strKey in hsKeys)
        {
            Assert.NotEqual(strKey, UiStrings.Get(strKey, "es"));
            Assert.NotEqual(strKey, UiStrings.Get(strKey, "en"));
        }
        Assert.Equal(UiStrings.Get("cert.import_aincert", "es"), UiStrings.Get("cert.import_fenmelia", "es"));
        Assert.Equal("Attachments (3)", UiStrings.Format("detail.attachments", "EN", 3));
        Assert.Equal(("en", "es", "light", "dark"), (UiStrings.NormalizeLang("en-US"), UiStrings.NormalizeLang("fr"),
            UiStrings.NormalizeTheme("Light"), UiStrings.NormalizeTheme("neon")));
    }
}

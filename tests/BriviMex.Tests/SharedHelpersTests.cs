/*
 * Unit checks for shared helpers, run without any window. They cover TOTP codes from Base32
 * secrets and otpauth URIs at fixed times, rejection of bad OTP input, the password generator's
 * length, set and ambiguity rules, and lookup of entry type definitions including user templates.
 * Time is injected through a fixed IOtpClock record so every code is deterministic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BriviMex.Shared;
using Xunit;

namespace BriviMex.Tests;

public class SharedHelpersTests
{
    /// <summary>
    /// The record's UtcNow property satisfies IOtpClock and pins the time.
    /// </summary>
    private sealed record FixedClock(DateTimeOffset UtcNow) : IOtpClock;

    /// <summary>
    /// Converts Unix seconds into a fixed clock; for example, At(59) is 59 seconds after the epoch.
    /// </summary>
    private static FixedClock At(long lUnix) => new(DateTimeOffset.FromUnixTimeSeconds(lUnix));

    [Fact]
    public void Totp_MatchesRfc6238Vectors_FromBase32AndOtpAuthUri()
    {
        // RFC 6238 appendix B: SHA-1 secret "1234567890" x2, T = 59 gives 94287082 (6 digits: 287082).
        using TotpKey k1 = new TotpKey(Base32.Decode("gezd gnbv gy3t qojq gezd gnbv gy3t qojq"), new TotpSettings());
        Assert.Equal("287082", k1.GetCode(At(59)));
        // At 59 seconds into a 30-second period, 59 mod 30 = 29, so 30 − 29 = 1 second remains.
        Assert.Equal(1, k1.SecondsRemaining(At(59)));

        // The URI sets 8 digits, SHA256 and a 30-second period, and the padding in its secret is
        // percent-encoded.
        TotpKey k2 = OtpAuthUri.Parse("otpauth://totp/A:b?issuer=A&secret=GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQGEZA%3D%3D%3D%3D&digits=8&algorithm=SHA256&period=30");
        Assert.Equal("46119246", k2.GetCode(At(59)));
        Assert.Equal("68084774", k2.GetCode(At(1111111109)));
        // After Dispose the key reports itself disposed and refuses to produce codes.
        k2.Dispose();
        Assert.True(k2.IsDisposed);
        Assert.Throws<ObjectDisposedException>(() => k2.GetCode(At(59)));
    }

    [Fact]
    public void Totp_BadInput_ThrowsOtpFormatException()
    {
        // The cases are a character outside the Base32 alphabet, a length no whole byte count
        // encodes to, an hotp URI, a missing secret and an unsupported algorithm.
        Assert.Throws<OtpFormatException>(() => Base32.Decode("GEZD1NBV"));
        Assert.Throws<OtpFormatException>(() => Base32.Decode("GEZ"));
        Assert.Throws<OtpFormatException>(() => OtpAuthUri.Parse("otpauth://hotp/x?secret=GEZDGNBV"));
        Assert.Throws<OtpFormatException>(() => OtpAuthUri.Parse("otpauth://totp/x?digits=6"));
        Assert.Throws<OtpFormatException>(() => OtpAuthUri.Parse("otpauth://totp/x?secret=GEZDGNBV&algorithm=MD5"));
    }

    [Fact]
    public void PasswordGenerator_KeepsLengthSetsAndAmbiguityRules_AndRefusesImpossibleOptions()
    {
        // This repeats because the output is random. Every run must be 8 long, have all four
        // classes, and avoid the listed ambiguous characters.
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
        // Digits only with the default length gives 20 digits, so the default Length is 20.
        Assert.Matches("^[0-9]{20}$", new string(PasswordGenerator.Generate(new PasswordGenOptions { Sets = PasswordCharSets.Digits })));

        // No sets, length 3 and length 100000 are all refused. Six characters cannot hold two from
        // each of the four default sets, which need 8, and that message mentions the groups.
        Assert.ThrowsAny<ArgumentException>(() => PasswordGenerator.Generate(new PasswordGenOptions { Sets = PasswordCharSets.None }));
        Assert.ThrowsAny<ArgumentException>(() => PasswordGenerator.Generate(new PasswordGenOptions { Length = 3 }));
        Assert.ThrowsAny<ArgumentException>(() => PasswordGenerator.Generate(new PasswordGenOptions { Length = 100000 }));
        Assert.Contains("grupos", Assert.ThrowsAny<ArgumentException>(() =>
            PasswordGenerator.Generate(new PasswordGenOptions { Length = 6, MinPerSet = 2 })).Message);
    }

    [Fact]
    public void Catalog_GetById_FindsBuiltInUserTemplateAndFallsBackToCustom()
    {
        var lTpl = new List<CustomEntryTemplate> { new CustomEntryTemplate { Id = "mi-banco", Name = "Mi Banco" } };
        EntryTypeDefinition cert = EntryTypeCatalog.GetById("CERTIFICATE", lTpl);
        // CERTIFICATE finds the type with Id certificate, so the lookup ignores case. Built-in
        // types are numbered 1 upward without gaps.
        Assert.Equal(("certificate", 8), (cert.Id, cert.Number));
        Assert.True(cert.Fields.Single(f => f.Key == "CertificatePassword").IsProtected);
        Assert.True(EntryTypeCatalog.GetById("login", lTpl).Fields.Single(f => f.Key == "TotpSecret").IsProtected);
        Assert.Equal(Enumerable.Range(1, EntryTypeCatalog.All.Count), EntryTypeCatalog.All.Select(t => t.Number));

        // A custom: prefix plus a template Id yields that user template. Unknown custom ids and
        // unknown ids fall back to the generic custom type.
        EntryTypeDefinition user = EntryTypeCatalog.GetById("custom:mi-banco", lTpl);
        Assert.Equal(("custom:mi-banco", "Mi Banco", true), (user.Id, user.GetName("en"), user.IsUserCustom));
        Assert.Equal("custom", EntryTypeCatalog.GetById("custom:gone", lTpl).Id);
        Assert.Equal("custom", EntryTypeCatalog.GetById("nope", lTpl).Id);
    }
}

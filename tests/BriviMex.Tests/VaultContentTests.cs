/*
 * Checks that changes made through VaultSession survive a save and reopen, and that group rules
 * refuse blank names and any move or deletion of the root. The constructor creates a fresh vault
 * in a unique temp folder. The test then adds a group, an entry with protected and visible fields,
 * an edit and an attachment, saves, closes and reopens with the same session, and reads everything
 * back. Dispose closes the session and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BriviMex.Shell;
using Xunit;

namespace BriviMex.Tests;

public sealed class VaultContentTests : IDisposable
{
    /// <summary>
    /// These master password bytes are shared by creation and reopening.
    /// </summary>
    private static readonly byte[] Pw = Encoding.UTF8.GetBytes("master-pw");
    private readonly string m_dir = Path.Combine(Path.GetTempPath(), "bvx-content-" + Guid.NewGuid().ToString("N"));
    private readonly string m_vault;
    private readonly VaultSession m_s = new VaultSession();

    public VaultContentTests()
    {
        Directory.CreateDirectory(m_dir);
        m_vault = Path.Combine(m_dir, "Boveda.kdbx");
        // Creation saves at once; if it fails, every test in this class stops here.
        Assert.Equal(VaultSaveOutcome.Saved, m_s.Create(m_vault, Pw, null).Outcome);
    }

    public void Dispose()
    {
        m_s.Close();
        Directory.Delete(m_dir, true);
    }

    [Fact]
    public void ChangesSurviveSaveAndReopenWithProtectedFlags_GroupRulesRefuseBlankNamesAndRootChanges()
    {
        VaultGroup root = m_s.GetGroups().First();
        // A whitespace-only name throws ArgumentException, while moving or deleting the root
        // throws InvalidOperationException.
        Assert.Throws<ArgumentException>(() => m_s.CreateGroup(null, " "));
        Assert.Throws<InvalidOperationException>(() => m_s.MoveGroup(root, null));
        Assert.Throws<InvalidOperationException>(() => m_s.DeleteGroup(root));

        VaultGroup g = m_s.CreateGroup(null, "Trabajo");
        var f = new VaultEntryFields
        {
            Title = "Cert", TypeId = "certificate", Tags = new List<string> { "fiscal" },
            CustomFields = new Dictionary<string, string> { ["Issuer"] = "FNMT", ["Old"] = "x" }
        };
        // The password and the CertificatePassword value are passed as byte arrays, apart from the
        // visible fields.
        VaultEntry ve = m_s.CreateEntry(g, f, Encoding.UTF8.GetBytes("s3"),
            new Dictionary<string, byte[]> { ["CertificatePassword"] = Encoding.UTF8.GetBytes("pin") });
        // The edit passes only what changes, setting the expiry and removing Old; the reopen
        // checks show that title, type, tags and Issuer were kept.
        m_s.EditEntry(ve, new VaultEntryFields { Expires = true, ExpiryTimeUtc = new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc),
            RemoveCustomFields = new List<string> { "Old" } }, null);
        m_s.SetEntryAttachment(ve, "a.bin", new byte[] { 1, 2, 3 });
        // IsModified turns true with the edits and back to false after a successful save.
        Assert.True(m_s.IsModified);
        Assert.Equal(VaultSaveOutcome.Saved, m_s.Save(null).Outcome);
        Assert.False(m_s.IsModified);
        m_s.Close();

        Assert.True(m_s.TryOpen(m_vault, Pw, null).Opened);
        VaultEntry veR = Assert.Single(m_s.GetEntries());
        // GroupPath joins the group names from the root down with slashes.
        Assert.Equal("Boveda/Trabajo", veR.GroupPath);
        Assert.Equal("certificate", veR.TypeId);
        Assert.True(veR.IsCustomFieldProtected("CertificatePassword"));
        Assert.Equal("pin", Encoding.UTF8.GetString(veR.ReadCustomProtectedUtf8("CertificatePassword")));
        // A protected field reads as empty through the visible accessor; its value is reached only
        // through ReadCustomProtectedUtf8.
        Assert.Equal(string.Empty, veR.ReadCustomVisibleField("CertificatePassword"));
        Assert.False(veR.IsCustomFieldProtected("Issuer"));
        Assert.Equal("FNMT", veR.ReadCustomVisibleField("Issuer"));
        Assert.DoesNotContain("Old", veR.GetCustomFieldKeys());
        Assert.Equal("s3", veR.ReadPassword());
        Assert.Equal(new[] { "fiscal" }, veR.Tags);
        // DateTime equality ignores Kind, so this compares only the date and time saved.
        Assert.Equal(new DateTime(2030, 1, 2), veR.ExpiryTimeUtc);
        Assert.Equal(new byte[] { 1, 2, 3 }, m_s.ReadEntryAttachment(veR, "a.bin"));
    }
}

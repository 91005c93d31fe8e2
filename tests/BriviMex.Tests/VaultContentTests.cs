using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BriviMex.Shell;
using Xunit;

namespace BriviMex.Tests;

public sealed class VaultContentTests : IDisposable
{
    private static readonly byte[] Pw = Encoding.UTF8.GetBytes("master-pw");
    private readonly string m_dir = Path.Combine(Path.GetTempPath(), "bvx-content-" + Guid.NewGuid().ToString("N"));
    private readonly string m_vault;
    private readonly VaultSession m_s = new VaultSession();

    public VaultContentTests()
    {
        Directory.CreateDirectory(m_dir);
        m_vault = Path.Combine(m_dir, "Boveda.kdbx");
        Assert.Equal(VaultSaveOutcome.Saved, m_s.Create(m_vault, Pw, null).Outcome);
    }

    public void Dispose()
    {
        m_s.Close();
        Directory.Delete(m_dir, true);
    }

    private VaultEntry Add(string strTitle, VaultGroup g = null, string strUser = "", List<string> lTags = null, string strType = null) =>
        m_s.CreateEntry(g, new VaultEntryFields { Title = strTitle, UserName = strUser, Tags = lTags, TypeId = strType },
            Encoding.UTF8.GetBytes("pw-" + strTitle));

    private static string[] Titles(IEnumerable<VaultEntry> l) => l.Select(ve => ve.Title).ToArray();

    [Fact]
    public void EditKeepsNullPasswordAndHistoryRestoresEarlierVersion()
    {
        Assert.Throws<ArgumentException>(() => Add("  "));
        VaultEntry ve = Add("Banco", strUser: "ana");
        Assert.Throws<ArgumentException>(() => m_s.EditEntry(ve, new VaultEntryFields { Title = "" }, null));
        Assert.Empty(m_s.GetEntryHistory(ve));

        VaultEntry veEdited = m_s.EditEntry(ve, new VaultEntryFields { Title = "Banco 2" }, null);
        Assert.Equal("pw-Banco", veEdited.ReadPassword());
        Assert.Equal("ana", veEdited.UserName);
        List<VaultHistorySnapshot> lHist = m_s.GetEntryHistory(ve);
        Assert.Equal("Banco", Assert.Single(lHist).Title);

        m_s.RestoreEntryHistory(ve, lHist[0].Index);
        Assert.Equal("Banco", ve.Title);
        Assert.Equal(new[] { "Banco", "Banco 2" }, m_s.GetEntryHistory(ve).Select(h => h.Title).ToArray());
    }

    [Fact]
    public void ChangesSurviveSaveAndReopenWithProtectedFlagsAndReadOnlyRefusesEdits()
    {
        VaultGroup g = m_s.CreateGroup(null, "Trabajo");
        var f = new VaultEntryFields
        {
            Title = "Cert", TypeId = "certificate", Tags = new List<string> { "fiscal" },
            CustomFields = new Dictionary<string, string> { ["Issuer"] = "FNMT", ["Old"] = "x" }
        };
        VaultEntry ve = m_s.CreateEntry(g, f, Encoding.UTF8.GetBytes("s3"),
            new Dictionary<string, byte[]> { ["CertificatePassword"] = Encoding.UTF8.GetBytes("pin") });
        m_s.EditEntry(ve, new VaultEntryFields { Expires = true, ExpiryTimeUtc = new DateTime(2030, 1, 2, 0, 0, 0, DateTimeKind.Utc),
            RemoveCustomFields = new List<string> { "Old" } }, null);
        m_s.SetEntryAttachment(ve, "a.bin", new byte[] { 1, 2, 3 });
        Assert.True(m_s.IsModified);
        Assert.Equal(VaultSaveOutcome.Saved, m_s.Save(null).Outcome);
        Assert.False(m_s.IsModified);
        m_s.Close();

        Assert.True(m_s.TryOpen(m_vault, Pw, null).Opened);
        VaultEntry veR = Assert.Single(m_s.GetEntries());
        Assert.Equal("Boveda/Trabajo", veR.GroupPath);
        Assert.Equal("certificate", veR.TypeId);
        Assert.True(veR.IsCustomFieldProtected("CertificatePassword"));
        Assert.Equal("pin", Encoding.UTF8.GetString(veR.ReadCustomProtectedUtf8("CertificatePassword")));
        Assert.Equal(string.Empty, veR.ReadCustomVisibleField("CertificatePassword"));
        Assert.False(veR.IsCustomFieldProtected("Issuer"));
        Assert.Equal("FNMT", veR.ReadCustomVisibleField("Issuer"));
        Assert.DoesNotContain("Old", veR.GetCustomFieldKeys());
        Assert.Equal("s3", veR.ReadPassword());
        Assert.Equal(new[] { "fiscal" }, veR.Tags);
        Assert.Equal(new DateTime(2030, 1, 2), veR.ExpiryTimeUtc);
        Assert.Equal(new byte[] { 1, 2, 3 }, m_s.ReadEntryAttachment(veR, "a.bin"));

        // A second session on the same file finds this one's lock and opens read-only.
        var s2 = new VaultSession();
        try
        {
            Assert.True(s2.TryOpen(m_vault, Pw, null).Opened);
            Assert.True(s2.IsReadOnly);
            VaultEntry ve2 = s2.GetEntries()[0];
            Assert.Throws<InvalidOperationException>(() => s2.CreateEntry(null, new VaultEntryFields { Title = "x" }, null));
            Assert.Throws<InvalidOperationException>(() => s2.EditEntry(ve2, new VaultEntryFields(), null));
            Assert.Throws<InvalidOperationException>(() => s2.DeleteEntry(ve2));
            Assert.Throws<InvalidOperationException>(() => s2.CreateGroup(null, "G"));
            Assert.False(s2.IsModified);
        }
        finally { s2.Close(); }
    }

    [Fact]
    public void GroupRulesRefuseBlankNamesMovesBelowItselfAndRootChanges()
    {
        VaultGroup root = m_s.GetGroups().First();
        Assert.Throws<ArgumentException>(() => m_s.CreateGroup(null, " "));
        VaultGroup a = m_s.CreateGroup(null, "A");
        VaultGroup b = m_s.CreateGroup(a, "B");
        Assert.Throws<ArgumentException>(() => m_s.EditGroup(a, "", null));
        Assert.Throws<InvalidOperationException>(() => m_s.MoveGroup(a, a));
        Assert.Throws<InvalidOperationException>(() => m_s.MoveGroup(a, b));
        Assert.Throws<InvalidOperationException>(() => m_s.MoveGroup(root, a));
        Assert.Throws<InvalidOperationException>(() => m_s.DeleteGroup(root));

        m_s.EditGroup(b, "B2", null);
        m_s.MoveGroup(b, null);
        Assert.Equal(new[] { "Boveda:0", "A:1", "B2:1" }, m_s.GetGroups().Select(g => g.Name + ":" + g.Depth).ToArray());
    }

    [Fact]
    public void DeleteGoesToBinThenForGoodAndRestoreReturnsToPreviousGroup()
    {
        VaultGroup g = m_s.CreateGroup(null, "G");
        VaultEntry ve = Add("E", g);
        Add("Keep", g);
        Assert.Equal(VaultDeleteOutcome.MovedToRecycleBin, m_s.DeleteEntry(ve));
        Assert.Equal(new[] { "Keep" }, Titles(m_s.GetEntries()));
        Assert.Equal(1, g.EntryCount);
        Assert.Equal(new[] { "Boveda", "G" }, m_s.GetGroups().Select(x => x.Name).ToArray());
        Assert.Equal(new[] { "E" }, Titles(m_s.GetRecycleBinEntries()));

        Assert.Equal("Boveda/G", m_s.RestoreFromRecycleBin(ve, null).GroupPath);
        Assert.Empty(m_s.GetRecycleBinEntries());

        m_s.DeleteEntry(ve);
        Assert.Equal(VaultDeleteOutcome.Deleted, m_s.DeleteEntry(m_s.GetRecycleBinEntries()[0]));
        Assert.Empty(m_s.GetRecycleBinEntries());

        Assert.Equal(VaultDeleteOutcome.MovedToRecycleBin, m_s.DeleteGroup(g));
        Assert.Empty(m_s.GetEntries());
        Assert.Equal(1, m_s.EmptyRecycleBin());
        Assert.Empty(m_s.GetRecycleBinEntries());
    }

    [Fact]
    public void SearchIgnoresCaseAndBinAndSortsThreeWays()
    {
        VaultGroup g = m_s.CreateGroup(null, "Sub");
        Add("beta", strUser: "Correo", strType: "login");
        Thread.Sleep(20);
        Add("Alfa", g, lTags: new List<string> { "CORREO" }, strType: "wifi");
        Thread.Sleep(20);
        Add("gamma", strType: "card");
        m_s.DeleteEntry(Add("correo viejo"));

        Assert.Equal(new[] { "Alfa", "beta" }, Titles(m_s.GetEntries(null, "cOrReO")));
        Assert.Equal(new[] { "Alfa" }, Titles(m_s.GetEntries(g)));
        Assert.Equal(new[] { "Alfa", "beta", "gamma" }, Titles(m_s.GetEntries()));
        Assert.Equal(new[] { "gamma", "Alfa", "beta" }, Titles(m_s.GetEntries(null, null, VaultSortMode.ModifiedDesc)));
        Assert.Equal(new[] { "gamma", "beta", "Alfa" }, Titles(m_s.GetEntries(null, null, VaultSortMode.Type)));
    }

    [Fact]
    public void AttachmentOverLimitIsRefusedAndOverWarningIsKeptWithWarning()
    {
        VaultEntry ve = Add("Adj");
        m_s.WarnAttachmentBytes = 10;
        m_s.MaxAttachmentBytes = 20;
        string strBig = Path.Combine(m_dir, "big.bin"), strMid = Path.Combine(m_dir, "mid.bin"), strSmall = Path.Combine(m_dir, "s.txt");
        File.WriteAllBytes(strBig, new byte[21]);
        File.WriteAllBytes(strMid, new byte[15]);
        File.WriteAllBytes(strSmall, new byte[5]);

        VaultAttachmentResult r = m_s.SetEntryAttachmentFromFile(ve, strBig);
        Assert.True(r.ExceedsLimit && !r.Added && r.Message.Length > 0);
        r = m_s.SetEntryAttachmentFromFile(ve, strMid);
        Assert.True(r.Added && r.ExceedsWarningThreshold && r.Message.Length > 0);
        r = m_s.SetEntryAttachmentFromFile(ve, strSmall);
        Assert.True(r.Added && !r.ExceedsWarningThreshold);
        Assert.Equal(new[] { "mid.bin:15", "s.txt:5" }, ve.GetAttachments().Select(a => a.Name + ":" + a.ByteLength).ToArray());

        Assert.True(m_s.RemoveEntryAttachment(ve, "mid.bin"));
        Assert.Null(m_s.ReadEntryAttachment(ve, "mid.bin"));
    }
}

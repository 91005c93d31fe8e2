/*
 * Tests VaultSession against real files in a temporary folder that is unique to each test
 * instance. The tests cover creating and reopening a vault with a key file, and the lock file that
 * makes a second session read-only until it takes control. They also cover recovery offers from
 * the .bak copy when the vault file is missing, and refusals to copy or purge over the vault or an
 * unrelated file. Created leaves a session open on a new vault. OpenAndClose returns an open
 * result with no session left open.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using BriviMex.Shell;
using KeePassLib.Keys;
using Xunit;

namespace BriviMex.Tests
{
    public sealed class VaultSessionTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives the GUID as bare hex digits, so each instance's folder name is
        /// distinct.
        /// </summary>
        private readonly string m_strDir = Path.Combine(Path.GetTempPath(), "bmx-vs-" + Guid.NewGuid().ToString("N"));
        private readonly string m_strVault;

        public VaultSessionTests()
        {
            Directory.CreateDirectory(m_strDir);
            m_strVault = Path.Combine(m_strDir, "Caja.kdbx");
        }

        /// <summary>
        /// The recursive delete removes the vault together with its .bak, .lock and key files.
        /// </summary>
        public void Dispose() => Directory.Delete(m_strDir, true);

        private static byte[] U(string s) => Encoding.UTF8.GetBytes(s);

        /// <summary>
        /// Create must report Saved, so the vault exists on disk and the returned session still
        /// holds it open.
        /// </summary>
        private static VaultSession Created(string strPath, string strPw, string strKeyFile = null)
        {
            var s = new VaultSession();
            Assert.Equal(VaultSaveOutcome.Saved, s.Create(strPath, U(strPw), strKeyFile).Outcome);
            return s;
        }

        /// <summary>
        /// Closing at once drops any lock taken, so later opens of the same path are not made
        /// read-only.
        /// </summary>
        private static VaultOpenResult OpenAndClose(string strPath, string strPw, string strKeyFile = null)
        {
            var s = new VaultSession();
            VaultOpenResult r = s.TryOpen(strPath, U(strPw), strKeyFile);
            s.Close();
            return r;
        }

        /// <summary>
        /// Adds an entry with only a title, which marks the open session as modified.
        /// </summary>
        private static void AddEntry(VaultSession s, string strTitle) =>
            s.CreateEntry(null, new VaultEntryFields { Title = strTitle }, U("x"));

        [Fact]
        public void CreateWithKeyFile_ReopensOnlyWithBoth_AndKeepsSavedData()
        {
            string strKey = Path.Combine(m_strDir, "clave.key");
            File.WriteAllBytes(strKey, new byte[] { 1, 2, 3, 4 });
            VaultSession s = Created(m_strVault, "pw", strKey);
            Assert.Equal("Caja", s.Name);
            Assert.True(s.HasKeyFile);
            Assert.Contains("fichero de clave", s.Protection);
            AddEntry(s, "Banco");
            Assert.True(s.IsModified);
            Assert.Equal(VaultSaveOutcome.Success, s.Save(null).Outcome);
            Assert.False(s.IsModified);
            // A save leaves a .bak beside the vault and no .tmp.
            Assert.True(File.Exists(m_strVault + ".bak"));
            Assert.False(File.Exists(m_strVault + ".tmp"));
            s.Close();
            Assert.False(s.IsOpen);
            // Close removes the lock file that the open session held.
            Assert.False(File.Exists(m_strVault + ".lock"));

            var s2 = new VaultSession();
            Assert.True(s2.Open(m_strVault, U("pw"), strKey).Opened);
            Assert.False(s2.IsReadOnly);
            Assert.Equal("Banco", Assert.Single(s2.GetEntries()).Title);
            s2.Close();

            // A wrong password or an absent key file gives InvalidCompositeKeyException, while a
            // key file path that does not exist gives FileNotFoundException.
            Assert.IsType<InvalidCompositeKeyException>(OpenAndClose(m_strVault, "mal", strKey).Error);
            Assert.IsType<InvalidCompositeKeyException>(OpenAndClose(m_strVault, "pw", null).Error);
            Assert.IsType<FileNotFoundException>(OpenAndClose(m_strVault, "pw", strKey + ".no").Error);
            // Create refuses a path that already holds a file instead of overwriting it.
            Assert.Equal(VaultSaveOutcome.Failed, new VaultSession().Create(m_strVault, U("pw"), null).Outcome);
        }

        [Fact]
        public void LockFile_SecondSessionReadOnly_TakesControl_UnwritableFile()
        {
            VaultSession s1 = Created(m_strVault, "pw");
            var s2 = new VaultSession();
            VaultOpenResult r = s2.TryOpen(m_strVault, U("pw"), null);
            Assert.True(r.Opened);
            Assert.True(s2.IsReadOnly);
            Assert.True(s2.CanTakeControl);
            Assert.Contains("otra sesión", s2.ReadOnlyReason);
            // The read-only reason also appears among the notices of the open result.
            Assert.Contains(s2.ReadOnlyReason, r.Notices);
            Assert.Throws<InvalidOperationException>(() => AddEntry(s2, "x"));
            Assert.Equal(VaultSaveOutcome.ReadOnly, s2.Save(null).Outcome);

            VaultTakeControlResult tc = s2.TakeControl();
            Assert.True(tc.Succeeded);
            Assert.False(s2.IsReadOnly);
            AddEntry(s2, "Nueva");
            // s1 no longer holds the lock: closing it leaves s2's lock in place.
            s1.Close();
            Assert.True(File.Exists(m_strVault + ".lock"));
            Assert.Equal(VaultSaveOutcome.Saved, s2.Save(null).Outcome);
            s2.Close();

            // With the file itself unwritable, the session opens read-only but cannot take
            // control. The attribute is reset afterwards so the folder can be deleted in Dispose.
            File.SetAttributes(m_strVault, FileAttributes.ReadOnly);
            var s4 = new VaultSession();
            Assert.True(s4.TryOpen(m_strVault, U("pw"), null).Opened);
            Assert.True(s4.IsReadOnly);
            Assert.False(s4.CanTakeControl);
            Assert.False(s4.TakeControl().Succeeded);
            s4.Close();
            File.SetAttributes(m_strVault, FileAttributes.Normal);
        }

        [Fact]
        public void MissingFile_OffersBakThatOpens_AndChangesNothingOnDisk()
        {
            VaultSession s = Created(m_strVault, "pw");
            AddEntry(s, "a");
            s.Save(null);
            s.Close();
            // Only the .bak remains, so opening the vault path must fall back to offering it.
            File.Delete(m_strVault);
            string[] vBefore = Directory.GetFiles(m_strDir);

            var s2 = new VaultSession();
            VaultOpenResult r = s2.TryOpen(m_strVault, U("pw"), null);
            Assert.False(r.Opened);
            Assert.False(s2.IsOpen);
            Assert.IsType<FileNotFoundException>(r.Error);
            Assert.Equal(m_strVault + ".bak", Assert.Single(r.Offers).RecoveryPath);
            // With the wrong password, the .bak is not offered.
            Assert.Empty(OpenAndClose(m_strVault, "otra").Offers);
            // The unchanged file list shows that the failed open and the offer left no lock or
            // other file behind.
            Assert.Equal(vBefore, Directory.GetFiles(m_strDir));
        }

        [Fact]
        public void Refusals_CopyOverTheVaultOrAnExistingFile_PurgeOfAPathNotOffered()
        {
            VaultSession s = Created(m_strVault, "vieja");
            string strOther = Path.Combine(m_strDir, "ajeno.txt");
            File.WriteAllText(strOther, "no tocar");
            // These in-memory encrypted bytes feed the emergency-copy refusals below.
            byte[] pbMem = s.SerializeEncryptedToMemory();
            Assert.Equal(VaultSaveOutcome.Failed, s.SaveCopy(m_strVault).Outcome);
            Assert.Equal(VaultSaveOutcome.Failed, s.SaveCopy(strOther).Outcome);
            Assert.Equal(VaultSaveOutcome.Failed, s.SaveMemoryEmergencyCopy(pbMem, m_strVault).Outcome);
            Assert.Equal(VaultSaveOutcome.Failed, s.SaveMemoryEmergencyCopy(pbMem, strOther).Outcome);

            s.Save(null);
            Assert.Equal(VaultChangeKeyStatus.Changed, s.ChangeMasterKey(U("vieja"), U("nueva"), null).Status);
            // A path never offered for purging comes back as failed, and its content stays
            // untouched.
            Assert.Equal(new[] { strOther }, s.ExecuteConfirmedPurge(new[] { strOther }, false).FailedPaths);
            Assert.Equal("no tocar", File.ReadAllText(strOther));
            s.Close();
            // Reopening with the new password shows that the key change was written to disk.
            Assert.True(OpenAndClose(m_strVault, "nueva").Opened);
        }
    }
}

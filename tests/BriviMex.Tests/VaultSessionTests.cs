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
        private readonly string m_strDir = Path.Combine(Path.GetTempPath(), "bmx-vs-" + Guid.NewGuid().ToString("N"));
        private readonly string m_strVault;

        public VaultSessionTests()
        {
            Directory.CreateDirectory(m_strDir);
            m_strVault = Path.Combine(m_strDir, "Caja.kdbx");
        }

        public void Dispose() => Directory.Delete(m_strDir, true);

        private static byte[] U(string s) => Encoding.UTF8.GetBytes(s);

        private static VaultSession Created(string strPath, string strPw, string strKeyFile = null)
        {
            var s = new VaultSession();
            Assert.Equal(VaultSaveOutcome.Saved, s.Create(strPath, U(strPw), strKeyFile).Outcome);
            return s;
        }

        private static VaultOpenResult OpenAndClose(string strPath, string strPw, string strKeyFile = null)
        {
            var s = new VaultSession();
            VaultOpenResult r = s.TryOpen(strPath, U(strPw), strKeyFile);
            s.Close();
            return r;
        }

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
            Assert.Equal(new byte[] { 0x03, 0xD9, 0xA2, 0x9A }, File.ReadAllBytes(m_strVault).Take(4));
            AddEntry(s, "Banco");
            Assert.True(s.IsModified);
            Assert.Equal(VaultSaveOutcome.Success, s.Save(null).Outcome);
            Assert.False(s.IsModified);
            Assert.True(File.Exists(m_strVault + ".bak"));
            Assert.False(File.Exists(m_strVault + ".tmp"));
            s.Close();
            Assert.False(s.IsOpen);
            Assert.False(File.Exists(m_strVault + ".lock"));

            var s2 = new VaultSession();
            Assert.True(s2.Open(m_strVault, U("pw"), strKey).Opened);
            Assert.False(s2.IsReadOnly);
            Assert.Equal("Banco", Assert.Single(s2.GetEntries()).Title);
            s2.Close();

            Assert.IsType<InvalidCompositeKeyException>(OpenAndClose(m_strVault, "mal", strKey).Error);
            Assert.IsType<InvalidCompositeKeyException>(OpenAndClose(m_strVault, "pw", null).Error);
            Assert.IsType<FileNotFoundException>(OpenAndClose(m_strVault, "pw", strKey + ".no").Error);
            Assert.Equal(VaultSaveOutcome.Failed, new VaultSession().Create(m_strVault, U("pw"), null).Outcome);
        }

        [Fact]
        public void LockFile_SecondSessionReadOnly_TakesControl_StaleLockTakenOver_UnwritableFile()
        {
            VaultSession s1 = Created(m_strVault, "pw");
            var s2 = new VaultSession();
            VaultOpenResult r = s2.TryOpen(m_strVault, U("pw"), null);
            Assert.True(r.Opened);
            Assert.True(s2.IsReadOnly);
            Assert.True(s2.CanTakeControl);
            Assert.Contains("otra sesión", s2.ReadOnlyReason);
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

            // A lock left by a dead process of this host is taken over.
            File.WriteAllText(m_strVault + ".lock", "host=" + Environment.MachineName +
                "\npid=2147483000\ntime=2020-01-01T00:00:00.0000000Z\nsession=AB\n");
            var s3 = new VaultSession();
            Assert.True(s3.TryOpen(m_strVault, U("pw"), null).Opened);
            Assert.False(s3.IsReadOnly);
            s3.Close();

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
        public void ExternalChange_SaveRefuses_OverwriteMovesAsideAndSaves()
        {
            VaultSession s = Created(m_strVault, "pw");
            AddEntry(s, "Mía");
            byte[] pbOther = File.ReadAllBytes(m_strVault).Concat(new byte[] { 7 }).ToArray();
            File.WriteAllBytes(m_strVault, pbOther);

            VaultSaveResult r = s.Save(null);
            Assert.Equal(VaultSaveOutcome.ExternalChanged, r.Outcome);
            Assert.Contains("cambiado", r.Message);
            Assert.Equal(pbOther, File.ReadAllBytes(m_strVault));
            Assert.True(s.IsModified);

            r = s.SaveOverwrite(null);
            Assert.Equal(VaultSaveOutcome.Saved, r.Outcome);
            Assert.Equal(pbOther, File.ReadAllBytes(r.AsidePath));
            Assert.Equal(m_strDir, Path.GetDirectoryName(r.AsidePath));
            Assert.False(s.IsModified);
            s.Close();
            Assert.True(OpenAndClose(m_strVault, "pw").Opened);
        }

        [Fact]
        public void MissingFile_OffersBakThatOpens_AndChangesNothingOnDisk()
        {
            VaultSession s = Created(m_strVault, "pw");
            AddEntry(s, "a");
            s.Save(null);
            s.Close();
            File.Delete(m_strVault);
            string[] vBefore = Directory.GetFiles(m_strDir);

            var s2 = new VaultSession();
            VaultOpenResult r = s2.TryOpen(m_strVault, U("pw"), null);
            Assert.False(r.Opened);
            Assert.False(s2.IsOpen);
            Assert.IsType<FileNotFoundException>(r.Error);
            Assert.Equal(m_strVault + ".bak", Assert.Single(r.Offers).RecoveryPath);
            Assert.Empty(OpenAndClose(m_strVault, "otra").Offers);
            Assert.Equal(vBefore, Directory.GetFiles(m_strDir));
        }

        [Fact]
        public void Copies_SaveCopy_Emergency_Memory_OpenWithKey_AndRefuseBadTargets()
        {
            VaultSession s = Created(m_strVault, "pw");
            AddEntry(s, "Sin guardar");
            string strCopy = Path.Combine(m_strDir, "copia.kdbx");
            Assert.Equal(VaultSaveOutcome.Saved, s.SaveCopy(strCopy).Outcome);
            Assert.True(s.IsModified);
            Assert.Equal(VaultSaveOutcome.Failed, s.SaveCopy(m_strVault).Outcome);

            s.EmergencyRecoveryDirectory = Path.Combine(m_strDir, "emerg");
            Assert.Equal(VaultSaveOutcome.Saved, s.SaveEmergencyCopy(out string strEmerg).Outcome);
            Assert.StartsWith(s.EmergencyRecoveryDirectory, strEmerg);

            File.WriteAllText(Path.Combine(m_strDir, "fichero"), "x");
            s.EmergencyRecoveryDirectory = Path.Combine(m_strDir, "fichero", "sub");
            Assert.Equal(VaultSaveOutcome.Failed, s.SaveEmergencyCopy(out string strNone).Outcome);
            Assert.Null(strNone);

            byte[] pbMem = s.SerializeEncryptedToMemory();
            string strMem = Path.Combine(m_strDir, "memoria.kdbx");
            Assert.Equal(VaultSaveOutcome.Failed, s.SaveMemoryEmergencyCopy(pbMem, m_strVault).Outcome);
            Assert.Equal(VaultSaveOutcome.Failed, s.SaveMemoryEmergencyCopy(pbMem, strCopy).Outcome);
            Assert.Equal(VaultSaveOutcome.Saved, s.SaveMemoryEmergencyCopy(pbMem, strMem).Outcome);
            s.Close();

            foreach (string strPath in new[] { strCopy, strEmerg, strMem })
            {
                var so = new VaultSession();
                Assert.True(so.TryOpen(strPath, U("pw"), null).Opened);
                Assert.Equal("Sin guardar", Assert.Single(so.GetEntries()).Title);
                so.Close();
            }
        }

        [Fact]
        public void ChangeMasterKey_WrongCurrentRefused_NewKeyOnly_PurgeDeletesOnlyOffered()
        {
            VaultSession s = Created(m_strVault, "vieja");
            s.Save(null);
            string strCopy = Path.Combine(m_strDir, "copia.kdbx");
            s.SaveCopy(strCopy);

            VaultChangeKeyResult r = s.ChangeMasterKey(U("mal"), U("nueva"), null);
            Assert.NotEqual(VaultChangeKeyStatus.Changed, r.Status);
            Assert.False(string.IsNullOrEmpty(r.Message));
            Assert.True(OpenAndClose(m_strVault, "vieja").Opened);

            r = s.ChangeMasterKey(U("vieja"), U("nueva"), null);
            Assert.Equal(VaultChangeKeyStatus.Changed, r.Status);
            string strBak = m_strVault + ".bak";
            Assert.Contains(r.PurgeCandidates, c => c.FilePath == strBak);
            Assert.Contains(r.PurgeCandidates, c => c.FilePath == strCopy);
            Assert.IsType<InvalidCompositeKeyException>(OpenAndClose(strBak, "nueva").Error);

            string strOther = Path.Combine(m_strDir, "ajeno.txt");
            File.WriteAllText(strOther, "no tocar");
            VaultPurgeResult p = s.ExecuteConfirmedPurge(new[] { strCopy, strOther }, true);
            Assert.False(File.Exists(strCopy));
            Assert.True(File.Exists(strOther));
            Assert.Equal(new[] { strOther }, p.FailedPaths);
            Assert.Contains("SSD", p.R10Notice);
            s.Close();

            Assert.True(OpenAndClose(strBak, "nueva").Opened);
            Assert.True(OpenAndClose(m_strVault, "nueva").Opened);
            Assert.IsType<InvalidCompositeKeyException>(OpenAndClose(m_strVault, "vieja").Error);
        }
    }
}

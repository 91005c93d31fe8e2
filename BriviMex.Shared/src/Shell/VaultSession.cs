using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using KeePassLib;
using KeePassLib.Interfaces;
using KeePassLib.Keys;
using KeePassLib.Serialization;
using KeePassLib.Utility;

namespace BriviMex.Shell
{
    /// <summary>
    /// The one open vault both programs hold. All vault work goes through it; VaultEntry and
    /// VaultGroup are live views of its database objects.
    /// </summary>
    public sealed partial class VaultSession
    {
        /// <summary>Null while no vault is open.</summary>
        private PwDatabase m_db;
        private CompositeKey m_key;

        /// <summary>Full path of the open vault file; null while closed.</summary>
        private string m_strPath;
        /// <summary>SHA-256 of the file as it was read or last written; a different hash on disk
        /// means someone else wrote it.</summary>
        private byte[] m_pbFileHash;
        /// <summary>SHA-256 of the master password, so ChangeMasterKey can check the current one.</summary>
        private byte[] m_pbPwHash;
        /// <summary>The key file's bytes: a new key after a password change keeps the same key file.</summary>
        private byte[] m_pbKeyFile;
        /// <summary>Random id written into the lock file, so Close removes only a lock this session holds.</summary>
        private string m_strSessionId;
        private bool m_bOwnLock;
        private int m_nSaving;

        public bool IsOpen => m_db != null;
        public bool IsModified { get; private set; }
        public bool IsReadOnly { get; private set; }
        public string ReadOnlyReason { get; private set; } = string.Empty;

        /// <summary>True when the vault is read-only only because another live session holds the lock.</summary>
        public bool CanTakeControl { get; private set; }
        /// <summary>Read from the UI thread while a save runs on a worker.</summary>
        public bool IsSaving => Volatile.Read(ref m_nSaving) > 0;
        public string FilePath => m_strPath;
        public string Name => m_db != null ? m_db.RootGroup.Name : string.Empty;
        public bool HasKeyFile => m_key != null && m_key.HasKeyFile;

        public string Protection
        {
            get
            {
                if (m_key == null) return string.Empty;
                return "AES-256-GCM · PBKDF2-SHA256 (" +
                    KdbxFile.DefaultIterations.ToString("N0", CultureInfo.GetCultureInfo("es-ES")) +
                    " iteraciones) · " + (m_key.HasKeyFile ? "contraseña + fichero de clave" : "contraseña");
            }
        }

        /// <summary>Every editing call starts here, so a closed or read-only session changes nothing.</summary>
        private void EnsureWritable()
        {
            if (m_db == null) throw new InvalidOperationException("No hay ninguna base de datos abierta.");
            if (IsReadOnly) throw new InvalidOperationException(ReadOnlyReason);
        }

        private void MarkModified() => IsModified = true;

        /// <summary>Constant-time compare; lengths that differ give false.</summary>
        public static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            if (a == null || b == null) return a == b;
            return CryptographicOperations.FixedTimeEquals(a, b);
        }

        public VaultOpenResult Open(string path, byte[] pw, string keyFile) => TryOpen(path, pw, keyFile);

        public VaultOpenResult TryOpen(string path, byte[] pw, string keyFile)
        {
            Close();
            if (string.IsNullOrWhiteSpace(path))
                return new VaultOpenResult { Error = new ArgumentException("Indique la ruta de la base.") };

            string strPath;
            byte[] pbKeyFile;
            try
            {
                strPath = Path.GetFullPath(path);
                pbKeyFile = ReadKeyFile(keyFile);
            }
            catch (Exception ex)
            {
                return new VaultOpenResult { Error = ex };
            }

            var key = new CompositeKey(pw, pbKeyFile);
            PwDatabase pd = null;
            byte[] pbFile = null;
            Exception exOpen = null;
            try
            {
                if (!File.Exists(strPath))
                    throw new FileNotFoundException("No existe el fichero «" + Path.GetFileName(strPath) + "».", strPath);
                pbFile = File.ReadAllBytes(strPath);
                pd = KdbxFile.Read(pbFile, key);
            }
            catch (Exception ex)
            {
                exOpen = ex;
            }

            if (exOpen != null)
            {
                // Only looked at, never restored: the user decides what to do with an offer.
                List<VaultRecoveryOffer> lOffers = FindRecoveryOffers(strPath, key);
                key.Clear();
                MemUtil.ZeroByteArray(pbKeyFile);
                return new VaultOpenResult { Error = exOpen, Offers = lOffers };
            }

            Adopt(pd, key, strPath, pbFile, pw, pbKeyFile);
            var lNotices = new List<string>();
            if (IsReadOnly) lNotices.Add(ReadOnlyReason);
            return new VaultOpenResult { Opened = true, Notices = lNotices };
        }

        private static List<VaultRecoveryOffer> FindRecoveryOffers(string strPath, CompositeKey key)
        {
            var lOffers = new List<VaultRecoveryOffer>();
            foreach (string strCand in new[] { strPath + ".tmp", strPath + ".bak" })
            {
                try
                {
                    if (!File.Exists(strCand)) continue;
                    KdbxFile.Read(File.ReadAllBytes(strCand), key);
                    lOffers.Add(new VaultRecoveryOffer
                    {
                        RecoveryPath = strCand,
                        RecoveryFileTime = File.GetLastWriteTime(strCand)
                    });
                }
                catch (Exception)
                {
                    // A copy that does not open with this key is no offer.
                }
            }
            return lOffers;
        }

        public VaultSaveResult Create(string path, byte[] pw, string keyFile)
        {
            Close();
            if (string.IsNullOrWhiteSpace(path))
                return VaultSaveResult.Of(VaultSaveOutcome.Failed, "Indique la ruta de la base nueva.");

            byte[] pbKeyFile = null;
            CompositeKey key = null;
            try
            {
                string strPath = Path.GetFullPath(path);
                pbKeyFile = ReadKeyFile(keyFile);
                if ((pw == null || pw.Length == 0) && pbKeyFile == null)
                    return VaultSaveResult.Of(VaultSaveOutcome.Failed, "Indique una contraseña o un fichero de clave.");
                if (File.Exists(strPath))
                    return VaultSaveResult.Of(VaultSaveOutcome.Failed, "Ya existe un fichero en esa ruta; elija otro nombre.");

                var pd = new PwDatabase();
                pd.RootGroup.Name = Path.GetFileNameWithoutExtension(strPath);
                key = new CompositeKey(pw, pbKeyFile);
                byte[] pbFile = KdbxFile.Write(pd, key);
                WriteNewFile(strPath, pbFile);

                Adopt(pd, key, strPath, pbFile, pw, pbKeyFile);
                return VaultSaveResult.Of(VaultSaveOutcome.Saved, "Base creada: «" + Path.GetFileName(strPath) + "».");
            }
            catch (Exception ex)
            {
                if (m_db == null)
                {
                    key?.Clear();
                    MemUtil.ZeroByteArray(pbKeyFile);
                }
                return VaultSaveResult.Of(VaultSaveOutcome.Failed, "No se pudo crear la base: " + ex.Message);
            }
        }

        /// <summary>Makes an opened or newly written database this session's, then takes the lock.</summary>
        private void Adopt(PwDatabase pd, CompositeKey key, string strPath, byte[] pbFile, byte[] pw, byte[] pbKeyFile)
        {
            m_db = pd;
            m_key = key;
            m_strPath = strPath;
            m_pbFileHash = SHA256.HashData(pbFile);
            m_pbPwHash = SHA256.HashData(pw ?? Array.Empty<byte>());
            m_pbKeyFile = pbKeyFile;
            IsModified = false;
            TakeLockOrGoReadOnly();
        }

        /// <summary>Null for no key file; a named key file that is missing is an error, never "no key file".</summary>
        private static byte[] ReadKeyFile(string strKeyFile)
        {
            if (string.IsNullOrEmpty(strKeyFile)) return null;
            if (!File.Exists(strKeyFile))
                throw new FileNotFoundException("No existe el fichero de clave «" + Path.GetFileName(strKeyFile) + "».", strKeyFile);
            return File.ReadAllBytes(strKeyFile);
        }

        public VaultSaveResult Save(IStatusLogger log)
        {
            // IStatusLogger has no members in this build; callers pass null.
            return SaveCore(false);
        }

        /// <summary>
        /// Atomic save: path.tmp is written in full first, the current file is kept as path.bak,
        /// then the .tmp is renamed over the file, so a crash leaves either the old or the new file.
        /// With bMoveAside, a file changed outside this session is renamed aside instead of refused.
        /// </summary>
        private VaultSaveResult SaveCore(bool bMoveAside)
        {
            if (m_db == null)
                return VaultSaveResult.Of(VaultSaveOutcome.Failed, "No hay ninguna base de datos abierta.");
            if (IsReadOnly)
                return VaultSaveResult.Of(VaultSaveOutcome.ReadOnly, ReadOnlyReason);

            Interlocked.Increment(ref m_nSaving);
            string strTmp = m_strPath + ".tmp";
            string strAside = null;
            try
            {
                bool bChanged = HasExternalChange();
                if (bChanged && !bMoveAside)
                    return VaultSaveResult.Of(VaultSaveOutcome.ExternalChange,
                        "El fichero «" + Path.GetFileName(m_strPath) + "» ha cambiado en disco desde que se abrió o se guardó; " +
                        "no se ha escrito nada. Guarde una copia o sobrescríbalo.");

                // The new file is complete on disk before the old one is moved anywhere.
                byte[] pbFile = KdbxFile.Write(m_db, m_key);
                using (var fs = new FileStream(strTmp, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(pbFile, 0, pbFile.Length);
                    fs.Flush(true);
                }
                if (bChanged && File.Exists(m_strPath))
                {
                    // The changed file is kept under its own name; .bak still holds this session's last save.
                    strAside = MakeAsidePath(m_strPath);
                    File.Move(m_strPath, strAside);
                }
                else if (File.Exists(m_strPath))
                    File.Copy(m_strPath, m_strPath + ".bak", true);
                File.Move(strTmp, m_strPath, true);

                m_pbFileHash = SHA256.HashData(pbFile);
                IsModified = false;
                string strMsg = "Base guardada.";
                if (strAside != null)
                    strMsg = "Base guardada; el fichero cambiado fuera se ha apartado como «" + Path.GetFileName(strAside) + "».";
                return VaultSaveResult.Of(VaultSaveOutcome.Saved, strMsg, strAside);
            }
            catch (Exception ex)
            {
                // With the file gone (moved aside), the .tmp is the newest copy: it stays for the recovery offer.
                if (File.Exists(m_strPath)) TryDelete(strTmp);
                return VaultSaveResult.Of(VaultSaveOutcome.Failed, "No se pudo guardar la base: " + ex.Message, strAside);
            }
            finally
            {
                Interlocked.Decrement(ref m_nSaving);
            }
        }

        /// <summary>A missing file counts as changed too: saving would silently recreate what someone removed.</summary>
        private bool HasExternalChange()
        {
            if (!File.Exists(m_strPath)) return true;
            byte[] pbHash = SHA256.HashData(File.ReadAllBytes(m_strPath));
            return !FixedTimeEquals(pbHash, m_pbFileHash);
        }

        private static string MakeAsidePath(string strPath)
        {
            string strDir = Path.GetDirectoryName(strPath) ?? string.Empty;
            string strStem = Path.GetFileNameWithoutExtension(strPath);
            string strExt = Path.GetExtension(strPath);
            string strStamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            string strAside = Path.Combine(strDir, strStem + ".externo-" + strStamp + strExt);
            for (int i = 2; File.Exists(strAside); i++)
                strAside = Path.Combine(strDir, strStem + ".externo-" + strStamp + "-" + i.ToString(CultureInfo.InvariantCulture) + strExt);
            return strAside;
        }

        private static void TryDelete(string strPath)
        {
            try { if (File.Exists(strPath)) File.Delete(strPath); }
            catch (Exception) { }
        }

        public void Close()
        {
            if (m_bOwnLock) ReleaseLock();
            m_db = null;
            m_key?.Clear();
            m_key = null;
            MemUtil.ZeroByteArray(m_pbPwHash);
            MemUtil.ZeroByteArray(m_pbKeyFile);
            m_pbPwHash = null;
            m_pbKeyFile = null;
            m_pbFileHash = null;
            m_strPath = null;
            m_bOwnLock = false;
            IsModified = false;
            IsReadOnly = false;
            ReadOnlyReason = string.Empty;
            CanTakeControl = false;
            ClearKeyChangeState();
        }

        // --- Lock file (path.lock): host, process id, time, and this session's random id ---

        private string LockPath => m_strPath + ".lock";

        private string BuildLockText()
        {
            return "host=" + Environment.MachineName + "\n" +
                "pid=" + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + "\n" +
                "time=" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + "\n" +
                "session=" + m_strSessionId + "\n";
        }

        private void TakeLockOrGoReadOnly()
        {
            m_strSessionId = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            if (!CanWriteFile(m_strPath))
            {
                SetUnwritable("No se puede escribir en el fichero «" + Path.GetFileName(m_strPath) + "»; se ha abierto en solo lectura.");
                return;
            }

            try
            {
                // CreateNew makes taking a free lock atomic between two sessions.
                using (var fs = new FileStream(LockPath, FileMode.CreateNew, FileAccess.Write))
                {
                    byte[] pb = StrUtil.Utf8.GetBytes(BuildLockText());
                    fs.Write(pb, 0, pb.Length);
                }
                m_bOwnLock = true;
                return;
            }
            catch (IOException) when (File.Exists(LockPath))
            {
            }
            catch (Exception)
            {
                SetUnwritable("No se puede crear el fichero de bloqueo junto a «" + Path.GetFileName(m_strPath) + "»; se ha abierto en solo lectura.");
                return;
            }

            LockHolder holder = ReadLockHolder();
            IsReadOnly = true;
            CanTakeControl = true;
            ReadOnlyReason = holder != null
                ? "La base está abierta en otra sesión (equipo " + holder.Host + ", proceso " + holder.Pid.ToString(CultureInfo.InvariantCulture) +
                    ") desde el " + holder.TimeUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture) +
                    "; se ha abierto en solo lectura."
                : "La base tiene un fichero de bloqueo de otra sesión que no se puede leer; se ha abierto en solo lectura.";
        }

        private void SetUnwritable(string strReason)
        {
            IsReadOnly = true;
            CanTakeControl = false;
            ReadOnlyReason = strReason;
        }

        /// <summary>The read-only attribute is checked as well as an open for writing, since an
        /// administrator can open any file for writing.</summary>
        private static bool CanWriteFile(string strPath)
        {
            try
            {
                if ((File.GetAttributes(strPath) & FileAttributes.ReadOnly) != 0) return false;
                using (new FileStream(strPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) { }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool WriteOwnLock()
        {
            try
            {
                File.WriteAllText(LockPath, BuildLockText(), StrUtil.Utf8);
                m_bOwnLock = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ReleaseLock()
        {
            // Another session may have taken control since; its lock is left alone.
            LockHolder holder = ReadLockHolder();
            if (holder != null && holder.SessionId == m_strSessionId)
                TryDelete(LockPath);
        }

        private LockHolder ReadLockHolder()
        {
            try
            {
                return LockHolder.Parse(File.ReadAllText(LockPath, StrUtil.Utf8));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public VaultTakeControlResult TakeControl()
        {
            if (m_db == null)
                return new VaultTakeControlResult { Message = "No hay ninguna base de datos abierta." };
            if (!CanTakeControl)
                return new VaultTakeControlResult
                {
                    Message = IsReadOnly ? ReadOnlyReason : "Esta sesión ya tiene el control de la base."
                };
            if (!WriteOwnLock())
                return new VaultTakeControlResult { Message = "No se pudo escribir el fichero de bloqueo; la base sigue en solo lectura." };

            IsReadOnly = false;
            CanTakeControl = false;
            ReadOnlyReason = string.Empty;
            return new VaultTakeControlResult
            {
                Succeeded = true,
                Message = "Control tomado: esta sesión ya puede guardar la base. Si la otra sesión guardó cambios, se avisará al guardar."
            };
        }

        private sealed class LockHolder
        {
            public string Host = string.Empty;
            public int Pid;
            public DateTime TimeUtc;
            public string SessionId = string.Empty;

            /// <summary>Null when a field is missing: a half-written or foreign lock.</summary>
            public static LockHolder Parse(string strText)
            {
                var h = new LockHolder();
                bool bPid = false, bTime = false;
                foreach (string strLine in strText.Split('\n'))
                {
                    int iEq = strLine.IndexOf('=');
                    if (iEq <= 0) continue;
                    string strKey = strLine.Substring(0, iEq).Trim();
                    string strVal = strLine.Substring(iEq + 1).Trim();
                    if (strKey == "host") h.Host = strVal;
                    else if (strKey == "pid") bPid = int.TryParse(strVal, NumberStyles.Integer, CultureInfo.InvariantCulture, out h.Pid);
                    else if (strKey == "time") bTime = DateTime.TryParse(strVal, CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out h.TimeUtc);
                    else if (strKey == "session") h.SessionId = strVal;
                }
                if (h.Host.Length == 0 || !bPid || !bTime || h.SessionId.Length == 0) return null;
                h.TimeUtc = h.TimeUtc.ToUniversalTime();
                return h;
            }
        }
    }
}

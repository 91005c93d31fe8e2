using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using KeePassLib.Interfaces;
using KeePassLib.Keys;
using KeePassLib.Serialization;
using KeePassLib.Utility;

namespace BriviMex.Shell
{
    /// <summary>Copies, emergency copies, master-key change and the purge of files under the old key.</summary>
    public sealed partial class VaultSession
    {
        private const string RemanenceText =
            "Aviso (R10): los soportes SSD (TRIM) y las copias del sistema (instantáneas, copias de seguridad) " +
            "pueden conservar sectores anteriores fuera del control de BRIVIMEX.";

        /// <summary>Windows file systems ignore case; elsewhere two spellings are two files.</summary>
        private static readonly StringComparer PathComparer =
            Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

        /// <summary>Full paths of the copies this session wrote under the current key.</summary>
        private readonly List<string> m_lCopies = new List<string>();
        /// <summary>The candidates of the last key change: the only paths a purge may delete.</summary>
        private readonly HashSet<string> m_setPurgeOffered = new HashSet<string>(PathComparer);
        private string m_strEmergencyDir;

        /// <summary>Where emergency copies go; null or empty gives the default under local application data.</summary>
        public string EmergencyRecoveryDirectory
        {
            get => string.IsNullOrEmpty(m_strEmergencyDir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BriviMex")
                : m_strEmergencyDir;
            set => m_strEmergencyDir = value;
        }

        private void ClearKeyChangeState()
        {
            m_lCopies.Clear();
            m_setPurgeOffered.Clear();
        }

        /// <summary>Writes the open vault, unsaved changes included, to another file. The session
        /// stays modified: its own file was not saved.</summary>
        public VaultSaveResult SaveCopy(string path)
        {
            if (m_db == null)
                return VaultSaveResult.Of(VaultSaveOutcome.Failed, "No hay ninguna base de datos abierta.");
            if (string.IsNullOrWhiteSpace(path))
                return VaultSaveResult.Of(VaultSaveOutcome.Failed, "Indique una ruta para guardar la copia.");

            return WriteCopy(path, () => KdbxFile.Write(m_db, m_key),
                "La copia no puede ir sobre la propia base; elija otra ruta.",
                "Copia guardada en", "No se pudo guardar la copia: ");
        }

        /// <summary>After an external change: the changed file is renamed aside (AsidePath), then the vault is saved.</summary>
        public VaultSaveResult SaveOverwrite(IStatusLogger log) => SaveCore(true);

        public VaultSaveResult SaveEmergencyCopy(out string path)
        {
            path = null;
            if (m_db == null)
                return VaultSaveResult.Of(VaultSaveOutcome.Failed, "No hay ninguna base de datos abierta.");

            Interlocked.Increment(ref m_nSaving);
            try
            {
                string strDir = EmergencyRecoveryDirectory;
                Directory.CreateDirectory(strDir);
                string strStamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
                string strFull = Path.Combine(strDir, EmergencyPrefix() + strStamp + VaultExtension());
                for (int i = 2; File.Exists(strFull); i++)
                    strFull = Path.Combine(strDir, EmergencyPrefix() + strStamp + "-" + i.ToString(CultureInfo.InvariantCulture) + VaultExtension());

                WriteNewFile(strFull, KdbxFile.Write(m_db, m_key));
                path = strFull;
                return VaultSaveResult.Of(VaultSaveOutcome.Saved, "Copia de emergencia cifrada guardada en «" + strFull + "».");
            }
            catch (Exception ex)
            {
                return VaultSaveResult.Of(VaultSaveOutcome.Failed, "No se pudo escribir la copia de emergencia: " + ex.Message);
            }
            finally
            {
                Interlocked.Decrement(ref m_nSaving);
            }
        }

        /// <summary>The vault's file name plus a hash of its full path: two vaults with the same name
        /// in different folders keep their emergency copies apart, and a key change finds its own.</summary>
        private string EmergencyPrefix()
        {
            byte[] pbHash = SHA256.HashData(StrUtil.Utf8.GetBytes(PathComparer == StringComparer.OrdinalIgnoreCase
                ? m_strPath.ToUpperInvariant() : m_strPath));
            return Path.GetFileNameWithoutExtension(m_strPath) + "." + Convert.ToHexString(pbHash, 0, 4) + ".emergencia-";
        }

        private string VaultExtension()
        {
            string strExt = Path.GetExtension(m_strPath);
            return string.IsNullOrEmpty(strExt) ? ".kdbx" : strExt;
        }

        /// <summary>The encrypted file's bytes, for the app's last-resort copy in memory.</summary>
        public byte[] SerializeEncryptedToMemory()
        {
            if (m_db == null) throw new InvalidOperationException("No hay ninguna base de datos abierta.");
            return KdbxFile.Write(m_db, m_key);
        }

        /// <summary>Writes a memory copy to a new file; never over the open vault, never over an existing file.</summary>
        public VaultSaveResult SaveMemoryEmergencyCopy(byte[] data, string target)
        {
            if (data == null || data.Length == 0)
                return VaultSaveResult.Of(VaultSaveOutcome.Failed, "No hay ninguna copia en memoria que guardar.");
            if (string.IsNullOrWhiteSpace(target))
                return VaultSaveResult.Of(VaultSaveOutcome.Failed, "Indique dónde guardar la copia recuperada.");

            return WriteCopy(target, () => data,
                "La copia recuperada no puede guardarse encima de la base abierta; elija otra ruta.",
                "Copia recuperada de la memoria guardada en", "No se pudo guardar la copia recuperada: ");
        }

        /// <summary>What SaveCopy and SaveMemoryEmergencyCopy share: a new file, never over the open
        /// vault nor over an existing file, remembered as a copy this session wrote.</summary>
        private VaultSaveResult WriteCopy(string path, Func<byte[]> fnData, string strOwnPathMessage, string strSaved, string strFailed)
        {
            Interlocked.Increment(ref m_nSaving);
            try
            {
                string strFull = Path.GetFullPath(path);
                if (m_strPath != null && PathComparer.Equals(strFull, m_strPath))
                    return VaultSaveResult.Of(VaultSaveOutcome.Failed, strOwnPathMessage);
                VaultSaveResult rRefused = RefuseExisting(strFull);
                if (rRefused != null) return rRefused;

                WriteNewFile(strFull, fnData());
                m_lCopies.Add(strFull);
                return VaultSaveResult.Of(VaultSaveOutcome.Saved, strSaved + " «" + Path.GetFileName(strFull) + "».");
            }
            catch (Exception ex)
            {
                return VaultSaveResult.Of(VaultSaveOutcome.Failed, strFailed + ex.Message);
            }
            finally
            {
                Interlocked.Decrement(ref m_nSaving);
            }
        }

        private static VaultSaveResult RefuseExisting(string strFull)
        {
            if (!File.Exists(strFull) && !Directory.Exists(strFull)) return null;
            return VaultSaveResult.Of(VaultSaveOutcome.Failed, "Ya existe «" + Path.GetFileName(strFull) + "»; elija otro nombre.");
        }

        /// <summary>CreateNew, so a file that appeared after the existence check is not overwritten.</summary>
        private static void WriteNewFile(string strPath, byte[] pbData)
        {
            using (var fs = new FileStream(strPath, FileMode.CreateNew, FileAccess.Write))
            {
                fs.Write(pbData, 0, pbData.Length);
                fs.Flush(true);
            }
        }

        /// <summary>
        /// Keys the vault with a new password and the same key file, and saves it. When the save
        /// fails the old key stays, so the file and the session never disagree about the key.
        /// </summary>
        public VaultChangeKeyResult ChangeMasterKey(byte[] current, byte[] newPw, IStatusLogger log)
        {
            if (m_db == null)
                return new VaultChangeKeyResult { Status = VaultChangeKeyStatus.Failed, Message = "No hay ninguna base de datos abierta." };
            if (IsReadOnly)
                return new VaultChangeKeyResult { Status = VaultChangeKeyStatus.ReadOnly, Message = ReadOnlyReason };

            byte[] pbCurHash = SHA256.HashData(current ?? Array.Empty<byte>());
            bool bMatch = FixedTimeEquals(pbCurHash, m_pbPwHash);
            MemUtil.ZeroByteArray(pbCurHash);
            if (!bMatch)
                return new VaultChangeKeyResult
                {
                    Status = VaultChangeKeyStatus.WrongCurrentPassword,
                    Message = "La contraseña maestra actual no es correcta; la clave no se ha cambiado."
                };
            if ((newPw == null || newPw.Length == 0) && m_pbKeyFile == null)
                return new VaultChangeKeyResult
                {
                    Status = VaultChangeKeyStatus.InvalidNewKey,
                    Message = "Escriba una contraseña maestra nueva: sin ella la base no tendría ninguna clave."
                };

            CompositeKey keyOld = m_key;
            byte[] pbPwHashOld = m_pbPwHash;
            m_key = new CompositeKey(newPw, m_pbKeyFile);
            m_pbPwHash = SHA256.HashData(newPw ?? Array.Empty<byte>());

            VaultSaveResult rSave = SaveCore(false);
            if (rSave.Outcome != VaultSaveOutcome.Saved)
            {
                m_key.Clear();
                MemUtil.ZeroByteArray(m_pbPwHash);
                m_key = keyOld;
                m_pbPwHash = pbPwHashOld;
                return new VaultChangeKeyResult
                {
                    Status = VaultChangeKeyStatus.Failed,
                    Message = "La clave no se ha cambiado: " + rSave.Message
                };
            }
            keyOld.Clear();
            MemUtil.ZeroByteArray(pbPwHashOld);

            List<VaultPurgeCandidate> lCandidates = ListOldKeyFiles();
            m_setPurgeOffered.Clear();
            foreach (VaultPurgeCandidate c in lCandidates) m_setPurgeOffered.Add(c.FilePath);
            // Copies written from now on are under the new key.
            m_lCopies.Clear();
            return new VaultChangeKeyResult
            {
                Status = VaultChangeKeyStatus.Changed,
                Message = "Clave maestra cambiada y base guardada.",
                PurgeCandidates = lCandidates
            };
        }

        /// <summary>Every existing file this vault left under the old key (the vault itself is now under the new one).</summary>
        private List<VaultPurgeCandidate> ListOldKeyFiles()
        {
            var lOut = new List<VaultPurgeCandidate>();
            var setSeen = new HashSet<string>(PathComparer) { m_strPath };
            void Add(string strPath, string strName, bool bSelected, string strWarning)
            {
                if (File.Exists(strPath) && setSeen.Add(strPath))
                    lOut.Add(new VaultPurgeCandidate
                    {
                        DisplayName = strName, FilePath = strPath, SelectedByDefault = bSelected, Warning = strWarning
                    });
            }

            Add(m_strPath + ".bak", "Copia de seguridad (.bak)", true,
                "Si la marca, se reescribe con la clave nueva; si no, queda con la clave anterior.");
            Add(m_strPath + ".tmp", "Fichero temporal de guardado (.tmp)", true, string.Empty);
            Add(m_strPath + ".mcp-rollback.bak", "Copia de reversión del servidor MCP", false,
                "Sin ella no se puede deshacer la última importación del servidor MCP.");
            try
            {
                string strDir = EmergencyRecoveryDirectory;
                if (Directory.Exists(strDir))
                {
                    string[] vFiles = Directory.GetFiles(strDir, EmergencyPrefix() + "*");
                    Array.Sort(vFiles, StringComparer.Ordinal);
                    foreach (string strFile in vFiles)
                        Add(strFile, "Copia de emergencia", true, string.Empty);
                }
            }
            catch (Exception)
            {
                // An unreadable emergency folder only means fewer candidates; the key change stands.
            }
            foreach (string strCopy in m_lCopies)
                Add(strCopy, "Copia guardada por esta sesión", false,
                    "Es una copia que se pidió guardar; bórrela solo si ya no la necesita.");
            return lOut;
        }

        /// <summary>
        /// Overwrites and deletes each given path that the last key change offered (others are
        /// refused and listed as failed), then, with refreshBak, copies the vault file, now under
        /// the new key, to path.bak.
        /// </summary>
        public VaultPurgeResult ExecuteConfirmedPurge(IEnumerable<string> paths, bool refreshBak)
        {
            var lFailed = new List<string>();
            var lRefused = new List<string>();
            int nDeleted = 0;
            string strBakNote = string.Empty;
            string strBakFailed = null;

            Interlocked.Increment(ref m_nSaving);
            try
            {
                foreach (string strGiven in paths ?? Array.Empty<string>())
                {
                    if (string.IsNullOrWhiteSpace(strGiven)) continue;
                    string strFull;
                    try { strFull = Path.GetFullPath(strGiven); }
                    catch (Exception) { lRefused.Add(strGiven); continue; }
                    if (!m_setPurgeOffered.Contains(strFull)) { lRefused.Add(strGiven); continue; }

                    try
                    {
                        OverwriteAndDelete(strFull);
                        m_setPurgeOffered.Remove(strFull);
                        nDeleted++;
                    }
                    catch (Exception)
                    {
                        lFailed.Add(strFull);
                    }
                }

                if (refreshBak)
                {
                    string strBak = m_strPath != null ? m_strPath + ".bak" : null;
                    try
                    {
                        if (m_db == null) throw new InvalidOperationException("No hay ninguna base de datos abierta.");
                        // Only a file this session wrote is copied: anything else may be under another key.
                        if (HasExternalChange()) throw new IOException("el fichero de la base ha cambiado en disco.");
                        File.Copy(m_strPath, strBak, true);
                        m_setPurgeOffered.Remove(strBak);
                        strBakNote = " La copia .bak se ha reescrito con la clave nueva.";
                    }
                    catch (Exception ex)
                    {
                        strBakFailed = strBak;
                        strBakNote = " No se pudo reescribir la copia .bak: " + ex.Message;
                    }
                }
            }
            finally
            {
                Interlocked.Decrement(ref m_nSaving);
            }

            string strMsg = "Purga: " + nDeleted.ToString(CultureInfo.InvariantCulture) +
                " fichero(s) con la clave anterior sobrescritos y borrados." + strBakNote;
            if (lRefused.Count != 0)
                strMsg += " Rechazados por no estar entre los ofrecidos: " + string.Join(", ", lRefused) + ".";
            if (lFailed.Count != 0)
                strMsg += " No se pudieron borrar: " + string.Join(", ", lFailed) + ".";
            lFailed.InsertRange(0, lRefused);
            if (strBakFailed != null) lFailed.Add(strBakFailed);
            return new VaultPurgeResult { Message = strMsg, FailedPaths = lFailed, RemanenceNotice = RemanenceText };
        }

        /// <summary>The bytes are overwritten before the delete so the old key's ciphertext does not
        /// stay in freed blocks on disks that rewrite in place.</summary>
        private static void OverwriteAndDelete(string strPath)
        {
            if (!File.Exists(strPath)) return;
            File.SetAttributes(strPath, FileAttributes.Normal);
            using (var fs = new FileStream(strPath, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                byte[] pbBuf = new byte[64 * 1024];
                RandomNumberGenerator.Fill(pbBuf);
                for (long nLeft = fs.Length; nLeft > 0; nLeft -= pbBuf.Length)
                    fs.Write(pbBuf, 0, (int)Math.Min(nLeft, pbBuf.Length));
                fs.Flush(true);
            }
            File.Delete(strPath);
        }
    }
}

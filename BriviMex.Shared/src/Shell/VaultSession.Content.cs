using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using KeePassLib;
using KeePassLib.Utility;

namespace BriviMex.Shell
{
    /// <summary>Vault content: groups, entries, search and sort, recycle bin, attachments, history.</summary>
    public sealed partial class VaultSession
    {
        private const string RecycleBinName = "Papelera";

        /// <summary>Attachments from a file above this size are added with a warning; set by the app from its settings.</summary>
        public long WarnAttachmentBytes { get; set; } = BriviMex.Shared.UiSettings.DefaultWarnAttachmentBytes;

        /// <summary>Attachments from a file above this size are refused; set by the app from its settings.</summary>
        public long MaxAttachmentBytes { get; set; } = BriviMex.Shared.UiSettings.DefaultMaxAttachmentBytes;

        // ---- Groups ----

        /// <summary>Tree order, root first; the recycle bin and its contents are left out.</summary>
        public IEnumerable<VaultGroup> GetGroups()
        {
            PwDatabase pd = ContentDb();
            List<VaultGroup> l = new List<VaultGroup>();
            AddGroupsOutsideBin(pd, pd.RootGroup, l);
            return l;
        }

        public VaultGroup CreateGroup(VaultGroup parent, string name)
        {
            EnsureWritable();
            string strName = CheckGroupName(name);
            PwGroup pgParent = ResolveGroup(parent, false);
            PwGroup pg = new PwGroup { Name = strName };
            pgParent.AddGroup(pg);
            MarkModified();
            return new VaultGroup(pg, m_db);
        }

        /// <summary>Renames the group; a non-null <paramref name="moveTo"/> also moves it there (the app always passes null).</summary>
        public VaultGroup EditGroup(VaultGroup g, string name, VaultGroup moveTo)
        {
            EnsureWritable();
            string strName = CheckGroupName(name);
            PwGroup pg = ResolveGroup(g, false);
            if (moveTo != null) MoveGroup(g, moveTo);
            pg.Name = strName;
            MarkModified();
            return new VaultGroup(pg, m_db);
        }

        /// <summary>Moves the group under <paramref name="parent"/> (null: the root).</summary>
        public VaultGroup MoveGroup(VaultGroup g, VaultGroup parent)
        {
            EnsureWritable();
            PwGroup pg = ResolveGroup(g, false);
            if (pg == m_db.RootGroup)
                throw new InvalidOperationException("El grupo raíz no se puede mover.");
            PwGroup pgTo = ResolveGroup(parent, false);
            for (PwGroup pgUp = pgTo; pgUp != null; pgUp = pgUp.ParentGroup)
            {
                if (pgUp == pg)
                    throw new InvalidOperationException("Un grupo no se puede mover dentro de sí mismo ni de uno de sus subgrupos.");
            }
            if (pg.ParentGroup != pgTo)
            {
                pgTo.AddGroup(pg);
                MarkModified();
            }
            return new VaultGroup(pg, m_db);
        }

        /// <summary>Into the recycle bin; a group already in the bin (or the bin itself) is deleted for good.</summary>
        public VaultDeleteOutcome DeleteGroup(VaultGroup g)
        {
            EnsureWritable();
            PwGroup pg = ResolveGroup(g, true);
            if (pg == m_db.RootGroup)
                throw new InvalidOperationException("El grupo raíz no se puede eliminar.");
            if (IsInRecycleBin(pg))
            {
                if (string.Equals(pg.Uuid, m_db.RecycleBinUuid, StringComparison.Ordinal))
                    m_db.RecycleBinUuid = string.Empty;
                pg.ParentGroup.Groups.Remove(pg);
                pg.ParentGroup = null;
                MarkModified();
                return VaultDeleteOutcome.Deleted;
            }
            GetOrCreateRecycleBin().AddGroup(pg);
            MarkModified();
            return VaultDeleteOutcome.MovedToRecycleBin;
        }

        // ---- Entries ----

        /// <summary>
        /// The group's entries and its subgroups' (null: the whole vault), never the recycle bin's.
        /// The filter matches title, user name, URL, notes and tags, ignoring case.
        /// </summary>
        public List<VaultEntry> GetEntries(VaultGroup group = null, string filter = null, VaultSortMode sort = VaultSortMode.TitleAsc)
        {
            PwDatabase pd = ContentDb();
            List<PwEntry> lAll = new List<PwEntry>();
            VaultGroup.CollectEntries(ResolveGroup(group, false), pd.RecycleBinUuid, lAll);

            List<VaultEntry> l = new List<VaultEntry>();
            foreach (PwEntry pe in lAll)
            {
                VaultEntry ve = new VaultEntry(pe);
                if (string.IsNullOrEmpty(filter) || MatchesFilter(ve, filter)) l.Add(ve);
            }

            StringComparer cmp = StringComparer.CurrentCultureIgnoreCase;
            IEnumerable<VaultEntry> ordered;
            if (sort == VaultSortMode.ModifiedDesc)
                ordered = l.OrderByDescending(ve => ve.Entry.LastModificationTime).ThenBy(ve => ve.Title, cmp);
            else if (sort == VaultSortMode.Type)
                ordered = l.OrderBy(ve => ve.TypeId, cmp).ThenBy(ve => ve.Title, cmp);
            else
                ordered = l.OrderBy(ve => ve.Title, cmp);
            return ordered.ToList();
        }

        /// <summary>Creates an entry in <paramref name="group"/> (null: the root). The title must not be blank.</summary>
        public VaultEntry CreateEntry(VaultGroup group, VaultEntryFields f, byte[] pw, IDictionary<string, byte[]> protectedCustom = null)
        {
            EnsureWritable();
            if (f == null) throw new ArgumentNullException(nameof(f));
            PwGroup pg = ResolveGroup(group, false);
            PwEntry pe = new PwEntry();
            ApplyFields(pe, f, pw ?? Array.Empty<byte>(), protectedCustom, true);
            pg.AddEntry(pe);
            MarkModified();
            return new VaultEntry(pe);
        }

        /// <summary>
        /// Saves the entry's current state into its history, then applies <paramref name="f"/>.
        /// A null <paramref name="pw"/> keeps the password; only the protected fields in
        /// <paramref name="protectedCustom"/> change.
        /// </summary>
        public VaultEntry EditEntry(VaultEntry e, VaultEntryFields f, byte[] pw, IDictionary<string, byte[]> protectedCustom = null)
        {
            EnsureWritable();
            if (f == null) throw new ArgumentNullException(nameof(f));
            PwEntry pe = ResolveEntry(e);
            // Checked before the history copy, so a refused edit leaves no trace.
            if (f.Title != null) CheckTitle(f.Title);
            pe.History.Add(pe.CloneForHistory());
            ApplyFields(pe, f, pw, protectedCustom, false);
            MarkModified();
            return new VaultEntry(pe);
        }

        public VaultEntry MoveEntry(VaultEntry e, VaultGroup to)
        {
            EnsureWritable();
            PwEntry pe = ResolveEntry(e);
            PwGroup pgTo = ResolveGroup(to, false);
            if (pe.ParentGroup != pgTo)
            {
                pgTo.AddEntry(pe);
                MarkModified();
            }
            return new VaultEntry(pe);
        }

        /// <summary>Into the recycle bin; an entry already in the bin is deleted for good.</summary>
        public VaultDeleteOutcome DeleteEntry(VaultEntry e)
        {
            EnsureWritable();
            PwEntry pe = ResolveEntry(e);
            if (IsInRecycleBin(pe.ParentGroup))
            {
                pe.ParentGroup.Entries.Remove(pe);
                pe.ParentGroup = null;
                MarkModified();
                return VaultDeleteOutcome.Deleted;
            }
            pe.PreviousParentGroup = pe.ParentGroup.Uuid;
            GetOrCreateRecycleBin().AddEntry(pe);
            MarkModified();
            return VaultDeleteOutcome.MovedToRecycleBin;
        }

        // ---- Recycle bin ----

        /// <summary>Every entry in the bin, those of deleted groups included.</summary>
        public List<VaultEntry> GetRecycleBinEntries()
        {
            ContentDb();
            List<VaultEntry> l = new List<VaultEntry>();
            PwGroup pgBin = FindRecycleBin();
            if (pgBin == null) return l;
            foreach (PwGroup pg in pgBin.GetGroupsWithSelf())
                foreach (PwEntry pe in pg.Entries)
                    l.Add(new VaultEntry(pe));
            return l;
        }

        /// <summary>
        /// Takes an entry out of the bin into <paramref name="to"/>; with null, back to its previous
        /// group when that still exists outside the bin, else to the root.
        /// </summary>
        public VaultEntry RestoreFromRecycleBin(VaultEntry e, VaultGroup to)
        {
            EnsureWritable();
            PwEntry pe = ResolveEntry(e);
            if (!IsInRecycleBin(pe.ParentGroup))
                throw new InvalidOperationException("La entrada no está en la Papelera.");
            PwGroup pgTo;
            if (to != null)
                pgTo = ResolveGroup(to, false);
            else
            {
                pgTo = m_db.RootGroup.GetGroupsWithSelf().FirstOrDefault(pg =>
                    string.Equals(pg.Uuid, pe.PreviousParentGroup, StringComparison.Ordinal) && !IsInRecycleBin(pg))
                    ?? m_db.RootGroup;
            }
            pgTo.AddEntry(pe);
            pe.PreviousParentGroup = string.Empty;
            MarkModified();
            return new VaultEntry(pe);
        }

        /// <summary>Deletes everything in the bin for good; returns how many entries went.</summary>
        public int EmptyRecycleBin()
        {
            EnsureWritable();
            PwGroup pgBin = FindRecycleBin();
            if (pgBin == null || (pgBin.Entries.Count == 0 && pgBin.Groups.Count == 0)) return 0;
            int nCount = 0;
            foreach (PwGroup pg in pgBin.GetGroupsWithSelf()) nCount += pg.Entries.Count;
            pgBin.Entries.Clear();
            pgBin.Groups.Clear();
            MarkModified();
            return nCount;
        }

        // ---- Attachments ----

        /// <summary>
        /// Attaches a file under its own name: refused over MaxAttachmentBytes, added with a
        /// warning over WarnAttachmentBytes.
        /// </summary>
        public VaultAttachmentResult SetEntryAttachmentFromFile(VaultEntry e, string path)
        {
            EnsureWritable();
            PwEntry pe = ResolveEntry(e);
            if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Indique el fichero que desea adjuntar.", nameof(path));
            string strName = Path.GetFileName(path);
            // The size is checked before reading, so an oversized file is never loaded into memory.
            long cbFile = new FileInfo(path).Length;
            if (cbFile > MaxAttachmentBytes)
            {
                return new VaultAttachmentResult
                {
                    ExceedsLimit = true,
                    Message = "«" + strName + "» ocupa " + FormatBytes(cbFile) + " y supera el límite de "
                        + FormatBytes(MaxAttachmentBytes) + " para adjuntos; no se ha adjuntado."
                };
            }
            byte[] pbData = File.ReadAllBytes(path);
            pe.Binaries[strName] = pbData;
            pe.LastModificationTime = DateTime.UtcNow;
            MarkModified();
            if (pbData.LongLength > WarnAttachmentBytes)
            {
                return new VaultAttachmentResult
                {
                    Added = true,
                    ExceedsWarningThreshold = true,
                    Message = "«" + strName + "» se ha adjuntado, pero ocupa " + FormatBytes(pbData.LongLength)
                        + " (aviso a partir de " + FormatBytes(WarnAttachmentBytes) + "): la base de datos crece en la misma medida."
                };
            }
            return new VaultAttachmentResult { Added = true, Message = "«" + strName + "» se ha adjuntado." };
        }

        /// <summary>Stores a copy of <paramref name="data"/> under <paramref name="name"/>, replacing one of the same name.</summary>
        public void SetEntryAttachment(VaultEntry e, string name, byte[] data)
        {
            EnsureWritable();
            PwEntry pe = ResolveEntry(e);
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("El adjunto necesita un nombre.", nameof(name));
            if (data == null) throw new ArgumentNullException(nameof(data));
            pe.Binaries[name] = (byte[])data.Clone();
            pe.LastModificationTime = DateTime.UtcNow;
            MarkModified();
        }

        /// <summary>A copy of the attachment's bytes, null when absent.</summary>
        public byte[] ReadEntryAttachment(VaultEntry e, string name)
        {
            ResolveEntry(e);
            return e.ReadAttachmentBytes(name);
        }

        public bool RemoveEntryAttachment(VaultEntry e, string name)
        {
            EnsureWritable();
            PwEntry pe = ResolveEntry(e);
            if (name == null || !pe.Binaries.TryGetValue(name, out byte[] pbData)) return false;
            pe.Binaries.Remove(name);
            MemUtil.ZeroByteArray(pbData);
            pe.LastModificationTime = DateTime.UtcNow;
            MarkModified();
            return true;
        }

        // ---- History ----

        public List<VaultHistorySnapshot> GetEntryHistory(VaultEntry e)
        {
            PwEntry pe = ResolveEntry(e);
            List<VaultHistorySnapshot> l = new List<VaultHistorySnapshot>();
            for (int i = 0; i < pe.History.Count; ++i)
            {
                PwEntry peOld = pe.History[i];
                l.Add(new VaultHistorySnapshot
                {
                    Index = i,
                    LastModificationUtc = DateTime.SpecifyKind(peOld.LastModificationTime, DateTimeKind.Utc),
                    Title = new VaultEntry(peOld).Title,
                    AttachmentCount = peOld.Binaries.Count
                });
            }
            return l;
        }

        /// <summary>Brings back the version at <paramref name="index"/>, saving the current state into the history first.</summary>
        public VaultEntry RestoreEntryHistory(VaultEntry e, int index)
        {
            EnsureWritable();
            PwEntry pe = ResolveEntry(e);
            if (index < 0 || index >= pe.History.Count)
                throw new ArgumentOutOfRangeException(nameof(index), "La versión indicada no existe en el historial de la entrada.");
            // Cloned before the current state is appended, so the version kept is the one asked for.
            PwEntry peOld = pe.History[index].CloneForHistory();
            pe.History.Add(pe.CloneForHistory());
            pe.Strings = peOld.Strings;
            pe.Binaries = peOld.Binaries;
            pe.Tags = peOld.Tags;
            pe.Expires = peOld.Expires;
            pe.ExpiryTime = peOld.ExpiryTime;
            pe.LastModificationTime = DateTime.UtcNow;
            MarkModified();
            return new VaultEntry(pe);
        }

        // ---- Helpers ----

        /// <summary>The database for a read; content cannot be listed with no vault open.</summary>
        private PwDatabase ContentDb()
        {
            if (m_db == null) throw new InvalidOperationException("No hay ninguna base de datos abierta.");
            return m_db;
        }

        private static void AddGroupsOutsideBin(PwDatabase pd, PwGroup pg, List<VaultGroup> l)
        {
            if (string.Equals(pg.Uuid, pd.RecycleBinUuid, StringComparison.Ordinal)) return;
            l.Add(new VaultGroup(pg, pd));
            foreach (PwGroup pgSub in pg.Groups) AddGroupsOutsideBin(pd, pgSub, l);
        }

        /// <summary>
        /// The database group behind a view (null: the root). A view from another or an earlier
        /// database, or one of a group deleted for good, is refused rather than edited unseen.
        /// </summary>
        private PwGroup ResolveGroup(VaultGroup g, bool bAllowRecycleBin)
        {
            PwDatabase pd = ContentDb();
            if (g == null) return pd.RootGroup;
            PwGroup pg = g.Group;
            if (!BelongsToDb(pg))
                throw new ArgumentException("El grupo ya no está en la base de datos abierta.", nameof(g));
            if (!bAllowRecycleBin && IsInRecycleBin(pg))
                throw new InvalidOperationException("El grupo está en la Papelera.");
            return pg;
        }

        private PwEntry ResolveEntry(VaultEntry e)
        {
            ContentDb();
            if (e == null) throw new ArgumentNullException(nameof(e));
            PwEntry pe = e.Entry;
            if (pe.ParentGroup == null || !BelongsToDb(pe.ParentGroup))
                throw new ArgumentException("La entrada ya no está en la base de datos abierta.", nameof(e));
            return pe;
        }

        private bool BelongsToDb(PwGroup pg)
        {
            while (pg.ParentGroup != null) pg = pg.ParentGroup;
            return pg == m_db.RootGroup;
        }

        private bool IsInRecycleBin(PwGroup pg)
        {
            if (string.IsNullOrEmpty(m_db.RecycleBinUuid)) return false;
            for (; pg != null; pg = pg.ParentGroup)
                if (string.Equals(pg.Uuid, m_db.RecycleBinUuid, StringComparison.Ordinal)) return true;
            return false;
        }

        private PwGroup FindRecycleBin()
        {
            if (string.IsNullOrEmpty(m_db.RecycleBinUuid)) return null;
            return m_db.RootGroup.GetGroupsWithSelf().FirstOrDefault(pg =>
                string.Equals(pg.Uuid, m_db.RecycleBinUuid, StringComparison.Ordinal));
        }

        /// <summary>The bin is created on the first deletion, directly under the root.</summary>
        private PwGroup GetOrCreateRecycleBin()
        {
            PwGroup pgBin = FindRecycleBin();
            if (pgBin != null) return pgBin;
            pgBin = new PwGroup { Name = RecycleBinName };
            m_db.RootGroup.AddGroup(pgBin);
            m_db.RecycleBinUuid = pgBin.Uuid;
            return pgBin;
        }

        private static string CheckGroupName(string strName)
        {
            if (string.IsNullOrWhiteSpace(strName))
                throw new ArgumentException("El nombre del grupo no puede estar vacío.");
            return strName.Trim();
        }

        private static void CheckTitle(string strTitle)
        {
            if (string.IsNullOrWhiteSpace(strTitle))
                throw new ArgumentException("El título de la entrada no puede estar vacío.");
        }

        private static bool MatchesFilter(VaultEntry ve, string strFilter)
        {
            const StringComparison sc = StringComparison.CurrentCultureIgnoreCase;
            if (ve.Title.Contains(strFilter, sc) || ve.UserName.Contains(strFilter, sc) || ve.Url.Contains(strFilter, sc)
                || ve.Notes.Contains(strFilter, sc))
                return true;
            foreach (string strTag in ve.Tags)
                if (strTag.Contains(strFilter, sc)) return true;
            return false;
        }

        /// <summary>
        /// Writes the editor's fields into the entry. On an edit (bNew false) null values keep what
        /// is stored; the byte arrays are copied because the callers wipe theirs afterwards.
        /// </summary>
        private static void ApplyFields(PwEntry pe, VaultEntryFields f, byte[] pbPw, IDictionary<string, byte[]> dProtected, bool bNew)
        {
            if (bNew || f.Title != null)
            {
                CheckTitle(f.Title);
                SetString(pe, VaultEntry.TitleKey, f.Title);
            }
            if (bNew || f.UserName != null) SetString(pe, VaultEntry.UserNameKey, f.UserName);
            if (bNew || f.Url != null) SetString(pe, VaultEntry.UrlKey, f.Url);
            if (bNew || f.Notes != null) SetString(pe, VaultEntry.NotesKey, f.Notes);
            if (pbPw != null) pe.Strings[VaultEntry.PasswordKey] = new ProtectedString(true, (byte[])pbPw.Clone());

            if (f.TypeId != null)
            {
                if (f.TypeId.Trim().Length == 0) pe.Strings.Remove(VaultEntry.TypeKey);
                else SetString(pe, VaultEntry.TypeKey, f.TypeId.Trim());
            }
            if (f.Tags != null) pe.Tags = new List<string>(f.Tags);
            pe.Expires = f.Expires;
            if (f.ExpiryTimeUtc.HasValue)
            {
                DateTime dt = f.ExpiryTimeUtc.Value;
                pe.ExpiryTime = dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            }

            if (f.CustomFields != null)
            {
                foreach (KeyValuePair<string, string> kv in f.CustomFields)
                    SetString(pe, CheckCustomKey(kv.Key), kv.Value);
            }
            if (dProtected != null)
            {
                foreach (KeyValuePair<string, byte[]> kv in dProtected)
                    pe.Strings[CheckCustomKey(kv.Key)] = new ProtectedString(true, (byte[])(kv.Value ?? Array.Empty<byte>()).Clone());
            }
            if (f.RemoveCustomFields != null)
            {
                foreach (string strKey in f.RemoveCustomFields)
                    pe.Strings.Remove(CheckCustomKey(strKey));
            }
            pe.LastModificationTime = DateTime.UtcNow;
        }

        /// <summary>Custom-field calls must not reach the standard fields (a plain "Password" would unprotect it).</summary>
        private static string CheckCustomKey(string strKey)
        {
            if (string.IsNullOrWhiteSpace(strKey))
                throw new ArgumentException("Un campo personalizado necesita un nombre.");
            if (VaultEntry.IsStandardKey(strKey))
                throw new ArgumentException("«" + strKey + "» es un campo estándar, no un campo personalizado.");
            return strKey;
        }

        /// <summary>A plain (unprotected) text field.</summary>
        private static void SetString(PwEntry pe, string strKey, string strValue) =>
            pe.Strings[strKey] = new ProtectedString(false, StrUtil.Utf8.GetBytes(strValue ?? string.Empty));

        private static string FormatBytes(long cb) =>
            (cb / (1024.0 * 1024.0)).ToString("0.##", CultureInfo.CurrentCulture) + " MB (" + cb.ToString("N0", CultureInfo.CurrentCulture) + " bytes)";
    }
}

using System;
using System.Collections.Generic;
using KeePassLib;
using KeePassLib.Utility;

namespace BriviMex.Shell
{
    /// <summary>
    /// Live view of one entry of the open vault. Every read goes to the database object, so an
    /// edit, a move or a history restore shows through views taken before it.
    /// </summary>
    public sealed class VaultEntry
    {
        internal const string TitleKey = "Title";
        internal const string UserNameKey = "UserName";
        internal const string PasswordKey = "Password";
        internal const string UrlKey = "URL";
        internal const string NotesKey = "Notes";
        /// <summary>Internal custom field holding the entry type; absent means a login.</summary>
        internal const string TypeKey = "_brivimex_type";
        internal const string DefaultTypeId = "login";

        private readonly PwEntry m_pe;

        internal VaultEntry(PwEntry pe)
        {
            m_pe = pe;
        }

        internal PwEntry Entry => m_pe;

        public string Uuid => m_pe.Uuid;
        public string Title => ReadString(TitleKey);
        public string UserName => ReadString(UserNameKey);
        public string Url => ReadString(UrlKey);
        public string Notes => ReadString(NotesKey);

        /// <summary>Shown under the title in the entry list.</summary>
        public string Subtitle => UserName;

        public string TypeId
        {
            get
            {
                string strType = ReadString(TypeKey);
                return strType.Length > 0 ? strType : DefaultTypeId;
            }
        }

        /// <summary>"Root/Sub/..." from the root group's name down to the entry's group.</summary>
        public string GroupPath
        {
            get
            {
                List<string> lNames = new List<string>();
                for (PwGroup pg = m_pe.ParentGroup; pg != null; pg = pg.ParentGroup)
                    lNames.Insert(0, pg.Name);
                return string.Join("/", lNames);
            }
        }

        public IReadOnlyList<string> Tags => new List<string>(m_pe.Tags);
        public bool Expires => m_pe.Expires;
        public DateTime ExpiryTimeUtc => DateTime.SpecifyKind(m_pe.ExpiryTime, DateTimeKind.Utc);

        public string ReadPassword() => ReadString(PasswordKey);

        /// <summary>A new array the caller wipes; empty when there is no password.</summary>
        public byte[] ReadPasswordUtf8() => CopyUtf8(PasswordKey);

        public IList<VaultAttachmentInfo> GetAttachments()
        {
            List<VaultAttachmentInfo> l = new List<VaultAttachmentInfo>();
            foreach (KeyValuePair<string, byte[]> kv in m_pe.Binaries)
                l.Add(new VaultAttachmentInfo(kv.Key, kv.Value.LongLength));
            l.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            return l;
        }

        /// <summary>A copy of the attachment's bytes, null when the entry has no such attachment.</summary>
        public byte[] ReadAttachmentBytes(string name)
        {
            if (name == null || !m_pe.Binaries.TryGetValue(name, out byte[] pbData)) return null;
            return (byte[])pbData.Clone();
        }

        /// <summary>Every field but the five standard ones, internal keys included (callers skip those).</summary>
        public List<string> GetCustomFieldKeys()
        {
            List<string> l = new List<string>();
            foreach (string strKey in m_pe.Strings.Keys)
                if (!IsStandardKey(strKey)) l.Add(strKey);
            return l;
        }

        public bool IsCustomFieldProtected(string key) =>
            key != null && m_pe.Strings.TryGetValue(key, out ProtectedString ps) && ps.IsProtected;

        /// <summary>The value of a plain field; empty for a protected or missing one, so no secret leaks as text.</summary>
        public string ReadCustomVisibleField(string key)
        {
            if (key == null || !m_pe.Strings.TryGetValue(key, out ProtectedString ps) || ps.IsProtected)
                return string.Empty;
            return StrUtil.Utf8.GetString(ps.Utf8);
        }

        /// <summary>A new array with the field's UTF-8 (the caller wipes it); empty when absent, never null.</summary>
        public byte[] ReadCustomProtectedUtf8(string key) => CopyUtf8(key);

        internal static bool IsStandardKey(string strKey) =>
            strKey == TitleKey || strKey == UserNameKey || strKey == PasswordKey || strKey == UrlKey || strKey == NotesKey;

        private string ReadString(string strKey)
        {
            if (!m_pe.Strings.TryGetValue(strKey, out ProtectedString ps)) return string.Empty;
            return StrUtil.Utf8.GetString(ps.Utf8);
        }

        private byte[] CopyUtf8(string strKey)
        {
            if (strKey == null || !m_pe.Strings.TryGetValue(strKey, out ProtectedString ps))
                return Array.Empty<byte>();
            return (byte[])ps.Utf8.Clone();
        }
    }
}

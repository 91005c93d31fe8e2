// Stand-in for the KeePassLib library (not served by NuGet): the database of groups and entries,
// written to and read from its encrypted file by KdbxFile.
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using KeePassLib.Collections;

namespace KeePassLib
{
    public sealed class PwDatabase
    {
        public PwGroup RootGroup { get; set; } = new PwGroup();
        /// <summary>Uuid of the recycle-bin group, empty until the first deletion creates it.</summary>
        public string RecycleBinUuid { get; set; } = string.Empty;

        /// <summary>Restores the parent links that the file does not store.</summary>
        public void LinkParents() => RootGroup.LinkChildren();
    }

    public sealed class PwGroup
    {
        public string Uuid { get; set; } = PwUuid.New();
        public string Name { get; set; } = string.Empty;
        public List<PwGroup> Groups { get; set; } = new List<PwGroup>();
        public List<PwEntry> Entries { get; set; } = new List<PwEntry>();
        [JsonIgnore] public PwGroup ParentGroup { get; set; }

        public void AddGroup(PwGroup g)
        {
            g.ParentGroup?.Groups.Remove(g);
            Groups.Add(g);
            g.ParentGroup = this;
        }

        public void AddEntry(PwEntry pe)
        {
            pe.ParentGroup?.Entries.Remove(pe);
            Entries.Add(pe);
            pe.ParentGroup = this;
        }

        /// <summary>This group and all groups below it, in tree order.</summary>
        public IEnumerable<PwGroup> GetGroupsWithSelf()
        {
            yield return this;
            foreach (PwGroup g in Groups)
                foreach (PwGroup sub in g.GetGroupsWithSelf())
                    yield return sub;
        }

        internal void LinkChildren()
        {
            foreach (PwEntry pe in Entries) pe.ParentGroup = this;
            foreach (PwGroup g in Groups)
            {
                g.ParentGroup = this;
                g.LinkChildren();
            }
        }
    }

    public sealed class PwEntry
    {
        public string Uuid { get; set; } = PwUuid.New();
        public ProtectedStringDictionary Strings { get; set; } = new ProtectedStringDictionary();
        public Dictionary<string, byte[]> Binaries { get; set; } = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        public List<string> Tags { get; set; } = new List<string>();
        public bool Expires { get; set; }
        public DateTime ExpiryTime { get; set; }
        public DateTime LastModificationTime { get; set; } = DateTime.UtcNow;
        public string PreviousParentGroup { get; set; } = string.Empty;
        public List<PwEntry> History { get; set; } = new List<PwEntry>();
        [JsonIgnore] public PwGroup ParentGroup { get; set; }

        /// <summary>A deep copy of the entry's current state, without its history.</summary>
        public PwEntry CloneForHistory()
        {
            var pe = new PwEntry
            {
                Uuid = Uuid, Tags = new List<string>(Tags), Expires = Expires, ExpiryTime = ExpiryTime,
                LastModificationTime = LastModificationTime
            };
            foreach (KeyValuePair<string, ProtectedString> kv in Strings)
                pe.Strings[kv.Key] = new ProtectedString(kv.Value.IsProtected, (byte[])kv.Value.Utf8.Clone());
            foreach (KeyValuePair<string, byte[]> kv in Binaries)
                pe.Binaries[kv.Key] = (byte[])kv.Value.Clone();
            return pe;
        }
    }

    public static class PwUuid
    {
        public static string New() => Guid.NewGuid().ToString("N").ToUpperInvariant();
    }

    /// <summary>A string field's UTF-8 value and whether it is protected (masked, never shown as is).</summary>
    public sealed class ProtectedString
    {
        public ProtectedString()
        {
        }

        public ProtectedString(bool bProtected, byte[] pbUtf8)
        {
            IsProtected = bProtected;
            Utf8 = pbUtf8 ?? Array.Empty<byte>();
        }

        public bool IsProtected { get; set; }
        public byte[] Utf8 { get; set; } = Array.Empty<byte>();
    }
}

namespace KeePassLib.Collections
{
    /// <summary>An entry's string fields by name: Title, UserName, Password, URL, Notes and custom ones.</summary>
    public sealed class ProtectedStringDictionary : Dictionary<string, ProtectedString>
    {
        public ProtectedStringDictionary()
            : base(StringComparer.Ordinal)
        {
        }
    }
}

using System;
using System.Collections.Generic;

namespace BriviMex.Shell
{
    /// <summary>
    /// What the editor hands to CreateEntry / EditEntry. On an edit a null reference keeps the
    /// stored value (title, user, URL, notes, type, tags, expiry date); Expires always applies.
    /// </summary>
    public sealed class VaultEntryFields
    {
        public string Title { get; set; }
        public string UserName { get; set; }
        public string Url { get; set; }
        public string Notes { get; set; }
        public string TypeId { get; set; }
        public List<string> Tags { get; set; }
        public bool Expires { get; set; }
        public DateTime? ExpiryTimeUtc { get; set; }
        /// <summary>Plain (unprotected) custom fields to set.</summary>
        public Dictionary<string, string> CustomFields { get; set; }
        /// <summary>Custom fields to drop; applied after the fields above are set.</summary>
        public List<string> RemoveCustomFields { get; set; }
    }

    public enum VaultSortMode
    {
        TitleAsc,
        ModifiedDesc,
        Type
    }

    public enum VaultDeleteOutcome
    {
        MovedToRecycleBin,
        Deleted
    }

    public sealed class VaultAttachmentResult
    {
        public bool Added { get; internal set; }
        public bool ExceedsLimit { get; internal set; }
        public bool ExceedsWarningThreshold { get; internal set; }
        public string Message { get; internal set; } = string.Empty;
    }

    public sealed class VaultAttachmentInfo
    {
        internal VaultAttachmentInfo(string strName, long cbLength)
        {
            Name = strName;
            ByteLength = cbLength;
        }

        public string Name { get; }
        public long ByteLength { get; }
    }

    /// <summary>One earlier version of an entry, as the history list shows it.</summary>
    public sealed class VaultHistorySnapshot
    {
        /// <summary>Position in the entry's history, the value RestoreEntryHistory takes.</summary>
        public int Index { get; internal set; }
        public DateTime LastModificationUtc { get; internal set; }
        public string Title { get; internal set; } = string.Empty;
        public int AttachmentCount { get; internal set; }
    }
}

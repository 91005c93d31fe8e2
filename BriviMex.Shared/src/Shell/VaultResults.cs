using System;
using System.Collections.Generic;

namespace BriviMex.Shell
{
    /// <summary>What TryOpen found. A result that did not open leaves the session closed and the disk untouched.</summary>
    public sealed class VaultOpenResult
    {
        public bool Opened { get; init; }
        /// <summary>InvalidCompositeKeyException for a wrong key, FileNotFoundException for a missing file.</summary>
        public Exception Error { get; init; }
        public IReadOnlyList<VaultRecoveryOffer> Offers { get; init; } = Array.Empty<VaultRecoveryOffer>();
        public IReadOnlyList<string> Notices { get; init; } = Array.Empty<string>();
    }

    /// <summary>A .tmp or .bak beside the vault that opens with the key the user typed.</summary>
    public sealed class VaultRecoveryOffer
    {
        public string RecoveryPath { get; init; } = string.Empty;
        /// <summary>Last write time, local, so the user can tell how old the copy is.</summary>
        public DateTime RecoveryFileTime { get; init; }
    }

    /// <summary>The callers read each pair under both names, so both stay as aliases of one value.</summary>
    public enum VaultSaveOutcome
    {
        Saved = 0,
        Success = Saved,
        ExternalChange = 1,
        ExternalChanged = ExternalChange,
        Failed = 2,
        ReadOnly = 3
    }

    public sealed class VaultSaveResult
    {
        public VaultSaveOutcome Outcome { get; init; }
        /// <summary>Spanish, shown to the user as is.</summary>
        public string Message { get; init; } = string.Empty;
        /// <summary>Where SaveOverwrite moved the externally changed file; null when nothing was moved.</summary>
        public string AsidePath { get; init; }

        internal static VaultSaveResult Of(VaultSaveOutcome outcome, string strMessage, string strAside = null)
            => new VaultSaveResult { Outcome = outcome, Message = strMessage, AsidePath = strAside };
    }

    public sealed class VaultTakeControlResult
    {
        public bool Succeeded { get; init; }
        public string Message { get; init; } = string.Empty;
    }
}

namespace BriviMex.Shell
{
    public enum VaultChangeKeyStatus
    {
        Changed,
        WrongCurrentPassword,
        InvalidNewKey,
        ReadOnly,
        Failed
    }

    public sealed class VaultChangeKeyResult
    {
        public VaultChangeKeyStatus Status { get; init; }
        public string Message { get; init; } = string.Empty;
        /// <summary>Files that still open with the old key; empty unless the key changed.</summary>
        public IList<VaultPurgeCandidate> PurgeCandidates { get; init; } = new List<VaultPurgeCandidate>();
    }

    public sealed class VaultPurgeCandidate
    {
        public string DisplayName { get; init; } = string.Empty;
        public string FilePath { get; init; } = string.Empty;
        public bool SelectedByDefault { get; init; }
        /// <summary>Why deleting it may be unwanted; empty when there is nothing to say.</summary>
        public string Warning { get; init; } = string.Empty;
    }

    public sealed class VaultPurgeResult
    {
        public string Message { get; init; } = string.Empty;
        /// <summary>Paths not deleted (refused or failed), and a .bak that could not be refreshed.</summary>
        public List<string> FailedPaths { get; init; } = new List<string>();
        public string RemanenceNotice { get; init; } = string.Empty;
    }
}

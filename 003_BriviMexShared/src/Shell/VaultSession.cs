using System;
using KeePassLib;
using KeePassLib.Keys;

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

        public bool IsOpen => m_db != null;
        public bool IsModified { get; private set; }
        public bool IsReadOnly { get; private set; }
        public string ReadOnlyReason { get; private set; } = string.Empty;

        /// <summary>Every editing call starts here, so a closed or read-only session changes nothing.</summary>
        private void EnsureWritable()
        {
            if (m_db == null) throw new InvalidOperationException("No hay ninguna base de datos abierta.");
            if (IsReadOnly) throw new InvalidOperationException(ReadOnlyReason);
        }

        private void MarkModified() => IsModified = true;
    }
}

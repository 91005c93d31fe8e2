using System;
using System.Collections.Generic;
using KeePassLib;

namespace BriviMex.Shell
{
    /// <summary>Live view of one group of the open vault.</summary>
    public sealed class VaultGroup
    {
        private readonly PwGroup m_pg;
        // The database is kept so the entry count can leave the recycle bin out even when the bin
        // is created after this view.
        private readonly PwDatabase m_db;

        internal VaultGroup(PwGroup pg, PwDatabase db)
        {
            m_pg = pg;
            m_db = db;
        }

        internal PwGroup Group => m_pg;

        public string Uuid => m_pg.Uuid;
        public string Name => m_pg.Name;

        /// <summary>0 for the root group.</summary>
        public int Depth
        {
            get
            {
                int nDepth = 0;
                for (PwGroup pg = m_pg.ParentGroup; pg != null; pg = pg.ParentGroup) ++nDepth;
                return nDepth;
            }
        }

        /// <summary>How many entries selecting this group lists: its own and its subgroups', bin left out.</summary>
        public int EntryCount
        {
            get
            {
                List<PwEntry> l = new List<PwEntry>();
                CollectEntries(m_pg, m_db.RecycleBinUuid, l);
                return l.Count;
            }
        }

        /// <summary>The entries of a group and its subgroups, skipping the recycle-bin subtree.</summary>
        internal static void CollectEntries(PwGroup pg, string strBinUuid, List<PwEntry> l)
        {
            if (!string.IsNullOrEmpty(strBinUuid) && string.Equals(pg.Uuid, strBinUuid, StringComparison.Ordinal))
                return;
            l.AddRange(pg.Entries);
            foreach (PwGroup pgSub in pg.Groups)
                CollectEntries(pgSub, strBinUuid, l);
        }
    }
}

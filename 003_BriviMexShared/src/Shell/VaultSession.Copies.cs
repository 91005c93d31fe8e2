using System;
using System.Collections.Generic;

namespace BriviMex.Shell
{
    public sealed partial class VaultSession
    {
        /// <summary>Full paths of the copies this session wrote under the current key.</summary>
        private readonly List<string> m_lCopies = new List<string>();

        private void ClearKeyChangeState()
        {
            m_lCopies.Clear();
        }
    }
}

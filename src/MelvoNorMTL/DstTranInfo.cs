using System.Collections.Generic;

namespace MelvoNor.MTL
{
    /// <summary>
    /// The tables of one distributed commit, kept until the commit is done or restored.
    /// </summary>
    public class DstTranInfo
    {
        public DstTranInfo()
        {
            TransactionTables = new List<string>();
        }

        public long TransactionId { get; set; }

        public List<string> TransactionTables { get; set; }
    }
}

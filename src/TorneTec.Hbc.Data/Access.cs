using System.Collections.Generic;

namespace TorneTec.Hbc.Data
{
    /// <summary>
    /// An in-memory store of data structures, each a table of elements, with write transactions.
    /// </summary>
    public class Access
    {
        private readonly Dictionary<string, DataTable> tables = new Dictionary<string, DataTable>();

        /// <summary>
        /// Initializes a new instance of the <see cref="Access"/> class.
        /// </summary>
        public Access()
        {
            this.TransactionAspect = new TransactionAspect(this);
        }

        /// <summary>
        /// Gets the write transactions of this access.
        /// </summary>
        public TransactionAspect TransactionAspect { get; private set; }

        /// <summary>
        /// Gets the table of this access with the given name; creates it on first use.
        /// </summary>
        internal DataTable Table(string name)
        {
            DataTable table;
            if (!this.tables.TryGetValue(name, out table))
            {
                table = new DataTable(this);
                this.tables.Add(name, table);
            }

            return table;
        }
    }
}

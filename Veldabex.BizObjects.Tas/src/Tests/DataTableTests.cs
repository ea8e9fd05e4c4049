using System;
using System.Data;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// The rows of tests a learner may take, as the data layer returns them.
    /// </summary>
    [Serializable]
    public class DataTableTests
    {
        private readonly DataTable _table;

        public DataTableTests(DataTable table)
        {
            _table = table ?? new DataTable();
        }

        public DataTable Table
        {
            get { return _table; }
        }

        public DataRowCollection Rows
        {
            get { return _table.Rows; }
        }
    }
}

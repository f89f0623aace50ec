using System;
using System.Data;

namespace MinoTia.EIS.DAL
{
    /// <summary>
    /// A table of a typed DataSet, whose rows are of type TRow.
    /// </summary>
    public class EisDataTable<TRow> : DataTable where TRow : DataRow
    {
        private readonly Func<DataRowBuilder, TRow> newRow;

        public EisDataTable(string tableName, Func<DataRowBuilder, TRow> newRow) : base(tableName)
        {
            this.newRow = newRow;
        }

        protected override Type GetRowType()
        {
            return typeof(TRow);
        }

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return newRow(builder);
        }
    }
}

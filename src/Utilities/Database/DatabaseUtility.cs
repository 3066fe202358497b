using System;
using System.Data;

namespace LordeVan.Utilities.Database
{
    /// <summary>
    /// Conversions between ADO recordsets and DataTables.
    /// </summary>
    public static class DatabaseUtility
    {
        public static DataTable DataTableFromRecordSet(ADODB.Recordset rs)
        {
            throw new NotImplementedException("The Recordset round trip comes with issue #12.");
        }

        public static ADODB.Recordset RecordsetFromDataTable(DataTable dtSource)
        {
            throw new NotImplementedException("The Recordset round trip comes with issue #12.");
        }
    }
}

/*
 * Converts between ADO recordsets and DataTables in both directions. Both directions share one
 * CLR-type-to-ADO-type map, and any type missing from the map is treated as a string. Reading
 * walks the recordset from its first row, and building adds and commits one row at a time before
 * rewinding to the start.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ADODB;

namespace LordeVan.Utilities.Database
{
    /// <summary>
    /// Conversions between ADO recordsets and DataTables, keeping the rows and the column types.
    /// </summary>
    public static class DatabaseUtility
    {
        /// <summary>
        /// Each ADO type appears at most once as a value here, so the reverse lookup when reading
        /// finds at most one CLR type.
        /// </summary>
        private static readonly Dictionary<Type, DataTypeEnum> AdoTypes = new Dictionary<Type, DataTypeEnum>
        {
            { typeof(short), DataTypeEnum.adSmallInt }, { typeof(int), DataTypeEnum.adInteger }, { typeof(long), DataTypeEnum.adBigInt },
            { typeof(byte), DataTypeEnum.adTinyInt }, { typeof(float), DataTypeEnum.adSingle }, { typeof(double), DataTypeEnum.adDouble },
            { typeof(decimal), DataTypeEnum.adDecimal }, { typeof(bool), DataTypeEnum.adBoolean }, { typeof(DateTime), DataTypeEnum.adDate },
            { typeof(Guid), DataTypeEnum.adGUID }, { typeof(byte[]), DataTypeEnum.adLongVarBinary }, { typeof(string), DataTypeEnum.adVarWChar }
        };

        /// <summary>The recordset's rows from the first; null for no recordset.</summary>
        public static DataTable DataTableFromRecordSet(Recordset rs)
        {
            if (rs == null) return null;
            var fields = (RecordsetFields)rs.Fields;
            var table = new DataTable();
            for (int i = 0; i < fields.Count; i++)
            {
                var field = (RecordsetField)fields[i];
                Type type = typeof(string);
                foreach (KeyValuePair<Type, DataTypeEnum> map in AdoTypes)
                {
                    // ADO field types that have no entry in the map leave the column typed as
                    // string.
                    if (map.Value == field.Type) type = map.Key;
                }
                table.Columns.Add(field.Name, type);
            }
            // When RecordCount is not positive, the row scan is skipped and only the columns are
            // returned.
            if (rs.RecordCount > 0)
            {
                for (rs.MoveFirst(); !rs.EOF; rs.MoveNext())
                {
                    DataRow row = table.NewRow();
                    for (int i = 0; i < fields.Count; i++)
                    {
                        // A DataRow rejects plain null as a value, so null field values are stored
                        // as DBNull.
                        row[i] = fields[i].Value ?? DBNull.Value;
                    }
                    table.Rows.Add(row);
                }
            }
            return table;
        }

        /// <summary>A recordset of the table's rows, positioned on the first.</summary>
        public static Recordset RecordsetFromDataTable(DataTable dtSource)
        {
            var rs = new Recordset();
            var fields = (RecordsetFields)rs.Fields;
            var names = new object[dtSource.Columns.Count];
            foreach (DataColumn column in dtSource.Columns)
            {
                // Column types that are not in the map are appended as adVarWChar.
                fields.Append(column.ColumnName, AdoTypes.TryGetValue(column.DataType, out DataTypeEnum type) ? type : DataTypeEnum.adVarWChar);
                // Names are placed by ordinal so that they line up position for position with each
                // row's ItemArray.
                names[column.Ordinal] = column.ColumnName;
            }
            rs.Open();
            foreach (DataRow row in dtSource.Rows)
            {
                object[] values = row.ItemArray;
                for (int i = 0; i < values.Length; i++)
                {
                    // ADO takes null for a missing value, so DBNull is turned back into null
                    // before the row is added.
                    if (values[i] is DBNull) values[i] = null;
                }
                rs.AddNew(names, values);
                // Each added row is committed before the next AddNew.
                rs.Update();
            }
            // The recordset is left on the first row so callers read it from the start; an empty
            // recordset is not moved.
            if (rs.RecordCount > 0) rs.MoveFirst();
            return rs;
        }
    }
}

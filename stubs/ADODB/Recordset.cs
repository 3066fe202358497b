// Stand-in for Microsoft ActiveX Data Objects (ADO COM is not on Mono/Linux): a managed, in-memory
// Recordset with the members that a DataTable round trip uses, and the base interfaces that
// src/ADODB's interop interfaces need.
using System;
using System.Collections.Generic;

namespace ADODB
{
    public interface _ADO
    {
    }

    public interface Fields20 : _ADO
    {
        int Count { get; }
    }

    /// <summary>The ADO field types a recordset of DataTable columns uses.</summary>
    public enum DataTypeEnum
    {
        adSmallInt = 2,
        adInteger = 3,
        adSingle = 4,
        adDouble = 5,
        adCurrency = 6,
        adDate = 7,
        adBoolean = 11,
        adDecimal = 14,
        adTinyInt = 16,
        adBigInt = 20,
        adGUID = 72,
        adVarWChar = 202,
        adLongVarBinary = 205
    }

    /// <summary>
    /// Rows of named, typed fields with a current position (MoveFirst, MoveNext, EOF); a new row is
    /// added with AddNew.
    /// </summary>
    public class Recordset
    {
        private readonly RecordsetFields fields;
        private readonly List<object[]> rows = new List<object[]>();
        private int position;

        public Recordset()
        {
            fields = new RecordsetFields(this);
        }

        public Fields Fields
        {
            get { return fields; }
        }

        public int RecordCount
        {
            get { return rows.Count; }
        }

        public bool BOF
        {
            get { return rows.Count == 0 || position < 0; }
        }

        public bool EOF
        {
            get { return position >= rows.Count; }
        }

        public void Open()
        {
            position = 0;
        }

        public void MoveFirst()
        {
            position = 0;
        }

        public void MoveNext()
        {
            if (position < rows.Count) position++;
        }

        /// <summary>Adds a row with the values of the named fields (the others null) and moves to it.</summary>
        public void AddNew(object FieldList, object Values)
        {
            var row = new object[fields.Count];
            var names = (object[])FieldList;
            var values = (object[])Values;
            for (int i = 0; i < names.Length; i++)
            {
                row[fields.IndexOf(names[i])] = values[i];
            }
            rows.Add(row);
            position = rows.Count - 1;
        }

        public void Update()
        {
        }

        internal object GetValue(int field)
        {
            if (EOF) throw new InvalidOperationException("The recordset is at EOF.");
            return rows[position][field];
        }

        internal void SetValue(int field, object value)
        {
            if (EOF) throw new InvalidOperationException("The recordset is at EOF.");
            rows[position][field] = value;
        }
    }

    /// <summary>The fields of a recordset, by ordinal or name (any case).</summary>
    public class RecordsetFields : Fields
    {
        private readonly Recordset recordset;
        private readonly List<RecordsetField> fields = new List<RecordsetField>();

        internal RecordsetFields(Recordset recordset)
        {
            this.recordset = recordset;
        }

        public int Count
        {
            get { return fields.Count; }
        }

        public Field this[object Index]
        {
            get { return fields[IndexOf(Index)]; }
        }

        public void Append(string Name, DataTypeEnum Type)
        {
            fields.Add(new RecordsetField(recordset, fields.Count, Name, Type));
        }

        internal int IndexOf(object index)
        {
            if (index is string name)
            {
                int found = fields.FindIndex(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (found < 0) throw new IndexOutOfRangeException("No field named " + name);
                return found;
            }
            return Convert.ToInt32(index);
        }
    }

    public class RecordsetField : Field
    {
        private readonly Recordset recordset;
        private readonly int ordinal;

        internal RecordsetField(Recordset recordset, int ordinal, string name, DataTypeEnum type)
        {
            this.recordset = recordset;
            this.ordinal = ordinal;
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }
        public DataTypeEnum Type { get; private set; }

        public object Value
        {
            get { return recordset.GetValue(ordinal); }
            set { recordset.SetValue(ordinal, value); }
        }
    }
}

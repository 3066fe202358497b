using System;
using System.Data;

namespace LordeVan.Utilities.Database
{
    public static class DataRowExtensions
    {
        /// <summary>The column's value as T, or null for a database null.</summary>
        public static T? GetFromDB<T>(this DataRow row, string column) where T : struct
        {
            object value = row[column];
            if (value == null || value is DBNull) return null;
            return value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T));
        }
    }
}

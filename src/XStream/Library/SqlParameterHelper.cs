using System.Data;
using System.Data.SqlClient;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// A helper class for creating SqlParameter objects for stored procedures
    /// and lesser patterns.
    /// </summary>
    public class Parameter
    {
        public string parameterName { get; set; }
        public SqlDbType type { get; set; }
        public object value { get; set; }
        public int size { get; set; }

        public Parameter(string name, SqlDbType type, object value, int size)
        {
            this.parameterName = name;
            this.type = type;
            this.value = value;
            this.size = size;
        }
        /// <summary>
        /// Leaves size at 0.
        /// </summary>
        public Parameter(string name, SqlDbType type, object value)
        {
            this.parameterName = name;
            this.type = type;
            this.value = value;
        }
    }
    public static class SqlParameterHelper
    {
        /// <summary>
        /// Creates a SqlParameter with the correct datatype for whatever
        /// it's being assigned to.
        /// </summary>
        /// <param name="param">The named parameter to be passed.</param>
        /// <param name="dbType">The SQLDbType of the value.</param>
        /// <param name="value">The value being passed.</param>
        /// <returns>A SqLParameter.</returns>
        public static SqlParameter createSqlParameter(string param, SqlDbType dbType, object value)
        {
            // A null value means no value is sent for the parameter. Pass DBNull.Value to send SQL
            // NULL.
            SqlParameter sqlParam = new SqlParameter(param, dbType);
            sqlParam.Value = value;
            return sqlParam;
        }

        /// <summary>
        /// Intended for output or return-value parameters. No value is assigned.
        /// </summary>
        public static SqlParameter createSqlParameter(string param, SqlDbType dbType, ParameterDirection direction)
        {
            SqlParameter sqlParam = new SqlParameter(param, dbType);
            sqlParam.Direction = direction;
            return sqlParam;
        }

        public static SqlParameter createSqlParameter(string param, SqlDbType dbType, object value, int size)
        {
            // Size limits variable-length types. For example, 50 on NVarChar sends at most 50
            // characters.
            SqlParameter sqlParam = new SqlParameter(param, dbType, size);
            sqlParam.Value = value;
            return sqlParam;
        }

        public static SqlParameter createSqlParameter(string param, SqlDbType dbType, object value, byte precision, byte scale)
        {
            // The precision is also passed as the size argument, and Precision and Scale are then
            // set explicitly. For example, precision 18 with scale 2 allows 16 digits before the
            // decimal point.
            SqlParameter sqlParam = new SqlParameter(param, dbType, precision);
            sqlParam.Precision = precision;
            sqlParam.Scale = scale;
            sqlParam.Value = value;
            return sqlParam;
        }
    }
}

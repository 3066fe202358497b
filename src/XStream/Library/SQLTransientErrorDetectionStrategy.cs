using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// The SQL errors RetryPolicyFactory retries: those of the SQL database detection strategy.
    /// </summary>
    public class SQLTransientErrorDetectionStrategy : SqlDatabaseTransientErrorDetectionStrategy
    {
    }
}

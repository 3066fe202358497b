/*
 * Runs SQL text and stored procedures against SQL Server and returns the rows as DataSet or
 * DataTable objects, using a connection string chosen per thread through an instance name.
 * LoadInstances builds a shared list of instance names and a name-to-connection-string map from
 * one of three sources: a hosted config file, the SQL Server instance names in the registry, or a
 * single connection string built from registry settings. The Instance setter and the constructors
 * then fix the calling thread's instance and connection string in thread-static fields. Each fetch
 * method that runs a query puts a new retry policy in a thread-static field, runs
 * SqlDataAdapter.Fill under it, and detaches and clears that policy afterwards. Failures are
 * logged and rethrown, unless the calling method's name contains DoWork (or LoadProfiles for the
 * one-argument wrappers), in which case a result is still returned.
 */
namespace LordeVan.XStream.Library
{
	using ADODB;
	using LordeVan.XStream.Library.Tools;
	using Microsoft.Practices.EnterpriseLibrary.TransientFaultHandling;
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Diagnostics;
	using System.Text;
	using System.Threading;
	using Utilities;
	using Utilities.CloudUtils;
	using Utilities.Database;
	using Microsoft.Win32;
	using System.IO;

    /// <summary>
    ///  Provides methods for executing SQL Server stored procedures.
    /// </summary>
    public class CxtbllAccess
    {
		#region public, static, report lag information
		/// <summary>
		/// Returns the static dictionary object itself, not a copy, so any change a caller makes is
		/// seen by every thread and every CxtbllAccess instance.
		/// </summary>
		public static Dictionary<string, DateTime> TimeOffsetsLastRun
		{
			get { return timeOffsetsLastRun; }
		}
		/// <summary>
		/// Like TimeOffsetsLastRun, this hands out the shared static dictionary itself rather than
		/// a copy.
		/// </summary>
		public static Dictionary<string, TimeSpan> TimeOffSets
		{
			get { return timeOffsets; }
		}
		#endregion

		#region properties

		#region lstSQLServerInstances -- no unnecessary attempts to instantiate (would cause infinite loop)
		/// <summary>
		/// The list of all SQL Server instances potentially connectable to this machine.
		/// </summary>
		public static List<string> SQLServerInstances
		{
			get
			{
				// A null or empty list triggers LoadInstances on every read, so while no instance
				// has been found, each access reads the registry again and may attempt database
				// connections; if another thread is already loading, the call waits for it
				// instead.
				if (lstSQLServerInstances == null || lstSQLServerInstances.Count < 1)
				{
					LoadInstances();
				}
				// Returns the shared list object. LoadInstances swaps in a new list rather than
				// editing this one, so a list a caller obtained earlier keeps its old entries.
				return lstSQLServerInstances;
			}
		}

		/// <summary>
		/// Forces a rescan even when instances are already loaded; if another thread is loading at
		/// the time, it waits for that load instead.
		/// </summary>
		public static void ReLoadInstances()
		{
			// Unlike the SQLServerInstances getter, which only loads when the list is null or
			// empty, this always calls LoadInstances.
			LoadInstances();
		}
		#endregion
        #region ConnectionString
        /// <summary>
        /// The connection string for the SqlConnection database backend for the thread.
        /// </summary>
        private static string SyradexConnString
        {
            get
            {
                // Falls back to the shared map only when this thread has no value and Hosted is
                // off. Reading Instance may throw, and a name missing from dConnectionStrings
                // throws KeyNotFoundException. The result is cached in the thread-static field, so
                // later changes to the map are not seen by this thread; with Hosted on and nothing
                // set, the unset value is returned.
                if (string.IsNullOrEmpty(strSyradexConnString) && !Hosted)
                {
                    strSyradexConnString = dConnectionStrings[Instance];
                }
                return strSyradexConnString;
            }
            set
            {
                strSyradexConnString = value;
            }
        }
        /// <summary>
        /// Sets only the calling thread's connection string; other threads and the shared
        /// dConnectionStrings map are not changed.
        /// </summary>
        public static void setConnectionString(string value)
        {
            SyradexConnString = value;
        }
        public static string getConnectionString()
        {
            return SyradexConnString;
        }
        /// <summary>
        /// Reads the shared map, not this thread's value. An unknown instance name gives an empty
        /// string instead of an exception.
        /// </summary>
        public static string getConnectionString(string instance)
        {
            string syradex = string.Empty;
            if (dConnectionStrings.ContainsKey(instance))
            {
                syradex = dConnectionStrings[instance];
            }
            return syradex;
        }

        /// <summary>
        /// Hosted is one static flag shared by all threads. The four-argument constructors write
        /// it, and so does LoadRegistrySettings whenever it finds the settings key.
        /// </summary>
        public static bool getHosted()
        {
            return Hosted;
        }
        #endregion
        #region Instance
        /// <summary>
        /// The SQL Server instance for this thread connection string.
        /// </summary>
        public static string Instance
        {
            get
            {
                // The thread name is only used in the exception text; an unnamed thread reports
                // the AppDomain friendly name instead.
                string threadName;
                if (!string.IsNullOrEmpty(Thread.CurrentThread.Name))
                {
                    threadName = Thread.CurrentThread.Name;
                }
                else
                {
                    threadName = Thread.GetDomain().FriendlyName;
                }

                // With no value for this thread and Hosted off, a single known instance is chosen
                // and cached for the thread together with its connection string. Example: a list
                // of ["A"] gives "A", while ["A","B"] or an empty list throws. With Hosted on, the
                // unset value is returned without a check.
                if (string.IsNullOrEmpty(strInstance) && !Hosted)
                {
                    // Reading SQLServerInstances here can itself run LoadInstances when the shared
                    // list is still null or empty.
                    if (SQLServerInstances.Count == 1)
                    {
                        strInstance = SQLServerInstances[0];
                        SyradexConnString = dConnectionStrings[strInstance]; // set connection string
                        return strInstance;
                    }
                    throw new Exception("Get, instance name not set, thread: " + threadName + ".");
                }
                return strInstance;
            }

            set
            {
                string threadName;
                // As in the getter, the thread name only feeds the log and exception texts.
                if (!string.IsNullOrEmpty(Thread.CurrentThread.Name))
                {
                    threadName = Thread.CurrentThread.Name;
                }
                else
                {
                    threadName = Thread.GetDomain().FriendlyName;
                }

                // A name not in the current list forces a rescan before the setter gives up, so an
                // instance added since the last load can still be set. The Debug line records the
                // list as it was before the rescan.
                if (lstSQLServerInstances == null || lstSQLServerInstances.Count < 1 || !lstSQLServerInstances.Contains(value))
                {
                    string strDetail = (lstSQLServerInstances == null ? "": string.Format(", lstSQLServerInstances.Count:, {0}, lstSQLServerInstances: {1}", lstSQLServerInstances.Count, string.Join(",", lstSQLServerInstances)));
                    Log.Debug(string.Format("Set, instance name: {0}, lstSQLServerInstances is null: {1}{2}, thread: {3}", value, lstSQLServerInstances == null, strDetail, threadName), null);
                    LoadInstances();
                }

                // This read of SQLServerInstances loads again if the rescan left the list empty.
                // It is null only if no load and no Initialize call has ever reached the point
                // where the shared list is assigned.
                if (SQLServerInstances != null)
                {
                    if (SQLServerInstances.Contains(value))
                    {
                        // strInstance is assigned before the map lookup. If the lookup then fails,
                        // this thread keeps the new name with its previous connection string, and
                        // the exception below names the instance.
                        strInstance = value;
                        #region load the connection string globally
                        try
                        {
                            SyradexConnString = dConnectionStrings[strInstance];
                        }
                        catch (Exception)
                        {
                            throw new Exception("Set, connection string instance: " + value + " not found. SQLServerInstances: " + string.Join(",", SQLServerInstances) + ", thread: " + threadName);
                        }
                        #endregion
                    }
                    else
                    {
                        throw new Exception("Set, instance name: " + value + " not found. SQLServerInstances: " + string.Join(",", SQLServerInstances) + ", thread: " + threadName);
                    }
                }
                else
                {
                    throw new Exception("Set, instance name: " + value + " not found. SQLServerInstances is null, thread: " + threadName);
                }
            }
        }
        #endregion
		/// <summary>
		/// Seconds, the unit of SqlCommand.CommandTimeout, applied to every adapter command in the
		/// fetch methods.
		/// </summary>
		public const int DEFAULT_TIMEOUT = 600;

		/// <summary>
		/// Per thread: a value set on one thread changes Timeout only for commands run on that
		/// thread, across every CxtbllAccess object used there.
		/// </summary>
		[ThreadStatic]
		public static int OverrideQueryTimeout;

        private NumberOfTries NumberOfTries = new NumberOfTries();

        public int Timeout
        {
			get
			{
				// Example: an OverrideQueryTimeout of 30 gives 30 seconds, while 0 (the default
				// for each new thread) or a negative value gives DEFAULT_TIMEOUT, 600.
				if (OverrideQueryTimeout > 0)
				{
					return OverrideQueryTimeout;
				}

				return DEFAULT_TIMEOUT;
			}
		}

		private static notLog4Net Log
        {
            get
            {
                return _log;
            }
        }

		/// <summary>
		/// Each thread holds its own policy. Every fetch method replaces it at the start of the
		/// call and sets it back to null in its finally block; GetSyradexIdFromConnection and
		/// ValidConnectionString also replace it while LoadInstances runs.
		/// </summary>
		[ThreadStatic]
        private static RetryPolicy retryPolicySQL;
        private static void retryPolicySQLRetrying(object obj, RetryingEventArgs eventArgs)
        {
            // Raised on each retry. Only when the retry count reaches
            // NumberOfTries.SQLRetryPolicyCount does the handler detach itself and clear this
            // thread's policy field, so the later null checks in the fetch methods skip their own
            // detaching. Example: with a count of 3, the first two retries do nothing here and the
            // third resets the field.
            if (eventArgs.CurrentRetryCount == NumberOfTries.SQLRetryPolicyCount)
            {
                try
                {
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                        retryPolicySQL = null;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("retryPolicySQLRetrying has thrown the following error : "+ex.Message,ex);
                }
                // Logged at error level after the reset, even when the detach above failed and its
                // own error was already logged.
                Log.Error(string.Format("Policy retried {0} times for the Thread {1}, will reset the object", NumberOfTries.SQLRetryPolicyCount, Thread.CurrentThread.Name),null);
            }
        }

		#endregion

		#region public methods

		public CxtbllAccess()
		{
			// Relies on the SQLServerInstances getter, which loads on a null or empty list; this
			// constructor does not choose the thread's Instance.
			if (SQLServerInstances == null || SQLServerInstances.Count < 1)
			{
				LoadInstances();
			}
		}
        /// <summary>
        /// Constructor for the CxtbllAccess class.
        /// </summary>
        /// <param name="strInstance">The instance name.</param>
        public CxtbllAccess(string strInstance) : this()
        {
            // Goes through the Instance setter, so an unknown name causes a rescan and then throws
            // if it is still absent. The parameterless constructor has already loaded the shared
            // list at this point.
            Instance = strInstance;
        }

        /// <summary>
        /// Constructor for the CxtbllAccess class with an explicit connection string.
        /// </summary>
        /// <param name="connectionString">The conection string.</param>
        /// <param name="instance">The instance name.</param>
        public CxtbllAccess(string connectionString, string instance)
        {
            // Registers the instance in the shared tables and binds this thread to it, without
            // reading the registry or testing the connection string.
            Initialize(connectionString, instance, string.Empty, false);
        }

        /// <summary>
        /// Constructor for the CxtbllAccess class with an explicit connection string and SyradexID.
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="instance"></param>
        /// <param name="syradexID"></param>
        public CxtbllAccess(string connectionString, string instance, string syradexID)
        {
            Initialize(connectionString, instance, syradexID, false);
        }

        /// <summary>
        /// Constructor for the CxtbllAccess class with an explicit connection string, SyradexID and hosting mode.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="instance">The instance.</param>
        /// <param name="syradexID">The SyradexID.</param>
        /// <param name="isHosted">If true, isHosted.</param>
        public CxtbllAccess(string connectionString, string instance, string syradexID, bool isHosted)
        {
            // isHosted is written to the static Hosted flag, so it changes the connection string
            // and instance fallbacks for every thread, not only this object.
            Initialize(connectionString, instance, syradexID, isHosted);
        }

        private void Initialize(string connectionString, string instance, string syradexID, bool isHosted)
        {
            // The shared lists are changed under the lock that the instance load holds.
            lock (objLoadInstanceMutex)
            {
                // The tables can still be null when no load has run yet, so they are created here
                // before the new entry is added.
                if (lstSQLServerInstances == null)
                {
                    lstSQLServerInstances = new List<string>();
                }
                if (dConnectionStrings == null)
                {
                    dConnectionStrings = new Dictionary<string, string>();
                }
                if (cxtids == null)
                {
                    cxtids = new Dictionary<string, string>();
                }
                // A name that is already present keeps its existing map entry, because entries are
                // only added, never replaced. A different connection string for a known name
                // therefore reaches only this thread's field below.
                if (!lstSQLServerInstances.Contains(instance))
                {
                    lstSQLServerInstances.Add(instance);
                }
                if (!dConnectionStrings.ContainsKey(instance))
                {
                    dConnectionStrings.Add(instance, connectionString);
                }
                // A non-blank syradexID replaces any earlier id stored for the instance; a null or
                // blank one leaves the existing entry untouched.
                if (!string.IsNullOrWhiteSpace(syradexID))
                {
                    if (cxtids.ContainsKey(instance))
                    {
                        cxtids.Remove(instance);
                    }
                    cxtids.Add(instance, syradexID);
                }
            }
            // These two fields are thread-static, so the instance and connection string apply only
            // to the constructing thread. Hosted, set last and outside the lock, is shared by all
            // threads.
            strInstance = instance;
            strSyradexConnString = connectionString;
            Hosted = isHosted;
        }

        /// <summary>
        /// This function fetches rows from any table.
        /// </summary>
        /// <param name="strParams">The request string.</param>
        /// <returns>Found value</returns>
        [Obsolete("DO NOT USE THIS FOR NEW FUNCTIONALITY. USE FetchSP or FetchNonSP instead. If you need the output in ADODB format, convert using RecordsetFromDataTable static function. ")]
        public Recordset FetchGenericRecordsetSP(string[] strParams)
        {
            Log.Debug("CxtbllAccess FetchGenericRecordsetSP begin.", null);
            // Goes through FetchGenericDataTableSP. That method sees this one as its caller, so
            // its errors are rethrown here instead of being swallowed by the DoWork check.
            Recordset dsReturn = RecordsetFromDataTable(FetchGenericDataTableSP(strParams));
            Log.Debug("CxtbllAccess FetchGenericRecordsetSP complete.", null);
            return dsReturn;
        }

        public static DataTable DataTableFromRecordSet(Recordset rs)
        {
            return DatabaseUtility.DataTableFromRecordSet(rs);
        }

        /// <summary>
        /// This function returns an ADODB.Recordset object that can then be used in Classic ASP.
        /// </summary>
        /// <param name="dtSource">The source DataTable.</param>
        /// <returns>The ADODB Recordset from the data table.</returns>
        public static Recordset RecordsetFromDataTable(DataTable dtSource)
        {
            return DatabaseUtility.RecordsetFromDataTable(dtSource);
        }

        /// <summary>
        /// This function returns a DataSet from SQL using an SQLDataAdapter.
        /// </summary>
        /// <param name="strParams">The string list containing the sql statement.</param>
        /// <returns>DataSet object containing a SQL recordset.</returns>
        public DataSet FetchGenericDataSetSP(string[] strParams)
        {
            DataSet ds = new DataSet();
            // A null or empty strParams returns an empty DataSet without touching the database.
            if (strParams != null && strParams.Length > 0)
            {
                string sql = string.Empty;

                if (strParams.Length > 0)
                {
                    // Only the first two elements are used, joined by a space. Example: {"EXEC
                    // dbo.P", "5"} gives "EXEC dbo.P 5"; any further elements are ignored.
                    if (strParams.Length > 1)
                    {
                        sql = strParams[0] + " " + strParams[1];
                    }
                    else
                    {
                        sql = strParams[0];
                    }
                }
                //Throttling connect and execution attempts
                //Setup retry policy
                retryPolicySQL = RetryPolicyFactory.MakeSQLRetryPolicy();
                // Removing the handler before adding it keeps exactly one subscription on the new
                // policy.
                retryPolicySQL.Retrying -= new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                retryPolicySQL.Retrying += new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                try
                {
                    using (SqlConnection connectSyradex = new SqlConnection())
                    {
                        // Fill opens the closed connection itself and closes it again when done,
                        // so no explicit Open call is made.
                        connectSyradex.ConnectionString = SyradexConnString;
                        using (SqlDataAdapter sqlAdapter = new SqlDataAdapter(sql, connectSyradex))
                        {
							// An adapter built only from select text has just a SelectCommand, so
							// the delete, insert and update checks below find null and skip.
							if (sqlAdapter.SelectCommand != null)
							{
								sqlAdapter.SelectCommand.CommandTimeout = Timeout;
							}

							if (sqlAdapter.DeleteCommand != null)
							{
								sqlAdapter.DeleteCommand.CommandTimeout = Timeout;
							}

							if (sqlAdapter.InsertCommand != null)
							{
								sqlAdapter.InsertCommand.CommandTimeout = Timeout;
							}

							if (sqlAdapter.UpdateCommand != null)
							{
								sqlAdapter.UpdateCommand.CommandTimeout = Timeout;
							}

							//Use retry policy
							retryPolicySQL.ExecuteAction(() =>
                            {
                                // ExecuteAction runs Fill and runs it again on failures the policy
                                // treats as transient, up to the policy's own limit.
                                sqlAdapter.Fill(ds);
                            });
                        }
                    }
                }
                catch (OutOfMemoryException ooe)
                {
                    // Out-of-memory errors are wrapped and rethrown straight away, with no logging
                    // and no DoWork check.
                    throw new Exception(ooe.Message, ooe);
                }
                catch (Exception ex)
                {
                    // Any other error is logged with the SQL text and the DataSet is disposed
                    // before the caller check below.
                    LogSQLError("FetchGenericDataSetSP", sql, ex);
                    ds.Dispose();
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                    }
                    // GetFrame(1) is the method that called this one. If its name contains DoWork,
                    // the error is only logged and the disposed DataSet is returned; otherwise the
                    // error is rethrown as a new Exception carrying the same message and the
                    // original as inner exception.
                    if (new StackTrace().GetFrame(1).GetMethod().Name.Contains("DoWork"))
                    {
                        Log.Error("FetchGenericDataSetSP(string[] strParams) return the following error " + ex.Message + ", will not be transmit back to DoWork", ex);
                    }
                    else
                    {
                        throw new Exception(ex.Message, ex);
                    }
                }
                finally
                {
                    // Runs on every path, so this thread's policy field is always null once the
                    // call ends. Removing a handler that is no longer attached does nothing.
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                        retryPolicySQL = null;
                    }
                }
            }
            return ds;
        }

        /// <summary>
        /// This function returns a dataset from SQL using a SQLDataAdapter.
        /// </summary>
        /// <param name="strParams">String parameters, sql string...</param>
        /// <returns>A data table.</returns>
        public DataTable FetchGenericDataTableSP(string[] strParams)
        {
            DataTable dt = new DataTable();
            // A null or empty strParams returns an empty DataTable without a database call.
            if (strParams != null && strParams.Length > 0)
            {
                string sql = string.Empty;

                if (strParams.Length > 0)
                {
                    if (strParams.Length > 1)
                    {
                        sql = strParams[0] + " " + strParams[1];
                        // From the third element on, each one is appended after " , ". Example:
                        // {"EXEC dbo.P", "1", "2", "3"} gives "EXEC dbo.P 1 , 2 , 3".
                        for (int i = 2; i < strParams.Length; i++)
                        {
                            sql += " , " + strParams[i];
                        }

                    }
                    else
                    {
                        sql = strParams[0];
                    }
                }

                //Throttling connect and execution attempts
                retryPolicySQL = RetryPolicyFactory.MakeSQLRetryPolicy();
                // A new policy replaces this thread's field, with a single handler attached as in
                // FetchGenericDataSetSP.
                retryPolicySQL.Retrying -= new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                retryPolicySQL.Retrying += new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                try
                {
                    using (SqlConnection connectSyradex = new SqlConnection())
                    {
                        connectSyradex.ConnectionString = SyradexConnString;
                        using (SqlDataAdapter sqlAdapter = new SqlDataAdapter(sql, connectSyradex))
                        {
							if (sqlAdapter.SelectCommand != null)
							{
								// Only SelectCommand exists on an adapter built from text, so it
								// alone receives Timeout.
								sqlAdapter.SelectCommand.CommandTimeout = Timeout;
							}

							if (sqlAdapter.DeleteCommand != null)
							{
								sqlAdapter.DeleteCommand.CommandTimeout = Timeout;
							}

							if (sqlAdapter.InsertCommand != null)
							{
								sqlAdapter.InsertCommand.CommandTimeout = Timeout;
							}

							if (sqlAdapter.UpdateCommand != null)
							{
								sqlAdapter.UpdateCommand.CommandTimeout = Timeout;
							}

							//Use retry policy
							retryPolicySQL.ExecuteAction(() =>
                            {
                                sqlAdapter.Fill(dt);
                            });
                        }
                    }
                }
                catch (OutOfMemoryException oome)
                {
                    // Out-of-memory errors bypass logging and the DoWork check.
                    throw new Exception(oome.Message, oome);
                }
                catch (Exception ex)
                {
                    LogSQLError("FetchGenericDataTableSP", sql, ex);
                    dt.Dispose();
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                    }
                    // Same rule as FetchGenericDataSetSP: a caller whose name contains DoWork gets
                    // the disposed DataTable back and the error stays in the log.
                    if (new StackTrace().GetFrame(1).GetMethod().Name.Contains("DoWork"))
                    {
                        Log.Error("FetchGenericDataTableSP(string[] strParams) return the following error " + ex.Message + ", will not be transmit back to DoWork", ex);
                    }
                    else
                    {
                        throw new Exception(ex.Message, ex);
                    }
                }
                finally
                {
                    // Clears this thread's policy field whatever the outcome.
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                        retryPolicySQL = null;
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// This function returns a DataTable given a parameterized query string.
        /// Note: EXEC is not needed in the query string as it will be added, if not present.
        /// EXEC should NOT be included in the query string.
        /// </summary>
        /// <param name="sql">SQL string to execute. EXEC should not be in query.</param>
        /// <param name="parameters">Parameters for the parameterized query.</param>
        /// <returns>A data table.</returns>
        [Obsolete("DO NOT USE THIS FOR NEW FUNCTIONALITY. USE FetchSP or FetchNonSP instead.")]
        public DataTable FetchGenericDataTableParameterized(string sql, List<Parameter> parameters)
        {
            DataTable dt = new DataTable();
            if (!string.IsNullOrEmpty(sql))
            {
                sql = sql.Trim();
                // The check looks for EXEC anywhere in the text, ignoring case. "dbo.GetRows @id"
                // becomes "EXEC dbo.GetRows @id", but "dbo.ExecuteRows @id" is left unchanged
                // because it already contains "Exec".
                if (sql.IndexOf("EXEC", StringComparison.OrdinalIgnoreCase) == -1)
                {
                    sql = "EXEC " + sql;
                }

                //Throttling connect and execution attempts
                retryPolicySQL = RetryPolicyFactory.MakeSQLRetryPolicy();
                retryPolicySQL.Retrying -= new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                retryPolicySQL.Retrying += new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                try
                {
                    using (SqlConnection connectSyradex = new SqlConnection())
                    {
                        connectSyradex.ConnectionString = SyradexConnString;
                        using (SqlCommand sqlCommand = new SqlCommand(sql, connectSyradex))
                        {
                            // A size of 0 adds the parameter without a size, and any other value
                            // is passed as the size. A null list throws inside the try and takes
                            // the error path below.
                            foreach (Parameter item in parameters)
                            {
                                if (item.size == 0)
                                {
                                    sqlCommand.Parameters.Add(item.parameterName, item.type).Value = item.value;
                                }
                                else
                                {
                                    sqlCommand.Parameters.Add(item.parameterName, item.type, item.size).Value = item.value;
                                }
                            }
                            // The adapter uses the prepared command, parameters included, as its
                            // SelectCommand.
                            using (SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCommand))
                            {
								if (sqlAdapter.SelectCommand != null)
								{
									sqlAdapter.SelectCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.DeleteCommand != null)
								{
									sqlAdapter.DeleteCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.InsertCommand != null)
								{
									sqlAdapter.InsertCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.UpdateCommand != null)
								{
									sqlAdapter.UpdateCommand.CommandTimeout = Timeout;
								}

								//Use retry policy
								retryPolicySQL.ExecuteAction(() =>
                                {
                                    sqlAdapter.Fill(dt);
                                });
                            }
                        }
                    }
                }
                catch (OutOfMemoryException oome)
                {
                    throw new Exception(oome.Message, oome);
                }
                catch (Exception ex)
                {
                    // The parameter values are written to the log next to the SQL text, with
                    // VarChar values quoted.
                    LogSQLError("FetchGenericDataTableParameterized Parameter", sql, parameters, ex);
                    dt.Dispose();
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                    }
                    // A caller whose name contains DoWork gets the disposed DataTable; any other
                    // caller gets the error rethrown.
                    if (new StackTrace().GetFrame(1).GetMethod().Name.Contains("DoWork"))
                    {
                        Log.Error("FetchGenericDataTableParameterized(string sql, List<Parameter> parameters) return the following error " + ex.Message + ", will not be transmit back to DoWork", ex);
                    }
                    else
                    {
                        throw new Exception(ex.Message, ex);
                    }
                }
                finally
                {
                    // Leaves this thread's policy field null after every call.
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                        retryPolicySQL = null;
                    }
                }
            }

            return dt;
        }
        /// <summary>
        /// This function returns a dataset without any parameters
        /// </summary>
        /// <param name="sql">The string SQL command.</param>
        /// <returns>A data set result.</returns>
        public DataSet FetchSP(string sql)
        {
            try
            {
                // The inner overload sees this method as its caller, so it rethrows and never
                // swallows the error itself.
                return FetchSP(sql, new List<Parameter>());
            }
            catch (OutOfMemoryException ooe)
            {
                throw new Exception(ooe.Message, ooe);
            }
            catch (Exception ex)
            {
                // The DoWork and LoadProfiles checks are made against this method's own caller.
                // When either matches, the error is only logged and a new empty DataSet is
                // returned.
                if (new StackTrace().GetFrame(1).GetMethod().Name.Contains("DoWork"))
                {
                    Log.Error("FetchSP(string sql) return the following error " + ex.Message + ", will not be transmit back to DoWork", ex);
                }
                else if (new StackTrace().GetFrame(1).GetMethod().Name.Contains("LoadProfiles"))
                {
                    Log.Error("FetchNonSP(string sql) return the following error " + ex.Message + ", will not be transmit back to LoadProfiles", ex);
                }
                else
                {
                    throw new Exception(ex.Message, ex);
                }
            }

            return new DataSet();
        }

        /// <summary>
        /// This function returns a dataset without any parameters
        /// </summary>
        /// <param name="sql">The string SQL command.</param>
        /// <returns>A data set result.</returns>
        public DataSet FetchNonSP(string sql)
        {
            try
            {
                // As with FetchSP(string), the inner overload rethrows because its caller is this
                // wrapper, and the caller checks below decide.
                return FetchNonSP(sql, new List<Parameter>());
            }
            catch (OutOfMemoryException ooe)
            {
                throw new Exception(ooe.Message, ooe);
            }
            catch (Exception ex)
            {
                // A caller whose name contains DoWork or LoadProfiles gets a new empty DataSet and
                // the error stays in the log.
                if (new StackTrace().GetFrame(1).GetMethod().Name.Contains("DoWork"))
                {
                    Log.Error("FetchNonSP(string sql) return the following error " + ex.Message + ", will not be transmit back to DoWork", ex);
                }
                else if (new StackTrace().GetFrame(1).GetMethod().Name.Contains("LoadProfiles"))
                {
                    Log.Error("FetchNonSP(string sql) return the following error " + ex.Message + ", will not be transmit back to LoadProfiles", ex);
                }
                else
                {
                    throw new Exception(ex.Message, ex);
                }
            }

            return new DataSet();
        }

        /// <summary>
        /// This function returns a dataset for generic SQL queries.
        /// </summary>
        /// <param name="sql">The sql stored procedure name.</param>
        /// <param name="parameters">The parameters for the stored procedure.</param>
        /// <returns>A dataset object.</returns>
        public DataSet FetchNonSP(string sql, List<Parameter> parameters)
        {
            DataSet ds = new DataSet();
            // Null or empty sql returns an empty DataSet without a database call; otherwise the
            // trimmed text runs as CommandType.Text, so it may be any batch with named parameters.
            if (!string.IsNullOrEmpty(sql))
            {
                sql = sql.Trim();
                //Throttling connect and execution attempts
                retryPolicySQL = RetryPolicyFactory.MakeSQLRetryPolicy();
                retryPolicySQL.Retrying -= new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                retryPolicySQL.Retrying += new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                try
                {
                    using (SqlConnection connectSyradex = new SqlConnection())
                    {
                        connectSyradex.ConnectionString = SyradexConnString;
                        using (SqlCommand sqlCommand = new SqlCommand(sql, connectSyradex))
                        {
                            // As in FetchGenericDataTableParameterized, a size of 0 means no size
                            // is passed, and a null list throws into the error path.
                            foreach (Parameter item in parameters)
                            {
                                if (item.size == 0)
                                {
                                    sqlCommand.Parameters.Add(item.parameterName, item.type).Value = item.value;
                                }
                                else
                                {
                                    sqlCommand.Parameters.Add(item.parameterName, item.type, item.size).Value = item.value;
                                }
                            }
                            using (SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCommand))
                            {
								// Only SelectCommand exists on this adapter, so it alone receives
								// Timeout.
								if (sqlAdapter.SelectCommand != null)
								{
									sqlAdapter.SelectCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.DeleteCommand != null)
								{
									sqlAdapter.DeleteCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.InsertCommand != null)
								{
									sqlAdapter.InsertCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.UpdateCommand != null)
								{
									sqlAdapter.UpdateCommand.CommandTimeout = Timeout;
								}

								//Use retry policy
								retryPolicySQL.ExecuteAction(() =>
                                {
                                    sqlAdapter.Fill(ds);
                                });
                            }
                        }
                    }
                }
                catch (OutOfMemoryException ooe)
                {
                    throw new Exception(ooe.Message, ooe);
                }
                catch (Exception ex)
                {
                    // The parameter names and values are logged with the SQL text before the
                    // caller check.
                    LogSQLError("FetchNonSP Parameter", sql, parameters, ex);
                    ds.Dispose();
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                    }
                    // A caller whose name contains DoWork gets the disposed DataSet back; any
                    // other caller gets the error rethrown.
                    if (new StackTrace().GetFrame(1).GetMethod().Name.Contains("DoWork"))
                    {
                        Log.Error("FetchNonSP(string sql, List<Parameter> parameters) return the following error " + ex.Message + ", will not be transmit back to DoWork", ex);
                    }
                    else
                    {
                        throw new Exception(ex.Message, ex);
                    }
                }
                finally
                {
                    // Clears this thread's policy field on every path.
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                        retryPolicySQL = null;
                    }
                }
            }

            return ds;
        }

        /// <summary>
        /// This function returns a dataset obeject for a generic SQL query with SqlParameter parameters.
        /// </summary>
        /// <param name="sql">The sql query.</param>
        /// <param name="parameters">The parameters for the query.</param>
        /// <returns>A dataset object.</returns>
        public DataSet FetchNonSP(string sql, List<SqlParameter> parameters)
        {
            DataSet ds = new DataSet();
            if (!string.IsNullOrEmpty(sql))
            {
                // The text runs as CommandType.Text with the caller's own SqlParameter objects.
                sql = sql.Trim();
                //Throttling connect and execution attempts
                retryPolicySQL = RetryPolicyFactory.MakeSQLRetryPolicy();
                retryPolicySQL.Retrying -= new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                retryPolicySQL.Retrying += new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                try
                {
                    using (SqlConnection connectSyradex = new SqlConnection())
                    {
                        connectSyradex.ConnectionString = SyradexConnString;
                        using (SqlCommand sqlCommand = new SqlCommand(sql, connectSyradex))
                        {
                            // The objects are added as they are. A SqlParameter can belong to only
                            // one parameter collection at a time, so the objects passed to one
                            // call cannot be passed again to another call.
                            foreach (SqlParameter item in parameters)
                            {
                                sqlCommand.Parameters.Add(item);
                            }

                            using (SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCommand))
                            {
								if (sqlAdapter.SelectCommand != null)
								{
									sqlAdapter.SelectCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.DeleteCommand != null)
								{
									sqlAdapter.DeleteCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.InsertCommand != null)
								{
									sqlAdapter.InsertCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.UpdateCommand != null)
								{
									sqlAdapter.UpdateCommand.CommandTimeout = Timeout;
								}

								//Use retry policy
								retryPolicySQL.ExecuteAction(() =>
                                {
                                    sqlAdapter.Fill(ds);
                                });
                            }
                        }
                    }
                }
                catch (OutOfMemoryException ooe)
                {
                    throw new Exception(ooe.Message, ooe);
                }
                catch (Exception ex)
                {
                    // The SqlParameter values are logged with the SQL text, VarChar values in
                    // quotes.
                    LogSQLError("FetchNonSP SqlParameter", sql, parameters, ex);
                    ds.Dispose();
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                    }
                    // A caller whose name contains DoWork gets the disposed DataSet back; any
                    // other caller gets the error rethrown.
                    if (new StackTrace().GetFrame(1).GetMethod().Name.Contains("DoWork"))
                    {
                        Log.Error("FetchNonSP(string sql, List<SqlParameter> parameters) return the following error " + ex.Message + ", will not be transmit back to DoWork", ex);
                    }
                    else
                    {
                        throw new Exception(ex.Message, ex);
                    }
                }
                finally
                {
                    // Clears this thread's policy field on every path.
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                        retryPolicySQL = null;
                    }
                }
            }

            return ds;
        }

        /// <summary>
        /// This function returns a dataset obeject for a stored procedure.
        /// </summary>
        /// <param name="sql">The sql stored procedure name.</param>
        /// <param name="parameters">The parameters for the stored procedure.</param>
        /// <returns>A dataset object.</returns>
        public DataSet FetchSP(string sql, List<Parameter> parameters)
        {
            DataSet ds = new DataSet();
            if (!string.IsNullOrEmpty(sql))
            {
                // sql is trimmed and then used as the stored procedure name, not as a statement.
                sql = sql.Trim();
                //Throttling connect and execution attempts
                retryPolicySQL = RetryPolicyFactory.MakeSQLRetryPolicy();
                retryPolicySQL.Retrying -= new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                retryPolicySQL.Retrying += new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                try
                {
                    using (SqlConnection connectSyradex = new SqlConnection())
                    {
                        connectSyradex.ConnectionString = SyradexConnString;
                        using (SqlCommand sqlCommand = new SqlCommand(sql, connectSyradex))
                        {
                            // With CommandType.StoredProcedure, sql must be the procedure name
                            // alone, and every argument has to arrive through the parameter list.
                            sqlCommand.CommandType = CommandType.StoredProcedure;
                            // A size of 0 adds the parameter without a size; any other value is
                            // passed as the size.
                            foreach (Parameter item in parameters)
                            {
                                if (item.size == 0)
                                {
                                    sqlCommand.Parameters.Add(item.parameterName, item.type).Value = item.value;
                                }
                                else
                                {
                                    sqlCommand.Parameters.Add(item.parameterName, item.type, item.size).Value = item.value;
                                }
                            }

                            using (SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCommand))
                            {
								if (sqlAdapter.SelectCommand != null)
								{
									sqlAdapter.SelectCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.DeleteCommand != null)
								{
									sqlAdapter.DeleteCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.InsertCommand != null)
								{
									sqlAdapter.InsertCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.UpdateCommand != null)
								{
									sqlAdapter.UpdateCommand.CommandTimeout = Timeout;
								}

								//Use retry policy
								retryPolicySQL.ExecuteAction(() =>
                                {
                                    sqlAdapter.Fill(ds);
                                });
                            }
                        }
                    }
                }
                catch (OutOfMemoryException ooe)
                {
                    throw new Exception(ooe.Message, ooe);
                }
                catch (Exception ex)
                {
                    // Logged with the procedure name and parameter values before the caller check.
                    LogSQLError("FetchSP Parameter", sql, parameters, ex);
                    ds.Dispose();
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                    }
                    // A caller whose name contains DoWork gets the disposed DataSet back; any
                    // other caller gets the error rethrown.
                    if (new StackTrace().GetFrame(1).GetMethod().Name.Contains("DoWork"))
                    {
                        Log.Error("FetchSP(string sql, List<Parameter> parameters) return the following error " + ex.Message + ", will not be transmit back to DoWork", ex);
                    }
                    else
                    {
                        throw new Exception(ex.Message, ex);
                    }
                }
                finally
                {
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                        retryPolicySQL = null;
                    }
                }
            }

            return ds;
        }

        /// <summary>
        /// This function returns a dataset obeject for a stored procedure.
        /// </summary>
        /// <param name="sql">The sql stored procedure name.</param>
        /// <param name="parameters">The parameters for the stored procedure.</param>
        /// <returns>A dataset object.</returns>
        public DataSet FetchSP(string sql, List<SqlParameter> parameters)
        {
            DataSet ds = new DataSet();
            if (!string.IsNullOrEmpty(sql))
            {
                // sql is trimmed and used as the stored procedure name.
                sql = sql.Trim();
                //Throttling connect and execution attempts
                retryPolicySQL = RetryPolicyFactory.MakeSQLRetryPolicy();
                retryPolicySQL.Retrying -= new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                retryPolicySQL.Retrying += new EventHandler<RetryingEventArgs>(retryPolicySQLRetrying);
                try
                {
                    using (SqlConnection connectSyradex = new SqlConnection())
                    {
                        connectSyradex.ConnectionString = SyradexConnString;
                        using (SqlCommand sqlCommand = new SqlCommand(sql, connectSyradex))
                        {
                            // Runs as a stored procedure call, binding the caller's SqlParameter
                            // objects directly.
                            sqlCommand.CommandType = CommandType.StoredProcedure;
                            foreach (SqlParameter item in parameters)
                            {
                                // Each object joins this command's collection, so the same objects
                                // cannot be reused in a later call.
                                sqlCommand.Parameters.Add(item);
                            }

                            using (SqlDataAdapter sqlAdapter = new SqlDataAdapter(sqlCommand))
                            {
								if (sqlAdapter.SelectCommand != null)
								{
									sqlAdapter.SelectCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.DeleteCommand != null)
								{
									sqlAdapter.DeleteCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.InsertCommand != null)
								{
									sqlAdapter.InsertCommand.CommandTimeout = Timeout;
								}

								if (sqlAdapter.UpdateCommand != null)
								{
									sqlAdapter.UpdateCommand.CommandTimeout = Timeout;
								}

								//Use retry policy
								retryPolicySQL.ExecuteAction(() =>
                                {
                                    sqlAdapter.Fill(ds);
                                });
                            }
                        }
                    }
                }
                catch (OutOfMemoryException ooe)
                {
                    throw new Exception(ooe.Message, ooe);
                }
                catch (Exception ex)
                {
                    LogSQLError("FetchSP SqlParameter", sql, parameters, ex);
                    ds.Dispose();
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                    }
                    // A caller whose name contains DoWork gets the disposed DataSet back; any
                    // other caller gets the error rethrown.
                    if (new StackTrace().GetFrame(1).GetMethod().Name.Contains("DoWork"))
                    {
                        Log.Error("FetchSP(string sql, List<SqlParameter> parameters) return the following error " + ex.Message + ", will not be transmit back to DoWork", ex);
                    }
                    else
                    {
                        throw new Exception(ex.Message, ex);
                    }
                }
                finally
                {
                    // Clears this thread's policy field on every path.
                    if (retryPolicySQL != null)
                    {
                        retryPolicySQL.Retrying -= retryPolicySQLRetrying;
                        retryPolicySQL = null;
                    }
                }
            }

            return ds;
        }

        #region Log Error utilities
        private void LogSQLError(string method, string sql, Exception e)
        {
            // The method label and the SQL text are written on separate lines of one error entry,
            // together with the exception.
            Log.Error("Method: " + method + Environment.NewLine + "SQL: " + sql, e);
        }

        private void LogSQLError(string method, string sql, List<Parameter> parameters, Exception e)
        {
            List<string> lParameters = new List<string>();
            // A null list logs the SQL text with no parameter part.
            if (parameters != null)
            {
                foreach (Parameter p in parameters)
                {
                    // Only VarChar values are quoted. Example: parameters (@id, Int, 5) and
                    // (@name, VarChar, "abc") give "@id=5, @name='abc'" after the SQL text. Other
                    // string types, such as NVarChar, appear without quotes.
                    if (p.type == SqlDbType.VarChar)
                    {
                        lParameters.Add(string.Format("{0}='{1}'", p.parameterName, p.value));
                    }
                    else
                    {
                        lParameters.Add(string.Format("{0}={1}", p.parameterName, p.value));
                    }
                }
            }

            Log.Error("Method: " + method + Environment.NewLine + "SQL: " + sql + " " + string.Join(", ", lParameters.ToArray()), e);
        }

        private void LogSQLError(string method, string sql, List<SqlParameter> parameters, Exception e)
        {
            List<string> lParameters = new List<string>();
            if (parameters != null)
            {
                foreach (SqlParameter p in parameters)
                {
                    // Same quoting rule as the Parameter overload, read from SqlDbType,
                    // ParameterName and Value.
                    if (p.SqlDbType == SqlDbType.VarChar)
                    {
                        lParameters.Add(string.Format("{0}='{1}'", p.ParameterName, p.Value));
                    }
                    else
                    {
                        lParameters.Add(string.Format("{0}={1}", p.ParameterName, p.Value));
                    }
                }
            }

            Log.Error("Method: " + method + Environment.NewLine + "SQL: " + sql + " " + string.Join(", ", lParameters.ToArray()), e);
        }
        #endregion

        private static string ToReadableString(IDbCommand command)
        {
            StringBuilder sb = new StringBuilder();
            try
            {

                // The first line names the text as a stored procedure or a SQL command, depending
                // on CommandType.
                if (command.CommandType == CommandType.StoredProcedure)
                {
                    sb.AppendLine("Stored procedure: " + command.CommandText);
                }
                else
                {
                    sb.AppendLine("Sql command: " + command.CommandText);
                }
                if (command.Parameters.Count > 0)
                {
                    sb.AppendLine("With the following parameters.");
                }
                foreach (IDataParameter param in command.Parameters)
                {
                    // One indented line per parameter. A null value is written as NULL, while
                    // DBNull.Value prints as an empty string through ToString.
                    sb.AppendFormat("     Parameter {0}: {1}", param.ParameterName, param.Value == null ? "NULL" : param.Value.ToString()).AppendLine();
                }
            }
            catch (Exception e)
            {
                // An error while reading the command is logged, and the text built up to that
                // point is still returned.
                Log.Error(e, null);
            }
            return sb.ToString();
        }
		#endregion

		#region Static Private Methods

		private static void LoadInstances()
		{
			// Only one thread rebuilds the lists at a time; any other caller waits for that load
			// to end and returns without loading, so it reads the lists that load made.
			if (!Monitor.TryEnter(objLoadInstanceMutex, 0))
			{
				lock (objLoadInstanceMutex) { }
				return;
			}

			// The thread name only appears in log messages.
			string threadName;
			if (!string.IsNullOrEmpty(Thread.CurrentThread.Name))
			{
				threadName = Thread.CurrentThread.Name;
			}
			else
			{
				threadName = Thread.GetDomain().FriendlyName;
			}

			try
			{
				// New entries go into local collections first. The shared ones are replaced only
				// at SkipFindInstances, so an exception before that point leaves the previous list
				// and map in place.
				List<string> cLstSQLServerInstances = new List<string>();
				Dictionary<string, string> cDConnectionStrings = new Dictionary<string, string>();
				Dictionary<string, string> cDCxtids = new Dictionary<string, string>();

				Log.Info("LoadInstances, thread: " + threadName, null);
				// LoadRegistrySettings can change Hosted, so the branches below follow the
				// registry value rather than one a constructor set, whenever the settings key
				// exists.
				LoadRegistrySettings();

				string strAzureFile = @"C:\ProgramData\Alrora\Configuration\Azure.config";
				// The hosted config file is used only when it exists and is not empty. An entry is
				// kept only if its serviceBus equals this machine name and its serviceBusDirectory
				// equals the current directory, both compared in upper case, and if its connection
				// string passes ValidConnectionString.
				if (Hosted && File.Exists(strAzureFile) && new FileInfo(strAzureFile).Length > 0)
				{
					Log.Info("Hosted, using Azure Config: " + strAzureFile + ", thread: " + threadName + ".", null);
					using (AzureUtilities au = new AzureUtilities())
					{
						au.LoadConfig(strAzureFile);
						if (au.config.instanceInfo.Count == 0)
						{
							// A config with no instances throws to the outer catch, so the shared
							// tables keep their previous contents.
							throw new Exception("Failed to load Azure config at: " + strAzureFile);
						}

						foreach (KeyValuePair<string, AzureInstanceConfig> aii in au.config.instanceInfo)
						{
							try
							{
								AzureInstanceConfig info = aii.Value;
								if (string.IsNullOrEmpty(info.dotNetDbConnectionString))
								{
									throw new Exception("Missing 'dotNetDbConnectionString' in Azure config at: " + strAzureFile);
								}

								if (
									Environment.MachineName.ToUpper().Equals(info.serviceBus.ToUpper()) &&
									Directory.GetCurrentDirectory().ToUpper().Equals(info.serviceBusDirectory.ToUpper()) &&
									ValidConnectionString(info.dotNetDbConnectionString)
								)
								{
									cDConnectionStrings.Add(info.instanceId, info.dotNetDbConnectionString);
									cLstSQLServerInstances.Add(info.instanceId);
								}
							}
							catch (Exception e)
							{
								// A failing entry, such as one with a missing connection string or
								// a duplicate instanceId, is logged and skipped, and the loop goes
								// on with the next one.
								Log.Error("Issue instantiating Azure instance: " + aii.Key + ".", e);
							}
						}

						// The jump leaves the using block, which disposes the utilities object,
						// and goes on to replace the shared tables.
						goto SkipFindInstances;
					}
				}

				if (Hosted)
				{
					// Hosted without a usable config file: each value name under the SQL Server
					// instance-names key is taken as an instance. The 32-bit registry view is
					// tried first, then the 64-bit one.
					Log.Info("Hosted, identifying SQL instances, thread: " + threadName + ".", null);
					string instanceNameKey = "SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL";
					using (
						RegistryKey rsInstanceNames =
							Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
								Microsoft.Win32.RegistryView.Registry32).OpenSubKey(instanceNameKey) ??
							Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
								Microsoft.Win32.RegistryView.Registry64).OpenSubKey(instanceNameKey)
					)
					{
						try
						{
							foreach (string value in rsInstanceNames.GetValueNames())
							{
								Log.Info("Instance Found: " + value + ", thread: " + threadName, null);

								// Only instances whose built connection string passes
								// ValidConnectionString are kept; the others are just logged as
								// found.
								string cnctValue = GetConnectionString(value);
								if (!string.IsNullOrEmpty(cnctValue))
								{
									cDConnectionStrings.Add(value, cnctValue);
									cLstSQLServerInstances.Add(value);
								}
							}
						}
						catch (NullReferenceException)
						{
							// If neither view has the key, the using variable is null and
							// GetValueNames throws NullReferenceException, which is reported here
							// as no instances installed.
							Log.Info("No SQL Server instances installed, thread: " + threadName + ".", null);
						}
					}

					goto SkipFindInstances;
				}

				// Not hosted: one connection string comes from the registry settings, and the
				// instance name is the CXTID read from that database.
				string strConn = GetConnectionString();
				if (!string.IsNullOrEmpty(strConn))
				{
					string strCXTID = GetSyradexIdFromConnection(strConn);

					// If the id read gives nothing, for instance after a caught SqlException, the
					// Server setting becomes the instance name. Example: Server "HOST" is stored
					// as instance "HOST".
					if (string.IsNullOrWhiteSpace(strCXTID))
					{
						strCXTID = Server;
					}

					cDConnectionStrings.Add(strCXTID, strConn);
					cLstSQLServerInstances.Add(strCXTID);
				}

			// New collection objects replace the shared ones rather than being edited in place, so
			// readers holding the old objects see them unchanged.
			SkipFindInstances:

				lstSQLServerInstances = new List<string>(cLstSQLServerInstances);
				dConnectionStrings = new Dictionary<string, string>(cDConnectionStrings);

				try
				{
					// Ids are rebuilt for each instance through Tool.getCXTIDLoggly. On success
					// the new map replaces cxtids, dropping ids that Initialize added; if any call
					// throws, the empty catch keeps the old map.
					foreach (string item in lstSQLServerInstances)
					{
						cDCxtids.Add(item, Tool.getCXTIDLoggly(null, item));
					}
					cxtids = new Dictionary<string, string>(cDCxtids);
				}
				catch
				{ }
			}
			catch (Exception e)
			{
				// Any failure outside the per-entry catches ends the load here, leaving the
				// previous shared tables in place.
				Log.Error("LoadInstances error, thread: " + threadName, e);
			}
			finally
			{
				Log.Info(
					"LoadInstances exiting, thread: " + threadName +
					", lstSQLServerInstances: " + Log.GetXML(lstSQLServerInstances) + ".",
					null
				);
				// Releases the lock taken by TryEnter at the top; callers waiting in the lock
				// block return only after this.
				Monitor.Exit(objLoadInstanceMutex);
			}
		}

		private static string GetSyradexIdFromConnection(string strConn)
		{
			string sRet = string.Empty;

			// Replaces this thread's policy field. At the end the handler is detached, but the
			// field is left holding this policy.
			retryPolicySQL = RetryPolicyFactory.MakeSQLRetryPolicy();
			retryPolicySQL.Retrying -= retryPolicySQLRetrying;
			retryPolicySQL.Retrying += retryPolicySQLRetrying;
			retryPolicySQL.ExecuteAction(() =>
				{
					using (SqlConnection conn = new SqlConnection())
					{
						try
						{
							conn.ConnectionString = strConn;
							conn.Open();
							// ExecuteScalar returns the first column of the first row, so when
							// tblProfile holds several rows, only one CXTID is read, in no set
							// order.
							using (SqlCommand command = new SqlCommand("SELECT CXTID FROM tblProfile WITH (NOLOCK)", conn))
							{
								// With no rows, ExecuteScalar gives null and ToString throws a
								// NullReferenceException. That is not a SqlException, so it leaves
								// this method and ends in the outer catch of LoadInstances.
								sRet = command.ExecuteScalar().ToString();
							}
						}
						catch (SqlException e)
						{
							// A SqlException is caught inside the action, so sRet stays empty.
							// Only the first such error in the process is logged, because
							// ConnectionErrorLogged stays true once set.
							if (!ConnectionErrorLogged)
							{
								Log.Error("GetSyradexIdFromConnection, error: " + e.Message, e);
								ConnectionErrorLogged = true;
							}
						}
						finally
						{
							conn.Close();
						}
					}
				});
			if (retryPolicySQL != null)
			{
				retryPolicySQL.Retrying -= retryPolicySQLRetrying;
			}

			// An empty result makes LoadInstances use the Server setting as the instance name.
			return sRet;
		}

		private static bool ValidConnectionString(string strConn)
		{
			// Starts true. Either a failed open or a failed dbversion query sets it false.
			// Example: a server that accepts the login but whose database has no tblprofile table
			// gives false.
			bool bRc = true;

			retryPolicySQL = RetryPolicyFactory.MakeSQLRetryPolicy();
			retryPolicySQL.Retrying -= retryPolicySQLRetrying;
			retryPolicySQL.Retrying += retryPolicySQLRetrying;
			retryPolicySQL.ExecuteAction(() =>
				{
					using (SqlConnection conn = new SqlConnection())
					{
						try
						{
							//check if we can connect or report error upon exiting
							conn.ConnectionString = strConn;
							conn.Open();
						}
						catch (SqlException e)
						{
							if (!ConnectionErrorLogged)
							{
								// Shares ConnectionErrorLogged with GetSyradexIdFromConnection, so
								// only the first connection failure from either method is ever
								// logged; later ones still return false.
								Log.Error(e.Message ?? "", e);
								ConnectionErrorLogged = true;
							}
							bRc = false;
						}

						// The version query runs only after a successful open, so the first
						// connection test holds for the check as well.
						if (bRc)
						{
							Log.Info("Connected successfully.", null);
							try
							{
								using (SqlCommand command = new SqlCommand("SELECT dbversion FROM tblprofile", conn))
								{
									string dbVersion = command.ExecuteScalar().ToString();
									Log.Info(string.Format("Database syradexData found with version {0}.", dbVersion), null);
								}
							}
							catch (Exception e)
							{
								// An empty tblprofile gives no dbversion and counts as damaged too.
								Log.Error("The SYRADEX database is damaged.", e);
								bRc = false;
							}
							finally
							{
								conn.Close();
								Log.Info("Connection closed.", null);
							}
						}
					}
				});

			// The handler is detached, but this thread's policy field keeps this policy until the
			// next call replaces it.
			if (retryPolicySQL != null)
			{
				retryPolicySQL.Retrying -= retryPolicySQLRetrying;
			}

			return bRc;
		}

		private static void LoadRegistrySettings()
		{
			string threadName;
			if (!string.IsNullOrEmpty(Thread.CurrentThread.Name))
			{
				threadName = Thread.CurrentThread.Name;
			}
			else
			{
				threadName = Thread.GetDomain().FriendlyName;
			}
			// The thread name only appears in log messages.
			Log.Info("LoadRegistrySettings, thread: " + threadName, null);

			RegistryKey settingsKey = null;

			string strKey = @"SOFTWARE\Alrora Technology";
			Log.Info("Checking " + strKey + ", thread: " + threadName, null);
			// The native key is tried first. The Wow6432Node path is opened directly only when the
			// native key does not exist at all.
			settingsKey = Registry.LocalMachine.OpenSubKey(strKey) ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Alrora Technology");

			try
			{
				// When neither key exists, nothing is read, so Provider, Server, Catalog, User,
				// Password and Hosted keep their earlier values.
				if (settingsKey != null)
				{
					try
					{
						// A missing native key or Provider value under it means the settings were
						// written under the 32-bit redirected key, so that key is opened instead.
						if ((string)settingsKey.GetValue("Provider", "Does Not Exist") == "Does Not Exist")
						{
							strKey = @"SOFTWARE\Wow6432Node\Alrora Technology";
							// The first handle is disposed here; the finally block disposes the second.
							settingsKey.Dispose();
							settingsKey = Registry.LocalMachine.OpenSubKey(strKey);
							Log.Info("SYRADEX keys not found, checking " + strKey + ", thread: " + threadName, null);
						}

						// Values are cast to string. A value stored with another registry type
						// throws at its cast and is logged below; fields read before it keep their
						// new values and the later ones stay as they were.
						Provider = ((string) settingsKey.GetValue("Provider") ?? "").Trim();
						Server = ((string) settingsKey.GetValue("Server") ?? "").Trim();
						Catalog = ((string) settingsKey.GetValue("InitCatalog") ?? "").Trim();
						string strHosted = ((string) settingsKey.GetValue("SYRADEXHosted") ?? "").Trim();

						Log.Info("Provider: " + Provider + ", thread: " + threadName, null);
						Log.Info("Server: " + Server + ", thread: " + threadName, null);
						Log.Info("Catalog: " + Catalog + ", thread: " + threadName, null);
						Log.Info("SYRADEXHosted: " + strHosted + ", thread: " + threadName, null);

						// Example: "1" or "True" sets Hosted, while "0", "-2", "False" or "yes"
						// clears it, as does an empty or missing value.
						if (string.IsNullOrEmpty(strHosted))
						{
							Hosted = false;
						}
						else
						{
							bool bHosted;
							int iHosted;
							// SYRADEXHosted accepts a number or true/false; any positive number
							// sets Hosted, and zero or a negative number clears it.
							if (Int32.TryParse(strHosted, out iHosted))
							{
								Hosted = iHosted > 0;
							}
							else if (Boolean.TryParse(strHosted, out bHosted))
							{
								Hosted = bHosted;
							}
							else
							{
								Hosted = false;
							}
						}

						// User and PW decide the login in GetConnectionString: an empty User means
						// integrated security and the password is not used.
						User = ((string) settingsKey.GetValue("User") ?? "").Trim();
						Password = ((string) settingsKey.GetValue("PW") ?? "").Trim();
					}
					catch (Exception e)
					{
						Log.Error("Error loading registry settings, thread: " + threadName + ".", e);
					}
				}
			}
			finally
			{
				// Runs even when no key was found; settingsKey is then null, and only the exit log
				// runs.
				settingsKey?.Dispose();
				Log.Info("LoadRegistrySettings exiting, thread: " + threadName, null);
			}
		}

		private static string GetConnectionString()
		{
			// With no instance name, the data source is the bare Server value.
			return GetConnectionString(null);
		}

		private static string GetConnectionString(string strInstance)
		{
			string strConn = null;

			// An empty or null name is logged as an empty string.
			Log.Info("GetConnectionString, strInstance: " + strInstance, null);

			// necessary variables
			if (!string.IsNullOrEmpty(Provider) && !string.IsNullOrEmpty(Server) && !string.IsNullOrEmpty(Catalog))
			{
				// Provider must be set for a string to be built, even though it does not appear in
				// the connection string itself.
				string strDataSource = null;

				// MSSQLSERVER is SQL Server's default instance name and is addressed by the server
				// name alone. Example: Server "HOST" with instance "INST1" gives data source
				// "HOST\INST1", while "MSSQLSERVER" gives "HOST".
				if (string.IsNullOrEmpty(strInstance) || strInstance == "MSSQLSERVER")
				{
					strDataSource = Server;
				}
				else
				{
					strDataSource = Server + "\\" + strInstance;
				}

				// Example: data source HOST, Catalog "Db" and an empty User give "Data
				// Source=HOST;Initial Catalog=Db;Integrated Security=SSPI". A non-empty User gives
				// ";User Id=...;Password=..." instead of the last part.
				strConn = string.Format(
					"Data Source={0};Initial Catalog={1}{2}",
					strDataSource,
					Catalog,
					(string.IsNullOrEmpty(User) ? ";Integrated Security=SSPI" : ";User Id=" + User + ";Password=" + Password)
				);
			}

			// The built string is tested by connecting; a null string, when settings are
			// incomplete, is not tested and yields null.
			if (strConn != null && !ValidConnectionString(strConn))
			{
				// A built string that fails the connection test or the dbversion query is dropped.
				// LoadInstances then skips that instance, or registers nothing when no instance
				// name was given.
				strConn = null;
			}

			return strConn;
		}
		#endregion

		#region loct object
		/// <summary>
		/// Process-wide and set once: after the first logged connection error, later SqlExceptions
		/// in GetSyradexIdFromConnection and ValidConnectionString are no longer logged.
		/// </summary>
		private static bool ConnectionErrorLogged = false;
		/// <summary>
		/// Guards LoadInstances, through TryEnter and Exit, and the table edits in Initialize, so
		/// those edits wait for a running load.
		/// </summary>
		private static object objLoadInstanceMutex = new object();
        /// <summary>
        /// Each thread starts with null, so a new thread must set Instance or a connection string,
        /// or rely on the fallbacks in the SyradexConnString and Instance getters.
        /// </summary>
        [ThreadStatic]
        private static string strSyradexConnString = null;
        /// <summary>
        /// Per-thread instance name, set by the Instance setter, by Initialize, or by the
        /// single-instance default in the getter.
        /// </summary>
        [ThreadStatic]
        private static string strInstance = null;
        /// <summary>
        /// Shared by all threads. LoadInstances replaces it as a whole, and Initialize adds to it
        /// under objLoadInstanceMutex.
        /// </summary>
        private static Dictionary<string, string> dConnectionStrings = new Dictionary<string, string>();
        /// <summary>
        /// Starts null, so the first read of SQLServerInstances, or the first parameterless
        /// constructor, triggers a load.
        /// </summary>
        private static List<string> lstSQLServerInstances = null;
        private static readonly notLog4Net _log = new notLog4Net(typeof(CxtbllAccess));
        /// <summary>
        /// Public and shared. It maps an instance name to its id and is filled by LoadInstances and
        /// by Initialize when a syradexID is passed.
        /// </summary>
        public static Dictionary<string, string> cxtids = new Dictionary<string, string>();
        /// <summary>
        /// Shared across threads and exposed through TimeOffsetsLastRun.
        /// </summary>
        private static Dictionary<string, DateTime> timeOffsetsLastRun = new Dictionary<string, DateTime>();
        private static Dictionary<string, TimeSpan> timeOffsets = new Dictionary<string, TimeSpan>();
        #endregion

		//Private fields status variables
		static private string Provider = null;
        /// <summary>
        /// Registry settings filled by LoadRegistrySettings and read by GetConnectionString. A load
        /// that finds no settings key keeps the previous values.
        /// </summary>
        static private string Server = null;
        static private string Catalog = null;
        static private string User = null;
        static private string Password = null;
        /// <summary>
        /// One process-wide flag. Constructors with isHosted set it, and each LoadInstances run can
        /// overwrite it from the registry before picking its source of instances.
        /// </summary>
        static public bool Hosted = false;
	}
}

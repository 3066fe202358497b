/*
 * Wraps batch objects in Recurrence-derived hosts so a scheduler can run them and then record
 * schedule outcomes through the inherited Recurrence methods. Each host constructor loads the
 * configuration XML into the batch's configuration and only then calls UpdateSettings, so settings
 * are in place before any Process or ExportAll call. BatchHost forwards one data row at a time to
 * an IBatch. BatchContactHost runs a whole IBatchContact export and can also change the query
 * timeout held on CxtbllAccess.
 */
using System.Data;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
    public class BatchExport
    {
    }

    class BatchHost : Recurrence 
    {
        private IBatch _batch;

        public int ExportType { get; private set; }
        public BatchHost(IBatch batch, int type, string configXml)
        {
            _batch = batch;
            ExportType = type;
            // Settings are loaded before UpdateSettings so the batch reads the new values; any
            // exception from loading escapes the constructor and no host is created.
            batch.Configuration.LoadSettings(configXml);
            batch.UpdateSettings();
        }

        public void Process(DataRow row)
        {
            _batch.Process(row);
        }

    }

    public class BatchContactHost : Recurrence
    {
        private IBatchContact batch;
        private int intExportType;
        public int ExportType
        {
            get { return intExportType; }
        }
        public BatchContactHost(IBatchContact objBatchContact, int intType, string strConfigXml)
        {
            this.batch = objBatchContact;
            this.intExportType = intType;
            batch.Configuration.LoadSettings(strConfigXml);
            // Pull query timeout setting for admin service level override. 
            if (batch.Configuration.Settings.ContainsKey("SqlQueryTimeout"))
            {
                int queryTimeout;
                // A present but unparsable SqlQueryTimeout falls back to the default; an absent key
                // leaves the current override unchanged.
                if (!int.TryParse(batch.Configuration.Settings["SqlQueryTimeout"], out queryTimeout))
                {
                    queryTimeout = CxtbllAccess.DEFAULT_TIMEOUT;
                }
                CxtbllAccess.OverrideQueryTimeout = queryTimeout;
            }
            batch.UpdateSettings();
        }

        public string ExportAll(DataRow row)
        {
            return batch.ExportAll();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using LordeVan.XStream.Library.Internal.ReOpt;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LordeVan.XStream.Library.Internal
{
    /// <summary>
    /// Hands the instance's pending table changes (spXS_GetPendingPostProcess) to the handlers that
    /// follow them: QuickBooks Online, assisted dispatch, the re-optimisation of stops and on-demand
    /// orders, and re-rating (tblRecurringRerate). Up to maxParallelism changes at once; each is
    /// marked done.
    /// </summary>
    public class PostProcess
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(PostProcess));
        private readonly string profileSettings;

        /// <summary>The tables QuickBooksOnline follows.</summary>
        private static readonly string[] QuickBooksTables = { "tblCustomer", "tblOrder", "tblOrderItems", "tblOrderRouteStops", "tblProfile", "tblWorker" };

        /// <summary>
        /// What changed a table row. INSERT, UPDATE and DELETE are the triggers' names; TableUpdate
        /// is an update whose columns the handler compares itself.
        /// </summary>
        public enum TriggerType
        {
            INSERT,
            UPDATE,
            DELETE,
            TableUpdate
        }

        public PostProcess(string profileSettings)
        {
            this.profileSettings = profileSettings;
        }

        public void Process(int maxParallelism)
        {
            string instance = CxtbllAccess.Instance;
            List<DataRow> changes = new CxtbllAccess().FetchSP("spXS_GetPendingPostProcess").Tables[0].Rows.Cast<DataRow>().ToList();
            changes.ForEachAsync(Math.Max(1, maxParallelism), change => Task.Run(() =>
            {
                // The instance is per thread, so each worker sets it.
                CxtbllAccess.Instance = instance;
                try
                {
                    Handle(change);
                }
                catch (Exception ex)
                {
                    _log.Error("Post-processing of change " + change["PKID"] + " failed.", ex);
                }
                new CxtbllAccess().FetchSP("spXS_MarkPostProcessed", new List<Parameter> { new Parameter("@PKID", SqlDbType.Int, (int)change["PKID"]) });
            })).Wait();
        }

        private void Handle(DataRow change)
        {
            string table = change["TableName"].ToString();
            var trigger = (TriggerType)Enum.Parse(typeof(TriggerType), change["TriggerType"].ToString(), true);
            string key = change["TablePKID"].ToString();
            Dictionary<string, string> inserted = Columns(change["Inserted"]);
            Dictionary<string, string> deleted = Columns(change["Deleted"]);

            if (QuickBooksTables.Contains(table)) QuickBooksOnline.QuickBooksOnlineProcess(table, trigger, inserted, deleted, key, profileSettings);
            AssistedDispatch.AssistedDispatchProcess(table, trigger, inserted, deleted, key);
            switch (table)
            {
                case "tblOrderRouteStops":
                    RouteReOpt.HandleRouteStop(trigger == TriggerType.UPDATE ? TriggerType.TableUpdate : trigger, key, deleted, inserted);
                    break;
                case "tblOrderStatus":
                    OnDemandReOpt.HandleOrderStatusUpdate(key, deleted, inserted);
                    break;
                case "tblOrder":
                    if (trigger == TriggerType.UPDATE) OnDemandReOpt.HandleOnDemandUpdate(key, deleted, inserted);
                    break;
                case "tblRecurringRerate":
                    if (trigger != TriggerType.DELETE) new Rate().OrderRate(inserted["OrderID"], JsonConvert.SerializeObject(inserted), "OrderRate", "ReccuringRate");
                    break;
            }
        }

        /// <summary>The row's column values by name; a NULL column is left out.</summary>
        private static Dictionary<string, string> Columns(object json)
        {
            var columns = new Dictionary<string, string>();
            if (json is DBNull || string.IsNullOrWhiteSpace(json.ToString())) return columns;
            foreach (JProperty column in JObject.Parse(json.ToString()).Properties())
            {
                if (column.Value.Type != JTokenType.Null) columns[column.Name] = column.Value.ToString();
            }
            return columns;
        }
    }

    /// <summary>
    /// Works off the queued re-optimisation requests, maxParallelism at once: each goes to the route
    /// optimiser (spRO_ReOptimize), which sequences the routes the request names and marks it done.
    /// </summary>
    public class ReoptimizationProcessor
    {
        private static readonly notLog4Net _log = new notLog4Net(typeof(ReoptimizationProcessor));
        private readonly int maxParallelism;

        public ReoptimizationProcessor(int maxParallelism, string profileSettings)
        {
            this.maxParallelism = maxParallelism;
        }

        public void Process()
        {
            string instance = CxtbllAccess.Instance;
            List<DataRow> requests = new CxtbllAccess().FetchSP("spRO_GetPendingReOptimizationRequests").Tables[0].Rows.Cast<DataRow>().ToList();
            requests.ForEachAsync(Math.Max(1, maxParallelism), request => Task.Run(() =>
            {
                CxtbllAccess.Instance = instance;
                try
                {
                    new CxtbllAccess().FetchSP("spRO_ReOptimize", new List<Parameter> { new Parameter("@RequestID", SqlDbType.Int, (int)request["RequestID"]) });
                }
                catch (Exception ex)
                {
                    _log.Error("Re-optimisation request " + request["RequestID"] + " failed.", ex);
                }
            })).Wait();
        }
    }

    /// <summary>The instance profile as spXS_GetProfile returns it.</summary>
    public class ProfileSettings
    {
        public bool IsQboEnabled { get; set; }
    }
}

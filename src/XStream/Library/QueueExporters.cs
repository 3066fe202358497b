using System;
using System.Data;
using LordeVan.XStream.Interfaces;

namespace LordeVan.XStream.Library
{
    // The built-in queue exporters that Exporter runs by ActionType; their jobs come with issue #7.

    public class EDI : HostContact
    {
        public string CustomReportID { get; set; }
        public string CustomReportSP { get; set; }
        public string CustomReportFileNameFormat { get; set; }
        public string ParameterField { get; set; }
        public string StoredProcedure { get; set; }
        public string EdiFileNameFormat { get; set; }

        public override void UpdateSettings()
        {
            throw new NotImplementedException("EDI comes with issue #7.");
        }

        public byte[] GeneratePDFReport(string parameterValue)
        {
            throw new NotImplementedException("EDI comes with issue #7.");
        }

        public byte[] GeneratePDFReport(ADODB.Recordset recordset)
        {
            throw new NotImplementedException("EDI comes with issue #7.");
        }

        public string EventUpdate(DataTable data, DateTime eventTime, string fileName)
        {
            throw new NotImplementedException("EDI comes with issue #7.");
        }

        public string EventUpdate(DataTable data, DateTime eventTime, string fileName, string reportParameter, byte[] reportPDF, string reportFileName)
        {
            throw new NotImplementedException("EDI comes with issue #7.");
        }
    }

    public class RRDonnelly : HostContact
    {
        public override void UpdateSettings()
        {
            throw new NotImplementedException("RRDonnelly comes with issue #7.");
        }

        public string EventUpdate(DataTable data, string scanType, DateTime eventTime)
        {
            throw new NotImplementedException("RRDonnelly comes with issue #7.");
        }
    }

    public class SimpleErrorEmailManager : IErrorEmailManager
    {
        public void SetErrorEmailHandler(IManagedErrorEmailPlugin plugin)
        {
            throw new NotImplementedException("SimpleErrorEmailManager comes with issue #7.");
        }

        public void RemoveErrorEmailHandler(IManagedErrorEmailPlugin plugin)
        {
            throw new NotImplementedException("SimpleErrorEmailManager comes with issue #7.");
        }

        public void LoadAConfiguration(IXStreamPluginConfiguration configuration)
        {
            throw new NotImplementedException("SimpleErrorEmailManager comes with issue #7.");
        }
    }
}

/*
 * Holds the built-in queue exporters and their helpers. EDI writes a data table as CSV, can add a
 * PDF report, and hands both to a FileMover; RRDonnelly posts scan events as JSON over HTTP;
 * SimpleErrorEmailManager turns plugin error events into queued e-mails. Each exporter reads its
 * Configuration in UpdateSettings before EventUpdate is called, and an empty result means success.
 * PdfReport builds a small PDF by hand for EDI's reports.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using CsvHelper;
using LordeVan.Utilities.General.Exceptions;
using LordeVan.XStream.Interfaces;
using LordeVan.XStream.Library.Tools.FileMoverUtility;
using Newtonsoft.Json;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// EDI export of a queue entry: the rows of the configured procedure as a CSV file, with an
    /// optional PDF report, sent to the FileMover destinations of its settings.
    /// </summary>
    public class EDI : HostContact
    {
        /// <summary>
        /// Built in UpdateSettings and used by EventUpdate, so UpdateSettings must run first.
        /// </summary>
        private FileMover fileMover;

        public string CustomReportID { get; set; }
        public string CustomReportSP { get; set; }
        public string CustomReportFileNameFormat { get; set; }
        public string ParameterField { get; set; }
        public string StoredProcedure { get; set; }
        public string EdiFileNameFormat { get; set; }

        public override void UpdateSettings()
        {
            StoredProcedure = Configuration.GetSetting("StoredProcedure");
            ParameterField = Configuration.GetSetting("ParameterField", "OrderID");
            EdiFileNameFormat = Configuration.GetSetting("EdiFileNameFormat");
            CustomReportID = Configuration.GetSetting("CustomReportID");
            CustomReportSP = Configuration.GetSetting("CustomReportSP");
            CustomReportFileNameFormat = Configuration.GetSetting("CustomReportFileNameFormat", "'report_'yyyyMMdd_HHmmssfff'.pdf'");
            fileMover = new FileMover(Configuration);
        }

        /// <summary>The report of the rows CustomReportSP returns for the value.</summary>
        public byte[] GeneratePDFReport(string parameterValue)
        {
            // The procedure name and the value go to FetchGenericDataTableSP together as one
            // array, and the table that comes back is rendered with CustomReportID as its title.
            return PdfReport.Render(CustomReportID, new CxtbllAccess().FetchGenericDataTableSP(new[] { CustomReportSP, parameterValue }));
        }

        public byte[] GeneratePDFReport(ADODB.Recordset recordset)
        {
            return PdfReport.Render(CustomReportID, CxtbllAccess.DataTableFromRecordSet(recordset));
        }

        public string EventUpdate(DataTable data, DateTime eventTime, string fileName)
        {
            return EventUpdate(data, eventTime, fileName, null, null, null);
        }

        /// <summary>
        /// Sends the rows as CSV with a header line, and the report when there is one; an empty
        /// result means sent.
        /// </summary>
        public string EventUpdate(DataTable data, DateTime eventTime, string fileName, string reportParameter, byte[] reportPDF, string reportFileName)
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true, so disposing the writer flushes the CSV into the MemoryStream
                // without closing it; the inner block ends before ExportFile reads the stream.
                // UTF8Encoding(false) writes no byte-order mark.
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true))
                using (var csv = new CsvWriter(writer))
                {
                    foreach (DataColumn column in data.Columns) csv.WriteField(column.ColumnName);
                    csv.NextRecord();
                    foreach (DataRow row in data.Rows)
                    {
                        // Dates use one fixed format and everything else the invariant culture, so
                        // 1.5 is never written as 1,5; a database null comes out as an empty
                        // field.
                        foreach (object value in row.ItemArray) csv.WriteField(value is DateTime time ? time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture));
                        csv.NextRecord();
                    }
                }
                fileMover.ExportFile(fileName, stream);
            }
            // The report goes after the CSV, under reportFileName; an exception from either
            // ExportFile propagates rather than becoming the result text.
            if (reportPDF != null)
            {
                using (var report = new MemoryStream(reportPDF)) fileMover.ExportFile(reportFileName, report);
            }
            return "";
        }
    }

    /// <summary>
    /// RR Donnelley scan events (R receive, P proof of arrival, D delivery): the stop's rows posted as
    /// JSON to the URL of its settings.
    /// </summary>
    public class RRDonnelly : HostContact
    {
        public string URL { get; set; }

        public override void UpdateSettings()
        {
            // Username and Password are replaced from the settings, overriding what the
            // ten-argument UpdateSettings set; a blank Username sends the request without
            // credentials.
            URL = Configuration.GetSetting("URL");
            Username = Configuration.GetSetting("Username");
            Password = Configuration.GetSetting("Password");
        }

        /// <summary>An empty result means posted; an error answer returns the answer's text.</summary>
        public string EventUpdate(DataTable data, string scanType, DateTime eventTime)
        {
            // Json.NET writes the DataTable under Rows as an array of row objects.
            string json = JsonConvert.SerializeObject(new { ScanType = scanType, EventTime = eventTime, Rows = data });
            try
            {
                LordeVan.Utilities.General.HttpUtility.SendHttp(json, URL, "application/json", "", Username, Password);
                return "";
            }
            catch (HttpResponseException ex)
            {
                // Only error answers become result text; a failure with no HTTP answer, such as an
                // unreachable host, still throws.
                return string.IsNullOrEmpty(ex.Response) ? ex.Message : ex.Response;
            }
        }
    }

    /// <summary>
    /// E-mails the errors of the plugins registered with it, to the addresses of the configuration
    /// loaded last (ErrorEmailTo, ErrorEmailCC, ErrorEmailFrom, ErrorEmailFromName,
    /// ErrorEmailSubject), queued in the mail outbox.
    /// </summary>
    public class SimpleErrorEmailManager : IErrorEmailManager
    {
        private readonly List<IManagedErrorEmailPlugin> plugins = new List<IManagedErrorEmailPlugin>();
        private IXStreamPluginConfiguration configuration;

        public void SetErrorEmailHandler(IManagedErrorEmailPlugin plugin)
        {
            // A second registration is ignored, since subscribing twice would send each error
            // twice.
            if (plugins.Contains(plugin)) return;
            plugins.Add(plugin);
            plugin.ErrorEmail += Send;
        }

        public void RemoveErrorEmailHandler(IManagedErrorEmailPlugin plugin)
        {
            if (plugins.Remove(plugin)) plugin.ErrorEmail -= Send;
        }

        public void LoadAConfiguration(IXStreamPluginConfiguration configuration)
        {
            // One configuration serves every registered plugin, and each load replaces the last.
            this.configuration = configuration;
        }

        private void Send(object sender, string message)
        {
            // Errors raised before any configuration is loaded are dropped.
            if (configuration == null) return;
            GeneralUtility.QueueOutboundEmail(0, configuration.GetSetting("ErrorEmailTo"), configuration.GetSetting("ErrorEmailSubject", "XStream plugin error"), message,
                configuration.GetSetting("ErrorEmailCC"), configuration.GetSetting("ErrorEmailFrom"), configuration.GetSetting("ErrorEmailFromName", "XStream"), null, null);
        }
    }

    /// <summary>
    /// Stand-in for the report engine that rendered EDI's custom reports (not in the code): a PDF
    /// listing the report id and the rows as text, 60 lines a page.
    /// </summary>
    internal static class PdfReport
    {
        public static byte[] Render(string title, DataTable data)
        {
            // The title line and the header line come first, then one line per row, with values
            // two spaces apart.
            var lines = new List<string> { title ?? "", string.Join("  ", data.Columns.Cast<DataColumn>().Select(c => c.ColumnName)) };
            lines.AddRange(data.Rows.Cast<DataRow>().Select(r => string.Join("  ", r.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)))));
            var pages = new List<string>();
            for (int i = 0; i < lines.Count; i += 60)
            {
                // These PDF text operators set 9-point /F1, start at 40 units across and 800 up,
                // and step 12 units per line; each ' operator moves down a line and then shows its
                // string.
                var text = new StringBuilder("BT /F1 9 Tf 40 800 Td 12 TL\n");
                // Backslashes are escaped before parentheses so the backslashes added for
                // parentheses are not doubled.
                foreach (string line in lines.Skip(i).Take(60)) text.Append("(" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '\n");
                pages.Add(text.Append("ET").ToString());
            }
            // List index i is object i+1: the catalog is 1, the page tree is 2 (filled in once the
            // page numbers are known) and the font is 3.
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
            var kids = new List<string>();
            foreach (string page in pages)
            {
                objects.Add("<< /Length " + Encoding.ASCII.GetByteCount(page) + " >>\nstream\n" + page + "\nendstream");
                // objects.Count is read before this Add, so it is the number of the content stream
                // just added; the first page's stream is 4 and its page is 5, then 6 and 7.
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (objects.Count) + " 0 R >>");
                kids.Add(objects.Count + " 0 R");
            }
            objects[1] = "<< /Type /Pages /Kids [" + string.Join(" ", kids) + "] /Count " + kids.Count + " >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                // Each offset is the byte position where its object starts, which the xref table
                // needs; it is counted with the same ASCII encoding as the final bytes, so the two
                // match.
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            // Entry 0 is the free entry, so the table has one entry more than there are objects: 3
            // pages give 9 objects and a /Size of 10.
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}

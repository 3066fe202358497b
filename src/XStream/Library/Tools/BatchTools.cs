using System;

namespace LordeVan.XStream.Library.Tools
{
    // The batch tools HostBatchProvider runs by ExportType; their jobs come with issue #6.

    public class StoredProcedureTool : Tool, IBatchContact
    {
        public void UpdateSettings()
        {
        }

        public string ExportAll()
        {
            throw new NotImplementedException("StoredProcedureTool comes with issue #6.");
        }
    }

    public class ShellCommandTool : Tool, IBatchContact
    {
        public void UpdateSettings()
        {
        }

        public string ExportAll()
        {
            throw new NotImplementedException("ShellCommandTool comes with issue #6.");
        }
    }

    public class FileMoverTool : Tool, IBatchContact
    {
        public void UpdateSettings()
        {
        }

        public string ExportAll()
        {
            throw new NotImplementedException("FileMoverTool comes with issue #6.");
        }
    }

    public class PostingTool : Tool, IBatchContact
    {
        public void UpdateSettings()
        {
        }

        public string ExportAll()
        {
            throw new NotImplementedException("PostingTool comes with issue #6.");
        }
    }

    public class QueuePostProcessorTool : Tool, IBatchContact
    {
        public void UpdateSettings()
        {
        }

        public string ExportAll()
        {
            throw new NotImplementedException("QueuePostProcessorTool comes with issue #6.");
        }
    }
}

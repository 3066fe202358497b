using System.Data;

namespace LordeVan.XStream.Library
{
    /// <summary>A batch export run with the schedule row.</summary>
    public interface IBatch
    {
        ConfigurationSettings Configuration { get; }
        void UpdateSettings();
        void Process(DataRow row);
    }

    /// <summary>A batch export that exports all its settings name; an empty result is success.</summary>
    public interface IBatchContact
    {
        ConfigurationSettings Configuration { get; }
        void UpdateSettings();
        string ExportAll();
    }
}

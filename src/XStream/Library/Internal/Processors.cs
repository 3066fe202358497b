using System;

namespace LordeVan.XStream.Library.Internal
{
    // The processors the internal providers hand their work to. Their jobs come with the issues
    // named below.

    public class ReoptimizationProcessor
    {
        public ReoptimizationProcessor(int maxParallelism, string profileSettings)
        {
        }

        public void Process()
        {
            throw new NotImplementedException("ReoptimizationProcessor comes with issue #11.");
        }
    }

    public class PostProcess
    {
        /// <summary>What changed a table row; TableUpdate is a change seen by comparing rows.</summary>
        public enum TriggerType
        {
            INSERT,
            UPDATE,
            DELETE,
            TableUpdate
        }

        public PostProcess(string profileSettings)
        {
        }

        public void Process(int maxParallelism)
        {
            throw new NotImplementedException("PostProcess comes with issue #11.");
        }
    }

    /// <summary>The instance profile as spXS_GetProfile returns it.</summary>
    public class ProfileSettings
    {
        public bool IsQboEnabled { get; set; }
    }
}

/*
 * Exposes FtpUtilityChilkat in this namespace, adding only a parameterless constructor.
 */
using LordeVan.Utilities.General;

namespace LordeVan.XStream.Library
{
    public class FtpChilkatUtility : FtpUtilityChilkat
    {
        public FtpChilkatUtility()
        {
            
        }
    }
}

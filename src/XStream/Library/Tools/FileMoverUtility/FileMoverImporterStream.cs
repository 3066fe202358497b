/*
 * Pairs a file's name with a stream of its content; the FTP importers build one for each
 * downloaded file.
 */
using System.IO;
using System.Web;

namespace LordeVan.XStream.Library.Tools.FileMoverUtility
{
    public class FileMoverImporterStream
    {
        #region - Local Variables ----

        public Stream data { get; set; }
        public string fileName { get; set; }
        #endregion

    }
}

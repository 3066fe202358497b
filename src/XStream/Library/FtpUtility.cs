/*
 * Keeps the FtpUtility name available in this namespace as a subclass of the general library's
 * FtpUtility that adds no behavior of its own. Each constructor passes its arguments unchanged to
 * the base constructor with the same signature, so address, credentials, port, passive mode and
 * the temporary-filename flag are all handled by the base class.
 */
using System;
using LordeVan.Utilities.General;

namespace LordeVan.XStream.Library
{
    /// <summary>
    /// The attribute has no error flag, so using this class compiles with a warning rather than
    /// failing the build.
    /// </summary>
    [Obsolete("Use LordeVan.Utilities.General.FTPUtility instead.")]
    public class FtpUtility : LordeVan.Utilities.General.FtpUtility
    {
        public FtpUtility()
        {
            
        }

        public FtpUtility(string strAddress, string strUsername, string strPassword)
            : base(strAddress, strUsername, strPassword)
        {
        }

        public FtpUtility(string strAddress, string strUsername, string strPassword, bool blUsePassive)
            : base(strAddress, strUsername, strPassword, blUsePassive)
        {
        }

        /// <summary>
        /// The port is passed as a string, and any parsing of it happens in the base class.
        /// </summary>
        public FtpUtility(string strAddress, string strUsername, string strPassword, string strFTPPort)
            : base(strAddress, strUsername, strPassword, strFTPPort)
        {
        }

        public FtpUtility(string strAddress, string strUsername, string strPassword, string strFTPPort, bool blUsePassive)
            : base(strAddress, strUsername, strPassword, strFTPPort, blUsePassive)
        {
        }

        public FtpUtility(string strAddress, string strUsername, string strPassword, string strFTPPort, bool blUsePassive, bool UseTemporaryFilename)
            : base(strAddress, strUsername, strPassword, strFTPPort, blUsePassive, UseTemporaryFilename)
        {
        }
    }
}

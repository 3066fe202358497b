/*
 * Encrypt and decrypt tools
 * class: PgpUtility. 
 * The encrypt and decrypt function require two file name, one is generated PGP key file, another is the input or output data file. 
 * PGP key file could be public key or private key correspond to encrypt or decrypt. 
 */

using LordeVan.Utilities.General;

namespace LordeVan.XStream.Library
{
    using System.IO;

    /// <summary>
	/// Encrypt and decrypt tools.
	/// </summary>
    public class EncryptDecryptUtiity
    {
        /// <summary>
        /// Gets the encrypt key file.
        /// </summary>
        /// <value>The name of the encrypt key file.</value>
        public string EncryptKeyFileName
        {
            get
            {
                // The getter and setter both map null to empty, so the property is never null.
                return strEncryptKeyFileName ?? "";
            }
            set
            {
                strEncryptKeyFileName = value ?? "";
            }
        }

        private string strEncryptKeyFileName = "";

        /// <summary>
        /// Decrypts the specified file.
        /// </summary>
        /// <param name="EncFN">Encrypted File Name</param>
        /// <param name="PrivateKeyFN">Private key File Name</param>
        /// <param name="Passphrase">Passphrase</param>
        /// <param name="DecFN">Decrypted File Name</param>
        public void Decrypt(string EncFN, string PrivateKeyFN, string Passphrase, string DecFN)
        {
            using (PgpUtility pgp = new PgpUtility())
            {
                pgp.Decrypt(EncFN, PrivateKeyFN, Passphrase, DecFN);
            }
        }
        /// <summary>
        /// Decrypts the string.
        /// </summary>
        /// <param name="encText">The encrypted text.</param>
        /// <param name="PrivateKeyFN">Private key FN.</param>
        /// <param name="Passphrase">The passphrase.</param>
        /// <returns></returns>
        public string DecryptString(string encText, string PrivateKeyFN, string Passphrase)
        {
            // If the decryption call throws, the exception propagates and this initial value is
            // not returned.
            string strPlainText = encText;
            using (PgpUtility pgp = new PgpUtility())
            {
                strPlainText = pgp.DecryptString(encText, PrivateKeyFN, Passphrase);
            }

            return strPlainText;
        }


        /// <summary>
        /// Decrypts the stream
        /// </summary>
        /// <param name="inStream">The stream.</param>
        /// <param name="keyStream">The key stream.</param>
        /// <param name="passphrase">The passphrase.</param>
        /// <returns></returns>
        public MemoryStream DecryptStream(MemoryStream inStream, MemoryStream keyStream, string passphrase)
        {
            using (PgpUtility pgp = new PgpUtility())
            {
                // The PgpUtility is disposed after the stream is returned, so the returned stream
                // must not depend on it staying open.
                return pgp.DecryptStream(inStream, keyStream, passphrase);
            }
        }

        /// <summary>
        /// Encrypt stream
        /// </summary>
        /// <param name="inStream">The stream.</param>
        /// <param name="keyStream">the key stream.</param>
        /// <returns>A memory stream leaving the current stream intact.</returns>
        public MemoryStream EncryptStream(MemoryStream inStream, MemoryStream keyStream)
        {
            using (PgpUtility pgp = new PgpUtility())
            {
                return pgp.EncryptStream(inStream, keyStream);
            }
        }

        /// <summary>
        /// Encrypts the specified file
        /// </summary>
        /// <param name="inputFN">Input File Name</param>
        /// <param name="PublicKeyFN">Public key File Name</param>
        /// <param name="EncFN">Encrypted File Name</param>
        public void Encrypt(string inputFN, string PublicKeyFN, string EncFN)
        {
            using (PgpUtility pgp = new PgpUtility())
            {
                // Output is ASCII armored and written with an integrity check packet.
                bool armor = true;
                bool withIntegrityCheck = true;
                pgp.Encrypt(inputFN, PublicKeyFN, EncFN, armor, withIntegrityCheck);
            }
        }

        /// <summary>
        /// Encrypts the string.
        /// </summary>
        /// <param name="strToEncrypt">The string to encrypt.</param>
        /// <param name="strEncryptKeyFileName">Name of the string encrypt key file.</param>
        /// <returns></returns>
        public string EncryptString(string strToEncrypt, string strEncryptKeyFileName)
        {
            string strEncryptedString = string.Empty;
            // fiKey is created but not used; the file name is passed straight to EncryptString.
            FileInfo fiKey = new FileInfo(strEncryptKeyFileName);

            using (PgpUtility pgp = new PgpUtility())
            {
                strEncryptedString = pgp.EncryptString(strToEncrypt, strEncryptKeyFileName);
            }

            return strEncryptedString;
        }

        /// <summary>
        /// Encrypts the file.
        /// </summary>
        /// <param name="dataFileName">Name of the data file.</param>
        /// <param name="outputFileName">Name of the output file.</param>
        public void EncryptFile(string dataFileName, string outputFileName)
        {
            using (PgpUtility pgp = new PgpUtility())
            {
                // Uses the key file set through EncryptKeyFileName; it is empty if never set.
                pgp.EncryptFile(dataFileName, outputFileName, strEncryptKeyFileName);
            }
        }
    }
}

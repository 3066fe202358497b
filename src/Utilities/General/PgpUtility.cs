using System;
using System.IO;

namespace LordeVan.Utilities.General
{
    /// <summary>
    /// OpenPGP encryption and decryption with key files.
    /// </summary>
    public class PgpUtility : IDisposable
    {
        private static Exception Later()
        {
            return new NotImplementedException("PgpUtility comes with issues #5 and #12.");
        }

        public void Decrypt(string encFile, string privateKeyFile, string passphrase, string outFile) { throw Later(); }
        public string DecryptString(string encText, string privateKeyFile, string passphrase) { throw Later(); }
        public MemoryStream DecryptStream(MemoryStream inStream, MemoryStream keyStream, string passphrase) { throw Later(); }
        public MemoryStream EncryptStream(MemoryStream inStream, MemoryStream keyStream) { throw Later(); }
        public void Encrypt(string inputFile, string publicKeyFile, string outFile, bool armor, bool withIntegrityCheck) { throw Later(); }
        public string EncryptString(string text, string publicKeyFile) { throw Later(); }
        public void EncryptFile(string inputFile, string outputFile, string publicKeyFile) { throw Later(); }

        public void Dispose()
        {
        }
    }
}

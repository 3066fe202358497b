using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Org.BouncyCastle.Security;

namespace LordeVan.Utilities.General
{
    /// <summary>
    /// OpenPGP encryption to a public key and decryption with a secret key (BouncyCastle): key
    /// files armored or binary, data compressed (ZIP) and encrypted with AES-256.
    /// </summary>
    public class PgpUtility : IDisposable
    {
        public void Encrypt(string inputFile, string publicKeyFile, string outFile, bool armor, bool withIntegrityCheck)
        {
            using (Stream key = File.OpenRead(publicKeyFile))
            using (Stream output = File.Create(outFile))
            {
                // The whole input is read into memory. The literal packet records the file name
                // without its directory.
                Encrypt(File.ReadAllBytes(inputFile), Path.GetFileName(inputFile), key, output, armor, withIntegrityCheck);
            }
        }

        /// <summary>Binary output with an integrity check.</summary>
        public void EncryptFile(string inputFile, string outputFile, string publicKeyFile)
        {
            Encrypt(inputFile, publicKeyFile, outputFile, false, true);
        }

        /// <summary>The text encrypted, as ASCII armor.</summary>
        public string EncryptString(string text, string publicKeyFile)
        {
            using (Stream key = File.OpenRead(publicKeyFile))
            using (var output = new MemoryStream())
            {
                Encrypt(Encoding.UTF8.GetBytes(text), "data", key, output, true, true);
                // Armor is plain ASCII, so this decoding loses nothing.
                return Encoding.ASCII.GetString(output.ToArray());
            }
        }

        /// <summary>
        /// The whole buffer is used whatever inStream's Position is. The returned stream is rewound
        /// and belongs to the caller.
        /// </summary>
        public MemoryStream EncryptStream(MemoryStream inStream, MemoryStream keyStream)
        {
            var output = new MemoryStream();
            keyStream.Position = 0;
            Encrypt(inStream.ToArray(), "data", keyStream, output, false, true);
            output.Position = 0;
            return output;
        }

        public void Decrypt(string encFile, string privateKeyFile, string passphrase, string outFile)
        {
            using (Stream input = File.OpenRead(encFile))
            using (Stream key = File.OpenRead(privateKeyFile))
            {
                File.WriteAllBytes(outFile, Decrypt(input, key, passphrase));
            }
        }

        public string DecryptString(string encText, string privateKeyFile, string passphrase)
        {
            // The text must be ASCII armor, as EncryptString produces.
            using (Stream input = new MemoryStream(Encoding.ASCII.GetBytes(encText)))
            using (Stream key = File.OpenRead(privateKeyFile))
            {
                return Encoding.UTF8.GetString(Decrypt(input, key, passphrase));
            }
        }

        public MemoryStream DecryptStream(MemoryStream inStream, MemoryStream keyStream, string passphrase)
        {
            // Both streams are rewound, so streams just written to can be passed in.
            inStream.Position = 0;
            keyStream.Position = 0;
            return new MemoryStream(Decrypt(inStream, keyStream, passphrase));
        }

        private static void Encrypt(byte[] data, string name, Stream publicKey, Stream output, bool armor, bool withIntegrityCheck)
        {
            // Compressing into a buffer first gives a known length for the encrypted packet opened
            // below.
            byte[] compressed;
            using (var buffer = new MemoryStream())
            {
                var compressor = new PgpCompressedDataGenerator(CompressionAlgorithmTag.Zip);
                using (Stream compressedOut = compressor.Open(buffer))
                using (Stream literalOut = new PgpLiteralDataGenerator().Open(compressedOut, PgpLiteralData.Binary, name, data.Length, DateTime.UtcNow))
                {
                    literalOut.Write(data, 0, data.Length);
                }
                // The usings have closed the literal stream, then the compressed one, which writes
                // their packet ends. Reading the buffer before that would truncate the message.
                compressed = buffer.ToArray();
            }

            // withIntegrityCheck adds a modification detection code, which Decrypt verifies when
            // it is present.
            var generator = new PgpEncryptedDataGenerator(SymmetricKeyAlgorithmTag.Aes256, withIntegrityCheck, new SecureRandom());
            generator.AddMethod(ReadEncryptionKey(publicKey));
            Stream target = armor ? new ArmoredOutputStream(output) : output;
            // Disposing finishes the encrypted packet, including the integrity check.
            using (Stream encryptedOut = generator.Open(target, compressed.Length))
            {
                encryptedOut.Write(compressed, 0, compressed.Length);
            }
            if (armor)
            {
                // Closing the armored stream writes its checksum and footer. Without this the
                // armor is incomplete.
                target.Dispose();
            }
        }

        /// <summary>
        /// The first key flagged for encryption (as gpg's encryption subkey is), else the first
        /// key whose algorithm can encrypt.
        /// </summary>
        private static PgpPublicKey ReadEncryptionKey(Stream publicKey)
        {
            var bundle = new PgpPublicKeyRingBundle(PgpUtilities.GetDecoderStream(publicKey));
            PgpPublicKey fallback = null;
            foreach (PgpPublicKeyRing ring in bundle.GetKeyRings())
            {
                foreach (PgpPublicKey key in ring.GetPublicKeys())
                {
                    if (!key.IsEncryptionKey) continue;
                    foreach (PgpSignature signature in key.GetSignatures())
                    {
                        // Key flags come from the key's signatures. The first flagged key wins, in
                        // file order across all key rings.
                        if (signature.HasSubpackets && (signature.GetHashedSubPackets().GetKeyFlags() & (PgpKeyFlags.CanEncryptCommunications | PgpKeyFlags.CanEncryptStorage)) != 0) return key;
                    }
                    fallback = fallback ?? key;
                }
            }
            // When no key is flagged, the first key with an encrypting algorithm is used. With
            // none, an ArgumentException is thrown.
            return fallback ?? throw new ArgumentException("No encryption key found in the public key file.");
        }

        private static byte[] Decrypt(Stream input, Stream secretKey, string passphrase)
        {
            var factory = new PgpObjectFactory(PgpUtilities.GetDecoderStream(input));
            PgpObject first = factory.NextPgpObject();
            // A marker packet may come before the encrypted data list, so the second object is
            // tried. If that is not a list either, the cast throws.
            var encrypted = first as PgpEncryptedDataList ?? (PgpEncryptedDataList)factory.NextPgpObject();
            var secretKeys = new PgpSecretKeyRingBundle(PgpUtilities.GetDecoderStream(secretKey));

            // Recipients are tried in order. The first whose key is in the key file decrypts, and
            // the rest are skipped.
            foreach (PgpPublicKeyEncryptedData data in encrypted.GetEncryptedDataObjects())
            {
                PgpSecretKey key = secretKeys.GetSecretKey(data.KeyId);
                if (key == null) continue;

                // Null passphrase counts as empty. A wrong passphrase throws here.
                var plain = new PgpObjectFactory(data.GetDataStream(key.ExtractPrivateKey((passphrase ?? "").ToCharArray())));
                PgpObject message = plain.NextPgpObject();
                // Compression is optional, so uncompressed messages are also read.
                if (message is PgpCompressedData compressed)
                {
                    plain = new PgpObjectFactory(compressed.GetDataStream());
                    message = plain.NextPgpObject();
                }
                // A signed message puts its one-pass signatures before the literal data.
                while (message is PgpOnePassSignatureList || message is PgpSignatureList)
                {
                    message = plain.NextPgpObject();
                }
                var literal = message as PgpLiteralData;
                if (literal == null)
                {
                    throw new PgpException("The message holds no literal data.");
                }
                byte[] result;
                using (var output = new MemoryStream())
                {
                    // The data is read to the end before Verify, since the integrity check covers
                    // the whole stream.
                    literal.GetInputStream().CopyTo(output);
                    result = output.ToArray();
                }
                // Messages without an integrity check are accepted unchecked.
                if (data.IsIntegrityProtected() && !data.Verify())
                {
                    throw new PgpException("The message failed its integrity check.");
                }
                return result;
            }
            throw new ArgumentException("No secret key for the message in the key file.");
        }

        public void Dispose()
        {
        }
    }
}

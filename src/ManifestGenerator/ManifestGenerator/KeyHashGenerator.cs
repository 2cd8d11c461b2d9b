/*
 * Reads a public key file, parses it with ManifestPublicKey, takes its SHA-256 hash and writes
 * that hash as uppercase hex text. Read or write failures are rethrown as
 * ManifestGeneratorException carrying only the inner message.
 */
using System;
using System.Text;
using System.IO;

namespace SecureBootManifestTool.Generator
{
    /// <summary>
    /// Identifies a hash of a key
    /// </summary>
    internal sealed class KeyHashGenerator
    {
        private static string ByteArrayToHexString(byte[] bytes)
        {
            StringBuilder strBuilder = new StringBuilder(bytes.Length * 2);
            foreach (byte bData in bytes)
            {
                // X2 gives two uppercase digits per byte, so 0x0A becomes "0A" and the output
                // length is exactly twice the byte count.
                strBuilder.AppendFormat("{0:X2}", bData);
            }
            return strBuilder.ToString();
        }

        public void HashKey(string keyFileName, string outFileName)
        {
            byte[] publicKeyFile;
            Manifest.ManifestPublicKey publicKey;
            byte[] sha256;
            try
            {
                publicKeyFile = File.ReadAllBytes(keyFileName);
                // The last three characters of the name are passed as a format hint. A name
                // shorter than three characters makes Substring throw, which is reported as a read
                // error.
                publicKey = Manifest.ManifestPublicKey.ReadPublicKey(publicKeyFile, keyFileName.Substring(keyFileName.Length - 3));
                sha256 = publicKey.GetSha256();
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error reading public key file: " + ex.Message);
            }
            // A separate try block lets write failures carry their own message.
            try
            {
                File.WriteAllText(outFileName, ByteArrayToHexString(sha256));
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error writing hash file: " + ex.Message);
            }

        }
    }
}

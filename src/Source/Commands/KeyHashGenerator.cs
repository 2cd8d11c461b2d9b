/*
 * Reads an RSA key file, takes its SHA-256 hash through RsaKey, and writes that hash as hex text
 * to an output file. Failures while loading or hashing and failures while writing are wrapped in
 * separate exception messages, so the caller can tell which stage failed.
 */
using System;
using System.IO;
using SecureBootManifestTool.Cryptography;

namespace SecureBootManifestTool.Commands
{
    sealed class KeyHashGenerator
{
        public void HashKey(string keyFileName, string outFileName)
        {
            byte[] keyFile;
            RsaKey manifestKey;
            byte[] key_hash;

            try
            {
                keyFile = File.ReadAllBytes(keyFileName);
                // The last three characters of the path serve as the format hint, so "key.pem"
                // passes "pem". A path shorter than three characters throws here and is reported
                // as a key read error.
                manifestKey = RsaKey.FromFile(keyFile, keyFileName.Substring(keyFileName.Length - 3));
                key_hash = manifestKey.GetSha256();
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error reading public key file: " + ex.Message);
            }

            // Write hash to file
            try
            {
                // WriteAllText replaces any existing file at outFileName.
                File.WriteAllText(outFileName, Utilities.ByteArrayToHexString(key_hash));
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error writing hash file: " + ex.Message);
            }
        }
    }
}

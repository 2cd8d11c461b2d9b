using System;
using System.IO;
using System.Security.Cryptography;

namespace SecureBootManifestTool.Generator
{
    /// <summary>
    /// This class checks the manifest region taken from the end of a BIOS image against a fuse
    /// configuration. Every failed check throws ManifestGeneratorException, so the bool results are
    /// always true.
    /// </summary>
    internal sealed class ManifestVerifier
    {
        /// <summary>
        /// Verifies a key manifest file is legitimate
        /// </summary>
        /// <param name="data">Key manifest in byte representation</param>
        /// <param name="fuses">Fuses</param>
        /// <param name="SBManifestSigningKey">Key signing secure boot manifest</param>
        private bool VerifyKeyManifest(byte[] data, FuseConfiguration fuses, Manifest.ManifestPublicKey SBManifestSigningKey)
        {
            // The key manifest is verified against the OEM key hash
            KeyManifest.AuthenticateManifest(data, fuses.KEY_MANIFEST_ID, fuses.OEM_KEY_HASH_1, SBManifestSigningKey.GetSha256());

            // This line is reached only if AuthenticateManifest did not throw.
            return true;
        }


        /// <summary>
        /// Verify that a secure boot manifest is legit
        /// </summary>
        /// <param name="data">Byte array of manifest data</param>
        /// <param name="fuses">Fuse configuration file</param>
        private bool VerifySecureBootManifest(byte[] data, FuseConfiguration fuses)
        {
            MemoryStream stream = null;

            byte[] keyManifest = null;


            try
            {
                stream = new MemoryStream(data);
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    stream = null;

                    // Two lengths are accepted. With a leading key manifest the length is 1024 +
                    // 4096 + 130048 = 135168 bytes; without one it is 1024 + 130048 = 131072. Any
                    // other length is rejected.
                    if (data.Length == (SecureBootManifest.SECURE_BOOT_MANIFEST_SIZE + KeyManifest.KEY_MANIFEST_SIZE * 4 + SecureBootManifest.IBBDataSize))
                    {
                        keyManifest = reader.ReadBytes(KeyManifest.KEY_MANIFEST_SIZE*4);
                    }
                    else if (data.Length != (SecureBootManifest.SECURE_BOOT_MANIFEST_SIZE + SecureBootManifest.IBBDataSize))
                    {
                        throw new ManifestGeneratorException("Manifest size isn't correct");
                    }

                    // The layout from here is 508 signed bytes (4+4+4+4+4+32+4+32+400+4+16), then
                    // a 256-byte modulus, a 4-byte exponent, a 256-byte signature, and finally the
                    // IBB data.
                    char[] id = reader.ReadChars(4);
                    uint version = reader.ReadUInt32();
                    uint size = reader.ReadUInt32();
                    uint SVN = reader.ReadUInt32();
                    byte[] reserved1 = reader.ReadBytes(4);
                    byte[] ibbHash = reader.ReadBytes(32);
                    byte[] reserved2 = reader.ReadBytes(4);
                    byte[] reserved3 = reader.ReadBytes(32);
                    byte[] OEMdata = reader.ReadBytes(SecureBootManifest.OEMDataSize);
                    uint debugActivation = reader.ReadUInt32();
                    byte[] debugSessionID = reader.ReadBytes(16);
                    byte[] Modulus = reader.ReadBytes(256);
                    byte[] Exponent = reader.ReadBytes(4);
                    byte[] Signature = reader.ReadBytes(256);
                    byte[] ibbData = reader.ReadBytes(SecureBootManifest.IBBDataSize);
                    // This seeks back to where the secure boot manifest starts (offset 4096 or 0)
                    // and rereads its signed bytes raw.
                    reader.BaseStream.Seek(data.Length - (SecureBootManifest.SECURE_BOOT_MANIFEST_SIZE + SecureBootManifest.IBBDataSize), SeekOrigin.Begin);
                    byte[] signedData = reader.ReadBytes(SecureBootManifest.SECURE_BOOT_MANIFSET_SIGNED_DATA_LENGTH);

                    // Read / generate public keys and manifest signing signatures
                    Manifest.ManifestPublicKey signingKeyPub = new Manifest.ManifestPublicKey(Modulus, Exponent, Manifest.ManifestPublicKey.KeyEncoding.LittleEndian);


                    // Without a key manifest, the embedded key itself must hash to OEM_KEY_HASH_1.
                    // With one, the key manifest must be signed by the OEM key and must certify
                    // this embedded key's hash.
                    if (keyManifest != null)
                    {
                        // If there is a key manifest, authenticate it and use it for authenticating the secure boot manifest
                        VerifyKeyManifest(keyManifest, fuses, signingKeyPub);
                    }
                    else
                    {
                        // If there is no key manifest, try to verify the hash of the signing key, as that should match the fuses
                        if (!Utilities.AreArraysEqual<byte>(signingKeyPub.GetSha256(), fuses.OEM_KEY_HASH_1))
                        {
                            throw new ManifestGeneratorException("Secure boot manifest signing key hash does not match the hash in the fuse file");
                        }
                    }

                    // Check manifest format and signature
                    if (!Utilities.AreArraysEqual<char>(id, SecureBootManifest.SECURE_BOOT_MANIFEST_ID.ToCharArray()))
                    {
                        throw new ManifestGeneratorException("Secure boot manifest has illegal ID");
                    }
                    if (version != 1)
                    {
                        throw new ManifestGeneratorException("Secure boot manifest has illegal version");
                    }
                    if (size != SecureBootManifest.SECURE_BOOT_MANIFEST_SIZE)
                    {
                        throw new ManifestGeneratorException("Secure boot manifest has illegal manifest size");
                    }
                    foreach(byte b in reserved1)
                    {
                        if(b != 0x00)
                        {
                            throw new ManifestGeneratorException("Secure boot reserved1 error");
                        }
                    }
                    foreach(byte b in reserved2)
                    {
                        if(b != 0x00)
                        {
                            throw new ManifestGeneratorException("Secure boot reserved2 error");
                        }
                    }
                    foreach(byte b in reserved3)
                    { 
                        if(b != 0x00)
                        {
                            throw new ManifestGeneratorException("Secure boot reserved3 error");
                        }
                    }

                    // The IBB data must match the hash recorded in the signed part of the manifest
                    if (!Utilities.AreArraysEqual<byte>(Utilities.Sha256Blob(ibbData), ibbHash))
                    {
                        throw new ManifestGeneratorException("IBB data does not match the IBB hash in the secure boot manifest");
                    }

                    // Swap the endianness of the signature and verify
                    Array.Reverse(Signature);
                    // The signature and digest are reversed exactly as in
                    // KeyManifest.AuthenticateManifest.
                    byte[] manifestHash = Utilities.Sha256Blob(signedData);
                    Array.Reverse(manifestHash);
                    if (!signingKeyPub.GetRSA().VerifyHash(manifestHash, CryptoConfig.MapNameToOID("SHA256"), Signature))
                    {
                        throw new ManifestGeneratorException("Signature isn't valid");                     
                    }
                }
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return true;
        }


        /// <summary>
        /// Verifies Manifest within the BIOS Image. Will throw an error if it finds an illegitimate manifest or if path specifies an invalid file path.
        /// </summary>
        /// <param name="biosImage">BIOS image file</param>
        /// <param name="fuseFile">Fuse configuration file</param>
        public bool VerifyBiosImage(string biosImage, string fuseFile)
        {
            // Read OEM fuse file
            FuseConfiguration fuses = new FuseConfiguration(fuseFile);

            byte[] data;
            try
            {
                data = File.ReadAllBytes(biosImage);
            }
            catch(Exception ex)
            {
                throw new ManifestGeneratorException("Error reading bios image file: " + ex.Message);
            }

            // The manifest must sit at the very end of the image: 131072 bytes, or 135168 when the
            // fuses enable a key manifest. Because SBMData has exactly this length,
            // VerifySecureBootManifest takes its key manifest branch exactly when KEY_MANIFEST_ID
            // is nonzero.
            uint requiredLength = SecureBootManifest.SECURE_BOOT_MANIFEST_SIZE + (uint)SecureBootManifest.IBBDataSize;
            // manifest size is slightly larger if key manifest is supported
            if (fuses.KEY_MANIFEST_ID > 0)
            {
                requiredLength += (uint)KeyManifest.KEY_MANIFEST_SIZE * 4;
            }
            if (data.Length < requiredLength)
            {
                throw new ManifestGeneratorException("Bios image size is too small to contain a manifest");
            }
            byte[] SBMData = new byte[requiredLength];
            Array.Copy(data, data.Length - requiredLength, SBMData, 0, requiredLength);

            // Verify the secure boot manifest found
            this.VerifySecureBootManifest(SBMData, fuses);

            return true;
        }
    }
}

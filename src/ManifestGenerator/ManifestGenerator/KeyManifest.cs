using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SecureBootManifestTool.Generator
{
    /// <summary>
    /// Represents a key manifest object. This file is created with with the arguments required to be built into a valid key manifest.
    /// </summary>
    public sealed class KeyManifest : Manifest
    {
        /// <summary>
        /// Constants.
        /// </summary>
        public const int KEY_MANIFEST_SIZE = 1024;  // needs to be 1KB
        /// <summary>
        /// 3072 zero bytes of padding bring the 1024-byte manifest to 4096 bytes. That is the exact
        /// length AuthenticateManifest requires, and the length ManifestVerifier expects ahead of a
        /// secure boot manifest.
        /// </summary>
        public const int KEY_MANIFEST_PAD_SIZE = KEY_MANIFEST_SIZE * 3; // generate 3kb of padding
        /// <summary>
        /// KMSVN must be in 0..15. It is checked both when the manifest is built and when it is
        /// authenticated.
        /// </summary>
        public const int MAX_KMSVN = 15;
        public const string KEY_MANIFEST_ID = "$SKM";
        /// <summary>
        /// With DATA_SIZE 4, the signed data is 508 bytes: five 4-byte words (id, version, size,
        /// kmsvn, key manifest id) make 20, the 32-byte key hash brings it to 52, and 456 reserved
        /// bytes bring it to 508. The modulus, exponent and signature fill the rest of the 1024
        /// bytes.
        /// </summary>
        public const int KEY_MANIFSET_SIGNED_DATA_LENGTH = 508; // size of signed data
        /// <summary>
        /// Every byte of the 3072-byte padding must equal this value, or AuthenticateManifest
        /// rejects the file.
        /// </summary>
        private const byte PADDING_BYTE = 0x00;

        /// <summary>
        /// Key Manifest fields
        /// </summary>
        private byte[] _KMSVN;
        private byte[] _keyManifestID;
        private byte[] _keyHash;
        private byte[] _exponent;
        private byte[] _modulus;
        /// <summary>
        /// Both blobs are built once on first use, so later changes to _dataList are not reflected
        /// in them.
        /// </summary>
        private byte[] _signedBlob = null;
        private byte[] _unsignedBlob = null;

        // predefined manifest id/version/size
        private byte[] _manifestID = getByteArray(KEY_MANIFEST_ID.ToCharArray(), DATA_SIZE);
        /// <summary>
        /// AuthenticateManifest accepts only version 1.
        /// </summary>
        private byte[] _manifestVersion = getByteArray(1, DATA_SIZE);
        private byte[] _manifestSize = getByteArray((uint)KEY_MANIFEST_SIZE, DATA_SIZE);


        /// <summary>
        /// Parameterized Constructor. 
        /// </summary>
        /// <param name="fuseFile">Fuse configuration file</param>
        /// <param name="keyFile">Public key to certify file</param>
        /// <param name="KMSVNstr">KeyManifestSVN identifier</param>
        /// <param name="signingKeyFile">Public key which will verify this manifest</param>
        internal KeyManifest(string fuseFile, string keyFile, string KMSVNstr, string signingKeyFile) : base()
        {
            uint SVNint = 0;
            uint keyManifestID = 0;
            ManifestPublicKey KeyManifestPublicKey = null, SigningManifestPublicKey = null;
            byte[] KeyManifestDat = null;
            byte[] KeyHash = null;
            byte[] SigningKeyManifestDat = null;
            byte[] SigningKeySha256 = null;

            FuseConfiguration fuses = new FuseConfiguration(fuseFile);

            // A KEY_MANIFEST_ID of zero means the fuses don't support key manifests. A nonzero
            // value is written into the manifest and must match at authentication.
            if(fuses.KEY_MANIFEST_ID == 0)
            {
                throw new ManifestGeneratorException("The given fuse configuration does not support key manifest");
            }

            keyManifestID = fuses.KEY_MANIFEST_ID;
            try
            {
                SigningKeyManifestDat = File.ReadAllBytes(signingKeyFile);
                // The last three characters of the path select the key format for ReadPublicKey. A
                // path shorter than three characters throws, and that is reported here as a read
                // error.
                SigningManifestPublicKey = ManifestPublicKey.ReadPublicKey(SigningKeyManifestDat, signingKeyFile.Substring(signingKeyFile.Length - 3));
                SigningKeySha256 = SigningManifestPublicKey.GetSha256();
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error reading signing public key file: " + ex.Message);
            }

            try
            {
                // uint.Parse rejects negative, empty and non-numeric input. The range exception
                // thrown inside this try is also caught below, so an SVN above 15 reaches the
                // caller as "Illegal SVN identifier: " followed by the range message.
                SVNint = uint.Parse(KMSVNstr);
                if (SVNint > MAX_KMSVN)
                {
                    throw new ManifestGeneratorException("Key manifest SVN should not exceed " + MAX_KMSVN);
                }
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Illegal SVN identifier: " + ex.Message);
            }

            try
            {
                KeyManifestDat = File.ReadAllBytes(keyFile);
                KeyManifestPublicKey = ManifestPublicKey.ReadPublicKey(KeyManifestDat, keyFile.Substring(keyFile.Length - 3));
                // Only the SHA-256 hash of the key being certified goes into the manifest, never
                // the key itself.
                KeyHash = KeyManifestPublicKey.GetSha256();
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error reading public key to certify file: " + ex.Message);
            }

            // Check the OEM key hash
            if (!Utilities.AreArraysEqual<byte>(SigningKeySha256, fuses.OEM_KEY_HASH_1))
            {
                throw new ManifestGeneratorException("Signing key doesn't match fuse configuration");
            }

            try
            {
                _KMSVN = getByteArray(SVNint, DATA_SIZE);
                _keyManifestID = getByteArray(keyManifestID, DATA_SIZE);
                _keyHash = KeyHash;
                // The embedded modulus and exponent belong to the signing key, not the certified
                // key. Their hash is matched against OEM_KEY_HASH_1 both at generation and at
                // authentication.
                _modulus = SigningManifestPublicKey.GetModulus(ManifestPublicKey.KeyEncoding.LittleEndian);
                _exponent = SigningManifestPublicKey.GetExponent(ManifestPublicKey.KeyEncoding.LittleEndian);

                // Each key may be added once; Add throws on a duplicate. The order of insertion
                // does not set the binary layout, because the blob methods write fields by name in
                // their own fixed order.
                _dataList.Add("manifest id", _manifestID);
                _dataList.Add("manifest version", _manifestVersion);
                _dataList.Add("manifest size", _manifestSize);
                _dataList.Add("kmsvn", _KMSVN);
                _dataList.Add("key manifest id", _keyManifestID);
                _dataList.Add("key hash", _keyHash);
                // 114 zeroed DATA_SIZE words fill the signed data out to
                // KEY_MANIFSET_SIGNED_DATA_LENGTH.
                _dataList.Add("reserved1", new byte[DATA_SIZE*114]);
                _dataList.Add("modulus", _modulus);
                _dataList.Add("exponent", _exponent);
                // The class name is stored so that the XML constructor can refuse an intermediate
                // file made for another manifest type.
                _dataList.Add("type", Encoding.ASCII.GetBytes(this.GetType().Name));
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Internal error occurred: " + ex.Message);
            }
        }


        /// <summary>
        /// Alternate constructor. Create manifest from a previously saved XML file from this object
        /// </summary>
        /// <param name="fileName">Intermediate XML file</param>
        internal KeyManifest(string fileName)
        {
            try
            {
                _dataList = XMLSerializerVerifier.Deserialize(File.ReadAllText(fileName));
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Cannot read from intermediate file, error: " + ex.Message);
            }

            // Figure out if this intermediate file actually applies
            if (!_dataList.ContainsKey("type"))
            {
                throw new ManifestGeneratorException("Illegal intermediate file, does not contain type information");
            }
            // This is a case-insensitive compare against "KeyManifest", so an intermediate file
            // written by SecureBootManifest is rejected here.
            if (!Encoding.ASCII.GetString(_dataList["type"]).Equals(this.GetType().Name, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManifestGeneratorException("Intermediate file doesn't match operation");
            }

            // If a field key is missing, the lookup throws KeyNotFoundException rather than
            // ManifestGeneratorException.
            _manifestID = _dataList["manifest id"];
            _manifestVersion = _dataList["manifest version"];
            _manifestSize = _dataList["manifest size"];
            _KMSVN = _dataList["kmsvn"];
            _keyManifestID = _dataList["key manifest id"];
            _keyHash = _dataList["key hash"];
            _modulus = _dataList["modulus"];
            _exponent = _dataList["exponent"];
        }


        /// <summary>
        /// Generates a key manifest file with information from this manifest's data
        /// </summary>
        /// <param name="signatureFile">Signature file</param>
        /// <param name="fuseFile">Fuse configuration file</param>
        /// <param name="filename">Output path of file</param>
        internal override void generateManifest(string signatureFile, string fuseFile, string filename)
        {
            byte[] signature;
            ManifestPublicKey SigningManifestPublicKey = null;
            RSACryptoServiceProvider RSA = null;
            // This fuse file may differ from the one used at construction, so key manifest support
            // and the signing key hash are checked again against it.
            FuseConfiguration fuses = new FuseConfiguration(fuseFile);

            if (fuses.KEY_MANIFEST_ID == 0)
            {
                throw new ManifestGeneratorException("The given fuse configuration does not support key manifest");
            }

            if (!Utilities.AreArraysEqual<byte>(Utilities.Sha256Blob(ManifestPublicKey.ConcatKey(_modulus, _exponent)), fuses.OEM_KEY_HASH_1))
            {
                throw new ManifestGeneratorException("Signing public key doesn't match fuse configuration file");
            }

            try
            {
                signature = File.ReadAllBytes(signatureFile);
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error reading signature file: " + ex.Message);
            }

            // The signature must be exactly one key length (256 bytes), the size of an RSA
            // signature made with the embedded key.
            if (signature.Length != ManifestPublicKey.KEY_BYTE_LENGTH)
            {
                throw new ManifestGeneratorException("Signature file has to be exactly 256 bytes long");
            }

            try
            {
                // Creates an RSA object from the public key provided
                SigningManifestPublicKey = new ManifestPublicKey(_modulus, _exponent, ManifestPublicKey.KeyEncoding.LittleEndian);
                RSA = SigningManifestPublicKey.GetRSA();
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error in public key: " + ex.Message);
            }

            // Create a hash of the signed data blob of this manifest 
            // NOTE: The bytes of this hash are reversed for signing with RSA
            byte[] Hash = Utilities.Sha256Blob(getSignedBlob());
            // The external signer must have signed the byte-reversed SHA-256 digest of the 508
            // signed bytes. AuthenticateManifest reverses its digest the same way.
            Array.Reverse(Hash);

            using (RSA)
            {
                // The signature is verified in the byte order it was supplied. It is reversed only
                // after this check, for storage.
                if (!RSA.VerifyHash(Hash, CryptoConfig.MapNameToOID("SHA256"), signature))
                {
                    throw new ManifestGeneratorException("Signature confirmation failed. The RSA signature does not match the public key in the manifest previously created.");
                }
            }

            // SHA256 Signature (bytes are reversed)
            Array.Reverse(signature);

            // Create a file output stream for writing the key manifest file
            FileStream ofile = null;
            try
            {
                ofile = new FileStream(filename, FileMode.Create);
                using (BinaryWriter w = new BinaryWriter(ofile))
                {
                    // From here the writer owns and closes the stream. Clearing ofile stops
                    // finally from closing it a second time. If the BinaryWriter constructor
                    // throws, ofile is still set and finally closes it.
                    ofile = null;
                    // Output layout: 508 signed bytes, then modulus and exponent, then the
                    // 256-byte reversed signature, then 3072 zero bytes, for 4096 bytes in all.
                    w.Write(getSignedBlob());
                    w.Write(getUnsignedBlob());
                    w.Write(signature);

                    // Write a padded array which pads the manifest to a 4kb boundary
                    w.Write(new byte[KEY_MANIFEST_PAD_SIZE]);
                }
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Could not write output file: " + ex.Message);
            }
            finally
            {
                if (ofile != null)
                {
                    ofile.Close();
                }
            }
        }


        /// <summary>
        /// Get the signed data blob for this manifest. It creates the blob from a concatenation of the data for each field combined into one. 
        /// This method is used for the signing process.
        /// </summary>
        /// <returns>Signed data blob of the manifest</returns>
        protected override byte[] getSignedBlob()
        {
            if (_signedBlob == null)
            {
                // A MemoryStream over a fixed array cannot grow. Fields totalling more than 508
                // bytes make Write throw NotSupportedException, and fewer leave trailing zero
                // bytes.
                byte[] buff = new byte[KEY_MANIFSET_SIGNED_DATA_LENGTH];
                MemoryStream stream = null;
                try
                {
                    // Create a memory output stream and properly arrange each data field into buffer
                    stream = new MemoryStream(buff);
                    using (BinaryWriter fw = new BinaryWriter(stream, Encoding.ASCII))
                    {
                        // Let the writer object handle disposing this memory stream
                        stream = null;

                        // This write order is the layout AuthenticateManifest parses. Changing it
                        // breaks both the parser and every existing signature.
                        fw.Write(_dataList["manifest id"]);
                        fw.Write(_dataList["manifest version"]);
                        fw.Write(_dataList["manifest size"]);
                        fw.Write(_dataList["kmsvn"]);
                        fw.Write(_dataList["key manifest id"]);
                        fw.Write(_dataList["key hash"]);
                        fw.Write(_dataList["reserved1"]);
                    }
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }

                // The cached buffer serves both the signature check and the file write, so the
                // bytes verified are the bytes written.
                _signedBlob = buff;
            }

            return _signedBlob;
        }

        /// <summary>
        /// Get the unsigned data blob for this manifest. It creates the blob from a concatenation of the data for each field combined into one. 
        /// This method is used for the signing process.
        /// </summary>
        /// <returns>Unsigned data blob of the manifest</returns>
        protected override byte[] getUnsignedBlob()
        {
            if (_unsignedBlob == null)
            {
                // The buffer holds the modulus followed by the exponent, under the same fixed-size
                // rule as the signed blob.
                byte[] buff = new byte[ManifestPublicKey.KEY_BYTE_LENGTH + ManifestPublicKey.KEY_INFO_BYTE_LENGTH];
                MemoryStream stream = null;
                try
                {
                    // Create a memory output stream and properly arrange each data field into buffer
                    stream = new MemoryStream(buff);
                    using (BinaryWriter fw = new BinaryWriter(stream, Encoding.ASCII))
                    {
                        // Let the writer object handle disposing this memory stream
                        stream = null;

                        // Write the signing key
                        fw.Write(_dataList["modulus"]);
                        fw.Write(_dataList["exponent"]);
                    }
                }
                finally
                {
                    if (stream != null)
                        stream.Close();
                }

                _unsignedBlob = buff;
            }

            return _unsignedBlob;
        }


        /// <summary>
        /// Authenticate a Key manifest file by checking the key hash and checking the signature
        /// </summary>
        /// <param name="ManifestFile">Byte array of manifest data</param>
        /// <param name="KeyManifestID">Key manifest ID from the fuse configuration</param>
        /// <param name="OEM_KEY_HASH_1">OEM key hash from the fuse configuration</param>
        /// <param name="IBBSigningKeyHash">Hash of the key which should be certified by the key manifest</param>
        internal static void AuthenticateManifest(byte[] ManifestFile, uint KeyManifestID, byte[] OEM_KEY_HASH_1, byte[] IBBSigningKeyHash)
        {
            // 4 * 1024 = 4096: the manifest plus its zero padding, as written by generateManifest.
            if(ManifestFile.Length != KEY_MANIFEST_SIZE * 4)
            {
                throw new ManifestGeneratorException("Key manifest has illegal size, must be 4kb");
            }

            MemoryStream stream = null;

            try
            {
                stream = new MemoryStream(ManifestFile);
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    stream = null;

                    // These offsets assume DATA_SIZE is 4: a four-character ID, four 32-bit words,
                    // then the 32-byte certified key hash at offset 20.
                    char[] id = reader.ReadChars(DATA_SIZE);
                    uint version = reader.ReadUInt32();
                    uint size = reader.ReadUInt32();
                    uint SVN = reader.ReadUInt32();
                    uint manifestID = reader.ReadUInt32();
                    byte[] IBBSKHash = reader.ReadBytes(DATA_SIZE*8);   // IBB signing key used for certification
                    // This skips reserved1 (456 bytes, DATA_SIZE*114), landing at offset 508 where
                    // the signing key's modulus starts.
                    reader.BaseStream.Seek(456, SeekOrigin.Current);
                    byte[] keyModulus = reader.ReadBytes(ManifestPublicKey.KEY_BYTE_LENGTH); // the key used for signing this manifest
                    byte[] keyExponent = reader.ReadBytes(ManifestPublicKey.KEY_INFO_BYTE_LENGTH);
                    byte[] signature = reader.ReadBytes(ManifestPublicKey.KEY_BYTE_LENGTH);
                    byte[] padding = reader.ReadBytes(KEY_MANIFEST_PAD_SIZE);
                    // The signed bytes are reread raw from the start, so the signature covers
                    // exactly what is in the file rather than values rebuilt from the parsed
                    // fields.
                    reader.BaseStream.Seek(0, SeekOrigin.Begin);
                    byte[] signedData = reader.ReadBytes(KEY_MANIFSET_SIGNED_DATA_LENGTH);

                    // Header, range, padding and key checks all run before the RSA check. Every
                    // failure throws; the method returns normally only when all checks pass.
                    if (!Utilities.AreArraysEqual<char>(id, KEY_MANIFEST_ID.ToCharArray()))
                    {
                        throw new ManifestGeneratorException("Key manifest has illegal ID");
                    }
                    if (version != 1)
                    {
                        throw new ManifestGeneratorException("Key manifest has illegal version");
                    }
                    if (size != KEY_MANIFEST_SIZE)
                    {
                        throw new ManifestGeneratorException("Key manifest has illegal manifest size");
                    }
                    if (SVN > MAX_KMSVN)
                    {
                        throw new ManifestGeneratorException("Key manifest has illegal SVN");
                    }
                    if (manifestID != KeyManifestID)
                    {
                        throw new ManifestGeneratorException("Key manifest key manifest ID does not match the fuse configuration file");
                    }

                    // Make sure padding consists of all zeros
                    foreach (byte b in padding)
                    {
                        if (b != PADDING_BYTE)
                            throw new ManifestGeneratorException("Key manifest padding error");
                    }

                    // Read / generate public keys and manifest signing signatures
                    ManifestPublicKey keyPub = new ManifestPublicKey(keyModulus, keyExponent, ManifestPublicKey.KeyEncoding.LittleEndian);

                    // Check to see if keys match what's expected
                    if (!Utilities.AreArraysEqual<byte>(keyPub.GetSha256(), OEM_KEY_HASH_1))
                    {
                        throw new ManifestGeneratorException("Signing key in key manifest does not match fuse configuration");
                    }

                    // The key certified here must be the key that signs the secure boot manifest;
                    // callers pass that key's hash.
                    if (!Utilities.AreArraysEqual<byte>(IBBSKHash, IBBSigningKeyHash))
                    {
                        throw new ManifestGeneratorException("Key certified by key manifest doesn't match secure boot manifest public key");
                    }

                    // Swap the endianness of the signature and verify
                    Array.Reverse(signature);
                    // The stored signature was reversed back above, and the digest is reversed the
                    // same way as when generateManifest verified it.
                    byte[] manifestHash = Utilities.Sha256Blob(signedData);
                    Array.Reverse(manifestHash);
                    if (!keyPub.GetRSA().VerifyHash(manifestHash, CryptoConfig.MapNameToOID("SHA256"), signature))
                    {
                        throw new ManifestGeneratorException("Key manifest has illegal signature");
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
        }
    }
}

using System;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace SecureBootManifestTool.Generator
{
    /// <summary>
    /// Represents a secure boot manifest. This class contains information needed to build a valid secure boot manifest including IBB, OEM data and debug information.
    /// </summary>
    public sealed class SecureBootManifest : Manifest
    {
        /// <summary>
        /// Constants.
        /// </summary>
        public const int IBBDataSize = 130048;
        /// <summary>
        /// The OEM data area is 400 bytes; a shorter OEM file is zero-padded on the right.
        /// </summary>
        public const int OEMDataSize = 400;
        public const string SECURE_BOOT_MANIFEST_ID = "$VBM";
        /// <summary>
        /// With DATA_SIZE 4, the signed fields sum to 508 bytes: 4+4+4+4 (id, version, size, svn),
        /// reserved1 4, IBB hash 32, reserved2 4, reserved3 32, OEM data 400, debug activation 4,
        /// debug session id 16.
        /// </summary>
        public const int SECURE_BOOT_MANIFSET_SIGNED_DATA_LENGTH = 508;
        /// <summary>
        /// The 1024 bytes hold the 508 signed bytes, the modulus, the exponent and the 256-byte
        /// signature. Adding the 130048-byte IBB area gives 131072 bytes, plus 4096 when a key
        /// manifest is prepended.
        /// </summary>
        public const uint SECURE_BOOT_MANIFEST_SIZE = 1024;
        /// <summary>
        /// SVN must be in 0..63.
        /// </summary>
        public const int MAX_SVN = 63;

        /// <summary>
        /// Fields
        /// </summary>
        private byte[] _SVN;
        private byte[] _ibbHash;
        private byte[] _OEMdata;
        private byte[] _debugActiviation;
        private byte[] _debugSessionID;
        private byte[] _exponent;
        private byte[] _modulus;
        private byte[] _ibbData;
        private byte[] _signedBlob = null;
        private byte[] _unsignedBlob = null;

        /// <summary>
        /// This is null when the fuses don't use a key manifest; generateManifest then writes
        /// nothing in front of the manifest.
        /// </summary>
        private byte[] _keyManifest;
        private byte[] _manifestID = getByteArray(SECURE_BOOT_MANIFEST_ID.ToCharArray(), DATA_SIZE);
        private byte[] _manifestVersion = getByteArray(1, DATA_SIZE);
        private byte[] _manifestSize = getByteArray(SECURE_BOOT_MANIFEST_SIZE, DATA_SIZE);

        /// <summary>
        /// Constructor. Generates the data blob for the manifest with the arguments
        /// </summary>
        /// <param name="fuseFile">Fuse configuration file</param>
        /// <param name="keyManifestFile">Optional key manifest file</param>
        /// <param name="ibbFile">IBB file</param>
        /// <param name="SVN">SVN identifier</param>
        /// <param name="signingKeyFile">Public key file used for signing the manifest</param>
        /// <param name="oemDataFile">Optional OEM data file</param>
        internal SecureBootManifest(string fuseFile, string keyManifestFile, string ibbFile, string SVN, string signingKeyFile, string oemDataFile)
            : base()
        {
            byte[] IBBBuff = new byte[IBBDataSize];
            byte[] IBBData;
            byte[] SigningPublicKeyData = null;
            byte[] OEMDataBuff = new byte[OEMDataSize];
            byte[] OEMData = null;
            ManifestPublicKey SigningManifestPublicKey = null;
            byte[] KeyManifestData = null;
            uint SVNInt = 0;
            // This constructor always leaves the debug session ID as Guid.Empty (16 zero bytes)
            // and debug activation at 0.
            Guid debugSessionID = Guid.Empty;
            uint debugActivation = 0; // disabled      

            FuseConfiguration fuses = new FuseConfiguration(fuseFile);
            
            // Read IBB file
            try
            {
                IBBData = File.ReadAllBytes(ibbFile);
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error reading IBB file: " + ex.Message);
            }

            // Right-align the IBB data in the larger buffer and pad the left with 0 values
            if (IBBData.Length > IBBDataSize)
            {
                throw new ManifestGeneratorException("IBB file has the wrong length. IBB must be no more than " + IBBDataSize + " bytes long");
            }
            // The IBB is right-aligned. For example, a 100000-byte IBB is copied to offset 30048
            // and bytes 0..30047 stay zero, while an empty IBB leaves the whole buffer zero.
            Array.Copy(IBBData, 0, IBBBuff, IBBDataSize - IBBData.Length, IBBData.Length);

            // Parse SVN
            try
            {
                SVNInt = uint.Parse(SVN);
                if (SVNInt > MAX_SVN)
                {
                    throw new ManifestGeneratorException("SVN should not exceed " + MAX_SVN);
                }
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Illegal SVN identifier: " + SVN + " - " + ex.Message);
            }  
          
            // Read signing public key file
            try
            {
                SigningPublicKeyData = File.ReadAllBytes(signingKeyFile);
                // As in KeyManifest, the last three characters of the path choose the key format.
                SigningManifestPublicKey = ManifestPublicKey.ReadPublicKey(SigningPublicKeyData, signingKeyFile.Substring(signingKeyFile.Length - 3));
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error reading public key file: " + ex.Message);
            }

            // Figure out if Key manifest file is needed
            if (fuses.KEY_MANIFEST_ID == 0)
            {
                // Without key manifest support, the signing key must hash to OEM_KEY_HASH_1
                // directly, and any non-blank key manifest path is refused.
                byte[] SHA256SigningPublicKey = SigningManifestPublicKey.GetSha256();
                if (!Utilities.AreArraysEqual<byte>(SHA256SigningPublicKey, fuses.OEM_KEY_HASH_1))
                {
                    throw new ManifestGeneratorException("Given public key doesn't match fuse configuration (Key manifest is not supported by fuse configuration)");
                }

                if (!String.IsNullOrWhiteSpace(keyManifestFile))
                {
                    throw new ManifestGeneratorException("Fuse configuration file does not support key manifest, but key manifest file was given");
                }
            }
            else
            {
                // With key manifest support, the key manifest is authenticated here and must
                // certify this signing key's hash. It is authenticated again in generateManifest
                // against the fuse file given there.
                if (keyManifestFile == null)
                {
                    throw new ManifestGeneratorException("Fuse configuration indicates that key manifest file should be used, but none was provided");
                }

                // Authenticate key manifest file
                try
                {
                    KeyManifestData = File.ReadAllBytes(keyManifestFile);
                    KeyManifest.AuthenticateManifest(KeyManifestData, fuses.KEY_MANIFEST_ID, fuses.OEM_KEY_HASH_1, SigningManifestPublicKey.GetSha256());
                }
                catch (Exception ex)
                {
                    throw new ManifestGeneratorException("Error authenticating key manifest file: " + ex.Message);
                }
            }

            // OEM data optional
            if (!String.IsNullOrWhiteSpace(oemDataFile))
            {
                try
                {
                    OEMData = File.ReadAllBytes(oemDataFile);
                }
                catch (Exception ex)
                {
                    throw new ManifestGeneratorException("Error reading OEM data file: " + ex.Message);
                }

                // Left-align the OEM data in the buffer and pad the right with 0 values
                if (OEMData.Length > OEMDataSize)
                {
                    throw new ManifestGeneratorException("OEM data file has the wrong length. it must be no more than " + OEMDataSize + " bytes long");
                }
                // An empty OEM file only triggers a warning, and the 400-byte area stays all zero.
                if (OEMData.Length == 0)
                {
                    Console.WriteLine("WARNING: The OEM data file " + oemDataFile + " is empty.");
                }
                else
                {
                    Array.Copy(OEMData, 0, OEMDataBuff, 0, OEMData.Length);
                }
            }

            try
            {
                _SVN = getByteArray(SVNInt, DATA_SIZE);
                // The hash covers the full 130048-byte padded buffer, not the raw file, which is
                // also what ManifestVerifier hashes.
                _ibbHash = Utilities.Sha256Blob(IBBBuff);
                _OEMdata = OEMDataBuff;
                _debugActiviation = getByteArray(debugActivation, DATA_SIZE);
                _debugSessionID = debugSessionID.ToByteArray();
                _modulus = SigningManifestPublicKey.GetModulus(ManifestPublicKey.KeyEncoding.LittleEndian);
                _exponent = SigningManifestPublicKey.GetExponent(ManifestPublicKey.KeyEncoding.LittleEndian);
                _ibbData = IBBBuff;
                _keyManifest = KeyManifestData;

                // As in KeyManifest, insertion order does not set the layout; getSignedBlob writes
                // the fields by name.
                _dataList.Add("manifest id", _manifestID);
                _dataList.Add("manifest version", _manifestVersion);
                _dataList.Add("manifest size", _manifestSize);
                _dataList.Add("svn", _SVN);
                _dataList.Add("reserved1", new byte[DATA_SIZE*1]);
                _dataList.Add("ibb hash", _ibbHash);
                _dataList.Add("reserved2", new byte[DATA_SIZE*1]);
                _dataList.Add("reserved3", new byte[DATA_SIZE*8]);
                _dataList.Add("oem data", _OEMdata);
                _dataList.Add("debug activation", _debugActiviation);
                _dataList.Add("debug session id", _debugSessionID);
                _dataList.Add("modulus", _modulus);
                _dataList.Add("exponent", _exponent);
                _dataList.Add("ibb data", _ibbData);
                // This value is null when no key manifest is used, and generateManifest skips
                // writing it.
                _dataList.Add("key manifest", _keyManifest);
                _dataList.Add("type", Encoding.ASCII.GetBytes(this.GetType().Name));
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Internal error occurred: " + ex.Message);
            }
        }


        /// <summary>
        /// Generates a SecureBoot Manifest file with information from this manifest's data
        /// </summary>
        /// <param name="signatureFile">Signature file</param>
        /// <param name="fuseFile">Fuse configuration file</param>
        /// <param name="filename">Output path of file</param>
        internal override void generateManifest(string signatureFile, string fuseFile, string filename)
        {
            byte[] Signature;
            ManifestPublicKey SigningManifestPublicKey = null;
            RSACryptoServiceProvider RSA = null;
            FuseConfiguration fuses = new FuseConfiguration(fuseFile);

            // Read Signature file signature file
            try
            {
                Signature = File.ReadAllBytes(signatureFile);
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error reading signature file: " + ex.Message);
            }

            if (Signature.Length != ManifestPublicKey.KEY_BYTE_LENGTH)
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
            // As in KeyManifest, the signer must have signed the byte-reversed digest of the 508
            // signed bytes.
            Array.Reverse(Hash);

            using (RSA)
            {
                // The signature is checked against the embedded key in the supplied byte order,
                // before the fuse consistency checks below.
                if (!RSA.VerifyHash(Hash, CryptoConfig.MapNameToOID("SHA256"), Signature))
                {
                    throw new ManifestGeneratorException("Signature confirmation failed. The RSA signature does not match the data in the manifest");
                }
            }

            // SHA256 Signature (bytes are reversed)
            Array.Reverse(Signature);

            // Figure out if manifest is generated correctly
            if (fuses.KEY_MANIFEST_ID == 0)
            {
                // The fuse file given here may differ from the one used at construction, so the
                // presence of a key manifest must agree with it.
                if (_keyManifest != null)
                {
                    throw new ManifestGeneratorException("The secure boot manifest was created with a key manifest, but the fuse configuration indicates that key manifest should not be used");
                }

                if (!Utilities.AreArraysEqual<byte>(SigningManifestPublicKey.GetSha256(), fuses.OEM_KEY_HASH_1))
                {
                    throw new ManifestGeneratorException("Signing public key doesn't match fuse configuration file");
                }
            }
            else
            {
                if (_keyManifest == null)
                {
                    throw new ManifestGeneratorException("The secure boot manifest was created without a key manifest, but the fuse configuration indicates a key manifest should be present");
                }

                try
                {
                    KeyManifest.AuthenticateManifest(_keyManifest, fuses.KEY_MANIFEST_ID, fuses.OEM_KEY_HASH_1, SigningManifestPublicKey.GetSha256());
                }
                catch (Exception ex)
                {
                    throw new ManifestGeneratorException("Error authenticating key manifest information: " + ex.Message);
                }
            }

            // Create a file output stream and write out SB manifest
            FileStream ofile = null;
            try
            {
                ofile = new FileStream(filename, FileMode.Create);
                using (BinaryWriter fw = new BinaryWriter(ofile))
                {
                    // From here the writer owns and closes the stream. Clearing ofile stops
                    // finally from closing it a second time.
                    ofile = null;

                    // Field in byte data which are optional
                    if (_dataList["key manifest"] != null)
                    {
                        // The key manifest goes first, filling the 4096 bytes that
                        // ManifestVerifier expects ahead of the secure boot manifest.
                        fw.Write(_dataList["key manifest"]);
                    }

                    // Next come 508 signed bytes, the modulus and exponent, the reversed
                    // signature, then the IBB data; no padding follows.
                    fw.Write(getSignedBlob());
                    fw.Write(getUnsignedBlob());
                    fw.Write(Signature);
                    fw.Write(_dataList["ibb data"]);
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
                byte[] buff = new byte[SECURE_BOOT_MANIFSET_SIGNED_DATA_LENGTH];
                MemoryStream stream = null;
                try
                {
                    // Create a memory output stream and properly arrange each data field into buffer
                    stream = new MemoryStream(buff);
                    using (BinaryWriter fw = new BinaryWriter(stream, Encoding.ASCII))
                    {
                        stream = null;

                        // This write order is the layout ManifestVerifier parses. Changing it
                        // breaks both the parser and every existing signature.
                        fw.Write(_dataList["manifest id"]);
                        fw.Write(_dataList["manifest version"]);
                        fw.Write(_dataList["manifest size"]);
                        fw.Write(_dataList["svn"]);
                        fw.Write(_dataList["reserved1"]);
                        fw.Write(_dataList["ibb hash"]);
                        fw.Write(_dataList["reserved2"]);
                        fw.Write(_dataList["reserved3"]);
                        fw.Write(_dataList["oem data"]);
                        fw.Write(_dataList["debug activation"]);
                        fw.Write(_dataList["debug session id"]);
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
        /// Gets the unsigned data blob for this manifest. It creates the blob from a concatenation of the data for each field combined into one. 
        /// This method is used for the signing process.
        /// </summary>
        /// <returns>Unsigned data blob of the manifest</returns>
        protected override byte[] getUnsignedBlob()
        {
            if (_unsignedBlob == null)
            {
                byte[] buff = new byte[ManifestPublicKey.KEY_BYTE_LENGTH + ManifestPublicKey.KEY_INFO_BYTE_LENGTH];
                MemoryStream stream = null;
                try
                {
                    // Create a memory output stream and properly arrange each data field into buffer
                    stream = new MemoryStream(buff);
                    using (BinaryWriter fw = new BinaryWriter(stream, Encoding.ASCII))
                    {
                        stream = null;

                        // Write out modulus and exponent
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
        /// Alternate constructor. Creates manifest from a previously saved XML file for the this object.
        /// </summary>
        /// <param name="fileName">Intermediate XML file</param>
        internal SecureBootManifest(string fileName)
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
            // This is a case-insensitive compare against "SecureBootManifest", so an intermediate
            // file from KeyManifest is rejected.
            if (!Encoding.ASCII.GetString(_dataList["type"]).Equals(this.GetType().Name, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManifestGeneratorException("Intermediate file doesn't match operation");
            }

            // Fill in the data
            _manifestID = _dataList["manifest id"];
            _manifestVersion = _dataList["manifest version"];
            _manifestSize = _dataList["manifest size"];
            _SVN = _dataList["svn"];
            _ibbHash = _dataList["ibb hash"];
            _OEMdata = _dataList["oem data"];
            _debugActiviation = _dataList["debug activation"];
            _debugSessionID = _dataList["debug session id"];
            _modulus = _dataList["modulus"];
            _exponent = _dataList["exponent"];
            _ibbData = _dataList["ibb data"];
            // This is null when the manifest was built without a key manifest.
            _keyManifest = _dataList["key manifest"];
        }
    }
}

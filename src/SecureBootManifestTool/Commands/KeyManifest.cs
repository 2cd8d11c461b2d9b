/*
 * Builds, finalizes and checks a key manifest. The manifest is a 508-byte signed header (ID,
 * version, size, SVN, flags, key manifest ID, key hash, image ID, reserved zeros), then the
 * signing key's modulus and exponent, a 256-byte signature and zero padding sized by the image
 * type. The first constructor takes a fuse file, the key to certify and the signing key, and
 * builds the fields into the shared _dataList, which the base class can save as a hash-protected
 * intermediate file. The second constructor reads that file back. generateManifest then checks an
 * externally made signature over the CSS header plus the signed header, and writes the final file.
 * AuthenticateManifest parses such a file and checks it against a fuse configuration.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SecureBootManifestTool.Cryptography;

namespace SecureBootManifestTool.Commands
{
    // A KeyManifest creates a KM blob of length 1024 (or 2048)
    public sealed class KeyManifest : Manifest
    {
        // Key manifest length - either 1024 or 2048, determined by platfrom
        public const int KEY_MANIFEST_SIZE = 1024;

        /// <summary>
        /// Reserved and padding areas are written as freshly zeroed arrays, and
        /// AuthenticateManifest rejects any nonzero byte in them.
        /// </summary>
        private const byte PADDING_BYTE = 0x00;             // All 0 padding
        /// <summary>
        /// The SVN fits in 4 bits, so 0 through 15 are allowed; the constructor rejects larger
        /// input and AuthenticateManifest rejects larger stored values.
        /// </summary>
        public const int MAX_KMSVN = 0xF;                   // 4 bits KMSVN
        /// <summary>
        /// Written as four ASCII bytes at the start of the blob and compared character by character
        /// during authentication.
        /// </summary>
        public const string KEY_MANIFEST_ID = "$SKM";       // The Key Manifest ID as defined by the spec
        /// <summary>
        /// 484 bytes (32 hash + 4 image ID + 448 reserved) plus six 4-byte fields (ID, version,
        /// size, SVN, flags, key manifest ID) gives 508, the exact size of the array getSignedBlob
        /// fills.
        /// </summary>
        public const int KEY_MANIFSET_SIGNED_DATA_LENGTH = 484 * sizeof(byte) + 6 * sizeof(uint); // Data that is signed

        // Key manifest specific fields (shared ones are in parent type)
        private const string FIELD_MANIFEST_KM_SVN = "kmsvn";
        /// <summary>
        /// These names are the keys of _dataList and are stored in the intermediate file, so
        /// renaming one stops older intermediate files from loading.
        /// </summary>
        private const string FIELD_MANIFEST_FLAGS = "manifest flags";
        private const string FIELD_MANIFEST_KM_ID = "key manifest id";
        private const string FIELD_MANIFEST_KEY_HASH = "key hash";
        private const string FIELD_MANIFEST_IMAGE_ID = "image id";
        private const string FIELD_MANIFEST_RESERVED = "reserved";

        // All the fields of the key manifest..
        private byte[] _manifestID = getByteArray(KEY_MANIFEST_ID.ToCharArray(), 4);
        /// <summary>
        /// Version and size are fixed; AuthenticateManifest requires version to equal
        /// MANIFEST_VERISON and size to equal 256.
        /// </summary>
        private byte[] _manifestVersion = getByteArray(MANIFEST_VERISON);
        private byte[] _manifestSize = getByteArray(256u);
        /// <summary>
        /// Set from the inputs in the first constructor; the deserializing constructor fills the
        /// key manifest ID, hash, image ID, modulus and exponent from _dataList.
        /// </summary>
        private byte[] _KMSVN;
        private byte[] _manifestFlags;
        private byte[] _keyManifestID;
        private byte[] _keyHash;
        private byte[] _imageID;
        /// <summary>
        /// Exponent and modulus are the signing key in little-endian form; generateManifest
        /// rebuilds the RSA key from them.
        /// </summary>
        private byte[] _exponent;
        private byte[] _modulus;

        // Signed data blob that comes from data above
        private byte[] _signedBlob = null;

        // The type of the given manifest
        ImageType _imageType;

        // When serializing a manifest from the file system (intermediate file) this is called
        internal KeyManifest(string fuseFile, string keyFile, string imageType, string KMSVNstr, string signingKeyFile)
        {
            uint KMSVN = 0;
            uint keyManifestId = 0;
            RsaKey rsa = null;
            byte[] keyHash = null;
            RsaKey signingRsa = null;
            byte[] signingKeyHash = null;
            // Reused for the raw bytes of both key files, signing key first.
            byte[] fileRAWdata = null;

            FuseConfiguration fc = new FuseConfiguration(fuseFile);

            // A zero KEY_MANIFEST_ID means the fuse configuration has no key manifest, so
            // construction stops before any key file is read.
            if (fc.KEY_MANIFEST_ID == 0)
            {
                throw new ManifestGeneratorException("The given fuse configuration does not support key manifest");
            }

            keyManifestId = fc.KEY_MANIFEST_ID;
            _imageType = ImageType.GetImageTypeByName(imageType);

            try
            {
                fileRAWdata = File.ReadAllBytes(signingKeyFile);
                // The last three characters of the file name select the key format; a name shorter
                // than three characters throws here and is reported as a signing key read error.
                signingRsa = RsaKey.FromFile(fileRAWdata, signingKeyFile.Substring(signingKeyFile.Length - 3));
                // This hash must later equal the fuse OEM key hash.
                signingKeyHash = signingRsa.GetSha256();
            }
            catch (Exception e)
            {
                throw new ManifestGeneratorException("Error reading signing public key file: " + e.Message);
            }

            try
            {
                // Parse errors and the range check share one catch, so "16" yields "Illegal SVN
                // identifier: Key manifest SVN should not exceed 15", and "-1" fails as an
                // overflow.
                KMSVN = uint.Parse(KMSVNstr);
                if (KMSVN > MAX_KMSVN)
                {
                    throw new ManifestGeneratorException("Key manifest SVN should not exceed " + MAX_KMSVN);
                }
            }
            catch (Exception e)
            {
                throw new ManifestGeneratorException("Illegal SVN identifier: " + e.Message);
            }

            try
            {
                // The certified key only contributes its SHA-256 to the manifest; its modulus and
                // exponent are not stored.
                fileRAWdata = File.ReadAllBytes(keyFile);
                rsa = RsaKey.FromFile(fileRAWdata, keyFile.Substring(keyFile.Length - 3));
                keyHash = rsa.GetSha256();
            }
            catch (Exception e)
            {
                throw new ManifestGeneratorException("Error reading public key to certify file: " + e.Message);
            }

            // Check consistency between fuse and key file
            if (!Utilities.AreArraysEqual<byte>(signingKeyHash, fc.OEM_KEY_HASH_1))
            {
                // The signing key must hash to OEM_KEY_HASH_1; generateManifest and
                // AuthenticateManifest repeat this check.
                throw new ManifestGeneratorException("Signing key doesn't match fuse configuration");
            }

            try
            {
                _KMSVN = getByteArray(KMSVN);
                _keyManifestID = getByteArray(keyManifestId);
                _keyHash = keyHash;
                _manifestFlags = new byte[sizeof(uint)];

                // The image type ID becomes exactly four ASCII bytes, zero-filled if shorter; a
                // longer ID makes getByteArray throw, reported below as an internal error.
                _imageID = getByteArray(_imageType.ID.ToCharArray(), sizeof(uint));
                // The signing key's modulus and exponent are embedded, so a verifier can check the
                // signature without the fuse hash preimage.
                _modulus = signingRsa.GetModulus(RsaKey.KeyEncoding.LittleEndian);
                _exponent = signingRsa.GetExponent(RsaKey.KeyEncoding.LittleEndian);

                // Now add it to the field list in the order defined in the spec..
                _dataList.Add(FIELD_MANIFEST_ID, _manifestID);
                // Insertion order only sets the order of entries in the intermediate file;
                // getSignedBlob looks fields up by key, so the blob layout does not depend on it.
                _dataList.Add(FIELD_MANIFEST_VERSION, _manifestVersion);
                _dataList.Add(FIELD_MANIFEST_SIZE, _manifestSize);
                _dataList.Add(FIELD_MANIFEST_KM_SVN, _KMSVN);
                // Flags are all zero; AuthenticateManifest accepts no other value.
                _dataList.Add(FIELD_MANIFEST_FLAGS, new byte[sizeof(uint)]);
                _dataList.Add(FIELD_MANIFEST_KM_ID, _keyManifestID);
                _dataList.Add(FIELD_MANIFEST_KEY_HASH, _keyHash);
                _dataList.Add(FIELD_MANIFEST_IMAGE_ID, _imageID);
                // 448 zero bytes bring the signed header to 508 bytes.
                _dataList.Add(FIELD_MANIFEST_RESERVED, new byte[448]);
                _dataList.Add(FIELD_MANIFEST_MODULUS, _modulus);
                _dataList.Add(FIELD_MANIFEST_EXPONENT, _exponent);
                // The class name is stored so the deserializing constructor can refuse
                // intermediate files made for another manifest type.
                _dataList.Add(FIELD_MANIFEST_TYPE, Encoding.ASCII.GetBytes(GetType().Name));
            }
            catch (Exception e)
            {
                throw new ManifestGeneratorException("Internal error occurred: " + e.Message);
            }
        }

        // When de-serializing from an intermediate file this is called
        internal KeyManifest(string fileName)
        {
            try
            {
                // Deserialize recomputes the SHA-256 of the embedded field data and throws on
                // mismatch, which surfaces here as a read error.
                _dataList = XMLSerializerVerifier.Deserialize(File.ReadAllText(fileName));
            }
            catch (Exception e)
            {
                throw new ManifestGeneratorException("Cannot read from intermediate file, error: " + e.Message);
            }

            // Check for type
            if (!_dataList.ContainsKey(FIELD_MANIFEST_TYPE))
            {
                throw new ManifestGeneratorException("Illegal intermediate file, does not contain type information");
            }

            // The type name comparison ignores case.
            if (!Encoding.ASCII.GetString(_dataList[FIELD_MANIFEST_TYPE]).Equals(GetType().Name, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManifestGeneratorException("Intermediate file doesn't match operation");
            }

            // Now cache the data we need internally
            _keyManifestID = _dataList[FIELD_MANIFEST_KM_ID];
            // A missing field throws KeyNotFoundException from the dictionary indexer, unwrapped.
            _keyHash = _dataList[FIELD_MANIFEST_KEY_HASH];
            _imageID = _dataList[FIELD_MANIFEST_IMAGE_ID];
            _modulus = _dataList[FIELD_MANIFEST_MODULUS];
            _exponent = _dataList[FIELD_MANIFEST_EXPONENT];
            // The image type, recovered from the stored ID bytes, decides how much padding
            // generateManifest writes.
            _imageType = ImageType.GetImageTypeByID(_imageID);
        }

        // Attaches the signature and produces a KeyManifest
        internal override void generateManifest(string signatureFile, string fuseFile, string filename)
        {
            byte[] signature;
            RsaKey rsa = null;

            // The fuse file given here is checked on its own, independent of the one used when the
            // fields were built.
            FuseConfiguration fc = new FuseConfiguration(fuseFile);

            if (fc.KEY_MANIFEST_ID == 0)
            {
                throw new ManifestGeneratorException("The given fuse configuration does not support key manifest");
            }

            // Verify that fuse configuration matches the key to sign with here
            RsaKey rsaFuse = new RsaKey(_modulus, _exponent, RsaKey.KeyEncoding.LittleEndian);
            // rsaFuse and rsa below come from the same stored modulus and exponent.
            if (!Utilities.AreArraysEqual<byte>(rsaFuse.GetSha256(), fc.OEM_KEY_HASH_1))
            {
                throw new ManifestGeneratorException("Signing public key doesn't match fuse configuration file");
            }

            try
            {
                signature = File.ReadAllBytes(signatureFile);
            }
            catch (Exception e)
            {
                throw new ManifestGeneratorException("Error reading signature file: " + e.Message);
            }

            // Exactly 256 bytes, the size of the signature field AuthenticateManifest reads.
            if (signature.Length != 256)
            {
                throw new ManifestGeneratorException("Signature file has to be exactly 256 bytes long");
            }

            try
            {
                rsa = new RsaKey(_modulus, _exponent, RsaKey.KeyEncoding.LittleEndian);
            }
            catch (Exception e)
            {
                throw new ManifestGeneratorException("Error in public key: " + e.Message);
            }

            // Check that signature is valid
            byte[] hash = Crypto.Sha256(getSignedBlobWithCss());

            // The digest is the SHA-256 of CSS header plus the 508-byte signed blob, reversed;
            // AuthenticateManifest computes it the same way, so both must change together.
            Array.Reverse(hash);

            // Verification runs before the output file is opened, so a bad signature creates no
            // file.
            if (!Crypto.VerifySignature(rsa, hash, signature))
            {
                throw new ManifestGeneratorException("Signature confirmation failed. The RSA signature does not match the public key in the manifest previously created.");
            }

            // Reverse the signature to little endian
            Array.Reverse(signature);

            FileStream fs = null;

            // Write the whole file to disk (unsigned + signature)
            try
            {
                fs = new FileStream(filename, FileMode.Create);

                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    // The BinaryWriter now owns the stream and closes it on dispose, so fs is
                    // cleared to keep finally from closing it twice; if the writer's constructor
                    // threw, fs is still set and finally closes it.
                    fs = null;
                    // Output order: signed blob, modulus then exponent, little-endian signature,
                    // then KeyManifestPad zero bytes; with a 256-byte modulus and 4-byte exponent,
                    // everything before the padding is 1024 bytes.
                    bw.Write(getSignedBlob());
                    bw.Write(getUnsignedBlob());
                    bw.Write(signature);
                    bw.Write(new byte[_imageType.KeyManifestPad]);
                }
            }
            catch (Exception e)
            {
                // FileMode.Create has already created or truncated the file, so a failed write can
                // leave a partial file behind.
                throw new ManifestGeneratorException("Could not write output file: " + e.Message);
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
        }

        // Returns the raw signed data blob
        protected override byte[] getSignedBlob()
        {
            // Built once and cached; later calls return the same array, so edits to _dataList
            // after the first call are not reflected.
            if (_signedBlob == null)
            {
                // Only the fields above
                byte[] blob = new byte[KEY_MANIFSET_SIGNED_DATA_LENGTH];
                MemoryStream ms = null;

                // Build up the byte array from the sub-fields
                try
                {
                    // The MemoryStream wraps the fixed 508-byte array and cannot grow, so fields
                    // totalling more than 508 bytes make a write throw; fewer leave trailing
                    // zeros.
                    ms = new MemoryStream(blob);

                    using (BinaryWriter bw = new BinaryWriter(ms, ASCIIEncoding.ASCII))
                    {
                        // Same ownership handoff as in generateManifest: the writer closes the
                        // stream.
                        ms = null;
                        // Written in layout order regardless of dictionary order.
                        bw.Write(_dataList[FIELD_MANIFEST_ID]);
                        bw.Write(_dataList[FIELD_MANIFEST_VERSION]);
                        bw.Write(_dataList[FIELD_MANIFEST_SIZE]);
                        bw.Write(_dataList[FIELD_MANIFEST_KM_SVN]);
                        bw.Write(_dataList[FIELD_MANIFEST_FLAGS]);
                        bw.Write(_dataList[FIELD_MANIFEST_KM_ID]);
                        bw.Write(_dataList[FIELD_MANIFEST_KEY_HASH]);
                        bw.Write(_dataList[FIELD_MANIFEST_IMAGE_ID]);
                        bw.Write(_dataList[FIELD_MANIFEST_RESERVED]);
                    }
                }
                finally
                {
                    if (ms != null)
                    {
                        ms.Close();
                    }
                }

                _signedBlob = blob;
            }

            return _signedBlob;
        }

        // Helper function for validating a key manifest blob and extracting key hash + image type
        // Throws an exception if something is wrong
        internal static void AuthenticateManifest(byte[] keyManifestFile, FuseConfiguration fuses,
                                                  out ImageType imageType, out byte[] keyHash)
        {
            // Only the fixed 1024-byte part is required; padding beyond it is read from whatever
            // bytes remain.
            if (keyManifestFile.Length < KEY_MANIFEST_SIZE)
            {
                throw new ManifestGeneratorException("Key manifest file is too small");
            }

            using (MemoryStream ms = new MemoryStream(keyManifestFile))
            {
                using (BinaryReader br = new BinaryReader(ms, ASCIIEncoding.ASCII))
                {
                    // The byte-array reader uses ASCII, so the four-character ID and image ID
                    // reads consume exactly four bytes each.
                    AuthenticateManifest(br, fuses, out imageType, out keyHash);
                }
            }
        }

        /// <summary>
        /// Reads one manifest from the reader's current position and leaves the stream just past
        /// its padding, so callers can keep reading from the same stream; the stream must support
        /// seeking.
        /// </summary>
        internal static void AuthenticateManifest(BinaryReader br,
                                                  FuseConfiguration fuses, out ImageType imageType, out byte[] keyHash)
        {
            // get start position from underlying stream
            long startPosSignedData = br.BaseStream.Position;
            char[] manifestID = br.ReadChars(4);
            uint version = br.ReadUInt32();
            uint manifestSize = br.ReadUInt32();
            uint KMSVN = br.ReadUInt32();
            uint keyManifestFlags = br.ReadUInt32();
            uint keyManifestID = br.ReadUInt32();
            // Returned to the caller through the out parameter; it is the hash of the certified
            // key.
            keyHash = br.ReadBytes(32);
            char[] imageID = br.ReadChars(4);
            byte[] reserved = br.ReadBytes(448);
            byte[] modulus = br.ReadBytes(256);
            byte[] exponent = br.ReadBytes(4);
            // The signature is stored little-endian and is reversed below before verification.
            byte[] signature = br.ReadBytes(256);
            // determine the image type from ID
            imageType = ImageType.GetImageTypeByID(imageID);
            //bytes to pad the key manifest to the actual image size
            byte[] padding = br.ReadBytes(imageType.KeyManifestPad);
            // get end position after the reads
            long endPos = br.BaseStream.Position;
            // seek to the start of the stream
            br.BaseStream.Seek(startPosSignedData, SeekOrigin.Begin);
            // read in full the signed data file
            byte[] signedData = br.ReadBytes(KEY_MANIFSET_SIGNED_DATA_LENGTH);
            // seek back to the recorded position above
            br.BaseStream.Seek(endPos, SeekOrigin.Begin);

            // ok now check the fixed fields - first string comparisons
            if (!Utilities.AreArraysEqual<char>(manifestID, KEY_MANIFEST_ID.ToCharArray()))
            {
                throw new ManifestGeneratorException("Key manifest has illegal ID");
            }

            // Fixed fields are checked before any cryptographic work, in order: ID, version, size,
            // SVN, flags.
            if (version != MANIFEST_VERISON)
            {
                throw new ManifestGeneratorException("Key manifest has illegal version");
            }

            // The size field must hold 256, the value the first constructor writes.
            if (manifestSize != 256)
            {
                throw new ManifestGeneratorException("Key manifest has illegal manifest size");
            }

            if (KMSVN > MAX_KMSVN)
            {
                throw new ManifestGeneratorException("Key manifest has illegal SVN");
            }

            if (keyManifestFlags != 0)
            {
                throw new ManifestGeneratorException("Key manifest has illegal manifest flags");
            }

            // Verify that the key manifest ID is as expected
            if (keyManifestID != fuses.KEY_MANIFEST_ID)
            {
                // The key manifest ID must equal the fuse configuration's ID.
                throw new ManifestGeneratorException("Key manifest ID does not match the fuse configuration file");
            }

            // Every reserved byte must be zero.
            foreach (byte b in reserved)
            {
                if (b != 0)
                {
                    throw new ManifestGeneratorException("Key manifest reserved area error");
                }
            }

            // Every padding byte must be zero.
            foreach (byte b in padding)
            {
                if (b != 0)
                {
                    throw new ManifestGeneratorException("Key manifest padding area error");
                }
            }

            // now we can verify the signature
            RsaKey rsa = new RsaKey(modulus, exponent, RsaKey.KeyEncoding.LittleEndian);

            // Check that signature belongs to the key that is installed on device (matches the OEM key hash of fuses on HW)
            if (!Utilities.AreArraysEqual<byte>(rsa.GetSha256(), fuses.OEM_KEY_HASH_1))
            {
                // The embedded signing key must hash to the fuse OEM key hash before its signature
                // counts.
                throw new ManifestGeneratorException("Signing key in key manifest does not match fuse configuration");
            }

            // Reverse that signature into RSA encoding
            Array.Reverse(signature);

            // Get digest
            byte[] digest = Crypto.Sha256(Utilities.ConcatArrays(CSSHeader.GetBuffer(), signedData));

            // Same digest steps as generateManifest: SHA-256 over CSS header plus the 508 signed
            // bytes, then reversed.
            Array.Reverse(digest);

            if (!Crypto.VerifySignature(rsa, digest, signature))
            {
                // Failure here means the embedded key did not produce the signature over this
                // header.
                throw new ManifestGeneratorException("Key manifest has illegal signature");
            }

        }
    }
}

/*
 * Builds, signs and checks object manifests for secure boot images. The first constructor
 * validates an image, an SVN, a signing key, optional OEM data and, when the fuses enable one, a
 * key manifest, and records each field in _dataList. The second constructor reloads those fields
 * from an intermediate XML file. getSignedBlob lays out the signed region from _dataList.
 * generateManifest checks an externally made signature over that region and writes the final file.
 * The static AuthenticateManifest parses and verifies such a manifest from a reader.
 */
using System;
using System.Text;
using System.IO;
using System.Linq;
using SecureBootManifestTool.Cryptography;

namespace SecureBootManifestTool.Commands
{
    public sealed class ObjectManifest : Manifest
    {
        public const int OEMDataSize = 0x1a4;
        /// <summary>
        /// The field sizes add up as follows. ID, version, size, SVN and flags (4 bytes each),
        /// image hash 32, image size 4, reserved 32 and OEM data 0x1a4 (420) give 508 = 0x1fc
        /// signed bytes. Adding modulus 256, exponent 4 and signature 256 gives 1024 = 0x400.
        /// </summary>
        public const int OBJECT_MANIFEST_SIGNED_DATA_LENGTH = 0x1fc;
        public const int OBJECT_MANIFEST_SIGNED_DATA_WITH_CSS_LENGTH = 0x27c;
        public const uint OBJECT_MANIFEST_SIZE = 0x400;
        /// <summary>
        /// This is the highest accepted security version number; construction rejects anything
        /// above it.
        /// </summary>
        public const int MAX_SVN = 63;
        private const string FIELD_MANIFEST_SVN = "svn";
        private const string FIELD_MANIFEST_FLAGS = "manifest flags";
        private const string FIELD_MANIFEST_IMAGE_HASH = "image hash";
        private const string FIELD_MANIFEST_IMAGE_SIZE = "image size";
        private const string FIELD_MANIFEST_RESERVED = "reserved";
        private const string FIELD_MANIFEST_OEM_DATA = "oem data";
        private const string FIELD_MANIFEST_IMAGE_DATA = "image data";
        private const string FIELD_MANIFEST_KEY_MANIFEST = "key manifest";

        private byte[] _manifestID;
        private byte[] _manifestVersion = getByteArray(MANIFEST_VERISON);
        /// <summary>
        /// The manifest size field is fixed at 256, and AuthenticateManifest rejects any other
        /// value.
        /// </summary>
        private byte[] _manifestSize = getByteArray(256u);
        private byte[] _SVN;
        private byte[] _imageHash;
        private byte[] _imageSize;
        private byte[] _OEMdata;
        private byte[] _exponent;
        private byte[] _modulus;
        private byte[] _imageData;

        /// <summary>
        /// Caches the signed region, built on the first getSignedBlob call.
        /// </summary>
        private byte[] _signedBlob;
        /// <summary>
        /// Holds the raw key manifest bytes; it stays null when the fuses disable key manifests,
        /// and generateManifest then writes none.
        /// </summary>
        private byte[] _keyManifest;

        private ImageType _imageType;

        internal ObjectManifest(string fuseFile, string keyManifestFile, string imageType, string imageFile, string SVN, string signingKeyFile, string oemDataFile)
        {
            // The image type drives the ID, the size limit and padding; its ID is stored as a
            // 4-byte field.
            _imageType = ImageType.GetImageTypeByName(imageType);
            _manifestID = getByteArray(_imageType.ID.ToCharArray(), 4);
            var fuses = new FuseConfiguration(fuseFile);

            byte[] buffer;
            try
            {
                buffer = File.ReadAllBytes(imageFile);
                // An empty image is allowed with a warning; for padded types it becomes all zeros.
                if (buffer.Length == 0)
                {
                    Console.WriteLine("WARNING: Image file has length zero");
                }
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error reading image file: " + ex.Message);
            }

            // Ensure image is no larger than what this image type says is allowed
            if (buffer.Length > _imageType.ImageSize)
            {
                throw new ManifestGeneratorException(_imageType.Name + " image file has the wrong length. It must be no more than " + _imageType.ImageSize + " bytes long");
            }

            byte[] imageData;

            // If image is required to be padded, do so
            if (_imageType.Padded)
            {
                imageData = new byte[_imageType.ImageSize];
                // Padded images are right-aligned: the file is copied to the end and the front
                // stays zero. For example, ImageSize 0x10000 and a 0xF000-byte file put the data
                // at offset 0x1000.
                Array.Copy(buffer, 0, imageData, _imageType.ImageSize - buffer.Length, buffer.Length);
            }

            // Otherwise, make sure buffer length is multiple of 4
            else
            {
                // Unpadded size is later stored as a DWORD count, so the length must divide evenly
                // by 4.
                if (buffer.Length % 4 != 0)
                {
                    throw new ManifestGeneratorException(_imageType.Name + " image file has the wrong length. It must be DWORD aligned");
                }
                imageData = buffer;
            }

            // Parse SVN from string to integer
            uint U_SVN = 0;
            try
            {
                U_SVN = uint.Parse(SVN);
                // This exception is raised inside the try, so the catch below rewraps it. The
                // message then reads "Illegal SVN identifier" followed by the limit text.
                if (U_SVN > MAX_SVN)
                {
                    throw new ManifestGeneratorException("SVN should not exceed " + MAX_SVN);
                }
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Illegal SVN identifier: " + SVN + " - " + ex.Message);
            }

            // Get public key
            byte[] key_file;
            RsaKey manifestKey = null;
            try
            {
                key_file = File.ReadAllBytes(signingKeyFile);
                // The last three characters of the path are passed to RsaKey.FromFile as a second
                // argument. A path shorter than three characters makes Substring throw, which is
                // reported as a key file read error.
                manifestKey = RsaKey.FromFile(key_file, signingKeyFile.Substring(signingKeyFile.Length - 3));
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error reading public key file: " + ex.Message);
            }

            // Perform key manifest logic, based on whether it's expected or not and whether it was configured
            if (fuses.KEY_MANIFEST_ID == 0)
            {
                // If it's not supported, raw key hash on OEM_KEY_HASH_1 should match the hash of the public key we're signing with
                var hash = manifestKey.GetSha256();
                if (!Utilities.AreArraysEqual(hash, fuses.OEM_KEY_HASH_1))
                {
                    throw new ManifestGeneratorException("Given public key doesn't match fuse configuration (Key manifest is not supported by fuse configuration)");
                }

                // But we shouldn't write any key manifest file
                if (!Utilities.IsNullOrWhiteSpace(keyManifestFile))
                {
                    throw new ManifestGeneratorException("Fuse configuration file does not support key manifest, but key manifest file was given");
                }
            }

            // Otherwise, this feature is supported and we need to include a key manifest
            else
            {
                if (Utilities.IsNullOrWhiteSpace(keyManifestFile))
                {
                    throw new ManifestGeneratorException("Fuse configuration indicates that key manifest file should be used, but none was provided");
                }

                byte[] keyManifest = File.ReadAllBytes(keyManifestFile);
                byte[] keyHash;
                ImageType keyManifestType;

                // Authenticate key manifest and get key hash and image type out
                try
                {
                    // Authentication yields the image type the key manifest is bound to and the
                    // key hash that the signing key is compared against below.
                    KeyManifest.AuthenticateManifest(keyManifest, fuses, out keyManifestType, out keyHash);
                }
                catch (Exception ex)
                {
                    throw new ManifestGeneratorException("Error authenticating key manifest file: " + ex.Message);
                }

                // Make sure that the manifest is for the same type we're integrating
                if (_imageType != keyManifestType)
                {
                    throw new ManifestGeneratorException("Image manifest type does not match the image type in the key manifest");
                }

                // Make sure that the public key we're signing with does indeed match the hash expected by the key manifest
                if (!Utilities.AreArraysEqual(manifestKey.GetSha256(), keyHash))
                {
                    throw new ManifestGeneratorException("Signing public key hash doesn't match hash in key manifest");
                }

                // Kept raw so that generateManifest can re-authenticate it and write it ahead of
                // the object manifest.
                _keyManifest = keyManifest;
            }

            // Handle OEM data
            byte[] OEMData = new byte[OEMDataSize];
            // The buffer starts zeroed, and a shorter file fills only its front; for example, 100
            // bytes leave the last 320 as zeros.
            if (!Utilities.IsNullOrWhiteSpace(oemDataFile))
            {
                byte[] oemFileData;

                // Read OEM data in
                try
                {
                    oemFileData = File.ReadAllBytes(oemDataFile);
                }
                catch (Exception ex)
                {
                    throw new ManifestGeneratorException("Error reading OEM data file: " + ex.Message);
                }

                // Ensure length is right
                if (oemFileData.Length > OEMDataSize)
                {
                    throw new ManifestGeneratorException("OEM data file has the wrong length. it must be no more than " + OEMDataSize + " bytes long");
                }

                // If it's empty, warn the user
                if (oemFileData.Length == 0)
                {
                    Console.WriteLine("WARNING: The OEM data file " + oemDataFile + " is empty.");
                }

                // Otherwise, copy it in
                else
                {
                    Array.Copy(oemFileData, 0, OEMData, 0, oemFileData.Length);
                }
            }

            try
            {
                _SVN = getByteArray(U_SVN);
                // When padding applies, the hash covers the padded data, so the leading zeros
                // count toward it.
                _imageHash = Crypto.Sha256(imageData);
                // Size is stored in DWORDs: a 65,536-byte image becomes 16,384, and
                // AuthenticateManifest multiplies by 4 to recover the byte count.
                _imageSize = getByteArray((uint)imageData.Length / 4);
                _OEMdata = OEMData;
                // Modulus and exponent are kept little-endian, the same encoding generateManifest
                // and AuthenticateManifest use to rebuild the key.
                _modulus = manifestKey.GetModulus(RsaKey.KeyEncoding.LittleEndian);
                _exponent = manifestKey.GetExponent(RsaKey.KeyEncoding.LittleEndian);
                _imageData = imageData;

                // getSignedBlob reads these entries back in manifest order, and the file-reading
                // constructor takes them from the intermediate file.
                _dataList.Add(FIELD_MANIFEST_ID, _manifestID);
                _dataList.Add(FIELD_MANIFEST_VERSION, _manifestVersion);
                _dataList.Add(FIELD_MANIFEST_SIZE, _manifestSize);
                _dataList.Add(FIELD_MANIFEST_SVN, _SVN);
                _dataList.Add(FIELD_MANIFEST_FLAGS, new byte[4]); // 4 bytes of \x00
                _dataList.Add(FIELD_MANIFEST_IMAGE_HASH, _imageHash);
                _dataList.Add(FIELD_MANIFEST_IMAGE_SIZE, _imageSize);
                _dataList.Add(FIELD_MANIFEST_RESERVED, new byte[32]); // 32 bytes of \0x00
                _dataList.Add(FIELD_MANIFEST_OEM_DATA, _OEMdata);
                _dataList.Add(FIELD_MANIFEST_MODULUS, _modulus);
                _dataList.Add(FIELD_MANIFEST_EXPONENT, _exponent);
                _dataList.Add(FIELD_MANIFEST_IMAGE_DATA, _imageData);
                // This entry may be null when no key manifest is used; generateManifest checks for
                // that before writing.
                _dataList.Add(FIELD_MANIFEST_KEY_MANIFEST, _keyManifest);
                // The class name is saved so the file-reading constructor can refuse intermediate
                // data meant for another manifest kind.
                _dataList.Add(FIELD_MANIFEST_TYPE, Encoding.ASCII.GetBytes(this.GetType().Name));
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Internal error occurred: " + ex.Message);
            }
        }

        /// <summary>
        /// Finishes a manifest prepared by a constructor. It checks the signature against the
        /// stored key, re-checks the key chain against the given fuse file and writes the output.
        /// Any failed check throws before the output file is opened.
        /// </summary>
        internal override void generateManifest(string signatureFile, string fuseFile, string filename)
        {
            byte[] signature;
            var fuses = new FuseConfiguration(fuseFile);

            // First, open signature file and validate its size
            try
            {
                signature = File.ReadAllBytes(signatureFile);
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error reading signature file: " + ex.Message);
            }
            // 256 bytes matches the 256-byte modulus stored in the manifest.
            if (signature.Length != 256)
            {
                throw new ManifestGeneratorException("Signature file has to be exactly 256 bytes long");
            }

            // Now, load the public key we were given by the user last time and authenticate the signature
            RsaKey pubKey = null;
            try
            {
                pubKey = new RsaKey(_modulus, _exponent, RsaKey.KeyEncoding.LittleEndian);
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error in public key: " + ex.Message);
            }
            // The digest is byte-reversed before verification, matching AuthenticateManifest,
            // which hashes the CSS header followed by the signed region.
            byte[] hashData = Crypto.Sha256(getSignedBlobWithCss());
            Array.Reverse(hashData);
            if (!Crypto.VerifySignature(pubKey, hashData, signature))
            {
                throw new ManifestGeneratorException("Signature confirmation failed. The RSA signature does not match the data in the manifest");
            }
            // Reversed after verifying, so the file holds the signature in the byte order that
            // AuthenticateManifest reverses back before checking.
            Array.Reverse(signature);

            // Perform key manifest logic
            if (fuses.KEY_MANIFEST_ID == 0)
            {
                // If key manifest is not being used, current image manifest should not have one
                if (_keyManifest != null)
                {
                    throw new ManifestGeneratorException("The secure boot manifest was created with a key manifest, but the fuse configuration indicates that key manifest should not be used");
                }
                else
                {
                    // Raw key hash on OEM Key Hash 1 should match key we're signing with
                    if (!Utilities.AreArraysEqual(pubKey.GetSha256(), fuses.OEM_KEY_HASH_1))
                    {
                        throw new ManifestGeneratorException("Signing public key doesn't match fuse configuration file");
                    }
                }
            }
            else
            {
                if (_keyManifest == null)
                {
                    throw new ManifestGeneratorException("The image manifest was created without a key manifest, but the fuse configuration indicates a key manifest should be present");
                }
                else
                {
                    byte[] keyHash;
                    ImageType keyManifestType;
                    try
                    {
                        KeyManifest.AuthenticateManifest(_keyManifest, fuses, out keyManifestType, out keyHash);
                    }
                    catch (Exception ex)
                    {
                        throw new ManifestGeneratorException("Error authenticating key manifest information: " + ex.Message);
                    }

                    // Make sure we're writing a key manifest for the right type of image
                    if (_imageType != keyManifestType)
                    {
                        throw new ManifestGeneratorException("Image manifest type does not match the image type in the key manifest");
                    }

                    // Signing key hash should match our public key
                    if (!Utilities.AreArraysEqual(pubKey.GetSha256(), keyHash))
                    {
                        throw new ManifestGeneratorException("Signing public key hash doesn't match hash in key manifest");
                    }
                }
            }

            // After public key and signature are verified,
            // manifetst should be written to a file and be used
            try
            {
                // The output order is key manifest if present, signed blob, unsigned blob,
                // signature, then the image. AuthenticateManifest expects the image right after
                // the signature. FileMode.Create replaces any existing file.
                using (FileStream fs = new FileStream(filename, FileMode.Create))
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    if (_dataList[FIELD_MANIFEST_KEY_MANIFEST] != null)
                        bw.Write(_dataList[FIELD_MANIFEST_KEY_MANIFEST]);
                    bw.Write(getSignedBlob());
                    bw.Write(getUnsignedBlob());
                    bw.Write(signature);
                    bw.Write(_dataList[FIELD_MANIFEST_IMAGE_DATA]);
                }
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Could not write output file: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the 0x1fc-byte signed region once and caches it, so later edits to _dataList do
        /// not show up. Its field order matches the first 508 bytes that AuthenticateManifest
        /// parses.
        /// </summary>
        protected override byte[] getSignedBlob()
        {
            if (_signedBlob == null)
            {
                BinaryStreamWriter buffer = new BinaryStreamWriter(OBJECT_MANIFEST_SIGNED_DATA_LENGTH);

                buffer.Write(_dataList[FIELD_MANIFEST_ID]);
                buffer.Write(_dataList[FIELD_MANIFEST_VERSION]);
                buffer.Write(_dataList[FIELD_MANIFEST_SIZE]);
                buffer.Write(_dataList[FIELD_MANIFEST_SVN]);
                buffer.Write(_dataList[FIELD_MANIFEST_FLAGS]);
                buffer.Write(_dataList[FIELD_MANIFEST_IMAGE_HASH]);
                buffer.Write(_dataList[FIELD_MANIFEST_IMAGE_SIZE]);
                buffer.Write(_dataList[FIELD_MANIFEST_RESERVED]);
                buffer.Write(_dataList[FIELD_MANIFEST_OEM_DATA]);

                _signedBlob = buffer.GetBuffer();
            }

            return _signedBlob;
        }

        //Deserialize from intermediate file:
        internal ObjectManifest(string fileName)
        {
            try
            {
                _dataList = XMLSerializerVerifier.Deserialize(File.ReadAllText(fileName));
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Cannot read from intermediate file, error: " + ex.Message);
            }

            if (!_dataList.ContainsKey(FIELD_MANIFEST_TYPE))
            {
                throw new ManifestGeneratorException("Illegal intermediate file, does not contain type information");
            }
            // The type name check ignores case.
            if (!Encoding.ASCII.GetString(_dataList[FIELD_MANIFEST_TYPE]).Equals(this.GetType().Name, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManifestGeneratorException("Intermediate file doesn't match operation");
            }
            _manifestID = _dataList[FIELD_MANIFEST_ID];
            _manifestVersion = _dataList[FIELD_MANIFEST_VERSION];
            _manifestSize = _dataList[FIELD_MANIFEST_SIZE];
            _SVN = _dataList[FIELD_MANIFEST_SVN];
            _imageHash = _dataList[FIELD_MANIFEST_IMAGE_HASH];
            _imageSize = _dataList[FIELD_MANIFEST_IMAGE_SIZE];
            _OEMdata = _dataList[FIELD_MANIFEST_OEM_DATA];
            _modulus = _dataList[FIELD_MANIFEST_MODULUS];
            _exponent = _dataList[FIELD_MANIFEST_EXPONENT];
            _imageData = _dataList[FIELD_MANIFEST_IMAGE_DATA];
            _keyManifest = _dataList[FIELD_MANIFEST_KEY_MANIFEST];

            // The image type is recovered from the stored 4-byte ID.
            _imageType = ImageType.GetImageTypeByID(_manifestID);
        }

        /// <summary>
        /// Parses one object manifest starting at the reader's current position, with its image
        /// directly after it, and throws on the first failed check. Returning normally means it
        /// passed. objectKeyHash is the expected SHA-256 of the embedded signing public key.
        /// </summary>
        internal static void AuthenticateManifest(BinaryReader br, ImageType imageType, byte[] objectKeyHash)
        {
            // The start offset is kept so the signed region can be reread after parsing.
            long manifestStart = br.BaseStream.Position;

            char[] ID = br.ReadChars(4);
            uint version = br.ReadUInt32();
            uint size = br.ReadUInt32();
            br.ReadUInt32(); // SVN
            byte[] manifestFlags = br.ReadBytes(4);
            byte[] imageHash = br.ReadBytes(32);
            // Stored as a DWORD count; multiplying by 4 gives bytes, so a stored 16,384 means
            // 65,536.
            uint imageSize = br.ReadUInt32() * 4;
            byte[] reserved = br.ReadBytes(32);
            br.ReadBytes(OEMDataSize); // OEM Data
            byte[] modulus = br.ReadBytes(256);
            byte[] exponent = br.ReadBytes(4);
            byte[] signature = br.ReadBytes(256);

            // If padded, image size must be correct, otherwise image size must be no more than maximum size
            if (imageType.Padded)
            {
                // Padded types must declare exactly the type's size; other types may be at most
                // that size.
                if (imageSize != imageType.ImageSize)
                {
                    throw new ManifestGeneratorException("Image size in object manifest is incorrect");
                }
            }
            else if (imageSize > imageType.ImageSize)
            {
                throw new ManifestGeneratorException("Image size in object manifest is incorrect");
            }

            // The image is read right after the 256-byte signature.
            byte[] image = br.ReadBytes((int)imageSize);

            br.BaseStream.Seek(manifestStart, SeekOrigin.Begin);
            // The first 0x1fc bytes of the manifest are the signed region.
            byte[] signedBlob = br.ReadBytes(OBJECT_MANIFEST_SIGNED_DATA_LENGTH);

            // Now check key and signature
            RsaKey pubKey = new RsaKey(modulus, exponent, RsaKey.KeyEncoding.LittleEndian);
            // The embedded key is accepted only if its hash equals the expected one, taken from
            // the fuses or from a key manifest.
            if (!Utilities.AreArraysEqual(pubKey.GetSha256(), objectKeyHash))
            {
                throw new ManifestGeneratorException("Object manifest signing key hash does not match the hash in the fuse file");
            }
            if (!Utilities.AreArraysEqual(ID, imageType.ID.ToCharArray()))
            {
                throw new ManifestGeneratorException("Object manifest has illegal ID");
            }
            if (version != MANIFEST_VERISON)
            {
                throw new ManifestGeneratorException("Object manifest has illegal version");
            }
            if (size != 256)
            {
                throw new ManifestGeneratorException("Object manifest has illegal manifest size");
            }
            // Flags and reserved bytes must all be zero.
            foreach (byte b in manifestFlags)
            {
                if (b != 0)
                {
                    throw new ManifestGeneratorException("Secure boot manifestFlags error");
                }
            }
            foreach (byte b in reserved)
            {
                if (b != 0)
                {
                    throw new ManifestGeneratorException("Secure boot reserved error");
                }
            }

            // The image hash is compared before the signature is checked.
            byte[] calcImageHash = Crypto.Sha256(image);

            if (!Utilities.AreArraysEqual(calcImageHash, imageHash))
            {
                throw new ManifestGeneratorException("Image hash data doesn't match manifest hash in manifest");
            }

            // Signature and digest are both byte-reversed before verification; the digest covers
            // the CSS header followed by the signed region.
            Array.Reverse(signature);
            byte[] hash = Crypto.Sha256(Utilities.ConcatArrays(CSSHeader.GetBuffer(), signedBlob));
            Array.Reverse(hash);

            if (!Crypto.VerifySignature(pubKey, hash, signature))
            {
                throw new ManifestGeneratorException("Image manifest signature is not valid");
            }
        }
    }
}

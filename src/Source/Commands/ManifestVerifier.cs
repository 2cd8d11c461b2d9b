/*
 * Checks a firmware image that carries its own secure boot manifest against a fuse configuration.
 * VerifyImage bounds the image size and reads it. VerifyObjectManifest takes the signing key hash
 * from an embedded key manifest, or straight from the fuses, and then runs the object manifest
 * check. Every failure throws, so a true result means all checks passed.
 */
using SecureBootManifestTool.Cryptography;
using System;
using System.IO;

namespace SecureBootManifestTool.Commands
{
    internal sealed class ManifestVerifier
    {
        //Verify image file.
        //Inputs are an image file path and a fuse configuration file path
        public bool VerifyImage(string imageFile, string fuseFile)
        {
            var fuses = new FuseConfiguration(fuseFile);

            FileInfo fileInfo = new FileInfo(imageFile);
            // 20 × 1048576 = 20,971,520 bytes; larger files are refused before being loaded into
            // memory.
            if (fileInfo.Length > 20 * 1048576) // > 20 MB
            {
                throw new ManifestGeneratorException("Cannot load image file larger than " + 20 + " megabytes");
            }
            byte[] image;
            try
            {
                image = File.ReadAllBytes(imageFile);
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error reading bios image file: " + ex.Message);
            }
            // The minimum size is 0x400 bytes, plus the key manifest size when the fuses enable
            // key manifests.
            uint expectedManifestSize = ObjectManifest.OBJECT_MANIFEST_SIZE;
            if (fuses.KEY_MANIFEST_ID > 0)
            {
                expectedManifestSize += KeyManifest.KEY_MANIFEST_SIZE;
            }
            if (image.Length < expectedManifestSize)
            {
                throw new ManifestGeneratorException("Image file size is too small to contain a manifest");
            }
            return VerifyObjectManifest(image, fuses);
        }

        private bool VerifyObjectManifest(byte[] data, FuseConfiguration fuses)
        {
            using (var objMBr = new BinaryStreamReader(data))
            {
                var manifestId = objMBr.ReadChars(4);

                byte[] keyHash;
                ImageType imageType = null;

                if (Utilities.AreArraysEqual(manifestId, "$SKM".ToCharArray()))
                {
                    // Rewind so the key manifest parser reads from its ID; the object manifest is
                    // then read from wherever that parser leaves the reader.
                    objMBr.BaseStream.Seek(0, SeekOrigin.Begin);
                    KeyManifest.AuthenticateManifest(objMBr, fuses, out imageType, out keyHash);
                }
                else
                {
                    imageType = ImageType.GetImageTypeByID(manifestId);
                    objMBr.BaseStream.Seek(0, SeekOrigin.Begin);
                    keyHash = fuses.OEM_KEY_HASH_1;
                }
           
                ObjectManifest.AuthenticateManifest(objMBr, imageType, keyHash);
            }
            
            return true;
        }
    }
}

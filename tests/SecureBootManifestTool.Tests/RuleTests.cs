/*
 * Checks that the tool refuses bad input: each case must exit with 1, print the expected message
 * and leave no output file behind, as AssertRefused asserts. Each test sets up otherwise valid
 * files so that a single rule is broken: command line syntax, fuse file lines, key manifest and
 * object manifest limits, a tampered or foreign-signed second stage, unusable key files, and
 * verifying against a fuse file that holds another key's hash.
 */
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace SecureBootManifestTool.Tests
{
    public class RuleTests : ToolTest
    {
        /// <summary>
        /// oem.pem serves as both the vouched-for key and the signing key, so this first stage
        /// succeeds with a valid fuse file; ObjectManifestIsRefused turns it into an ISH key
        /// manifest with Replace.
        /// </summary>
        private const string KeyManifestFirstStage = "keymanifest --fuse fuse.txt --key oem.pem --type IBB --svn 1 --signingkey oem.pem --intermediate km.xml --unsigned km.unsigned --hash km.hash";

        /// <summary>
        /// The cases cover a switch given twice, an unknown command, an unknown switch, a switch
        /// with no value at the end of the line, and a second stage lacking --fuse.
        /// </summary>
        [Theory]
        [InlineData("keyhash --key oem.pem --key other.pem --out oem.hash", "Switch key was used twice")]
        [InlineData("hashkey --key oem.pem --out oem.hash", "Unknown command \"hashkey\"")]
        [InlineData("keyhash --key oem.pem --output oem.hash", "Switch not recognized --output")]
        [InlineData("keyhash --out oem.hash --key", "Switch key found, but no value was given")]
        [InlineData("manifest --intermediate om.xml --signature om.sig --out oem.hash", "Mandatory switch fuse was not given")]
        public void CommandLineIsRefused(string commandLine, string message)
        {
            CopyData("oem.pem", "oem.pem");
            // other.pem is a copy, so the duplicate switch case names two files that exist.
            CopyData("oem.pem", "other.pem");

            AssertRefused(commandLine, message, "oem.hash");
        }

        /// <summary>
        /// The line under test follows a comment, an empty line and a whitespace-only line, which
        /// must all be skipped. 0x10 (16) is refused while 0x0F (15) is accepted, even with a
        /// trailing comment; the 8-byte hash is too short for 32 bytes.
        /// </summary>
        [Theory]
        [InlineData("FUSE_FILE_KEY_MANIFEST_ID 01", "at least one colon is expected): FUSE_FILE_KEY_MANIFEST_ID 01")]
        [InlineData("FUSE_FILE_KEY_MANIFEST_ID:001", "KEY_MANIFEST_ID must be exactly one byte")]
        [InlineData("FUSE_FILE_KEY_MANIFEST_ID:10", "KEY_MANIFEST_ID must be below 15")]
        [InlineData("FUSE_FILE_OEM_KEY_HASH_1:0123456789ABCDEF", "OEM_KEY_HASH_1 has illegal value (must be 32byte hex string)")]
        [InlineData("FUSE_FILE_KEY_MANIFEST_ID:0F # the last ID", null)]
        public void FuseFileSkipsCommentsAndRefusesIllegalLines(string line, string message)
        {
            CopyData("oem.pem", "oem.pem");
            WriteFuse("fuse.txt", "oem", "# key manifest\n\n   \n" + line + "\n");

            // A null message marks the valid case, which must succeed.
            if (message == null)
            {
                Assert.Equal(0, Run(KeyManifestFirstStage).Exit);
            }
            else
            {
                AssertRefused(KeyManifestFirstStage, message, "km.xml");
            }
        }

        /// <summary>
        /// SVN 16 is one past 15, other.pem's hash is not in the fuse file, and without a
        /// KEY_MANIFEST_ID line the fuse configuration supports no key manifest.
        /// </summary>
        [Theory]
        [InlineData("16", "oem", "FUSE_FILE_KEY_MANIFEST_ID:01", "Key manifest SVN should not exceed 15")]
        [InlineData("1", "other", "FUSE_FILE_KEY_MANIFEST_ID:01", "Signing key doesn't match fuse configuration")]
        [InlineData("1", "oem", "", "The given fuse configuration does not support key manifest")]
        public void KeyManifestIsRefused(string svn, string signingKey, string fuseLines, string message)
        {
            CopyData("oem.pem", "oem.pem");
            // Only other.pem's public half is needed; the private key is dropped.
            NewKey("other");
            WriteFuse("fuse.txt", "oem", fuseLines);

            AssertRefused("keymanifest --fuse fuse.txt --key oem.pem --type IBB --svn " + svn + " --signingkey " + signingKey + ".pem --intermediate km.xml --unsigned km.unsigned --hash km.hash", message, "km.xml");
        }

        /// <summary>
        /// The cases cover SVN 64 (one past 63), 4001 bytes (not a multiple of 4), 0x1FC01 (one
        /// byte past 130048), a required key manifest not given, a key manifest given to a fuse
        /// file without one, and an ISH key manifest used for an IBB image.
        /// </summary>
        [Theory]
        [InlineData("IBB", 0x1000, "64", "", false, "SVN should not exceed 63")]
        [InlineData("ISH", 4001, "1", "", false, "ISH image file has the wrong length. It must be DWORD aligned")]
        [InlineData("IBB", 0x1FC01, "1", "", false, "IBB image file has the wrong length. It must be no more than 130048 bytes long")]
        [InlineData("IBB", 0x1000, "1", "FUSE_FILE_KEY_MANIFEST_ID:01", false, "Fuse configuration indicates that key manifest file should be used, but none was provided")]
        [InlineData("IBB", 0x1000, "1", "", true, "Fuse configuration file does not support key manifest, but key manifest file was given")]
        [InlineData("IBB", 0x1000, "1", "FUSE_FILE_KEY_MANIFEST_ID:01", true, "Image manifest type does not match the image type in the key manifest")]
        public void ObjectManifestIsRefused(string type, int imageSize, string svn, string fuseLines, bool withKeyManifest, string message)
        {
            RSA oemKey = NewKey("oem");
            File.WriteAllBytes(Path.Combine(Folder, "image.bin"), new byte[imageSize]);
            string keyManifest = "";
            if (withKeyManifest)
            {
                // A key manifest made for ISH
                WriteFuse("fuse.txt", "oem", "FUSE_FILE_KEY_MANIFEST_ID:01");
                // Replace swaps --type IBB for ISH, so the key manifest names the wrong image type
                // for the IBB cases.
                Assert.Equal(0, Run(KeyManifestFirstStage.Replace("IBB", "ISH")).Exit);
                Sign(oemKey, "km.hash", "km.sig");
                Assert.Equal(0, Run("keymanifest --intermediate km.xml --signature km.sig --fuse fuse.txt --out km.bin").Exit);
                keyManifest = " --keymanifest km.bin";
            }
            // The fuse file is written again after the key manifest was built, so a case can pass
            // a valid key manifest with a fuse file lacking KEY_MANIFEST_ID.
            WriteFuse("fuse.txt", "oem", fuseLines);

            AssertRefused("manifest --fuse fuse.txt" + keyManifest + " --type " + type + " --image image.bin --svn " + svn + " --signingkey oem.pem --intermediate om.xml --unsigned om.bin --hash om.hash", message, "om.xml");
        }

        /// <summary>
        /// The cases cover an object manifest intermediate given to keymanifest, an intermediate
        /// whose content was edited, and a signature made by a key other than the signing key.
        /// </summary>
        [Theory]
        [InlineData("keymanifest", false, false, "Intermediate file doesn't match operation")]
        [InlineData("manifest", true, false, "Cannot read from intermediate file, error: File integrity check failed")]
        [InlineData("manifest", false, true, "Signature confirmation failed")]
        public void SecondStageIsRefused(string command, bool editIntermediate, bool signWithOtherKey, string message)
        {
            RSA oemKey = NewKey("oem");
            WriteFuse("fuse.txt", "oem");
            File.WriteAllBytes(Path.Combine(Folder, "ish.bin"), new byte[4000]);
            Assert.Equal(0, Run("manifest --fuse fuse.txt --type ISH --image ish.bin --svn 1 --signingkey oem.pem --intermediate ish.xml --unsigned ish.unsigned --hash ish.hash").Exit);
            // RSA.Create(2048) is a fresh key, so the signature is well formed but does not verify
            // under oem.pem.
            Sign(signWithOtherKey ? RSA.Create(2048) : oemKey, "ish.hash", "ish.sig");
            if (editIntermediate)
            {
                // One character of the serialized fields changed
                string intermediate = Path.Combine(Folder, "ish.xml");
                string text = File.ReadAllText(intermediate);
                // The offset lands 14 characters into the text after the <data> tag; writing A or
                // B, whichever differs from the current character, always changes it.
                int index = text.IndexOf("<data>") + 20;
                File.WriteAllText(intermediate, text.Substring(0, index) + (text[index] == 'A' ? 'B' : 'A') + text.Substring(index + 1));
            }

            AssertRefused(command + " --intermediate ish.xml --signature ish.sig --fuse fuse.txt --out ish.signed", message, "ish.signed");
        }

        [Theory]
        [InlineData("oem.txt", "Unknown key file type: txt")]
        [InlineData("small.pem", "Public key must be a 2048-bit RSA key")]
        public void KeyFileIsRefused(string keyFile, string message)
        {
            CopyData("oem.pem", "oem.txt");
            // A 1024-bit key has a 128-byte modulus, not the 256 bytes the tool requires.
            File.WriteAllText(Path.Combine(Folder, "small.pem"), RSA.Create(1024).ExportSubjectPublicKeyInfoPem());

            AssertRefused("keyhash --key " + keyFile + " --out key.hash", message, "key.hash");
        }

        [Fact]
        public void VerifyRefusesAnImageSignedWithAKeyNotInTheFuseFile()
        {
            RSA otherKey = NewKey("other");
            // oem.pem must exist so WriteFuse can hash it for fuse.txt.
            NewKey("oem");
            WriteFuse("other.txt", "other");
            WriteFuse("fuse.txt", "oem");
            File.WriteAllBytes(Path.Combine(Folder, "ish.bin"), new byte[4000]);
            // The manifest is built and signed against other.txt, so it is valid for the other key
            // only.
            Assert.Equal(0, Run("manifest --fuse other.txt --type ISH --image ish.bin --svn 1 --signingkey other.pem --intermediate ish.xml --unsigned ish.unsigned --hash ish.hash").Exit);
            Sign(otherKey, "ish.hash", "ish.sig");
            Assert.Equal(0, Run("manifest --intermediate ish.xml --signature ish.sig --fuse other.txt --out ish.signed").Exit);

            var (exit, output) = Run("verify --image ish.signed --fuse fuse.txt");

            Assert.Equal(1, exit);
            Assert.Contains("ERROR: Object manifest signing key hash does not match the hash in the fuse file", output);
        }
    }
}

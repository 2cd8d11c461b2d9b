/*
 * Runs the tool's commands end to end through ToolTest.Run, each test in a temporary folder of its
 * own. Manifests are built in two stages: the first stage writes an intermediate file, an unsigned
 * structure and a hash file, the test signs that hash with a private key it keeps in memory, and
 * the second stage joins intermediate and signature into the output. Verify then checks the signed
 * image against the fuse file, and a one-bit change must make it fail.
 */
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace SecureBootManifestTool.Tests
{
    public class CommandTests : ToolTest
    {
        [Fact]
        public void KeyhashWritesTheFuseHashOfThePublicKey()
        {
            // Worked out with openssl and python: the modulus of `openssl rsa -pubin -in oem.pem -modulus -noout`
            // with its bytes reversed, followed by the exponent 65537 as a little endian DWORD, hashed with SHA-256
            CopyData("oem.pem", "oem.pem");

            // The expected text is compared with the whole file, so keyhash must write upper case
            // hex with no separators and no line break.
            var (exit, _) = Run("keyhash --key oem.pem --out oem.hash");

            Assert.Equal(0, exit);
            Assert.Equal("63D7C2793F06E77E24086FF36C95C6382A08CE9FACBB4F5399599F6A451ADC4F", File.ReadAllText(Path.Combine(Folder, "oem.hash")));
        }

        [Fact]
        public void IbbWithKeyManifestIsBuiltSignedAndVerified()
        {
            RSA oemKey = NewKey("oem");
            RSA ibbKey = NewKey("ibb");
            // The KEY_MANIFEST_ID line makes this fuse configuration require a key manifest in
            // front of the IBB object manifest.
            WriteFuse("fuse.txt", "oem", "FUSE_FILE_KEY_MANIFEST_ID:01\n");
            // 0x10000 is 65536 bytes, below the IBB limit of 0x1FC00 (130048) bytes.
            File.WriteAllBytes(Path.Combine(Folder, "ibb.bin"), RandomNumberGenerator.GetBytes(0x10000));

            // The key manifest vouches for ibb.pem and is itself signed by oem.pem, whose hash the
            // fuse file holds.
            Assert.Equal(0, Run("keymanifest --fuse fuse.txt --key ibb.pem --type IBB --svn 1 --signingkey oem.pem --intermediate km.xml --unsigned km.unsigned --hash km.hash").Exit);
            Sign(oemKey, "km.hash", "km.sig");
            Assert.Equal(0, Run("keymanifest --intermediate km.xml --signature km.sig --fuse fuse.txt --out km.bin").Exit);
            Assert.Equal(4096, SizeOf("km.bin"));

            // The object manifest is signed by the key that the key manifest vouches for, not by
            // the OEM key.
            Assert.Equal(0, Run("manifest --fuse fuse.txt --keymanifest km.bin --type IBB --image ibb.bin --svn 2 --signingkey ibb.pem --intermediate ibb.xml --unsigned ibb.unsigned --hash ibb.hash").Exit);
            Sign(ibbKey, "ibb.hash", "ibb.sig");
            Assert.Equal(0, Run("manifest --intermediate ibb.xml --signature ibb.sig --fuse fuse.txt --out ibb.signed").Exit);
            // 4096 + 1024 + 130048 = 135168 bytes, although the image is only 65536 bytes, so the
            // signed file always has the full IBB size.
            Assert.Equal(4096 + 1024 + 0x1FC00, SizeOf("ibb.signed"));

            var (exit, output) = Run("verify --image ibb.signed --fuse fuse.txt");
            Assert.Equal(0, exit);
            Assert.Contains("verified", output);

            string signed = Path.Combine(Folder, "ibb.signed");
            byte[] image = File.ReadAllBytes(signed);
            // The last byte lies past both manifests, so verify must report an image hash mismatch
            // rather than a signature failure.
            image[image.Length - 1] ^= 1;
            File.WriteAllBytes(signed, image);
            (exit, output) = Run("verify --image ibb.signed --fuse fuse.txt");
            Assert.Equal(1, exit);
            Assert.Contains("ERROR: Image hash data doesn't match", output);
        }

        /// <summary>
        /// 4000 is DWORD aligned (1000 DWORDs), and 0x500000 is 5242880 bytes.
        /// </summary>
        [Theory]
        [InlineData(4000)]
        [InlineData(0x500000)] // the largest ISH image
        public void IshWithoutKeyManifestWritesTheCssStructureAndVerifies(int imageSize)
        {
            RSA oemKey = NewKey("oem");
            // There is no KEY_MANIFEST_ID line, so the OEM key signs the object manifest directly.
            WriteFuse("fuse.txt", "oem");
            File.WriteAllBytes(Path.Combine(Folder, "ish.bin"), RandomNumberGenerator.GetBytes(imageSize));

            Assert.Equal(0, Run("manifest --fuse fuse.txt --type ISH --image ish.bin --svn 3 --signingkey oem.pem --intermediate ish.xml --unsigned ish.css --hash ish.hash --css").Exit);
            // The CSS structure is 1152 bytes for both image sizes.
            Assert.Equal(1152, SizeOf("ish.css"));
            Sign(oemKey, "ish.hash", "ish.sig");
            Assert.Equal(0, Run("manifest --intermediate ish.xml --signature ish.sig --fuse fuse.txt --out ish.signed").Exit);

            Assert.Equal(0, Run("verify --image ish.signed --fuse fuse.txt").Exit);
        }

        [Fact]
        public void HelpListsTheCommandsAndTheirUsage()
        {
            // An empty line splits into no arguments at all; the tool prints its help and returns
            // 1.
            var (exit, output) = Run("");
            Assert.Equal(1, exit);
            foreach (string command in new[] { "keyhash", "keymanifest", "manifest", "verify" })
            {
                Assert.Contains(command + " ", output);
            }

            (exit, output) = Run("keyhash ?");
            // A "?" after a command name prints that command's usage, also with exit code 1.
            Assert.Equal(1, exit);
            Assert.Contains("keyhash --key file --out file", output);
        }
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace SecureBootManifestTool.Tests
{
    // Program.Main writes to Console and the runs change the current folder, so these tests run one at a time
    [CollectionDefinition("Console", DisableParallelization = true)]
    public class ConsoleCollection
    {
    }

    // Runs the tool as a user would, in a folder of its own
    [Collection("Console")]
    public abstract class ToolTest : IDisposable
    {
        protected readonly string Folder = Directory.CreateTempSubdirectory("sbmt").FullName;

        protected (int Exit, string Output) Run(params string[] args)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            Directory.SetCurrentDirectory(Folder);
            try
            {
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        // A new 2048-bit key whose public half is written to <name>.pem
        protected RSA NewKey(string name)
        {
            RSA key = RSA.Create(2048);
            File.WriteAllText(Path.Combine(Folder, name + ".pem"), key.ExportSubjectPublicKeyInfoPem());
            return key;
        }

        // Writes a fuse file holding the keyhash of <keyName>.pem and the given lines
        protected void WriteFuse(string fileName, string keyName, string lines = "")
        {
            Assert.Equal(0, Run("keyhash", "--key", keyName + ".pem", "--out", keyName + ".hash").Exit);
            File.WriteAllText(Path.Combine(Folder, fileName), "FUSE_FILE_OEM_KEY_HASH_1:" + File.ReadAllText(Path.Combine(Folder, keyName + ".hash")) + "\n" + lines);
        }

        // Signs a hash file as the signing server would: its bytes taken as a SHA-256 digest
        protected void Sign(RSA key, string hashFile, string signatureFile)
        {
            byte[] hash = File.ReadAllBytes(Path.Combine(Folder, hashFile));
            File.WriteAllBytes(Path.Combine(Folder, signatureFile), key.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        protected long SizeOf(string fileName)
        {
            return new FileInfo(Path.Combine(Folder, fileName)).Length;
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Folder, true);
        }
    }
}

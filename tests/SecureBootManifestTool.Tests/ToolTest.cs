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
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own folder.
        /// </summary>
        protected readonly string Folder = Directory.CreateTempSubdirectory("sbmt").FullName;

        // Runs a command line, its words split at spaces
        protected (int Exit, string Output) Run(string commandLine)
        {
            // Runs of spaces collapse, and "" gives no arguments. There is no quoting, so no word
            // can contain a space.
            string[] args = commandLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            // Relative file names in command lines resolve against Folder.
            Directory.SetCurrentDirectory(Folder);
            try
            {
                return (Program.Main(args), output.ToString());
            }
            finally
            {
                // Restores the console even when Main throws.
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
            Assert.Equal(0, Run("keyhash --key " + keyName + ".pem --out " + keyName + ".hash").Exit);
            // The fuse file takes the tool's own keyhash output as it stands, followed by a
            // newline and the given lines.
            File.WriteAllText(Path.Combine(Folder, fileName), "FUSE_FILE_OEM_KEY_HASH_1:" + File.ReadAllText(Path.Combine(Folder, keyName + ".hash")) + "\n" + lines);
        }

        // Signs a hash file as the signing server would: its bytes taken as a SHA-256 digest
        protected void Sign(RSA key, string hashFile, string signatureFile)
        {
            byte[] hash = File.ReadAllBytes(Path.Combine(Folder, hashFile));
            // SignHash does no hashing, so the file must already hold a 32-byte SHA-256 digest.
            File.WriteAllBytes(Path.Combine(Folder, signatureFile), key.SignHash(hash, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        // Runs a command line that must fail with the given message and leave no output file
        protected void AssertRefused(string commandLine, string message, string outputFile)
        {
            var (exit, output) = Run(commandLine);
            Assert.Equal(1, exit);
            Assert.Contains(message, output);
            // No output file may be left, not even a partial one.
            Assert.False(File.Exists(Path.Combine(Folder, outputFile)));
        }

        // Copies a checked-in file into the folder
        protected void CopyData(string fileName, string copyName)
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", fileName), Path.Combine(Folder, copyName));
        }

        protected long SizeOf(string fileName)
        {
            return new FileInfo(Path.Combine(Folder, fileName)).Length;
        }

        public void Dispose()
        {
            // Leaves Folder first: after Run it is the current directory, and Windows cannot
            // delete a folder that is in use as one.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Folder, true);
        }
    }
}

/*
 * Runs one command per invocation: it prints the header, lets the parser fill an Options object
 * and return the chosen command's name, then dispatches to the matching generator or verifier. For
 * the manifest commands, a null Signature picks the first stage, which builds a manifest from its
 * inputs and writes three files. Otherwise the manifest is rebuilt from the intermediate file and
 * finished. Every exception becomes a printed message and exit code 1, and success returns 0.
 */
using System;
using CommandLineParser;
using CommandLineParser.Parser;
using SecureBootManifestTool.Commands;

namespace SecureBootManifestTool
{
    class Program
    {
        public static int Main(string[] args)
        {
            // Printed before parsing, so it appears even when the arguments are rejected.
            Console.Write(Header.GetHeader());
            try
            {
                var options = new Options();
                // Parser alone would be the namespace of MajorArgument.cs here
                switch (new CommandLineParser.Parser.Parser().Parse(args, options))
                {
                    case "keyhash":
                        new KeyHashGenerator().HashKey(options.KeyHash.Key, options.KeyHash.Out);
                        break;
                    case "keymanifest":
                        KeyManifestOptions km = options.KeyManifest;
                        if (km.Signature == null)
                        {
                            writeFirstStage(new KeyManifest(km.Fuse, km.Key, km.Type, km.Svn, km.SigningKey), km);
                        }
                        else
                        {
                            new KeyManifest(km.Intermediate).generateManifest(km.Signature, km.Fuse, km.Out);
                        }
                        break;
                    case "manifest":
                        ObjectManifestOptions om = options.Manifest;
                        if (om.Signature == null)
                        {
                            writeFirstStage(new ObjectManifest(om.Fuse, om.KeyManifest, om.Type, om.Image, om.Svn, om.SigningKey, om.OemData), om);
                        }
                        else
                        {
                            new ObjectManifest(om.Intermediate).generateManifest(om.Signature, om.Fuse, om.Out);
                        }
                        break;
                    case "verify":
                        // Reaching the next line means VerifyImage returned without throwing; a
                        // thrown exception skips it and exits with 1.
                        new ManifestVerifier().VerifyImage(options.Verify.Image, options.Verify.Fuse);
                        Console.WriteLine("Image " + options.Verify.Image + " verified successfully");
                        break;
                }
            }
            catch (ParserException ex)
            {
                // Parser messages are printed as they are, without the ERROR prefix that other
                // failures get.
                Console.WriteLine(ex.Message);
                return 1;
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message);
                return 1;
            }
            return 0;
        }

        // First stage: the intermediate file, the data to sign and its hash
        static void writeFirstStage(Manifest manifest, ManifestOptions options)
        {
            // KeyManifest and ObjectManifest both arrive as Manifest, so one sequence serves both
            // commands.
            manifest.writeIntermediteFile(options.Intermediate);
            manifest.writeUnsignedFile(options.Unsigned, options.Css);
            manifest.writeHashData(options.Hash);
        }
    }
}

/*
 * Describes the command line for the CommandLineParser library: Options has one property per
 * command, and each property's type holds that command's switches. Main reads the command name the
 * parser returns and then only the matching property. Both manifest commands share ManifestOptions
 * and run in two stages. Without --signature, the first-stage switches feed a manifest
 * constructor; with it, only --intermediate, --signature, --fuse and --out are read.
 */
using CommandLineParser;

namespace SecureBootManifestTool
{
    // The command line: one property per command, holding that command's switches
    // (the parser lists a command's switches last to first)
    class Options
    {
        [CommandSwitch("keyhash", Description = "Writes the hash of an OEM public key for the fuse file")]
        public KeyHashOptions KeyHash { get; set; }

        [CommandSwitch("keymanifest", Description = "Builds a key manifest: first the data to sign, then with --signature the manifest")]
        public KeyManifestOptions KeyManifest { get; set; }

        [CommandSwitch("manifest", Description = "Builds an IBB or ISH object manifest: first the data to sign, then with --signature the signed image")]
        public ObjectManifestOptions Manifest { get; set; }

        [CommandSwitch("verify", Description = "Verifies a signed image against a fuse file")]
        public VerifyOptions Verify { get; set; }
    }

    /// <summary>
    /// Main passes Key and then Out to KeyHashGenerator.HashKey.
    /// </summary>
    class KeyHashOptions
    {
        [Switch("out", Mandatory = true, ShortDescription = "file", LongDescription = "File to write the key hash to, as hex for FUSE_FILE_OEM_KEY_HASH_1")]
        public string Out { get; set; }

        [Switch("key", Mandatory = true, ShortDescription = "file", LongDescription = "OEM public key file (.pem or .der)")]
        public string Key { get; set; }
    }

    // Switches of both manifest commands
    class ManifestOptions
    {
        /// <summary>
        /// Read only in the second stage, by generateManifest.
        /// </summary>
        [Switch("out", ShortDescription = "file", LongDescription = "File to write the signed result to (second stage)")]
        public string Out { get; set; }

        /// <summary>
        /// Leaving it out leaves Signature null, which Main takes as the first stage; when it is
        /// given, Main ignores every first-stage switch and rebuilds the manifest from the
        /// intermediate file.
        /// </summary>
        [Switch("signature", ShortDescription = "file", LongDescription = "256-byte signature of the hash file; selects the second stage")]
        public string Signature { get; set; }

        /// <summary>
        /// Main passes this flag to writeUnsignedFile together with the Unsigned path.
        /// </summary>
        [Switch("css", LongDescription = "Writes the CSS structure for a signing server as the unsigned file (first stage)")]
        public bool Css { get; set; }

        [Switch("hash", ShortDescription = "file", LongDescription = "File to write the hash to sign to (first stage)")]
        public string Hash { get; set; }

        [Switch("unsigned", ShortDescription = "file", LongDescription = "File to write the data to sign to (first stage)")]
        public string Unsigned { get; set; }

        /// <summary>
        /// Mandatory because both stages use it: the first writes it and the second builds the
        /// manifest from it alone, so both runs should name the same file.
        /// </summary>
        [Switch("intermediate", Mandatory = true, ShortDescription = "file", LongDescription = "Intermediate file, written by the first stage and read by the second")]
        public string Intermediate { get; set; }

        [Switch("signingkey", ShortDescription = "file", LongDescription = "Public key (.pem or .der) that signs the manifest (first stage)")]
        public string SigningKey { get; set; }

        /// <summary>
        /// Kept as text; Main hands it to the manifest constructor unparsed.
        /// </summary>
        [Switch("svn", ShortDescription = "number", LongDescription = "Security version number (first stage)")]
        public string Svn { get; set; }

        [Switch("type", ShortDescription = "IBB|ISH", LongDescription = "Image type (first stage)")]
        public string Type { get; set; }

        /// <summary>
        /// Passed to the constructor in the first stage and to generateManifest in the second.
        /// </summary>
        [Switch("fuse", Mandatory = true, ShortDescription = "file", LongDescription = "Fuse configuration file (both stages)")]
        public string Fuse { get; set; }
    }

    /// <summary>
    /// Main passes Fuse, Key, Type, Svn and SigningKey, in that order, to the KeyManifest
    /// constructor.
    /// </summary>
    class KeyManifestOptions : ManifestOptions
    {
        [Switch("key", ShortDescription = "file", LongDescription = "Public key (.pem or .der) that the key manifest certifies (first stage)")]
        public string Key { get; set; }
    }

    /// <summary>
    /// Main passes Fuse, KeyManifest, Type, Image, Svn, SigningKey and OemData, in that order, to
    /// the ObjectManifest constructor.
    /// </summary>
    class ObjectManifestOptions : ManifestOptions
    {
        [Switch("oemdata", ShortDescription = "file", LongDescription = "OEM data file of up to 420 bytes (first stage)")]
        public string OemData { get; set; }

        [Switch("image", ShortDescription = "file", LongDescription = "IBB or ISH image file (first stage)")]
        public string Image { get; set; }

        [Switch("keymanifest", ShortDescription = "file", LongDescription = "Signed key manifest, when the fuse file names one (first stage)")]
        public string KeyManifest { get; set; }
    }

    class VerifyOptions
    {
        [Switch("fuse", Mandatory = true, ShortDescription = "file", LongDescription = "Fuse configuration file")]
        public string Fuse { get; set; }

        [Switch("image", Mandatory = true, ShortDescription = "file", LongDescription = "Signed image file")]
        public string Image { get; set; }
    }
}

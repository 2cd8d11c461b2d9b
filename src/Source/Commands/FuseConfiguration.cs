/*
 * Reads a text file of fuse settings and keeps two values from it: a 32-byte OEM key hash and a
 * key manifest ID from 0 to 0x0f. Each line loses anything after '#' and is trimmed, blank lines
 * are skipped, and the rest must hold a name and a value separated by a colon. Unrecognised names
 * are ignored, and a repeated name overwrites the earlier value. Parse failures become a
 * ManifestGeneratorException quoting the offending line. Settings absent from the file leave the
 * properties at their defaults: a null hash and an ID of zero.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using SecureBootManifestTool.Cryptography;

namespace SecureBootManifestTool.Commands
{
    public class FuseConfiguration
    {
        public const int MAX_KEY_MANIFEST_ID = 0x0f;
        private const int MAX_FAULT_T_SIZE = 100;
        private byte[] _OEM_KEY_HASH;
        private uint _KEY_MANIFEST_ID;

        public FuseConfiguration(string fileName)
        {
            string[] fuses;
            try
            {
                fuses = File.ReadAllLines(fileName);
            }
            catch (Exception ex)
            {
                throw new ManifestGeneratorException("Error reading fuse configuration file: " + ex.Message);
            }

            string cmdLine;
            int index;
            foreach (var fuse in fuses)
            {
                index = fuse.IndexOf('#');
                if (index >= 0)
                {
                    // For "FUSE_FILE_KEY_MANIFEST_ID:0A # note", this keeps
                    // "FUSE_FILE_KEY_MANIFEST_ID:0A".
                    cmdLine = fuse.Substring(0, fuse.IndexOf('#')).Trim();
                }
                else
                {
                    cmdLine = fuse.Trim();
                }
                if (!string.IsNullOrEmpty(cmdLine))
                {
                    // Only parts[0] and parts[1] are read, so text after a second colon is
                    // ignored. The value is not trimmed, so "NAME: 0A" yields " 0A".
                    var parts = cmdLine.Split(new[] { ':' });
                    if (parts.Length < 2)
                    {
                        throw new ManifestGeneratorException("Fuses configuration line has an illegal line (at least one colon is expected): " + fuse);
                    }
                    try
                    {
                        switch (parts[0])
                        {
                            case "FUSE_FILE_OEM_KEY_HASH_1":
                                {
                                    var hex_hash = Utilities.HexStringToBytes(parts[1]);
                                    // Any value that does not convert to exactly 32 bytes is
                                    // rejected here.
                                    if (hex_hash.Length != 32)
                                    {
                                        throw new ManifestGeneratorException("OEM_KEY_HASH_1 has illegal value (must be 32byte hex string)");
                                    }
                                    _OEM_KEY_HASH = hex_hash;
                                    break;
                                }
                            case "FUSE_FILE_KEY_MANIFEST_ID":
                                {
                                    // The value must be exactly two hex characters, so "F" is
                                    // rejected and must be written "0F". " 0A", with length 3,
                                    // also fails this check.
                                    if (parts[1].Length != 2)
                                    {
                                        throw new ManifestGeneratorException("KEY_MANIFEST_ID must be exactly one byte");
                                    }
                                    _KEY_MANIFEST_ID = uint.Parse(parts[1], System.Globalization.NumberStyles.HexNumber);
                                    // "0F" parses to 15 and is accepted. "10" parses to 16 and is
                                    // rejected.
                                    if (_KEY_MANIFEST_ID > MAX_KEY_MANIFEST_ID)
                                    {
                                        throw new ManifestGeneratorException("KEY_MANIFEST_ID must be below " + MAX_KEY_MANIFEST_ID);
                                    }
                                    break;
                                }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This also catches the ManifestGeneratorExceptions thrown above, so their
                        // messages reach the caller prefixed with the raw line.
                        throw new ManifestGeneratorException("Error parsing fuse configuration file: " + fuse + "\n" + ex.Message);
                    }
                }
            }
        }
        public byte[] OEM_KEY_HASH_1
        {
            get
            {
                return _OEM_KEY_HASH;
            }
        }
        public uint KEY_MANIFEST_ID
        {
            get
            {
                return _KEY_MANIFEST_ID;
            }
        }
    }
}

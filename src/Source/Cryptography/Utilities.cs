using System;
using System.Linq;

namespace SecureBootManifestTool.Cryptography
{
    public static class Utilities
    {
        // Same length and equal elements; false when either is missing
        public static bool AreArraysEqual<T>(T[] first, T[] second)
        {
            return first != null && second != null && first.SequenceEqual(second);
        }

        public static byte[] ConcatArrays(byte[] first, byte[] second)
        {
            return first.Concat(second).ToArray();
        }

        // Throws a FormatException on text that is not hex
        public static byte[] HexStringToBytes(string hex)
        {
            return Convert.FromHexString(hex);
        }

        // Upper case, two digits a byte, no separators (as a fuse file holds it)
        public static string ByteArrayToHexString(byte[] bytes)
        {
            return Convert.ToHexString(bytes);
        }

        public static bool IsNullOrWhiteSpace(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }
    }
}

using System;
using System.Security.Cryptography;
using System.Text;
using SecureBootManifestTool.Commands;

namespace SecureBootManifestTool.Cryptography
{
    // A 2048-bit RSA public key as the manifests hold it
    public class RsaKey
    {
        public enum KeyEncoding
        {
            BigEndian,
            LittleEndian
        }

        private const int MODULUS_SIZE = 256;
        private const int EXPONENT_SIZE = sizeof(uint);

        // Both kept big endian
        private readonly byte[] _modulus;
        private readonly byte[] _exponent;

        public RsaKey(byte[] modulus, byte[] exponent, KeyEncoding encoding)
        {
            _modulus = toBigEndian(modulus, encoding, MODULUS_SIZE);
            _exponent = toBigEndian(exponent, encoding, EXPONENT_SIZE);
        }

        // Reads a public key file, fileType is pem or der
        public static RsaKey FromFile(byte[] data, string fileType)
        {
            RSAParameters parameters;
            using (RSA rsa = RSA.Create())
            {
                switch (fileType.ToLowerInvariant())
                {
                    case "pem":
                        rsa.ImportFromPem(Encoding.ASCII.GetString(data));
                        break;
                    case "der":
                        rsa.ImportSubjectPublicKeyInfo(data, out _);
                        break;
                    default:
                        throw new ManifestGeneratorException("Unknown key file type: " + fileType + " (pem or der expected)");
                }
                parameters = rsa.ExportParameters(false);
            }
            if (parameters.Modulus.Length != MODULUS_SIZE || parameters.Exponent.Length > EXPONENT_SIZE)
            {
                throw new ManifestGeneratorException("Public key must be a 2048-bit RSA key with a DWORD exponent");
            }
            return new RsaKey(parameters.Modulus, parameters.Exponent, KeyEncoding.BigEndian);
        }

        // The 256 byte modulus in the given byte order
        public byte[] GetModulus(KeyEncoding encoding)
        {
            return reorder(_modulus, encoding);
        }

        // The exponent as a DWORD in the given byte order
        public byte[] GetExponent(KeyEncoding encoding)
        {
            return reorder(_exponent, encoding);
        }

        // The key hash that fuse files and manifests hold: little endian modulus followed by little endian exponent
        public byte[] GetSha256()
        {
            return Crypto.Sha256(Utilities.ConcatArrays(GetModulus(KeyEncoding.LittleEndian), GetExponent(KeyEncoding.LittleEndian)));
        }

        // Helper function to bring a value to big endian, padded with leading zeros to the given length
        private static byte[] toBigEndian(byte[] value, KeyEncoding encoding, int length)
        {
            byte[] bigEndian = reorder(value, encoding);
            byte[] result = new byte[length];
            Array.Copy(bigEndian, 0, result, length - bigEndian.Length, bigEndian.Length);
            return result;
        }

        // Helper function to copy a value, reversed when little endian (which turns either byte order into the other)
        private static byte[] reorder(byte[] value, KeyEncoding encoding)
        {
            byte[] result = (byte[])value.Clone();
            if (encoding == KeyEncoding.LittleEndian)
            {
                Array.Reverse(result);
            }
            return result;
        }
    }
}

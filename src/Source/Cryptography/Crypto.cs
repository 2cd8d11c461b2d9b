/*
 * Wraps SHA-256 hashing and RSA signature checking from System.Security.Cryptography. Verification
 * imports only the public modulus and exponent, so a digest from Sha256 can be checked without any
 * private key.
 */
using System.Security.Cryptography;

namespace SecureBootManifestTool.Cryptography
{
    public static class Crypto
    {
        public static byte[] Sha256(byte[] data)
        {
            return SHA256.HashData(data);
        }

        // PKCS#1 v1.5 check of a big endian signature over the given SHA-256 digest
        public static bool VerifySignature(RsaKey key, byte[] hash, byte[] signature)
        {
            using (RSA rsa = RSA.Create())
            {
                // RSAParameters takes unsigned big-endian integers, hence BigEndian.
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = key.GetModulus(RsaKey.KeyEncoding.BigEndian),
                    Exponent = key.GetExponent(RsaKey.KeyEncoding.BigEndian)
                });
                return rsa.VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}

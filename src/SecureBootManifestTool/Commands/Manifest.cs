using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using SecureBootManifestTool.Cryptography;

namespace SecureBootManifestTool.Commands
{
    // The base abstraction for manifests
    public abstract class Manifest
    {
        /// <summary>
        /// AuthenticateManifest checks this value for exact equality, so changing it makes
        /// manifests built with the old value fail to authenticate.
        /// </summary>
        public const uint MANIFEST_VERISON = 0x101; // version 1.1

        // For all manifests we have the following fields
        protected const string FIELD_MANIFEST_ID = "manifest id";
        protected const string FIELD_MANIFEST_VERSION = "manifest version";
        protected const string FIELD_MANIFEST_SIZE = "manifest size";
        protected const string FIELD_MANIFEST_MODULUS = "modulus";
        protected const string FIELD_MANIFEST_EXPONENT = "exponent";
        // The name of the implementation derived from Manifest
        protected const string FIELD_MANIFEST_TYPE = "type";

        // If we can see it (within Manifest), and can't see it in derived (within Key manifest),
        // so I have to cache the blob here.
        protected byte[] _unsignedBlob = null;

        // Each manifest needs to be able to accept a signed file and create a manifest
        internal abstract void generateManifest(string signatureFile, string fuseFile, string filename);
        // Returns the data of the full manifest not including the CSS header (baseclass doesn't know fields)
        protected abstract byte[] getSignedBlob();

        // Dictionaries to hold the ordered field names + values
        protected Dictionary<string, byte[]> _dataList = new Dictionary<string, byte[]>();

        // Helper function to pad data to the right length
        protected static byte[] getByteArray(char[] chars, int maxLength)
        {
            // The output is always maxLength bytes, zero-filled after the characters. For example,
            // "AB" with maxLength 4 becomes 41 42 00 00.
            if (chars.Length > maxLength)
            {
                // Internal error - should never happen
                throw new ManifestGeneratorException("Internal error occurred!");
            }

            byte[] data = new byte[maxLength];
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream(data);

                using (BinaryWriter bw = new BinaryWriter(ms, ASCIIEncoding.ASCII))
                {
                    ms = null;
                    // With ASCII encoding each char writes one byte, and a non-ASCII char is
                    // written as '?'.
                    bw.Write(chars);

                    if (chars.Length != bw.BaseStream.Position)
                    {
                        // Internal error - should never happen
                        throw new ManifestGeneratorException("Internal error occurred!");
                    }
                }
            }
            finally
            {
                if (ms != null)
                {
                    ms.Close();
                }
            }

            // Done
            return data;
        }

        // Helper function to convert from uint to byte[] (and fail gracefully)
        protected static byte[] getByteArray(uint num)
        {
            // This is the size of this uint
            byte[] data = new byte[sizeof(uint)];
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream(data);

                using (BinaryWriter bw = new BinaryWriter(ms, ASCIIEncoding.ASCII))
                {
                    ms = null;
                    // BinaryWriter writes a uint little endian on every platform. For example,
                    // 0x101 becomes 01 01 00 00.
                    bw.Write(num);

                    if (sizeof(uint) != bw.BaseStream.Position)
                    {
                        // Internal error - should never happen
                        throw new ManifestGeneratorException("Internal error occurred!");
                    }
                }
            }
            finally
            {
                if (ms != null)
                {
                    ms.Close();
                }
            }

            // Done
            return data;
        }

        // Writes intermediate file data
        internal void writeIntermediteFile(string filename)
        {
            try
            {
                // Only _dataList is saved. The cached blobs are rebuilt from it after reloading.
                File.WriteAllText(filename, XMLSerializerVerifier.Serialize(_dataList));
            }
            catch (Exception e)
            {
                throw new ManifestGeneratorException("Cannot write output file, error: " + e.Message);
            }
        }

        // Writes the signed data file
        internal void writeUnsignedFile(string filename, bool CSS)
        {
            try
            {
                // With CSS false the file holds the CSS header plus the signed blob, the same
                // bytes that writeHashData hashes. With CSS true it holds the full structure from
                // getCSSUnsignedStruct.
                if (!CSS)
                {
                    File.WriteAllBytes(filename, getSignedBlobWithCss());
                }
                else
                {
                    File.WriteAllBytes(filename, getCSSUnsignedStruct());
                }
            }
            catch (Exception e)
            {
                throw new ManifestGeneratorException("Cannot write unsigned data file, error: " + e.Message);
            }
        }

        // Writes the hash for the unsigned data
        internal void writeHashData(string filename)
        {
            // The hash covers only the CSS header and the signed blob. The modulus and exponent
            // lie outside it, and the digest bytes are written reversed.
            byte[] hash = Crypto.Sha256(getSignedBlobWithCss());

            // Bigendian.. won't fly on an intel architecture but I guess ok on ARM
            Array.Reverse(hash);

            try
            {
                File.WriteAllBytes(filename, hash);
            }
            catch (Exception e)
            {
                throw new ManifestGeneratorException("Cannot write output file, error: " + e.Message);
            }
        }

        // Returns the CSS header that get's added to signed infromation
        protected byte[] getCssHeader()
        {
            return CSSHeader.GetBuffer();
        }

        // Returns the blob that can then be signed by incorporating the CSS header
        protected byte[] getSignedBlobWithCss()
        {
            return Utilities.ConcatArrays(getCssHeader(), getSignedBlob());
        }

        // Returns the unsigned CSS structure that needs to be signed (= CSS header + unsigned blob + cleared flag + 256byte signature + signed data)
        private byte[] getCSSUnsignedStruct()
        {
            // The 256 zero bytes hold the place of the signature.
            List<byte> data = new List<byte>();
            data.AddRange(getCssHeader());
            data.AddRange(this.getUnsignedBlob());
            data.AddRange(new byte[256]);
            data.AddRange(this.getSignedBlob());

            return data.ToArray();
        }

        // Returns the blob of the modulus+exponent as a byte array
        protected byte[] getUnsignedBlob()
        {
            // Cached on first use. For a 2048-bit key this is 256 modulus bytes plus 4 exponent
            // bytes.
            _unsignedBlob = _unsignedBlob ?? Utilities.ConcatArrays(_dataList[FIELD_MANIFEST_MODULUS], _dataList[FIELD_MANIFEST_EXPONENT]);

            return _unsignedBlob;
        }

        // Helper class to serialize the data fields above
        public class XMLSerializerVerifier
        {
            public struct DictionaryItem
            {
                public string Key;
                public byte[] Value;

                public DictionaryItem(string key, byte[] value)
                {
                    Key = key;
                    Value = value;
                }
            }

            public struct SerializedData
            {
                public byte[] data;
                public byte[] hash;
            }

            /// <summary>
            /// Does the binary serialization of the intermediate files (the hash of the data + the actual data)
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            internal static string Serialize(Dictionary<string, byte[]> data)
            {
                string result;
                List<DictionaryItem> serializerData = new List<DictionaryItem>();
                SerializedData serializedData = new SerializedData();

                XmlSerializer serializer = new XmlSerializer(typeof(List<DictionaryItem>));
                StringWriter stringstream = new StringWriter();

                // The items are flattened into a list because XmlSerializer cannot serialize a
                // Dictionary directly.
                foreach (KeyValuePair<string, byte[]> kvPair in data)
                {
                    serializerData.Add(new DictionaryItem(kvPair.Key, kvPair.Value));
                }

                serializer.Serialize(stringstream, serializerData);

                // The hash is taken over the UTF-8 bytes of the inner XML. These bytes are stored
                // as a byte array (base64 in the XML), so Deserialize recomputes the hash over
                // exactly the same bytes.
                serializedData.data = Encoding.UTF8.GetBytes(stringstream.ToString());
                serializedData.hash = Crypto.Sha256(serializedData.data);

                XmlSerializer wrapperXmlSerializer = new XmlSerializer(typeof(SerializedData));
                stringstream.Close();
                stringstream = new StringWriter();
                wrapperXmlSerializer.Serialize(stringstream, serializedData);
                result = stringstream.ToString();
                stringstream.Close();

                return result;
            }

            /// <summary>
            /// Does the intermediate file binary Deserialize..
            /// </summary>
            /// <param name="data"></param>
            /// <returns></returns>
            internal static Dictionary<string, byte[]> Deserialize(string data)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(List<DictionaryItem>));
                XmlSerializer wrapperXmlSerializer = new XmlSerializer(typeof(SerializedData));
                // DTDs are prohibited and no resolver is set, so the reader processes no DTD or
                // external entities.
                XmlReaderSettings readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                StringReader stringStream = new StringReader(data);
                SerializedData serializedData = (SerializedData)wrapperXmlSerializer.Deserialize(XmlReader.Create(stringStream, readerSettings));
                byte[] hash = Crypto.Sha256(serializedData.data);
                stringStream.Close();

                // A mismatch throws a plain Exception, which the KeyManifest loader wraps in
                // ManifestGeneratorException.
                if (!Utilities.AreArraysEqual(hash, serializedData.hash))
                {
                    throw new Exception("File integrity check failed");
                }

                stringStream = new StringReader(Encoding.UTF8.GetString(serializedData.data));
                List<DictionaryItem> deserializedData = serializer.Deserialize(XmlReader.Create(stringStream, readerSettings)) as List<DictionaryItem>;
                stringStream.Close();

                if (deserializedData == null)
                {
                    throw new ManifestGeneratorException("Unable to deserialize file");
                }

                Dictionary<string, byte[]> resultingData = new Dictionary<string, byte[]>();

                foreach (DictionaryItem item in deserializedData)
                {
                    // Add throws on a duplicate key, so a file with repeated field names is
                    // rejected.
                    resultingData.Add(item.Key, item.Value);
                }

                return resultingData;
            }
        }
    }
}

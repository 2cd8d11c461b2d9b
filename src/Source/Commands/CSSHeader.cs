/*
 * Builds a fixed 128-byte header entirely from constants: GetBuffer writes ten uint fields in a
 * set order and pads the rest with zeros, so every call returns identical bytes.
 */
namespace SecureBootManifestTool.Commands
{
    public class CSSHeader
    {
        const uint ModuleType = 0x0006;
        const uint HeaderLength = 0x000000A1;
        const uint HeaderVersion = 0x00010000;
        const uint ModuleID = 0x00000000;
        const uint ModuleVendor = 0x00008086;
        const uint Date = 0x20140107;
        const uint Size = 0x00000120;
        const uint KeySize = 0x00000040;
        const uint ModulusSize = 0x00000040;
        const uint ExponentSize = 0x00000001;
        /// <summary>
        /// This is the capacity given to the writer, so the field writes in GetBuffer must add up
        /// to exactly this many bytes.
        /// </summary>
        public const int CSS_HEADER_LENGTH = 128; // 0x80
        public static byte[] GetBuffer()
        {
            using (var buffer = new BinaryStreamWriter(CSS_HEADER_LENGTH))
            {
                // The write order fixes each field's offset in the header, so reordering or
                // inserting a write shifts every later field.
                buffer.Write(ModuleType);
                buffer.Write(HeaderLength);
                buffer.Write(HeaderVersion);
                buffer.Write(ModuleID);
                buffer.Write(ModuleVendor);
                buffer.Write(Date);
                buffer.Write(Size);
                buffer.Write(KeySize);
                buffer.Write(ModulusSize);
                buffer.Write(ExponentSize);
                // Ten 4-byte uint fields take 40 bytes, and these 88 zero bytes bring the total to
                // 128.
                buffer.Write(new byte[88]);
                return buffer.GetBuffer();
            }
        }
    }
}

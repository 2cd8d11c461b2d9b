using System.IO;
using System.Text;

namespace SecureBootManifestTool
{
    class BinaryStreamWriter : BinaryWriter
    {
        /// <summary>
        /// The MemoryStream is kept typed so GetBuffer can reach it, since OutStream is only a
        /// Stream.
        /// </summary>
        private readonly MemoryStream _ms;


        // Summary:
        //     Initializes a new instance of the System.IO.BinaryWriter class writing to
        //     an in-memory stream and using ASCII as the encoding for strings.
        public BinaryStreamWriter()
            : base(Stream.Null, Encoding.ASCII)
        {
            // The base is built on Stream.Null. OutStream is then swapped for the MemoryStream, so
            // the same instance is also held in _ms.
            OutStream = _ms = new MemoryStream();
        }
        
        public BinaryStreamWriter(int size)
            : base(Stream.Null, Encoding.ASCII)
        {
            OutStream = _ms = new MemoryStream(size);
        }

        public BinaryStreamWriter(byte[] buffer)
            : base(Stream.Null, Encoding.ASCII)
        {
            // A stream over a caller array is fixed-size; writing past its length throws.
            OutStream = _ms = new MemoryStream(buffer);
        }

        /// <summary>
        /// Returns the whole internal buffer, which can be longer than the bytes written. For
        /// example, new BinaryStreamWriter(16) with 4 bytes written returns 16 bytes.
        /// </summary>
        public byte[] GetBuffer()
        {
            return _ms.GetBuffer();
        }

        //
        // Summary:
        //     Closes the current System.IO.BinaryWriter and the underlying stream.
        public override void Close()
        {
            Dispose(true);
        }
        //
        // Summary:
        //     Releases the unmanaged resources used by the System.IO.BinaryWriter and optionally
        //     releases the managed resources.
        //
        // Parameters:
        //   disposing:
        //     true to release both managed and unmanaged resources; false to release only
        //     unmanaged resources.
        protected override void Dispose(bool disposing)
        {
            // The stream is released only on managed disposal.
            if (disposing)
            {
                _ms.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

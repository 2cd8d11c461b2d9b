using System.IO;
using System.Text;

namespace SecureBootManifestTool
{
    // ReSharper disable once UnusedMember.Global
    public class BinaryStreamReader : BinaryReader
    {

        // Summary:
        //     Initializes a new instance of the System.IO.BinaryReader class based on
        //     the supplied buffer and using ASCII encoding.
        //
        // Parameters:
        //   byte[] buffer     
        //     The input buffer.
        //
        // Exceptions:
        //   System.ArgumentNullException:
        //     buffer is null.
        public BinaryStreamReader(byte[] buffer) : base(new MemoryStream(buffer), Encoding.ASCII)
        { }


        // Summary:
        //     Closes the current reader and the underlying stream.
        public override void Close()
        {
            // Close goes through Dispose(true), so closing and disposing take one path.
            Dispose(true);
        }
        //
        // Summary:
        //     Releases the unmanaged resources used by the System.IO.BinaryReader, and
        //     optionally releases the managed resources.
        //
        // Parameters:
        //   disposing:
        //     true to release both managed and unmanaged resources; false to release only
        //     unmanaged resources.
        protected override void Dispose(bool disposing)
        {
            // Only forwards to the base, which closes the MemoryStream. The caller's byte array is
            // left untouched and stays usable.
            base.Dispose(disposing);
        }
    }

}

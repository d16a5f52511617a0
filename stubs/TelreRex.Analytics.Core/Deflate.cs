// Stand-in for the analytics server's core library (TelreRex.Analytics.Core), which cannot be had
// here: only what TelreRex.Analytics.Config uses.
using System.IO;
using System.IO.Compression;

namespace TelreRex.Analytics.Core
{
    public static class Deflate
    {
        public static byte[] Compress( byte[] data )
        {
            using var output = new MemoryStream();
            using (var deflate = new DeflateStream( output, CompressionLevel.Optimal ))
                deflate.Write( data, 0, data.Length );
            return output.ToArray();
        }

        public static byte[] Decompress( byte[] data )
        {
            using var input = new DeflateStream( new MemoryStream( data ), CompressionMode.Decompress );
            using var output = new MemoryStream();
            input.CopyTo( output );
            return output.ToArray();
        }
    }
}

// Stand-in for StreamDataSource of the product's private SharpZipLib fork: an IStaticDataSource over a
// stream. Given no stream it makes an empty MemoryStream for the caller to write the entry into.
// tmpBuf is the caller's copy buffer; this stand-in hands the stream over as it is and needs none.
using System.IO;

namespace ICSharpCode.SharpZipLib.Zip
{
	public class StreamDataSource : IStaticDataSource
	{
		public Stream stream;

		public StreamDataSource(Stream stream, byte[] tmpBuf)
		{
			this.stream = stream ?? new MemoryStream();
		}

		public Stream GetSource()
		{
			return stream;
		}
	}
}

// Stand-in for MindTouch.IO.ChunkedMemoryStream (MindTouch Dream): an in-memory read/write stream. The
// original keeps its bytes in chunks to avoid one large buffer; here an ordinary MemoryStream does the work.
using System.IO;

namespace MindTouch.IO
{
	public class ChunkedMemoryStream : MemoryStream
	{
		public ChunkedMemoryStream()
		{
		}
	}
}

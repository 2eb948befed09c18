// Stand-in for DelegateStream of the product's private SharpZipLib fork: a read-only stream whose content
// is written by a callback. The callback runs on the first read into a MemoryStream, which is then read
// out; Length is getLength() when given, else the length of what the callback wrote.
using System;
using System.IO;

namespace ICSharpCode.SharpZipLib.Core
{
	public class DelegateStream : Stream
	{
		readonly Action<Stream> writeFunc;
		readonly Func<long> getLength;
		MemoryStream content;

		public DelegateStream(Action<Stream> writeFunc, Func<long> getLength)
		{
			this.writeFunc = writeFunc;
			this.getLength = getLength;
		}

		MemoryStream Content
		{
			get
			{
				if (content == null)
				{
					content = new MemoryStream();
					writeFunc(content);
					content.Position = 0;
				}
				return content;
			}
		}

		public override bool CanRead => true;
		public override bool CanSeek => false;
		public override bool CanWrite => false;
		public override long Length => getLength != null ? getLength() : Content.Length;
		public override long Position
		{
			get => content?.Position ?? 0;
			set => throw new NotSupportedException();
		}

		public override int Read(byte[] buffer, int offset, int count) => Content.Read(buffer, offset, count);
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
		public override void SetLength(long value) => throw new NotSupportedException();
		public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				content?.Dispose();
			base.Dispose(disposing);
		}
	}
}

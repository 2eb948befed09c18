// New in the build: written from its callers (vim.Switchback.From3d_Request / FromClash_Request; 013, 001, 029).
using System;
using System.Collections.Generic;

namespace vim.Switchback
{
	/// <summary>
	/// One selected or isolated element of a switchback request: its id in the authoring tool and its entity path.
	/// </summary>
	public class Entity
	{
		public string AuthoringToolId { get; set; }
		public vim.EntityPath EntityPath { get; set; }

		public static Entity DeserializeLengthDelimited(System.IO.Stream stream){ Entity instance = new Entity(); DeserializeLengthDelimited(stream, instance); return instance; }
		/// <summary>
		/// Reads a 32-bit length prefix and turns it into an absolute end position, so the stream
		/// must support Position. Reading stops at that offset rather than at end of stream, which
		/// lets this message sit inside a larger one.
		/// </summary>
		public static Entity DeserializeLengthDelimited(System.IO.Stream stream, Entity instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Running out of bytes before the limit means the prefix promised more bytes than
				// the stream holds.
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 1:
						instance.AuthoringToolId = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 2:
						// If field 2 occurs more than once, later occurrences are merged into the
						// existing path instead of replacing it.
						if (instance.EntityPath == null)
							instance.EntityPath = vim.EntityPath.DeserializeLengthDelimited(stream);
						else
							vim.EntityPath.DeserializeLengthDelimited(stream, instance.EntityPath);
						continue;
					default:
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			// A nested read or a skipped field can carry the position beyond the limit. Landing
			// anywhere other than exactly on the limit is treated as corrupt input.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(System.IO.Stream stream, Entity instance)
		{
			if (instance.AuthoringToolId != null)
			{
				// Tag 10 is field 1 with wire type 2, a length-delimited string.
				stream.WriteByte(10);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.AuthoringToolId);
			}
			if (instance.EntityPath != null)
			{
				// Tag 18 is field 2 with wire type 2. The path is first written to a scratch
				// stream because its length prefix must come before its bytes. GetBuffer avoids a
				// copy, and ms.Length bounds the part actually written, since the buffer can be
				// larger.
				stream.WriteByte(18);
				using (var ms = new System.IO.MemoryStream())
				{
					vim.EntityPath.Serialize(ms, instance.EntityPath);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
				}
			}
		}
	}
}

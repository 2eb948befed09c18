/*
 * Declares the outer class whose nested types make up the search messages, and gives it the same
 * static reader entry points they have. The outer class has no fields in this code, so its readers
 * walk the input key by key, skip every field through ProtocolParser.SkipKey, and return the
 * instance unchanged. Field 0 still aborts with an IOException. The bounded readers also check
 * that Position ends exactly on the computed limit.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	/// <summary>
	/// Query search set
	/// </summary>
	public partial class SearchProto
	{
		/// <summary>
		/// Consumes the stream to its end, since this reader stops only when ReadByte returns -1.
		/// </summary>
		public static SearchProto Deserialize(Stream stream)
		{
			var instance = new SearchProto();
			Deserialize(stream, instance);
			return instance;
		}

		public static SearchProto DeserializeLengthDelimited(Stream stream)
		{
			SearchProto instance = new SearchProto();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static SearchProto DeserializeLength(Stream stream, int length)
		{
			SearchProto instance = new SearchProto();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static SearchProto Deserialize(byte[] buffer)
		{
			var instance = new SearchProto();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SearchProto Deserialize(byte[] buffer, SearchProto instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static SearchProto Deserialize(Stream stream, SearchProto instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// There is no fast path here: every key is decoded in full and its value skipped.
				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}

		public static SearchProto DeserializeLengthDelimited(Stream stream, SearchProto instance)
		{
			// After the addition, length holds the absolute end position; for example, a prefix of
			// 6 read leaving Position at 1 gives 7.
			long length = ProtocolParser.ReadUInt32(stream);
			length += stream.Position;
			while (stream.Position < length)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			// Skipping a field whose declared size crosses the end leaves Position past it, and
			// that is reported.
			if(stream.Position != length) throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}

		public static SearchProto DeserializeLength(Stream stream, int length, SearchProto instance)
		{
			// The message must occupy exactly length bytes from here.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();

				var key = ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					default:
						ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");
			
			return instance;
		}

		public static void Serialize(Stream stream, SearchProto instance)
		{
		}

		public static byte[] SerializeToBytes(SearchProto instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

}

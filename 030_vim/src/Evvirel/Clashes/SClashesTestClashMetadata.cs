/*
 * Stores seven independent flags and converts them to and from protocol-buffer bytes as fields 1
 * to 7, in declaration order, each a varint bool. Serialize writes all seven even when false, so
 * reading a message it produced sets every flag. The three readers share one field switch and
 * differ only in where they stop: at end of stream, at a varint length prefix, or at a length the
 * caller gives. Unknown fields are skipped and not kept.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace Evvirel.Clashes
{
	public struct SClashesTestClashMetadata
	{
		
		public bool IsLevel { get; set; }
		
		public bool IsRoom { get; set; }
		
		public bool IsZone { get; set; }
		
		public bool IsArea { get; set; }
		
		public bool IsSpace { get; set; }
		
		public bool IsGrid { get; set; }
		
		public bool CollectAll { get; set; }
		
		
		/// <summary>
		/// Reads to end of stream. Flags missing from the input stay false.
		/// </summary>
		public static SClashesTestClashMetadata Deserialize(Stream stream)
		{
			var instance = new SClashesTestClashMetadata();
			Deserialize(stream, ref instance);
			return instance;
		}
		
		public static SClashesTestClashMetadata DeserializeLengthDelimited(Stream stream)
		{
			var instance = new SClashesTestClashMetadata();
			DeserializeLengthDelimited(stream, ref instance);
			return instance;
		}
		
		public static SClashesTestClashMetadata DeserializeLength(Stream stream, int length)
		{
			var instance = new SClashesTestClashMetadata();
			DeserializeLength(stream, length, ref instance);
			return instance;
		}
		
		public static SClashesTestClashMetadata Deserialize(byte[] buffer)
		{
			var instance = new SClashesTestClashMetadata();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		/// <summary>
		/// Merge form: flags missing from buffer keep the values already in instance, which is
		/// updated through ref and also returned.
		/// </summary>
		public static SClashesTestClashMetadata Deserialize(byte[] buffer, ref SClashesTestClashMetadata instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, ref instance);
			return instance;
		}
		
		public static SClashesTestClashMetadata Deserialize(Stream stream, ref SClashesTestClashMetadata instance)
		{
			while (true)
			{
				// -1 means end of stream, the normal way out of this loop.
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				switch (keyByte)
				{
					// Each key byte is field << 3 with wire type 0, running from 8 for IsLevel
					// (field 1) to 56 for CollectAll (field 7). A repeated flag keeps the last
					// value read.
					case 8:
						instance.IsLevel = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.IsRoom = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.IsZone = ProtocolParser.ReadBool(stream);
						continue;
					case 32:
						instance.IsArea = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.IsSpace = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						instance.IsGrid = ProtocolParser.ReadBool(stream);
						continue;
					case 56:
						instance.CollectAll = ProtocolParser.ReadBool(stream);
						continue;
					// Keys for other fields, including multi-byte ones, are parsed and their
					// values skipped. A field number of 0 means the stream is out of step.
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
		
			return instance;
		}
		
		public static SClashesTestClashMetadata DeserializeLengthDelimited(Stream stream, ref SClashesTestClashMetadata instance)
		{
			// The limit is absolute. A one-byte prefix of 14 read from position 0 leaves Position
			// at 1, so the limit is 15.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// End of stream before the limit means the prefix overstated the body length.
				if (keyByte == -1) 
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.IsLevel = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.IsRoom = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.IsZone = ProtocolParser.ReadBool(stream);
						continue;
					case 32:
						instance.IsArea = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.IsSpace = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						instance.IsGrid = ProtocolParser.ReadBool(stream);
						continue;
					case 56:
						instance.CollectAll = ProtocolParser.ReadBool(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
		
			// Overshoot happens only when the last value crosses the limit, and it is treated as
			// an error.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}
		
		public static SClashesTestClashMetadata DeserializeLength(Stream stream, int length, ref SClashesTestClashMetadata instance)
		{
			// The caller gives the body length directly, and no prefix is read.
			long limit = stream.Position + length;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1) 
					throw new EndOfStreamException();
				
				switch (keyByte)
				{
					case 8:
						instance.IsLevel = ProtocolParser.ReadBool(stream);
						continue;
					case 16:
						instance.IsRoom = ProtocolParser.ReadBool(stream);
						continue;
					case 24:
						instance.IsZone = ProtocolParser.ReadBool(stream);
						continue;
					case 32:
						instance.IsArea = ProtocolParser.ReadBool(stream);
						continue;
					case 40:
						instance.IsSpace = ProtocolParser.ReadBool(stream);
						continue;
					case 48:
						instance.IsGrid = ProtocolParser.ReadBool(stream);
						continue;
					case 56:
						instance.CollectAll = ProtocolParser.ReadBool(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint fieldId = key.Field;
						if (fieldId == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
		
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		/// <summary>
		/// Always writes 14 bytes, one key byte and one value byte per flag. Field numbers up to 15
		/// fit in a single key byte, and a bool varint is one byte.
		/// </summary>
		public static void Serialize(Stream stream, SClashesTestClashMetadata instance)
		{
			stream.WriteByte(8);
			ProtocolParser.WriteBool(stream, instance.IsLevel);
		
			stream.WriteByte(16);
			ProtocolParser.WriteBool(stream, instance.IsRoom);
		
			stream.WriteByte(24);
			ProtocolParser.WriteBool(stream, instance.IsZone);
		
			stream.WriteByte(32);
			ProtocolParser.WriteBool(stream, instance.IsArea);
		
			stream.WriteByte(40);
			ProtocolParser.WriteBool(stream, instance.IsSpace);
		
			stream.WriteByte(48);
			ProtocolParser.WriteBool(stream, instance.IsGrid);
		
			stream.WriteByte(56);
			ProtocolParser.WriteBool(stream, instance.CollectAll);
		}
		
		/// <summary>
		/// The result has no length prefix. To read it with DeserializeLengthDelimited, its length
		/// must be written in front of it.
		/// </summary>
		public static byte[] SerializeToBytes(SClashesTestClashMetadata instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}

/*
 * Reads and writes LinkPreset as a protocol buffer message with three length-delimited fields:
 * guid, Name and storage. As with FavoriteAttribOperation, the readers differ only in where they
 * stop: at end of stream, after a varint length prefix, or after a length the caller gives. Each
 * reader ends with AfterDeserialize, which parses the guid text into GUID. Serialize begins with
 * BeforeSerialize, which rewrites guid from GUID.
 */
using System;
using System.IO;

using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class LinkPreset
	{
		public static LinkPreset Deserialize(Stream stream)
		{
			LinkPreset instance = new LinkPreset();
			Deserialize(stream, instance);
			return instance;
		}

		public static LinkPreset DeserializeLengthDelimited(Stream stream)
		{
			LinkPreset instance = new LinkPreset();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static LinkPreset DeserializeLength(Stream stream, int length)
		{
			LinkPreset instance = new LinkPreset();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static LinkPreset Deserialize(byte[] buffer)
		{
			LinkPreset instance = new LinkPreset();
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static LinkPreset Deserialize(byte[] buffer, LinkPreset instance)
		{
			using (MemoryStream ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}
		/// <summary>
		/// Nothing is reset before reading, so fields missing from the stream keep whatever the
		/// instance already held.
		/// </summary>
		public static LinkPreset Deserialize(Stream stream, LinkPreset instance)
		{
			while(true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				
				// Keys 10, 18 and 26 are fields 1, 2 and 3, each with wire type 2, so all three
				// are read as a varint length followed by that many bytes.
				switch(keyByte)
				{
					case 10:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.storage = ProtocolParser.ReadBytes(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");

            				ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}

			
			// Turns the guid string into GUID; a missing or unparsable guid gives Guid.Empty
			// instead of an error.
			instance.AfterDeserialize();
			return instance;
		}

		public static LinkPreset DeserializeLengthDelimited(Stream stream, LinkPreset instance)
		{
			// Needs a stream with a usable Position; the limit is the prefix value added to the
			// position just after the prefix.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.storage = ProtocolParser.ReadBytes(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");

            				ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}

			// Position beyond the limit means a field's length ran past the end of the message.
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			instance.AfterDeserialize();
			return instance;
		}

		public static LinkPreset DeserializeLength(Stream stream, int length, LinkPreset instance)
		{
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						instance.guid = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Name = ProtocolParser.ReadString(stream);
						continue;
					case 26:
						instance.storage = ProtocolParser.ReadBytes(stream);
						continue;
					default:
					{
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
						uint field = key.Field;
						if (field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");

            				ProtocolParser.SkipKey(stream, key);
						continue;
					}
				}
			}

			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");

			instance.AfterDeserialize();
			return instance;
		}
		public static void Serialize(Stream stream, LinkPreset instance)
		{
			// On write, GUID decides the guid string: any value assigned to guid directly is
			// overwritten here. An empty GUID sets guid to null, so field 1 is left out.
			instance.BeforeSerialize();
		// Null fields are left out entirely, so a reader cannot tell them apart from fields that
		// were never set.
		if (instance.guid != null)
		{
			stream.WriteByte(10);
			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.guid));
		}

		if (instance.Name != null)
		{
			stream.WriteByte(18);
			ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.Name));
		}

		if (instance.storage != null)
		{
			stream.WriteByte(26);
			ProtocolParser.WriteBytes(stream, instance.storage);
		}

		}

		/// <summary>
		/// Produces the bare message bytes with no outer length prefix, so it pairs with
		/// Deserialize(byte[]) rather than DeserializeLengthDelimited.
		/// </summary>
		public static byte[] SerializeToBytes(LinkPreset instance)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}

	}

}

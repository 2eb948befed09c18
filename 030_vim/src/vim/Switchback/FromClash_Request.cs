/*
 * Reads and writes a protocol buffer request with four fields: an id string (field 1), a repeated
 * list of Entity messages (field 2), a VisualOperation enum sent as a varint (field 3), and a
 * nested CommonArgs message (field 4). Each reader first makes sure Selected exists and resets
 * VisualOperation to Pass, then dispatches on key bytes until its end condition is met. Serialize
 * writes the fields in order 1 to 4. It skips the id and the list when they are null, but always
 * writes fields 3 and 4.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim.Switchback
{
	public class FromClash_Request
	{
		public string Guid { get; set; }

		public List<Entity> Selected { get; set; }

		/// <summary>
		/// CommonArgs is a public field so the readers can pass it by ref to
		/// CommonArgs.DeserializeLengthDelimited.
		/// </summary>
		public CommonArgs CommonArgs;

		public VisualOperation VisualOperation { get; set; }

		public static FromClash_Request Deserialize(Stream stream)
        {
			var instance = new FromClash_Request();
			Deserialize(stream, instance);
			return instance;
		}

		public static FromClash_Request DeserializeLengthDelimited(Stream stream)
        {
			var instance = new FromClash_Request();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static FromClash_Request DeserializeLength(Stream stream, int length)
		{
			var instance = new FromClash_Request();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static FromClash_Request Deserialize(byte[] buffer)
		{
			var instance = new FromClash_Request();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static FromClash_Request Deserialize(byte[] buffer, FromClash_Request instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static FromClash_Request Deserialize(Stream stream, FromClash_Request instance)
		{
			// Selected is created only when it is null. Reading into a reused instance therefore
			// appends to the entities it already holds.
			if(instance.Selected == null)
				instance.Selected = new List<Entity>();
			// VisualOperation is reset before reading so that a message without field 3 yields
			// Pass rather than the instance's earlier value.
			instance.VisualOperation = vim.Switchback.VisualOperation.Pass;
			while (true)
			{
				// Stops at end of stream, so the whole remaining stream is treated as this one
				// message.
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;
				switch (keyByte)
				{
					case 10:
						instance.Guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						// Each list element arrives as its own record under key 18 with a length
						// prefix. For example, three entities come as three such records and are
						// appended in the order read.
						instance.Selected.Add(Entity.DeserializeLengthDelimited(stream));
						continue;
					case 24:
						// Key 24 is field 3 with wire type 0 (3 << 3 | 0). The 64-bit varint is
						// cast straight to the enum, so values that match no named member are kept
						// as numbers.
						instance.VisualOperation = (VisualOperation)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						CommonArgs.DeserializeLengthDelimited(stream, ref instance.CommonArgs);
						continue;
					default:
						// Multi-byte and unknown keys land here. Field 0 throws; any other field
						// is skipped by its wire type.
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
		
			return instance;
		}

		public static FromClash_Request DeserializeLengthDelimited(Stream stream, FromClash_Request instance)
		{
			if(instance.Selected == null)
				instance.Selected = new List<Entity>();
			instance.VisualOperation = vim.Switchback.VisualOperation.Pass;
			// The varint length prefix plus the current Position gives the absolute end of this
			// message's body.
			long limit = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Selected.Add(Entity.DeserializeLengthDelimited(stream));
						continue;
					case 24:
						instance.VisualOperation = (VisualOperation)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						CommonArgs.DeserializeLengthDelimited(stream, ref instance.CommonArgs);
						continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			// Throws when a nested read or a skipped field has overrun the declared body length.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static FromClash_Request DeserializeLength(Stream stream, int length, FromClash_Request instance)
		{
			if(instance.Selected == null)
				instance.Selected = new List<Entity>();
			instance.VisualOperation = vim.Switchback.VisualOperation.Pass;
			// The caller provides the body length, so no length prefix is read from the stream.
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new global::System.IO.EndOfStreamException();
				switch (keyByte)
				{
					case 10:
						instance.Guid = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.Selected.Add(Entity.DeserializeLengthDelimited(stream));
						continue;
					case 24:
						instance.VisualOperation = (VisualOperation)global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						CommonArgs.DeserializeLengthDelimited(stream, ref instance.CommonArgs);
						continue;
					default:
						Key key = global::SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
						switch (key.Field)
						{
							case 0:
								throw new global::System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
							default:
								global::SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
								continue;
						}
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			return instance;
		}

		public static void Serialize(Stream stream, FromClash_Request instance)
		{
			// A null Guid writes no field 1, while an empty string is still written with a length
			// of zero. WriteBytes adds the length prefix that ReadString expects.
			if (instance.Guid != null)
			{
				stream.WriteByte(0xA);
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, global::System.Text.Encoding.UTF8.GetBytes(instance.Guid));
			}
			if (instance.Selected != null)
			{
				foreach(var entList in instance.Selected)
				{
					// Each entity is written as a separate key 18 record, its body buffered in a
					// scratch stream so its length can be written first.
					stream.WriteByte(0x12);
					using(var ms = new MemoryStream())
                    {
						Entity.Serialize(ms, entList);
						uint length = (uint)ms.Length;
						global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
                    }
				}
			}
			// Field 3 is written even when it is Pass. This matches the readers' default, so both
			// cases read back the same way.
			stream.WriteByte(0x18);
			global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.VisualOperation);
			// 0x22 is field 4 with wire type 2. CommonArgs is written without a null check.
			stream.WriteByte(0x22);
			using (var ms = new MemoryStream())
			{
				CommonArgs.Serialize(ms, instance.CommonArgs);
				uint length = (uint)ms.Length;
				global::SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, length);
				stream.Write(ms.GetBuffer(), 0, (int)length);
			}
        }

		public static byte[] SerializeToBytes(FromClash_Request instance)
		{
			using(var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}

/*
 * Holds one workset record (name, uuid, open flag, owner and kind) and converts it to and from
 * protocol buffer bytes with hand-written key switches. Each public Deserialize variant passes its
 * work to one of three loops. The loops differ only in where they stop: at the end of the stream,
 * at a varint length prefix read from the stream, or at a length the caller gives. Serialize
 * writes the fields in key order with no outer length prefix, so its output matches what
 * Deserialize(Stream) and Deserialize(byte[]) expect.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public class ExportWorkset
	{
		/// <summary>
		/// Name of workset
		/// </summary>
		public string name { get; set; }
		/// <summary>
		/// Each member's numeric value is what goes on the wire as field 5, so reordering or
		/// inserting members changes how stored data is read back. OtherWorkset is 0 and is the
		/// value every deserializer resets kind to.
		/// </summary>
		public enum Kind
		{
			OtherWorkset,
			FamilyWorkset,
			ViewWorkset,
			StandardWorkset,
			UserWorkset
		}
		/// <summary>
		/// Unique id of workset
		/// </summary>
		public string uuid { get; set; }
		/// <summary>
		/// Flag showing visibility of workset
		/// </summary>
		public bool open { get; set; }
		/// <summary>
		/// Name of owner of workset
		/// </summary>
		public string owner { get; set; }
		public ExportWorkset.Kind kind { get; set; }

		#region Standard Binary Protocol Buffer Serialization

		/// <summary>
		/// Reads until the stream reports its end, so the stream must hold this message and nothing
		/// after it.
		/// </summary>
		public static ExportWorkset Deserialize(Stream stream)
		{
			var instance = new ExportWorkset();
			Deserialize(stream, instance);
			return instance;
		}

		public static ExportWorkset DeserializeLengthDelimited(Stream stream)
		{
			ExportWorkset instance = new ExportWorkset();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static ExportWorkset DeserializeLength(Stream stream, int length)
		{
			ExportWorkset instance = new ExportWorkset();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static ExportWorkset Deserialize(byte[] buffer)
		{
			ExportWorkset instance = new ExportWorkset();
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		/// <summary>
		/// Merges the buffer into an existing instance: fields present in the data overwrite, and
		/// absent ones keep their old values, except kind, which is reset first.
		/// </summary>
		public static ExportWorkset Deserialize(byte[] buffer, ExportWorkset instance)
		{
			using(var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static ExportWorkset Deserialize(Stream stream, ExportWorkset instance)
		{
			// Kind is the only field given a default before reading; name, uuid, open and owner
			// keep whatever the instance already held when their keys are absent.
			instance.kind = ExportWorkset.Kind.OtherWorkset;
			while(true)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					break;
				
				// Each key byte is the field number shifted left three bits plus the wire type: 10
				// is field 1 length-delimited, 24 is field 3 as a varint, and 40 is field 5 as a
				// varint.
				switch(keyByte)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.uuid = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.open = ProtocolParser.ReadBool(stream);
						continue;
					case 34:
						instance.owner = ProtocolParser.ReadString(stream);
						continue;
					case 40:
						// The varint is truncated to int and cast; a number with no matching Kind
						// member is stored as that raw value rather than rejected.
						instance.kind = (ExportWorkset.Kind)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						// Bytes that match none of the cases are decoded as full keys here,
						// including multi-byte keys for field numbers 16 and up, and their payload
						// is skipped, so data carrying extra fields still parses.
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        // Field number 0 is never valid in protocol buffers, so reading it means
                        // the reader is out of step with the data.
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");

                        ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			

			

			return instance;
		}

		public static ExportWorkset DeserializeLengthDelimited(Stream stream, ExportWorkset instance)
		{
			instance.kind = ExportWorkset.Kind.OtherWorkset;
			// The prefix becomes an absolute end position: a prefix of 12 with Position 100
			// afterwards gives a limit of 112. This relies on the stream reporting Position.
			long limit = ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				// Inside a bounded message, running out of bytes before the limit is an error
				// rather than a normal end.
				if(keyByte == -1)
					throw new EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.uuid = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.open = ProtocolParser.ReadBool(stream);
						continue;
					case 34:
						instance.owner = ProtocolParser.ReadString(stream);
						continue;
					case 40:
						instance.kind = (ExportWorkset.Kind)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");

                        ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			// A field whose payload ran past the limit leaves Position beyond it: with a limit of
			// 112 and a last string ending at 115, this throws.
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			

			return instance;
		}

		public static ExportWorkset DeserializeLength(Stream stream, int length, ExportWorkset instance)
		{
			instance.kind = ExportWorkset.Kind.OtherWorkset;
			long limit = stream.Position + length;
			while(stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if(keyByte == -1)
					throw new EndOfStreamException();
				
				switch(keyByte)
				{
					case 10:
						instance.name = ProtocolParser.ReadString(stream);
						continue;
					case 18:
						instance.uuid = ProtocolParser.ReadString(stream);
						continue;
					case 24:
						instance.open = ProtocolParser.ReadBool(stream);
						continue;
					case 34:
						instance.owner = ProtocolParser.ReadString(stream);
						continue;
					case 40:
						instance.kind = (ExportWorkset.Kind)(int)ProtocolParser.ReadUInt64(stream);
						continue;
					default:
						Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
                        uint field = key.Field;
                        if (field == 0)
                            throw new IOException("Invalid field id: 0, something went wrong in the stream");

                        ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			if(stream.Position != limit)
				throw new InvalidOperationException("Read past max limit");
			

			return instance;
		}

		public static void Serialize(Stream stream, ExportWorkset instance)
		{
			// Null strings are left out entirely, so after a round trip they come back as null, or
			// as the old value when merging.
			if(instance.name != null)
			{
				stream.WriteByte(10);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.name));
			}
		
			if(instance.uuid != null)
			{
				stream.WriteByte(18);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.uuid));
			}
		
			// open and kind have no null state, so they are written on every call, even when false
			// or OtherWorkset.
			stream.WriteByte(24);
			ProtocolParser.WriteBool(stream, instance.open);
			if(instance.owner != null)
			{
				stream.WriteByte(34);
				ProtocolParser.WriteBytes(stream, System.Text.Encoding.UTF8.GetBytes(instance.owner));
			}
		
			stream.WriteByte(40);
			ProtocolParser.WriteUInt64(stream, (ulong)instance.kind);
		}

		public static byte[] SerializeToBytes(ExportWorkset instance)
		{
			using(var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				// ToArray copies only the bytes written, not the spare capacity of the internal
				// buffer.
				return ms.ToArray();				
			}
		}

		#endregion

	}

}

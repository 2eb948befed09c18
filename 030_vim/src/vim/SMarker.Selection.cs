/*
 * Decodes a selection record, an authoring tool id string and a 64-bit id, from protocol buffer
 * bytes. The convenience overloads either create a new instance or wrap a byte array in a
 * MemoryStream, then pass it on to the stream readers, which fill the instance in place.
 * Deserialize reads until the stream ends. DeserializeLengthDelimited first reads a varint byte
 * count and stops exactly that many bytes later.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    public partial class SMarker
    {
		public partial class Selection
		{
			public string authoring_tool_id { get; set; }

			public Int64 unique_evvirel_id { get; set; }


			public static Selection Deserialize(System.IO.Stream stream)
			{
				Selection instance = new Selection();
				Deserialize(stream, instance);
				return instance;
			}

			public static Selection DeserializeLengthDelimited(System.IO.Stream stream)
			{
				Selection instance = new Selection();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}
			public static Selection DeserializeLength(System.IO.Stream stream, int length)
			{
				Selection instance = new Selection();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static Selection Deserialize(byte[] buffer)
			{
				Selection instance = new Selection();
				using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static Selection Deserialize(byte[] buffer, Selection instance)
			{
				using (System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Key byte 10 is field 1 as a length-delimited string, and 16 is field 2 as a varint.
			/// Other keys go through ReadKey, where unknown fields are skipped. A field missing
			/// from the data leaves the instance's existing value in place.
			/// </summary>
			public static Selection Deserialize(System.IO.Stream stream, Selection instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					switch (keyByte)
					{
						case 10: {
							instance.authoring_tool_id = ProtocolParser.ReadString(stream);
							continue;
                        }
						case 16: {
							// Casting the unsigned varint to Int64 keeps all 64 bits, so a
							// negative id written as its two's-complement bits reads back
							// unchanged.
							instance.unique_evvirel_id = (Int64)ProtocolParser.ReadUInt64(stream);
							continue;
                        }
					}

					SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
						case 0:
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
				}
				return instance;
			}

			/// <summary>
			/// A prefix of 12 read at position 50 limits reading to position 62. Ending anywhere
			/// else, for example after a field ran past 62, throws.
			/// </summary>
			public static Selection DeserializeLengthDelimited(System.IO.Stream stream, Selection instance)
			{
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1) throw new EndOfStreamException();

					switch (keyByte)
					{
						case 10: {
							instance.authoring_tool_id = ProtocolParser.ReadString(stream);
							continue;
                        }
						case 16: {
							instance.unique_evvirel_id = (Int64)ProtocolParser.ReadUInt64(stream);
							continue;
                        }
					}

					SilentOrbit.ProtocolBuffers.Key key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
						case 0:
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
					}
				}
				if (stream.Position != limit)
					throw new InvalidOperationException("Read past max limit");
				return instance;
			}
		}
    }
}

/*
 * Wraps a set either by reference (a SetRef) or inline (a Set), and converts it to and from
 * protocol buffer bytes. Both fields are optional messages. ReadField decodes key 10 into set_ref
 * and key 18 into the set, merging into an object that already exists. Serialize writes each
 * non-null one, framed by a varint length from a scratch stream. Nothing prevents both from being
 * present, in which case both are written and read. Condition.TraverseStorage looks only at the
 * inline set.
 */
using System;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		public partial class SetCondition
		{
			/// <summary>
			/// Field 1, key byte 10; null is omitted.
			/// </summary>
			public vim.SearchProto.SetRef set_ref { get; set; }

			/// <summary>
			/// Field 2, key byte 18, an inline Set; null is omitted.
			/// </summary>
			public vim.SearchProto.Set @set { get; set; }

			public static SetCondition Deserialize(Stream stream)
			{
				var instance = new SetCondition();
				Deserialize(stream, instance);
				return instance;
			}

			public static SetCondition DeserializeLengthDelimited(Stream stream)
			{
				var instance = new SetCondition();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SetCondition DeserializeLength(Stream stream, int length)
			{
				var instance = new SetCondition();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static SetCondition Deserialize(byte[] buffer)
			{
				var instance = new SetCondition();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SetCondition Deserialize(byte[] buffer, SetCondition instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			/// <summary>
			/// Reads to the end of the stream; other fields are skipped.
			/// </summary>
			public static SetCondition Deserialize(Stream stream, SetCondition instance)
			{
				while (true)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						break;

					if (ReadField(stream, keyByte, instance))
						continue;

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

			public static SetCondition DeserializeLengthDelimited(Stream stream, SetCondition instance)
			{
				// The varint byte count plus the position after it gives the absolute end.
				long limit = ProtocolParser.ReadUInt32(stream);
				limit += stream.Position;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					if (ReadField(stream, keyByte, instance))
						continue;

					var key = ProtocolParser.ReadKey((byte)keyByte, stream);
					switch (key.Field)
					{
						case 0: throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						default:
							ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
				// A nested Set or SetRef that overran the announced size leaves Position past
				// limit.
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			public static SetCondition DeserializeLength(Stream stream, int length, SetCondition instance)
			{
				// Length comes from the caller rather than a prefix.
				long limit = stream.Position + length;
				while (stream.Position < limit)
				{
					int keyByte = stream.ReadByte();
					if (keyByte == -1)
						throw new System.IO.EndOfStreamException();

					if (ReadField(stream, keyByte, instance))
						continue;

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

			/// <summary>
			/// Both known keys use the length-delimited wire type: 10 is field 1 and 18 is field 2.
			/// </summary>
			static bool ReadField(Stream stream, int keyByte, SetCondition instance)
			{
				switch (keyByte)
				{
					case 10:
						// SetRef's length-delimited reader ends by calling AfterDeserialize, so
						// GUID is parsed from the guid string before control returns here.
						if (instance.set_ref == null)
							instance.set_ref = vim.SearchProto.SetRef.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.SetRef.DeserializeLengthDelimited(stream, instance.set_ref);
						return true;
					case 18:
						// Merging into an existing set appends the incoming tokens after the ones
						// already there.
						if (instance.@set == null)
							instance.@set = vim.SearchProto.Set.DeserializeLengthDelimited(stream);
						else
							vim.SearchProto.Set.DeserializeLengthDelimited(stream, instance.@set);
						return true;
				}
				return false;
			}

			public static void Serialize(Stream stream, SetCondition instance)
			{
				// SetRef.Serialize first refreshes the guid string from GUID, so the bytes
				// measured here reflect GUID, not whatever guid held before.
				if (instance.set_ref != null)
				{
					stream.WriteByte((byte)10);
					using (var ms = new MemoryStream())
					{
						vim.SearchProto.SetRef.Serialize(ms, instance.set_ref);
						// Length of the nested encoding, written as a varint ahead of its bytes.
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
				// Written after set_ref to keep the fields in ascending order.
				if (instance.@set != null)
				{
					stream.WriteByte((byte)18);
					using (var ms = new MemoryStream())
					{
						vim.SearchProto.Set.Serialize(ms, instance.@set);
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}

			/// <summary>
			/// Bytes without an outer length prefix.
			/// </summary>
			public static byte[] SerializeToBytes(SetCondition instance)
			{
				using (var ms = new MemoryStream())
				{
					Serialize(ms, instance);
					return ms.ToArray();
				}
			}

		}
	}
}

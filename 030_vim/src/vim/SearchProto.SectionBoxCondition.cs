/*
 * Holds a list of section-cut planes and an optional bind3d object, and converts them to and from
 * protocol buffer bytes; Condition carries it as its box_cond field. Every reader first makes sure
 * sectioncuts exists, then appends one plane for each occurrence of key byte 10 and merges
 * repeated bind3d fields into one object. Plane and Bind3d supply their own length-delimited
 * readers and writers, so this type only frames them. On output, each element goes through a
 * scratch MemoryStream to learn its size before the key byte, the length and the bytes are
 * written.
 */
using System;
using System.IO;
using System.Collections.Generic;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
	public partial class SearchProto
	{
		public partial class SectionBoxCondition
		{
			/// <summary>
			/// A public field rather than a property; repeated field 1 (key byte 10), one
			/// length-delimited Plane per element, kept in stream order.
			/// </summary>
			public System.Collections.Generic.List<vim.SMarker.Plane> sectioncuts;

			/// <summary>
			/// Field 2, key byte 18; null is not written.
			/// </summary>
			public vim.SMarker.Bind3d bind3d { get; set; }

			public static SectionBoxCondition Deserialize(Stream stream)
			{
				var instance = new SectionBoxCondition();
				Deserialize(stream, instance);
				return instance;
			}

			public static SectionBoxCondition DeserializeLengthDelimited(Stream stream)
			{
				var instance = new SectionBoxCondition();
				DeserializeLengthDelimited(stream, instance);
				return instance;
			}

			public static SectionBoxCondition DeserializeLength(Stream stream, int length)
			{
				var instance = new SectionBoxCondition();
				DeserializeLength(stream, length, instance);
				return instance;
			}

			public static SectionBoxCondition Deserialize(byte[] buffer)
			{
				var instance = new SectionBoxCondition();
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SectionBoxCondition Deserialize(byte[] buffer, SectionBoxCondition instance)
			{
				using (var ms = new MemoryStream(buffer))
					Deserialize(ms, instance);
				return instance;
			}

			public static SectionBoxCondition Deserialize(Stream stream, SectionBoxCondition instance)
			{
				// Created before reading so decoded instances always have a list; an existing list
				// is appended to, not cleared.
				if (instance.sectioncuts == null)
					instance.sectioncuts = new List<vim.SMarker.Plane>();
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

			public static SectionBoxCondition DeserializeLengthDelimited(Stream stream, SectionBoxCondition instance)
			{
				if (instance.sectioncuts == null)
					instance.sectioncuts = new List<vim.SMarker.Plane>();
				// Prefix plus position gives the absolute end: a one-byte prefix of 40 read at
				// position 3 leaves Position at 4, so limit is 44.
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
				// An embedded Plane or Bind3d that read past this message's end makes Position
				// exceed limit, and that is reported here.
				if(stream.Position != limit) throw new System.InvalidOperationException("Read past max limit");

				return instance;
			}

			public static SectionBoxCondition DeserializeLength(Stream stream, int length, SectionBoxCondition instance)
			{
				if (instance.sectioncuts == null)
					instance.sectioncuts = new List<vim.SMarker.Plane>();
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
			/// Key 10 appends because the field is repeated; key 18 merges into the existing bind3d
			/// because that field is singular.
			/// </summary>
			static bool ReadField(Stream stream, int keyByte, SectionBoxCondition instance)
			{
				switch (keyByte)
				{
					case 10:
						instance.sectioncuts.Add(vim.SMarker.Plane.DeserializeLengthDelimited(stream));
						return true;
					case 18:
						if (instance.bind3d == null)
							instance.bind3d = vim.SMarker.Bind3d.DeserializeLengthDelimited(stream);
						else
							vim.SMarker.Bind3d.DeserializeLengthDelimited(stream, instance.bind3d);
						return true;
				}
				return false;
			}

			public static void Serialize(Stream stream, SectionBoxCondition instance)
			{
				if (instance.sectioncuts != null)
				{
					// Each plane gets its own key byte and length, the non-packed form that the
					// key-10 branch of ReadField reads back one element at a time.
					foreach (var cut in instance.sectioncuts)
					{
						stream.WriteByte((byte)10);
						using (var ms = new MemoryStream())
						{
							vim.SMarker.Plane.Serialize(ms, cut);
							// The scratch stream's length becomes the varint prefix, and the same
							// count limits the copy to the written part of the array from
							// GetBuffer.
							var length = (uint)ms.Length;
							ProtocolParser.WriteUInt32(stream, length);
							stream.Write(ms.GetBuffer(), 0, (int)length);
						}
					}
				}
				// Written after all planes, so field numbers stay ascending.
				if (instance.bind3d != null)
				{
					stream.WriteByte((byte)18);
					using (var ms = new MemoryStream())
					{
						vim.SMarker.Bind3d.Serialize(ms, instance.bind3d);
						var length = (uint)ms.Length;
						ProtocolParser.WriteUInt32(stream, length);
						stream.Write(ms.GetBuffer(), 0, (int)length);
					}
				}
			}

			/// <summary>
			/// Returns the message bytes with no outer length prefix.
			/// </summary>
			public static byte[] SerializeToBytes(SectionBoxCondition instance)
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

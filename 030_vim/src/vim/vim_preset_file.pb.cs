/*
 * Reads and writes a stored preset collection in the Protocol Buffers wire format: an identifying
 * string, a major and a minor version, a repeated list of presets and an optional nested ordering
 * message. Each parse entry point makes sure Presets exists and then reads fields in any order. It
 * appends presets and merges repeated ordering blocks into one LinkPresetOrder. Serialize writes
 * both versions unconditionally and encodes the nested messages through scratch buffers so each
 * gets an exact length prefix. Parsing accepts any Ident and version values without checking them.
 */
#pragma warning disable CS0168, CS1591
#region Designer generated code

using pb = global::SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace vim
{
	public class LinkPresetFile
	{
		public string Ident { get; set; }

		public int VersionMajor { get; set; }

		public int VersionMinor { get; set; }

		/// <summary>
		/// Repeated field 4; parsing into an existing instance appends to this list rather than
		/// replacing it.
		/// </summary>
		public System.Collections.Generic.List<LinkPreset> Presets { get; set; }

		/// <summary>
		/// Optional field 5, which stays null after parsing when the data has no ordering block.
		/// </summary>
		public LinkPresetOrder Order { get; set; }

		public static LinkPresetFile Deserialize(Stream stream)
		{
			var instance = new LinkPresetFile();
			Deserialize(stream, instance);
			return instance;
		}

		public static LinkPresetFile DeserializeLengthDelimited(Stream stream)
		{
			var instance = new LinkPresetFile();
			DeserializeLengthDelimited(stream, instance);
			return instance;
		}

		public static LinkPresetFile DeserializeLength(Stream stream, int length)
		{
			var instance = new LinkPresetFile();
			DeserializeLength(stream, length, instance);
			return instance;
		}

		public static LinkPresetFile Deserialize(byte[] buffer)
		{
			var instance = new LinkPresetFile();
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static LinkPresetFile Deserialize(byte[] buffer, LinkPresetFile instance)
		{
			using (var ms = new MemoryStream(buffer))
				Deserialize(ms, instance);
			return instance;
		}

		public static LinkPresetFile Deserialize(Stream stream, LinkPresetFile instance)
		{
			if (instance.Presets == null)
				instance.Presets = new List<LinkPreset>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;

				// Key 10 is field 1 as a string, 16 and 24 are fields 2 and 3 as varints, and 34
				// and 42 are fields 4 and 5, length-delimited.
				switch (keyByte)
				{
					case 10:
						instance.Ident = pb.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						// Version varints are truncated to int on read, so values written from
						// ints round-trip, negatives included.
						instance.VersionMajor = (int)pb.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.VersionMinor = (int)pb.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						// A second field-5 block is merged into the first instead of replacing it,
						// because its items are appended to Order.Items: two blocks of 2 items
						// each give 4.
						if (instance.Order == null)
							instance.Order = LinkPresetOrder.DeserializeLengthDelimited(stream);
						else
							LinkPresetOrder.DeserializeLengthDelimited(stream, instance.Order);
						continue;
					default:
						pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						pb.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static LinkPresetFile DeserializeLengthDelimited(Stream stream, LinkPresetFile instance)
		{
			if (instance.Presets == null)
				instance.Presets = new List<LinkPreset>();
			// The prefix becomes an absolute end position, and a nested read that overruns it
			// trips the negative-remainder check.
			long limit = (long)pb.ProtocolParser.ReadUInt32(stream);
			limit += (long)stream.Position;
			while (true)
			{
				long remain = limit - stream.Position;
				if (remain < 0L)
					throw new InvalidOperationException("Read past max limit");
				if (remain == 0L)
					break;

				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.Ident = pb.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.VersionMajor = (int)pb.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.VersionMinor = (int)pb.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						if (instance.Order == null)
							instance.Order = LinkPresetOrder.DeserializeLengthDelimited(stream);
						else
							LinkPresetOrder.DeserializeLengthDelimited(stream, instance.Order);
						continue;
					default:
						pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						pb.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static LinkPresetFile DeserializeLength(Stream stream, int length, LinkPresetFile instance)
		{
			if (instance.Presets == null)
				instance.Presets = new List<LinkPreset>();
			long limit = stream.Position + length;
			while (true)
			{
				long remain = limit - stream.Position;
				if (remain < 0L)
					throw new InvalidOperationException("Read past max limit");
				if (remain == 0L)
					break;

				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new EndOfStreamException();

				switch (keyByte)
				{
					case 10:
						instance.Ident = pb.ProtocolParser.ReadString(stream);
						continue;
					case 16:
						instance.VersionMajor = (int)pb.ProtocolParser.ReadUInt64(stream);
						continue;
					case 24:
						instance.VersionMinor = (int)pb.ProtocolParser.ReadUInt64(stream);
						continue;
					case 34:
						instance.Presets.Add(LinkPreset.DeserializeLengthDelimited(stream));
						continue;
					case 42:
						if (instance.Order == null)
							instance.Order = LinkPresetOrder.DeserializeLengthDelimited(stream);
						else
							LinkPresetOrder.DeserializeLengthDelimited(stream, instance.Order);
						continue;
					default:
						pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						pb.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}

			return instance;
		}

		public static void Serialize(Stream stream, LinkPresetFile instance)
		{
			// Ident is written as length-prefixed UTF-8 bytes and left out when null, so it stays
			// null after such data is parsed.
			if (instance.Ident != null)
			{
				stream.WriteByte(10);
				pb.ProtocolParser.WriteBytes(stream, Encoding.UTF8.GetBytes(instance.Ident));
			}
			// Both version numbers are written even when zero.
			stream.WriteByte(16);
			pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);
			stream.WriteByte(24);
			pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
			if (instance.Presets != null)
			{
				foreach (var item in instance.Presets)
				{
					stream.WriteByte(34);
					using (var ms = new MemoryStream())
					{
						LinkPreset.Serialize(ms, item);
						uint size = (uint)ms.Length;
						pb.ProtocolParser.WriteUInt32(stream, size);
						stream.Write(ms.GetBuffer(), 0, (int)size);
					}
				}
			}
			// The nested order is encoded into a scratch buffer to learn its size, and along the
			// way each item's guid string is rebuilt from its GUID value.
			if (instance.Order != null)
			{
				stream.WriteByte(42);
				using (var ms = new MemoryStream())
				{
					LinkPresetOrder.Serialize(ms, instance.Order);
					uint size = (uint)ms.Length;
					pb.ProtocolParser.WriteUInt32(stream, size);
					stream.Write(ms.GetBuffer(), 0, (int)size);
				}
			}
		}

		/// <summary>
		/// ToArray copies just the bytes written, so the array length equals the encoded size,
		/// unlike the buffer returned by GetBuffer.
		/// </summary>
		public static byte[] SerializeToBytes(LinkPresetFile instance)
		{
			using (var ms = new MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}
#endregion

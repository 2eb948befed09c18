/*
 * Reads and writes two export files in protocol buffer wire form. Each file is a top-level message
 * that runs to the end of the stream and has no length prefix of its own. Deserialize scans key
 * bytes until ReadByte returns -1. It fills the header fields, appends each nested record and
 * skips unknown fields. Serialize writes the header, then each nested record behind its own length
 * prefix. Both classes share the same header layout, so only their nested record types and
 * AppearSetFile's extra Order field differ.
 */
#pragma warning disable CS0168, CS1591
using pb = global::SilentOrbit.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.IO;

namespace vim
{
	/// <summary>
	/// The export file of issue presets, in the form of MarkerSearchSetFile: Ident (1), VersionMajor (2),
	/// VersionMinor (3) and the presets (4).
	/// </summary>
	public class MarkerPresetsFile
	{
		public string Ident { get; set; }

		public int VersionMajor { get; set; }

		public int VersionMinor { get; set; }

		public List<MarkerPreset> Presets { get; set; }

		public static MarkerPresetsFile Deserialize(Stream stream)
		{
			var instance = new MarkerPresetsFile();
			// The list starts empty, so a file without field 4 yields no presets rather than null.
			// Each field-4 entry is appended in stream order.
			instance.Presets = new List<MarkerPreset>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// Each case byte is a whole one-byte key, made of the field number shifted left
				// three bits plus the wire type. 10 is field 1 length-delimited, 16 and 24 are
				// fields 2 and 3 as varints, and 34 is field 4 length-delimited.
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
						instance.Presets.Add(MarkerPreset.DeserializeLengthDelimited(stream));
						continue;
					default:
						// Any other byte starts a key that ReadKey decodes in full, and that key
						// may span more bytes. Skipping it lets files that carry extra fields
						// still load.
						pb.Key key = pb.ProtocolParser.ReadKey((byte)keyByte, stream);
						if (key.Field == 0)
							throw new IOException("Invalid field id: 0, something went wrong in the stream");
						pb.ProtocolParser.SkipKey(stream, key);
						continue;
				}
			}
			return instance;
		}

		public static void Serialize(Stream stream, MarkerPresetsFile instance)
		{
			if (instance.Ident != null)
			{
				stream.WriteByte(10);
				pb.ProtocolParser.WriteString(stream, instance.Ident);
			}
			// The versions are written even when they are zero. A null Ident is left out and reads
			// back as null.
			stream.WriteByte(16);
			pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);
			stream.WriteByte(24);
			pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
			if (instance.Presets != null)
			{
				foreach (var i in instance.Presets)
				{
					stream.WriteByte(34);
					// Each preset goes to a scratch stream first, because its byte length has to
					// be written before its bytes. That length is the prefix
					// DeserializeLengthDelimited reads.
					using (var ms = new MemoryStream())
					{
						MarkerPreset.Serialize(ms, i);
						pb.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						ms.WriteTo(stream);
					}
				}
			}
		}
	}

	/// <summary>
	/// The export file of appear sets: Ident (1), VersionMajor (2), VersionMinor (3), the sets (4) and
	/// their order (5).
	/// </summary>
	public class AppearSetFile
	{
		public string Ident { get; set; }

		public int VersionMajor { get; set; }

		public int VersionMinor { get; set; }

		public List<AppearSet> Sets { get; set; }

		public AppearSetOrder Order { get; set; }

		public static AppearSetFile Deserialize(Stream stream)
		{
			var instance = new AppearSetFile();
			instance.Sets = new List<AppearSet>();
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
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
						instance.Sets.Add(AppearSet.DeserializeLengthDelimited(stream));
						continue;
					// Order is read from a length-prefixed byte block, and there is only one of
					// it, so a repeated field 5 replaces the earlier value. When the field is
					// absent, Order stays null.
					case 42:
						instance.Order = AppearSetOrder.Deserialize(pb.ProtocolParser.ReadBytes(stream));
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

		public static void Serialize(Stream stream, AppearSetFile instance)
		{
			if (instance.Ident != null)
			{
				stream.WriteByte(10);
				pb.ProtocolParser.WriteString(stream, instance.Ident);
			}
			stream.WriteByte(16);
			pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMajor);
			stream.WriteByte(24);
			pb.ProtocolParser.WriteUInt64(stream, (ulong)instance.VersionMinor);
			if (instance.Sets != null)
			{
				foreach (var i in instance.Sets)
				{
					stream.WriteByte(34);
					using (var ms = new MemoryStream())
					{
						AppearSet.Serialize(ms, i);
						pb.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
						ms.WriteTo(stream);
					}
				}
			}
			if (instance.Order != null)
			{
				stream.WriteByte(42);
				pb.ProtocolParser.WriteBytes(stream, AppearSetOrder.SerializeToBytes(instance.Order));
			}
		}
	}
}

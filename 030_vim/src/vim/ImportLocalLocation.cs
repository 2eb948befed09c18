// New in the build: written from its callers (ralveto Cad/ImportLocal/MoveImportToViewerLogic; 009 night import scheduler).
using System;
using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// Where and how a CAD model is imported locally: the CAD file and host, its export and merge settings, and the
	/// night import schedule (days_of_week bits, excluded days and time of day as ticks).
	/// </summary>
	public class ImportLocalLocation
	{
		/// <summary>
		/// Field 1, written as a varint even when zero. A negative value is cast to ulong on write,
		/// so -1 becomes 2^64-1 and takes a ten-byte varint; on read it is truncated back to int
		/// and returns as -1.
		/// </summary>
		public int cad_host_app_id { get; set; }
		/// <summary>
		/// The string fields 2, 3, 4, 11, 12 and 13 are written only when non-null, so a null
		/// string stays null after a round trip.
		/// </summary>
		public string cad_id { get; set; }
		public string cad_file_path { get; set; }
		public string model_name { get; set; }
		public bool commit { get; set; }
		public ExportParams export_params { get; set; }
		public CadMergeData scene_merge_params { get; set; }
		public int days_of_week { get; set; }
		/// <summary>
		/// Each entry is written as its own field 9 key and varint rather than as one packed block.
		/// Reading appends one entry per key, so deserializing into an instance that already has
		/// entries adds to them.
		/// </summary>
		public List<long> days_exclude { get; set; }
		public long time_of_day { get; set; }
		public string product_ver { get; set; }
		public string cad_file_name { get; set; }
		public string cad_version { get; set; }
		/// <summary>When the CAD last saved the file (009 reads it from the file's description before a night export).</summary>
		public DateTime? cad_last_saved_at { get; set; }
		/// <summary>The file version seen by the first night export (009 offers a relink when it changes).</summary>
		public NightSceneExport night_scene_export { get; set; } = new NightSceneExport();

		/// <summary>
		/// Reads the entire buffer as a single message with no outer length prefix, into a fresh
		/// instance; an empty buffer gives an instance with every field at its default.
		/// </summary>
		public static ImportLocalLocation Deserialize(byte[] buffer){ ImportLocalLocation instance = new ImportLocalLocation(); using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
		public static ImportLocalLocation Deserialize(System.IO.Stream stream, ImportLocalLocation instance)
		{
			// Stops only when the stream is exhausted, so the stream must hold this message and
			// nothing after it. Fields may come in any order, and a scalar field that appears
			// twice keeps its last value.
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				// ReadKey splits the key into field number and wire type; for example byte 106 is
				// 13 * 8 + 2, which is field 13 with the length-delimited wire type.
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 1:
						instance.cad_host_app_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 2:
						instance.cad_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 3:
						instance.cad_file_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 4:
						instance.model_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 5:
						instance.commit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					case 6:
						// A second field 6 is read into the existing ExportParams instead of
						// replacing it with a new object.
						if (instance.export_params == null)
							instance.export_params = ExportParams.DeserializeLengthDelimited(stream);
						else
							ExportParams.DeserializeLengthDelimited(stream, instance.export_params);
						continue;
					case 7:
						if (instance.scene_merge_params == null)
							instance.scene_merge_params = CadMergeData.DeserializeLengthDelimited(stream);
						else
							CadMergeData.DeserializeLengthDelimited(stream, instance.scene_merge_params);
						continue;
					case 8:
						instance.days_of_week = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 9:
						if (instance.days_exclude == null)
							instance.days_exclude = new List<long>();
						instance.days_exclude.Add((long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream));
						continue;
					case 10:
						instance.time_of_day = (long)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 11:
						instance.product_ver = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 12:
						instance.cad_file_name = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					case 13:
						instance.cad_version = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
						continue;
					default:
						// Field 0 is never valid in protobuf, so it signals a corrupt or
						// misaligned stream. Any other unknown field is skipped by its wire type,
						// so data carrying extra fields still reads.
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		/// <summary>
		/// Writes the fields in number order. Each key byte is field * 8 + wire type: 8 is field 1
		/// as a varint, and 50 is field 6 as length-delimited (6 * 8 + 2).
		/// </summary>
		public static void Serialize(System.IO.Stream stream, ImportLocalLocation instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_host_app_id);
			if (instance.cad_id != null)
			{
				stream.WriteByte(18);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.cad_id);
			}
			if (instance.cad_file_path != null)
			{
				stream.WriteByte(26);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.cad_file_path);
			}
			if (instance.model_name != null)
			{
				stream.WriteByte(34);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.model_name);
			}
			stream.WriteByte(40);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.commit);
			if (instance.export_params != null)
			{
				stream.WriteByte(50);
				// The nested message is first serialized into a scratch stream because its byte
				// length must precede it as a varint prefix.
				using (var ms = new System.IO.MemoryStream())
				{
					ExportParams.Serialize(ms, instance.export_params);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					// GetBuffer returns the stream's internal array, which can be longer than the
					// data, so only Length bytes are copied.
					stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
				}
			}
			if (instance.scene_merge_params != null)
			{
				stream.WriteByte(58);
				using (var ms = new System.IO.MemoryStream())
				{
					CadMergeData.Serialize(ms, instance.scene_merge_params);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
				}
			}
			stream.WriteByte(64);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.days_of_week);
			// A null list writes nothing, and Deserialize then leaves days_exclude null rather
			// than an empty list.
			if (instance.days_exclude != null)
				foreach (var i in instance.days_exclude)
				{
					stream.WriteByte(72);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)i);
				}
			stream.WriteByte(80);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.time_of_day);
			if (instance.product_ver != null)
			{
				stream.WriteByte(90);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.product_ver);
			}
			if (instance.cad_file_name != null)
			{
				stream.WriteByte(98);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.cad_file_name);
			}
			if (instance.cad_version != null)
			{
				stream.WriteByte(106);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.cad_version);
			}
		}
		/// <summary>
		/// Pairs with Deserialize(byte[]); ToArray copies exactly the bytes that were written.
		/// </summary>
		public static byte[] SerializeToBytes(ImportLocalLocation instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}

	/// <summary>The version of the CAD file that the night export was set up with (009 ExportRegularOrNight).</summary>
	public class NightSceneExport
	{
		public string cad_nightworks_version_id { get; set; }
		public string cad_nightworks_version_name { get; set; }
	}
}

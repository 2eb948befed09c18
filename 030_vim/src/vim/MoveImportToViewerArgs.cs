// New in the build: written from its callers (Project.MoveImportToViewer / SaveSchedulerSettings; 009 export).
using System;
using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// Arguments of moving an import revision into the viewer branch: the import revision, the imported CAD
	/// document and its local import settings.
	/// </summary>
	public class MoveImportToViewerArgs
	{
		public int import_revision_id { get; set; }
		public int imported_cad_id { get; set; }
		public ImportLocalLocation import_local { get; set; }
		public bool DoNotReloadScene { get; set; }

		public static MoveImportToViewerArgs Deserialize(System.IO.Stream stream){ MoveImportToViewerArgs instance = new MoveImportToViewerArgs(); Deserialize(stream, instance); return instance; }
		public static MoveImportToViewerArgs DeserializeLengthDelimited(System.IO.Stream stream){ MoveImportToViewerArgs instance = new MoveImportToViewerArgs(); DeserializeLengthDelimited(stream, instance); return instance; }
		public static MoveImportToViewerArgs Deserialize(byte[] buffer){ MoveImportToViewerArgs instance = new MoveImportToViewerArgs(); using (var ms = new System.IO.MemoryStream(buffer)) Deserialize(ms, instance); return instance; }
		public static MoveImportToViewerArgs Deserialize(System.IO.Stream stream, MoveImportToViewerArgs instance)
		{
			while (true)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					break;
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 1:
						instance.import_revision_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 2:
						instance.imported_cad_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 3:
						if (instance.import_local == null)
							instance.import_local = ImportLocalLocation.DeserializeLengthDelimited(stream);
						else
							ImportLocalLocation.DeserializeLengthDelimited(stream, instance.import_local);
						continue;
					case 4:
						instance.DoNotReloadScene = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					default:
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			return instance;
		}
		public static MoveImportToViewerArgs DeserializeLengthDelimited(System.IO.Stream stream, MoveImportToViewerArgs instance)
		{
			long limit = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt32(stream);
			limit += stream.Position;
			while (stream.Position < limit)
			{
				int keyByte = stream.ReadByte();
				if (keyByte == -1)
					throw new System.IO.EndOfStreamException();
				var key = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadKey((byte)keyByte, stream);
				switch (key.Field)
				{
					case 1:
						instance.import_revision_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 2:
						instance.imported_cad_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
						continue;
					case 3:
						if (instance.import_local == null)
							instance.import_local = ImportLocalLocation.DeserializeLengthDelimited(stream);
						else
							ImportLocalLocation.DeserializeLengthDelimited(stream, instance.import_local);
						continue;
					case 4:
						instance.DoNotReloadScene = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBool(stream);
						continue;
					default:
						if (key.Field == 0)
							throw new System.IO.IOException("Invalid field id: 0, something went wrong in the stream");
						SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
						break;
				}
			}
			if (stream.Position != limit)
				throw new System.InvalidOperationException("Read past max limit");
			return instance;
		}
		public static void Serialize(System.IO.Stream stream, MoveImportToViewerArgs instance)
		{
			stream.WriteByte(8);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.import_revision_id);
			stream.WriteByte(16);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.imported_cad_id);
			if (instance.import_local != null)
			{
				stream.WriteByte(26);
				using (var ms = new System.IO.MemoryStream())
				{
					ImportLocalLocation.Serialize(ms, instance.import_local);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt32(stream, (uint)ms.Length);
					stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
				}
			}
			stream.WriteByte(32);
			SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBool(stream, instance.DoNotReloadScene);
		}
		public static byte[] SerializeToBytes(MoveImportToViewerArgs instance)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				Serialize(ms, instance);
				return ms.ToArray();
			}
		}
	}
}

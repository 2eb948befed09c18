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
		/// <summary>What the export options step found (not sent with the args).</summary>
		public AnswerExportOptions answer_export_options { get; set; } = new AnswerExportOptions();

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

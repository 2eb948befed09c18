namespace vim
{
	/// <summary>
	/// The service GUI's rpcExport request to the scheduled export handler (WelraRio) for a Revit
	/// model: which CAD (cad_id, cad_host_app_id) opens which file (cad_file_path, ModelName), and
	/// the export arguments that the handler passes on to the CAD's rpcExport. Protocol buffers
	/// message: fields 1 to 4 are the CAD and file, field 5 the nested ExportArgs.
	/// </summary>
	public class ExportHandlerArgs
	{
		public string cad_id { get; set; }
		public int cad_host_app_id { get; set; }
		public string cad_file_path { get; set; }
		public string ModelName { get; set; }
		public ExportArgs exportArgs { get; set; }

		public static ExportHandlerArgs Deserialize(byte[] buffer)
		{
			var instance = new ExportHandlerArgs();
			using (var stream = new System.IO.MemoryStream(buffer))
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
							instance.cad_id = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						case 2:
							instance.cad_host_app_id = (int)SilentOrbit.ProtocolBuffers.ProtocolParser.ReadUInt64(stream);
							break;
						case 3:
							instance.cad_file_path = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						case 4:
							instance.ModelName = SilentOrbit.ProtocolBuffers.ProtocolParser.ReadString(stream);
							break;
						case 5:
							instance.exportArgs = ExportArgs.Deserialize(SilentOrbit.ProtocolBuffers.ProtocolParser.ReadBytes(stream));
							break;
						default:
							SilentOrbit.ProtocolBuffers.ProtocolParser.SkipKey(stream, key);
							break;
					}
				}
			}
			return instance;
		}

		public static byte[] SerializeToBytes(ExportHandlerArgs instance)
		{
			using (var stream = new System.IO.MemoryStream())
			{
				if (instance.cad_id != null)
				{
					stream.WriteByte(10);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.cad_id);
				}
				stream.WriteByte(16);
				SilentOrbit.ProtocolBuffers.ProtocolParser.WriteUInt64(stream, (ulong)instance.cad_host_app_id);
				if (instance.cad_file_path != null)
				{
					stream.WriteByte(26);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.cad_file_path);
				}
				if (instance.ModelName != null)
				{
					stream.WriteByte(34);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteString(stream, instance.ModelName);
				}
				if (instance.exportArgs != null)
				{
					stream.WriteByte(42);
					SilentOrbit.ProtocolBuffers.ProtocolParser.WriteBytes(stream, ExportArgs.SerializeToBytes(instance.exportArgs));
				}
				return stream.ToArray();
			}
		}
	}
}

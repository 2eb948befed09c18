// New in the build: written from its callers (the service GUI's sheet request, 009, and the CAD plug-ins' sheet pickers).
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// The sheet choice that the service GUI asks a CAD plug-in for (rpcRequestSheets) and the answer:
    /// field 1 the export parameters (with the chosen sheets), 2 cancelled, 3 back to the previous
    /// step, 4 signed-in state, 5 avatar of the signed-in user.
    /// </summary>
    public class ExportSheetsDialog
    {
        public ExportParams export_params { get; set; }
        public bool is_cancel { get; set; }
        public bool is_prev { get; set; }
        public bool is_online { get; set; }
        public string avatarUrl { get; set; }

        public static ExportSheetsDialog Deserialize(byte[] buffer)
        {
            var instance = new ExportSheetsDialog();
            using (var ms = new MemoryStream(buffer))
            {
                int keyByte;
                while ((keyByte = ms.ReadByte()) != -1)
                {
                    var key = ProtocolParser.ReadKey((byte)keyByte, ms);
                    switch (key.Field)
                    {
                        case 1: instance.export_params = ExportParams.Deserialize(ProtocolParser.ReadBytes(ms)); break;
                        case 2: instance.is_cancel = ProtocolParser.ReadBool(ms); break;
                        case 3: instance.is_prev = ProtocolParser.ReadBool(ms); break;
                        case 4: instance.is_online = ProtocolParser.ReadBool(ms); break;
                        case 5: instance.avatarUrl = ProtocolParser.ReadString(ms); break;
                        default: ProtocolParser.SkipKey(ms, key); break;
                    }
                }
            }
            return instance;
        }

        public static byte[] SerializeToBytes(ExportSheetsDialog instance)
        {
            using (var ms = new MemoryStream())
            {
                if (instance.export_params != null)
                {
                    ms.WriteByte(10);
                    ProtocolParser.WriteBytes(ms, ExportParams.SerializeToBytes(instance.export_params));
                }
                ms.WriteByte(16);
                ProtocolParser.WriteBool(ms, instance.is_cancel);
                ms.WriteByte(24);
                ProtocolParser.WriteBool(ms, instance.is_prev);
                ms.WriteByte(32);
                ProtocolParser.WriteBool(ms, instance.is_online);
                if (instance.avatarUrl != null)
                {
                    ms.WriteByte(42);
                    ProtocolParser.WriteString(ms, instance.avatarUrl);
                }
                return ms.ToArray();
            }
        }
    }
}

// New in the build: written from its callers (031 RevisionControl.ExportToIFC, the 013 viewer, the 011 IFC exporter,
// which reads what the share app sends).
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim
{
    /// <summary>
    /// What the IFC exporter is asked to write: the output file (1), the IFC schema (2, an IFCType)
    /// and the objects left out, per cad (3, repeated ArrayStates).
    /// </summary>
    public class ArgsExportIFC
    {
        public enum IFCType
        {
            IFC_2X3,
            IFC_2X3_XML,
            IFC_4,
            IFC_4_XML,
            IFC_2x3_COBIE,
            IFC4x1,
            IFC4x2,
            IFC4X3,
            IFC2x3 = IFC_2X3,
            IFC4 = IFC_4,
            // ExportToIFC writes swept-solid representations for these two
            IFCSharedBuildingElement,
            IFCBuildingElementProxy,
        }

        public string ifc_path { get; set; }
        public int ifc_type { get; set; }
        public List<ArrayStates> hiddenObjects { get; set; }

        public static byte[] SerializeToBytes(ArgsExportIFC instance)
        {
            using (var ms = new MemoryStream())
            {
                if (instance.ifc_path != null)
                {
                    ms.WriteByte(10);
                    ProtocolParser.WriteString(ms, instance.ifc_path);
                }
                ms.WriteByte(16);
                ProtocolParser.WriteUInt64(ms, (ulong)instance.ifc_type);
                if (instance.hiddenObjects != null)
                    foreach (var item in instance.hiddenObjects)
                    {
                        ms.WriteByte(26);
                        ProtocolParser.WriteBytes(ms, ArrayStates.SerializeToBytes(item));
                    }
                return ms.ToArray();
            }
        }

        public static ArgsExportIFC Deserialize(byte[] buffer)
        {
            var res = new ArgsExportIFC();
            using (var stream = new MemoryStream(buffer))
                while (stream.Position < stream.Length)
                {
                    var key = ProtocolParser.ReadKey((byte)stream.ReadByte(), stream);
                    switch (key.Field)
                    {
                        case 1: res.ifc_path = ProtocolParser.ReadString(stream); break;
                        case 2: res.ifc_type = (int)ProtocolParser.ReadUInt64(stream); break;
                        case 3: (res.hiddenObjects = res.hiddenObjects ?? new List<ArrayStates>()).Add(ArrayStates.Deserialize(ProtocolParser.ReadBytes(stream))); break;
                        default: ProtocolParser.SkipKey(stream, key); break;
                    }
                }
            return res;
        }
    }
}

// New in the build: written from its callers (the Tekla plug-in sends it as RpcRequest_DirectImport_ImportModels; the service GUI, 009, reads it).
using System.Collections.Generic;
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim.Rpc
{
    /// <summary>
    /// The model files (reference models) that a CAD exporter asks the service GUI to import beside its
    /// export: field 1, repeated, each an embedded Model.
    /// </summary>
    public class ImportModelsRequest
    {
        public List<Model> Models { get; set; } = new List<Model>();

        public static ImportModelsRequest Deserialize(byte[] buffer)
        {
            var instance = new ImportModelsRequest();
            using (var ms = new MemoryStream(buffer))
            {
                int keyByte;
                while ((keyByte = ms.ReadByte()) != -1)
                {
                    var key = ProtocolParser.ReadKey((byte)keyByte, ms);
                    if (key.Field == 1)
                        instance.Models.Add(Model.Deserialize(ProtocolParser.ReadBytes(ms)));
                    else
                        ProtocolParser.SkipKey(ms, key);
                }
            }
            return instance;
        }

        public static byte[] SerializeToBytes(ImportModelsRequest instance)
        {
            using (var ms = new MemoryStream())
            {
                foreach (var model in instance.Models)
                {
                    ms.WriteByte(10);
                    ProtocolParser.WriteBytes(ms, Model.SerializeToBytes(model));
                }
                return ms.ToArray();
            }
        }
    }
}

// New in the build: written from its callers (the CAD master clients of 017/021 and the exporters that implement these).
using System.IO;
using SilentOrbit.ProtocolBuffers;

namespace vim.Switchback
{
    /// <summary>
    /// Answer of a switchback request: field 1 (varint) is the result, 0 for success; field 2 the
    /// error message (the Revit plug-in's).
    /// </summary>
    public class PlainResponse
    {
        public Result Result { get; set; }
        public string ErrorMessage { get; set; }

        public static PlainResponse Deserialize(byte[] buffer)
        {
            var instance = new PlainResponse();
            if (buffer == null)
                return instance;
            using (var ms = new MemoryStream(buffer))
            {
                while (true)
                {
                    int keyByte = ms.ReadByte();
                    if (keyByte == -1)
                        break;
                    var key = ProtocolParser.ReadKey((byte)keyByte, ms);
                    if (key.Field == 1 && key.WireType == Wire.Varint)
                        instance.Result = (Result)ProtocolParser.ReadUInt64(ms);
                    else if (key.Field == 2 && key.WireType == Wire.LengthDelimited)
                        instance.ErrorMessage = ProtocolParser.ReadString(ms);
                    else
                        ProtocolParser.SkipKey(ms, key);
                }
            }
            return instance;
        }

        public static byte[] SerializeToBytes(PlainResponse instance)
        {
            using (var ms = new MemoryStream())
            {
                if (instance != null && instance.Result != 0)
                {
                    ms.WriteByte(8);
                    ProtocolParser.WriteUInt64(ms, (ulong)instance.Result);
                }
                if (instance?.ErrorMessage != null)
                {
                    ms.WriteByte(18);
                    ProtocolParser.WriteString(ms, instance.ErrorMessage);
                }
                return ms.ToArray();
            }
        }
    }

    /// <summary>
    /// A host that can jump back to the model item named by the viewer.
    /// </summary>
    public interface ISwitchbackSupporter
    {
        PlainResponse From3d(From3d_Request request);
        PlainResponse FromIssue(From3d_Request request);
        PlainResponse FromClash(FromClash_Request request);
        PlainResponse From2d(From2d_Request request);
    }

    /// <summary>
    /// A host whose running switchback can be stopped by the next one.
    /// </summary>
    public interface ISwitchbackCancellable
    {
        void Cancel();
    }

    /// <summary>
    /// A host that gives the transform of a model positioning.
    /// </summary>
    public interface ITransformProviderSupporter
    {
        GetTransform_Response GetTransformForPositioning(GetTransform_Request request);
    }
}

namespace vim
{
    /// <summary>
    /// Request for the host's own positionings; it carries no fields.
    /// </summary>
    public class CustomPositioningsRequest
    {
        public static CustomPositioningsRequest Deserialize(byte[] buffer)
        {
            return new CustomPositioningsRequest();
        }
    }

    /// <summary>
    /// A host that offers its own positionings of the model.
    /// </summary>
    public interface IPositioningsSupporter
    {
        Positionings RpcGetCustomPositionings(CustomPositioningsRequest request);
    }
}

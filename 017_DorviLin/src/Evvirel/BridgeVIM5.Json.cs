using LitJson;

namespace Evvirel
{
    public partial class BridgeVIM5
    {
        /// <summary>
        /// The requests the bridge hands to the host as JSON (switchback) hold vim.Vector3 values. The
        /// LitJson package writes a struct's static fields too, and Vector3's ONE and ZERO (marked
        /// Hidden, which the product's mapper skipped) hold Vector3 again: a Vector3 is written as
        /// its x, y and z.
        /// </summary>
        static BridgeVIM5()
        {
            JsonMapper.RegisterExporter<vim.Vector3>((v, writer) =>
            {
                writer.WriteObjectStart();
                writer.WritePropertyName("x"); writer.Write(v.x);
                writer.WritePropertyName("y"); writer.Write(v.y);
                writer.WritePropertyName("z"); writer.Write(v.z);
                writer.WriteObjectEnd();
            });
        }
    }
}

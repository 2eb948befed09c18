using System.Collections.Generic;
using System.IO;
using LitJson;

namespace Evvirel
{
    /// <summary>
    /// Material of a mesh sent by the native plug-in: { "NAME", "COLOR": [r, g, b] (0..255),
    /// "TRANSPARENCY" (0..1), "TEXTURE": image path in the export's texture folder }.
    /// </summary>
    public class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        /// <summary>
        /// Texture images already written into the scene, by path; emptied for each export.
        /// </summary>
        public static HashSet<string> m_merged_images = new HashSet<string>();

        public vim.Vimexp2.SceneTexture m_texture;

        public MaterialDesc(JsonData jmat)
        {
            data.name = jmat.ContainsKey("NAME") ? (string)jmat["NAME"] : "Default";
            data.diffuse_color = new vim.Vector3 { x = 0.8f, y = 0.8f, z = 0.8f };
            if (jmat.ContainsKey("COLOR"))
            {
                var c = jmat["COLOR"];
                data.diffuse_color = new vim.Vector3 { x = (float)Mesh.Number(c[0]) / 255f, y = (float)Mesh.Number(c[1]) / 255f, z = (float)Mesh.Number(c[2]) / 255f };
            }
            if (jmat.ContainsKey("TRANSPARENCY"))
                data.transparency = (float)Mesh.Number(jmat["TRANSPARENCY"]);

            string texture = jmat.ContainsKey("TEXTURE") ? (string)jmat["TEXTURE"] : null;
            if (!string.IsNullOrEmpty(texture) && File.Exists(texture))
            {
                m_texture = new vim.Vimexp2.SceneTexture { path = texture };
                m_texture.Id = vimexp.Utils.LongToGUID(vim.Hash.Long(texture));
                data.diffuse_map_id = m_texture.Id;
                // The texture shows untinted.
                data.diffuse_color = new vim.Vector3 { x = 1, y = 1, z = 1 };
                data.scale = new vim.Vector2 { x = 1, y = 1 };
            }
            CalculateId();
        }
    }
}

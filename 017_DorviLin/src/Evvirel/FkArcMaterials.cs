/*
 * Turns raw arrays and texture paths from the CAD side into scene textures and materials, and
 * registers them with the active scene part under the caller's index. MaterialDesc looks up
 * texture ids already registered in Export.CurrentScenePart, so textures referenced by index must
 * be exported before the materials that use them. Ids come from hashes of content, so identical
 * descriptions get the same id.
 */
using System;
using System.Text;
using vim;
using vimexp;
using System.IO;
using System.Linq;
using Guid = vimexp.Guid;

namespace Evvirel {
    class MaterialLinker : vim.Vimexp2.vMaterialLinker {
        public MaterialLinker() {
        }
    }

    class TextureDesc : vim.Vimexp2.SceneTexture {
        /// <summary>
        /// Id stays empty when the file does not exist; otherwise it is a hash of the file name
        /// alone, so equally named files in different folders share an id.
        /// </summary>
        public TextureDesc(string texture_path) {
            this.Id = Guid.Empty;
            if (File.Exists(texture_path))
            {
                this.path = texture_path;
                this.Id = Utils.IntToGUID((uint)Path.GetFileName(this.path).GetHashCode());
            }
        }
    }

    public class MaterialDesc : vim.Vimexp2.SceneMaterial {
        public MaterialDesc(float transperency) {
            data.name = "Room's space material";
            data.transparency = transperency;
            data.diffuse_color = new Vector3() { x = 1f, y = 1f, z = 1f };
            SetId();
        }

        /// <summary>
        /// Expects at least 13 numbers boxed as double: diffuse RGB at 0-2, specular RGB at 3-5,
        /// transparency at 6, glossness at 7, roughness at 8, texture index at 9, scale at 10-11
        /// and material type at 12.
        /// </summary>
        public MaterialDesc(string name, Array array) {
            data.name = name;
            data.diffuse_color = new Vector3();
            data.diffuse_color.x = (float)(double)array.GetValue(0);
            data.diffuse_color.y = (float)(double)array.GetValue(1);
            data.diffuse_color.z = (float)(double)array.GetValue(2);
            data.specular_color = new Vector3();
            data.specular_color.x = (float)(double)array.GetValue(3);
            data.specular_color.y = (float)(double)array.GetValue(4);
            data.specular_color.z = (float)(double)array.GetValue(5);
            data.transparency = (float)(double)array.GetValue(6);
            data.glossness = (float)(double)array.GetValue(7);
            data.roughness = (float)(double)array.GetValue(8);
            int textureIndex = (int)(double)array.GetValue(9);
            Guid textureId;
            // A positive index found among the scene part's textures sets the diffuse map and
            // resets the diffuse color to white. Index 0 or an unknown index keeps the color from
            // the array.
            if(textureIndex > 0 && Export.CurrentScenePart.m_textures.TryGetValue(textureIndex, out textureId))
            {
                data.diffuse_map_id = textureId;
                data.diffuse_color = new Vector3() { x = 1f, y = 1f, z = 1f };
            }
            data.scale = new Vector2();
            data.scale.x = (float)(double)array.GetValue(10);
            data.scale.y = (float)(double)array.GetValue(11);
            data.material_type = (int)(double)array.GetValue(12);
            // For example, transparency 0.5 replaces the array's material type with 4.
            if (data.transparency > 0.01f)
                data.material_type = 4; // force transparent material type
            SetId();
        }

        /// <summary>
        /// Specular color, glossness, scale and material type are not hashed, so materials that
        /// differ only in those get the same Id.
        /// </summary>
        public void SetId() {
            StringBuilder str = new StringBuilder();
            if(!string.IsNullOrEmpty(data.name)) {
                str.Append(data.name);
            }
            str.Append(data.diffuse_color.x);
            str.Append(data.diffuse_color.y);
            str.Append(data.diffuse_color.z);
            str.Append(data.diffuse_map_id);
            str.Append(data.bump_map_id);
            str.Append(data.roughness);
            str.Append(data.transparency);
            str.Append(data.offset.x);
            str.Append(data.offset.y);
            this.Id = Utils.IntToGUID((uint)(str.ToString().GetHashCode()));
        }
    }

    class Materials {
        public static void ExportTexture(string texture_path, int index) {
            TextureDesc t = new TextureDesc(texture_path);
            Export.CurrentScenePart.Add(t, index);
        }

        /// <summary>
        /// Input that is not an Array is skipped and nothing is added.
        /// </summary>
        public static void ExportMaterial(string name, object obj_array, int index) {
            Array array = obj_array as Array;
            if (array != null) {
                MaterialDesc m = new MaterialDesc(name, array);
                Export.CurrentScenePart.Add(m, index);
            }
        }
    }
}

/*
 * Converts an FBX material into a scene material: name, diffuse colour or diffuse texture,
 * optional bump or normal map, and transparency, with CalculateId called once all data is set.
 * Textures are resolved through TextureDesc and added to the scene only when their file was found.
 */
using FbxWrapper;
using System;
using vim;
using vimexp;
using amazon.lib;

namespace ImportFBX
{
    public class FBX_Material : vim.Vimexp2.SceneMaterial
    {
        public FBX_Material(MaterialWrap fmat, FBX_Scene scene)
        {
            data.name = fmat.Name;
            // This 0.8 grey stays when a diffuse texture path is given but no file is found.
            data.diffuse_color = new vim.Vector3
            {
                x = 0.8f,
                y = 0.8f,
                z = 0.8f
            };

            if (!string.IsNullOrEmpty(fmat.DiffuseTexture))
            {
                var texDesc = new TextureDesc(fmat.DiffuseTexture);
                // An empty Id means none of the paths TextureDesc tries exists.
                if (texDesc.Id != System.Guid.Empty)
                {
                    Log.Write("Diffuse texture material was setup path: '{0}'", fmat.DiffuseTexture);
                    Log.Write("Diffuse texture material real path is: '{0}'", texDesc.path);

                    data.diffuse_map_id = texDesc.Id;
                    data.scale = new vim.Vector2() { x = (float)fmat.Scale.X, y = (float)fmat.Scale.Y };

                    scene.Add(texDesc);

                    // With a found texture the diffuse colour becomes white instead of the FBX
                    // diffuse colour.
                    data.diffuse_color = new vim.Vector3
                    {
                        x = 1.0f,
                        y = 1.0f,
                        z = 1.0f
                    };
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(fmat.DiffuseTexture))
                    Log.Write(ralveto.Utils.GlobalConfig.LogFlag.Fbx, "Can't find diffuse texture file: '{0}'", fmat.DiffuseTexture);

                // No diffuse texture path, so the FBX diffuse colour is used directly.
                data.diffuse_color = new vim.Vector3
                {
                    x = (float)fmat.Diffuse.X,
                    y = (float)fmat.Diffuse.Y,
                    z = (float)fmat.Diffuse.Z
                };
            }

            if (!string.IsNullOrEmpty(fmat.BumpTexture))
            {
                var texDesc = new TextureDesc(fmat.BumpTexture);
                if (texDesc.Id != System.Guid.Empty)
                {
                    Log.Write(ralveto.Utils.GlobalConfig.LogFlag.Fbx, "Bump texture file: '{0}'", fmat.BumpTexture);

                    data.bump_map_id = texDesc.Id;
                    data.bumpamount = (float)fmat.BumpAmount;
                    // Uses the same fmat.Scale as the diffuse texture, so both maps end with the
                    // same scale.
                    data.scale = new vim.Vector2() { x = (float)fmat.Scale.X, y = (float)fmat.Scale.Y };
                    scene.Add(texDesc);

                    // isNormalMap selects a normal map; otherwise the bump texture is treated as a
                    // height map.
                    data.normalmap_type = fmat.isNormalMap ?
                        MaterialDesc.NormalMapType.NMT_NORMALMAP : MaterialDesc.NormalMapType.NMT_HEIGHTMAP;
                }
            }

            data.transparency = (float)fmat.Transparent;

            // Computed last so the id covers every field set above.
            CalculateId();
        }
        /// <summary>
        /// Fallback material named "Default material", grey 0.7.
        /// </summary>
        public FBX_Material()
        {
            data.name = "Default material";
            data.diffuse_color = new vim.Vector3
            {
                x = 0.7f,
                y = 0.7f,
                z = 0.7f
            };

            CalculateId();
        }
    }
}

/*
 * Turns Rhino layer colours, object colours, render materials and classic materials into scene
 * materials for export. Each constructor fills the inherited data record with a name, a diffuse
 * colour and a glossiness, and may also fill texture, bump, scale and offset values. Every
 * constructor ends with GuidCalculate, so the Id follows from the final field values. The
 * classic-material constructor also creates TextureDesc entries for the diffuse and bump bitmaps
 * and adds them to the exported scene.
 */
using System.IO;
using System.Text;
using vim;
using Rhino;
using Rhino.DocObjects;
using vim.Vimexp2;

namespace Evvirel
{
    class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        /// <summary>
        /// Only the render-material constructor sets this to true.
        /// </summary>
        public bool b_diffuse_found = false;

        public MaterialDesc(Rhino.DocObjects.Layer layer)
        {
            data.name = string.Format("Color of layer {0}", layer.Name);
            // With no render material on the layer, the diffuse colour comes from a freshly
            // constructed Material's default colour. Otherwise it comes from the layer's display
            // colour.
            if(layer.RenderMaterialIndex == -1)
            {
                var mat = new Rhino.DocObjects.Material();
                // Colour bytes are scaled to 0–1, so R=255 gives 1.0 and R=128 gives about 0.502.
                data.diffuse_color = new vim.Vector3 { x = mat.DiffuseColor.R / 255f, y = mat.DiffuseColor.G / 255f, z = mat.DiffuseColor.B / 255f };
            }
            else
            {
                data.diffuse_color = new vim.Vector3 { x = layer.Color.R / 255f, y = layer.Color.G / 255f, z = layer.Color.B / 255f };
            }
            // Both the layer and the object constructors use a fixed glossiness of 0.9.
            data.glossness = 0.9f;
            GuidCalculate();
        }

        public MaterialDesc(Rhino.DocObjects.RhinoObject robj)
        {
            data.name = string.Format("Color of object {0}", robj.Attributes.Name);
            data.diffuse_color = new vim.Vector3 { x = robj.Attributes.ObjectColor.R / 255f, y = robj.Attributes.ObjectColor.G / 255f, z = robj.Attributes.ObjectColor.B / 255f };
            data.glossness = 0.9f;
            GuidCalculate();
        }

        /// <summary>
        /// Builds a material from a render material's diffuse colour; b_diffuse_found tells whether it
        /// has one, and without it the caller falls back to the plain material.
        /// </summary>
        public MaterialDesc(Rhino.Render.RenderMaterial rmat)
        {
            data.name = rmat.Name;
            // Without a "diffuse" field the diffuse colour is left untouched, but the name and
            // glossiness are still set and hashed.
            if (rmat.Fields.TryGetValue("diffuse", out System.Drawing.Color diffuse))
            {
                data.diffuse_color = new vim.Vector3 { x = diffuse.R / 255f, y = diffuse.G / 255f, z = diffuse.B / 255f };
                b_diffuse_found = true;
            }
            data.glossness = 0.9f;
            GuidCalculate();
        }

        public MaterialDesc(Rhino.DocObjects.Material rmat, Rhino.DocObjects.RhinoObject robj)
        {
            // With a null material only GuidCalculate runs, so the Id is hashed from whatever
            // defaults data already holds.
            if (rmat != null)
            {
                data.name = rmat.Name;

                data.diffuse_color = new vim.Vector3 { x = rmat.DiffuseColor.R / 255f, y = rmat.DiffuseColor.G / 255f, z = rmat.DiffuseColor.B / 255f };
                data.specular_color = new vim.Vector3 { x = rmat.SpecularColor.R / 255f, y = rmat.SpecularColor.G / 255f, z = rmat.SpecularColor.B / 255f };
                data.transparency = (float)rmat.Transparency;
                // Shine is divided by 255, the top of Rhino's shine range, so a Shine of 127.5
                // becomes a glossiness of 0.5.
                data.glossness = (float)(rmat.Shine / 255.0);

                // Set once the diffuse texture has taken its scale and offset from the object's
                // mapping, so the bump texture does not overwrite them.
                bool bDiffToTexture = false;
                Texture txtr = rmat.GetBitmapTexture();
                if (txtr != null)
                {
                    string txtr_path = txtr.FileName;
                    // When the stored path is missing, the file is looked up in the active
                    // document by its bare file name. If that also fails, the texture is skipped.
                    if (!File.Exists(txtr_path))
                    {
                        txtr_path = RhinoDoc.ActiveDoc.FindFile(Path.GetFileName(txtr_path));
                    }

                    if (File.Exists(txtr_path))
                    {
                        var textDesc = new TextureDesc(txtr_path);
                        data.diffuse_map_id = textDesc.Id;
                        // A default tiling of 2×2 is used. It is replaced below when the object
                        // has texture channels.
                        data.scale = new vim.Vector2 { x = 2, y = 2 };
                        int[] channels = robj.GetTextureChannels();

                        // Once a diffuse bitmap is found, the diffuse colour is forced to white,
                        // replacing the material's colour set above.
                        data.diffuse_color = new vim.Vector3 { x = 1, y = 1, z = 1 };

                        if (channels != null && channels.Length > 0)
                        {
                            bDiffToTexture = true;
                            // Only the first mapping channel is read.
                            Rhino.Render.TextureMapping tmaping = robj.GetTextureMapping(channels[0]);

                            // The scales are the lengths of the first two rows of the mapping's
                            // UVW transform, so a row of (2,0,0) gives a scale of 2.
                            Rhino.Geometry.Vector3d sXV = new Rhino.Geometry.Vector3d(tmaping.UvwTransform.M00, tmaping.UvwTransform.M01, tmaping.UvwTransform.M02);
                            Rhino.Geometry.Vector3d sYV = new Rhino.Geometry.Vector3d(tmaping.UvwTransform.M10, tmaping.UvwTransform.M11, tmaping.UvwTransform.M12);

                            double uscale = sXV.Length;
                            double vscale = sYV.Length;

                            data.scale = new vim.Vector2 { x = (float)uscale, y = (float)vscale };

                            // The offset is the translation column of the same transform.
                            double ux = tmaping.UvwTransform.M03;
                            double vx = tmaping.UvwTransform.M13;
                            data.offset = new vim.Vector2 { x = (float)ux, y = (float)vx };
                        }
                        // The texture is added to the scene so that diffuse_map_id refers to an
                        // exported entry.
                        Export.GetScene().Add(textDesc);
                    }
                }
                txtr = rmat.GetBumpTexture();
                if (txtr != null)
                {
                    string txtr_path = txtr.FileName;
                    if (!File.Exists(txtr_path))
                    {
                        txtr_path = RhinoDoc.ActiveDoc.FindFile(Path.GetFileName(txtr_path));
                    }

                    if (File.Exists(txtr_path))
                    {
                        TextureDesc textDesc = new TextureDesc(txtr_path);
                        data.bump_map_id = textDesc.Id;

                        int[] channels = robj.GetTextureChannels();
                        if (channels != null && channels.Length > 0)
                        {
                            // Scale and offset come from the bump mapping only when the diffuse
                            // texture did not already set them.
                            if (!bDiffToTexture)
                            {
                                Rhino.Render.TextureMapping tmaping = robj.GetTextureMapping(channels[0]);

                                Rhino.Geometry.Vector3d sXV = new Rhino.Geometry.Vector3d(tmaping.UvwTransform.M00, tmaping.UvwTransform.M01, tmaping.UvwTransform.M02);
                                Rhino.Geometry.Vector3d sYV = new Rhino.Geometry.Vector3d(tmaping.UvwTransform.M10, tmaping.UvwTransform.M11, tmaping.UvwTransform.M12);

                                double uscale = sXV.Length;
                                double vscale = sYV.Length;

                                // Unlike the diffuse path, the U scale is stored negated here.
                                data.scale = new vim.Vector2 { x = (float)-uscale, y = (float)vscale };

                                double ux = tmaping.UvwTransform.M03;
                                double vx = tmaping.UvwTransform.M13;

                                data.offset = new vim.Vector2 { x = (float)ux, y = (float)vx };
                            }
                        }

                        // Any bump texture that is found gets a fixed bump amount of 0.9.
                        data.bumpamount = 0.9f;
                        Export.GetScene().Add(textDesc);
                    }
                }
            }
            GuidCalculate();
        }

        /// <summary>
        /// Concatenates the name, diffuse colour, diffuse map id, scale, glossiness, transparency
        /// and bump map id into one string. That string is hashed to an int, which becomes the
        /// GUID. Materials that agree on all these fields share an Id, even when their specular
        /// colour, offset or bump amount differ. The numbers are appended with the current
        /// culture's formatting.
        /// </summary>
        private void GuidCalculate()
        {
            var guid_source = new StringBuilder();
            guid_source.Append(data.name);
            guid_source.Append(data.diffuse_color.x);
            guid_source.Append(data.diffuse_color.y);
            guid_source.Append(data.diffuse_color.z);
            guid_source.Append(data.diffuse_map_id);
            guid_source.Append(data.scale.x);
            guid_source.Append(data.scale.y);
            guid_source.Append(data.glossness);
            guid_source.Append(data.transparency);
            guid_source.Append(data.bump_map_id);
            Id = vimexp.Utils.IntToGUID(Hash.Int(guid_source.ToString()));
        }
    }
}

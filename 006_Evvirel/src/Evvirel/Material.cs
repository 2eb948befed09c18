/*
 * Turns Inventor appearance assets into exporter scene materials. MaterialDesc reads an asset's
 * category and its color, texture, boolean and float values into the material data, applies the
 * tint, then looks up gloss and roughness by material type and derives its id. Each finished
 * material is recorded in the scene's m_mats under GetAssetHash, so a later asset with the same
 * hash reuses the stored id instead of being read again; Mesh looks faces' materials up by the
 * same hash.
 */
using System;
using Inventor;
using amazon.lib;


namespace Evvirel
{
    internal class MaterialLinker : vim.Vimexp2.vMaterialLinker
    {
        public MaterialLinker()
        {
        }
    }

    internal class MaterialDesc : vim.Vimexp2.SceneMaterial
    {
        /// <summary>
        /// Tint color and its on/off flag are collected during the value scan and applied only
        /// after it, because the toggle and the color may come in either order.
        /// </summary>
        private vim.Vector3 m_tint;
        private bool m_useTint;

        public enum MaterialType
        {
            GENERIC = 0,
            CERAMIC,
            CONCRETE,
            DECAL,
            GLAZING,
            WOOD,
            MASONRYCMU,
            METAL,
            MIRROR,
            PLASTIC,
            GLASS,
            STONE,
            PAINT,
            WATER,
            UNKNOWN,
            GRASS_LOW,
            GRASS_MID,
            GRASS_HIGH,
            VERT_SPRITE,
            VERT_SPRITE16
        };

        /// <summary>
        /// Fallback material: mid grey, 0.5 on each channel.
        /// </summary>
        public MaterialDesc()
        {
            data.name = "grey";
            data.diffuse_color = new vim.Vector3() { x = 0.5f, y = 0.5f, z = 0.5f };
            CalculateId();
        }

        public MaterialDesc(Asset asset)
        {
            // White is the starting diffuse, so an asset with no color value that sets it exports
            // white.
            data.diffuse_color = new vim.Vector3() { x = 1.0f, y = 1.0f, z = 1.0f };
            var assetHash = GetAssetHash(asset);
            // A hash of 0 is taken as no usable asset and gives the grey fallback without reading
            // or filling the cache.
            if (assetHash == 0)
            {
                data.name = "grey";
                data.diffuse_color = new vim.Vector3() { x = 0.5f, y = 0.5f, z = 0.5f };
                CalculateId();
                return;
            }
            try
            {
                vimexp.Guid matId = vimexp.Guid.NewGuid();
                // On a cache hit only Id is set and the constructor returns, leaving data
                // unfilled.
                if (Export.GetScene().m_mats.TryGetValue(assetHash, out matId))
                {
                    Id = matId;
                    return;
                }
                // The category picks the type by substring; "metal" is tested before "glass", and
                // any other category leaves material_type as it was.
                if (asset.CategoryName.ToLower().Contains("metal"))
                {
                    data.material_type = (int)MaterialType.METAL;
                }
                else if (asset.CategoryName.ToLower().Contains("glass"))
                {
                    data.material_type = (int)MaterialType.GLASS;
                }

                data.name = asset.DisplayName;
                foreach (AssetValue assetValue in asset)
                {
                    switch (assetValue.ValueType)
                    {
                        case AssetValueTypeEnum.kAssetValueTypeColor:

                            var colorAsset = assetValue as Inventor.ColorAssetValue;
                            Inventor.AssetTexture tex = colorAsset.ConnectedTexture;
                            Inventor.Color color = colorAsset.Value;

                            if (assetValue.Name == "generic_diffuse")
                            {
                                data.diffuse_color = new vim.Vector3() { x = color.Red / 255f, y = color.Green / 255f, z = color.Blue / 255f };
                                // Transparency is one minus opacity: an opacity of 0.25 gives
                                // 0.75.
                                data.transparency = 1.0f - (float)color.Opacity;

                                if (tex != null)
                                    foreach (AssetValue texValue in tex)
                                        TextureAssetProcessing(texValue);

                            }
                            else if (assetValue.Name == "generic_bump_map")
                            {
                                if (tex != null)
                                {
                                    foreach (AssetValue texValue in tex)
                                        TextureAssetProcessing(texValue, false);
                                    if (data.bump_map_id != vimexp.Guid.Empty)
                                        SetBumpAmount();
                                }
                            }
                            else if (assetValue.Name.ToLower().Contains("tint"))
                            {
                                m_tint = new vim.Vector3() { x = color.Red / 255f, y = color.Green / 255f, z = color.Blue / 255f };
                            }
                            else if (!assetValue.Name.ToLower().Contains("filter_map") && !assetValue.Name.ToLower().Contains("metallicpaint_flecks_color") && !assetValue.Name.ToLower().Contains("metallicpaint_pearl_color"))
                            {
                                // Any other color value, apart from filter maps and metallic-paint
                                // fleck and pearl colors, also overwrites diffuse and
                                // transparency, so the last such value in the asset's order wins,
                                // even over generic_diffuse.
                                data.diffuse_color = new vim.Vector3() { x = color.Red / 255f, y = color.Green / 255f, z = color.Blue / 255f };
                                data.transparency = 1.0f - (float)color.Opacity;

                                // Glass that comes out fully opaque is made 0.7 transparent.
                                if (asset.CategoryName.ToLower().Contains("glass") && data.transparency == 0)
                                {
                                    data.transparency = 0.7f;
                                }
                            }
                            break;
                        case AssetValueTypeEnum.kAssetValueTextureType:
                            var texAsset = assetValue as Inventor.TextureAssetValue;
                            var texValues = texAsset.Value;
                            foreach (AssetValue value in texValues)
                                TextureAssetProcessing(value);
                            break;
                        case AssetValueTypeEnum.kAssetValueTypeBoolean:
                            if (assetValue.Name.ToLower().Contains("tint_toggle"))
                            {
                                var boolAsset = assetValue as Inventor.BooleanAssetValue;
                                m_useTint = boolAsset.Value;
                            }
                            break;
                        case AssetValueTypeEnum.kAssetValueTypeFloat:
                            var floatAsset = assetValue as Inventor.FloatAssetValue;
                            var value1 = (float)floatAsset.Value;
                            // A float named generic_transparency replaces whatever transparency
                            // the color values set, taken as is rather than inverted.
                            if (assetValue.Name.ToLower() == "generic_transparency")
                            {
                                data.transparency = value1;
                            }

                            break;
                        case AssetValueTypeEnum.kAssetValueTypeReference:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops the scan but not the constructor: the values read so far are
                // still tinted, finished and cached.
                Log.Write("During creating of Material exception ocurred: ", ex.ToString());
            }

            if (m_useTint)
            {
                // The tint multiplies each channel: diffuse (1, 0.5, 0) with tint (0.5, 1, 1)
                // becomes (0.5, 0.5, 0).
                data.diffuse_color.x *= m_tint.x;
                data.diffuse_color.y *= m_tint.y;
                data.diffuse_color.z *= m_tint.z;
            }

            // Gloss and roughness depend only on material_type, so they come after the category
            // test; the id is calculated last, once data is complete, and then cached under the
            // asset hash.
            SetGlosness();
            SetRoughtness();

            CalculateId();
            Export.GetScene().m_mats.Add(assetHash, Id);
        }

        private void TextureAssetProcessing(AssetValue assetValue, bool isDiffuseType = true)
        {
        }

        private void SetBumpAmount()
        {
            // Indexed by material_type like the gloss and roughness tables; reached only once a
            // bump map id is set. For METAL (7) the amount is 0.5.
            float[] bump_params = new float[] { 1.0f, 1.0f, 1.0f, 1, 0.2f, 0.5f, 1.0f, 0.5f, 1.0f, 1.0f, 0.5f, 1.0f, 0.6f, 1.0f, 0.5f, 1.0f, 1.0f, 1.0f };

            data.bumpamount = bump_params[data.material_type];
        }

        private void SetGlosness()
        {
            // Entry i belongs to MaterialType value i: METAL (7) gets gloss 0.8 here and roughness
            // 0.1 from the next table.
            float[] gloss_params = new float[] { 0.1f, 1.0f, 0f, 0.2f, 1.0f, 0.2f, 0.1f, 0.8f, 1.0f, 0.6f, 1.0f, 0.2f, 0.3f, 1f, 0.1f, 0.2f, 0.2f, 0.2f };
            data.glossness = gloss_params[data.material_type];
        }

        private void SetRoughtness()
        {
            float[] rough_params = new float[] { 1.0f, 0.7f, 1f, 0.9f, 0f, 0.8f, 0.7f, 0.1f, 0f, 0.4f, 0f, 0.7f, 0.8f, 0f, 1f, 1f, 1f, 1f };
            data.roughness = rough_params[data.material_type];
        }

        /// <summary>
        /// id for multi-thread asset creating 
        /// </summary>
        /// <returns></returns>
        public static int GetAssetHash(Asset asset)
        {
            try
            {
                // The hash covers name, display name and value count as one string, so assets that
                // agree on all three share a cache entry. A failure, such as a null asset, is
                // logged and answered with a random hash, which is unlikely to match any cached
                // material.
                return (asset.Name + asset.DisplayName + asset.Count).GetHashCode();
            }
            catch (Exception)
            {
                Log.Write("Appearence asset is not valid !");
            }
            return System.Guid.NewGuid().GetHashCode();
        }
    }
}

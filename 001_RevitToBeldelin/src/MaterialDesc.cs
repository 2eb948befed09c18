/*
 * Builds export material records for a scene from several sources: a Revit MaterialNode with its
 * appearance asset, view filter override settings, a room-space colour and transparency, a texture
 * file, a bare diffuse texture id, or a merge of other records. The MaterialNode constructor is
 * the main path: it reads the node's colour, transparency and glossiness, resolves the appearance
 * asset, and then walks the asset's property tree recursively. The Parse methods fill data fields
 * and private flags during that walk, and the constructor combines them afterwards into the final
 * colour, tint, scale, offset and decal settings. While walking, a stack of enclosing property
 * names decides whether a bitmap or value belongs to the diffuse or the bump channel. Every
 * constructor except the merge one adds its elapsed time to the current scene's material timing,
 * and every constructor except the merge and override ones registers the record with the current
 * scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using vim.Vimexp2;
using vimexp;
using Color = Autodesk.Revit.DB.Color;
using Element = Autodesk.Revit.DB.Element;
using Guid = vimexp.Guid;
using RevitToBeldelin;
using Vector3 = vim.Vector3;
using Vector2 = vim.Vector2;

namespace RevitToBeldelin
{
    public class MaterialDesc : SceneMaterial
    {
        /// <summary>
        /// Tint colour read from common_Tint_color before it is known whether the tint toggle is
        /// on. It stays null until that property is seen.
        /// </summary>
        private XYZ _tempTintColor;
        private bool _useTint;
        private bool _useWorldOffset;
        private bool _hardwoodTintEnabled;
        private bool _isDiffuseScaleUse;
        /// <summary>
        /// Effective tint. It stays white unless the toggle and a tint colour have both been read,
        /// in either order.
        /// </summary>
        private XYZ _tintColor = new XYZ(1, 1, 1);
        private XYZ _hardwoodTintColor = new XYZ(1, 1, 1);

        /// <summary>
        /// Scales taken from texture_RealWorldScale on non-diffuse (bump) paths. They are copied
        /// into data.scale only when no diffuse X scale was found.
        /// </summary>
        private double _bumpScaleX = 1;
        private double _bumpScaleY = 1;

        /// <summary>
        /// Names of the reference or connected properties currently being walked, innermost on top.
        /// IsDiffuseProperty reads the top entry to route a value to the diffuse or the bump
        /// channel.
        /// </summary>
        private readonly Stack<string> _assetProp = new Stack<string>();
        /// <summary>
        /// Decal corner points keyed by corner name, first value per name only. Once all four
        /// corners are present, the MaterialNode constructor derives the texture scale and offset
        /// from them.
        /// </summary>
        private readonly Dictionary<string, vim.Vector2> _decal = new Dictionary<string, vim.Vector2>();

        /// <summary>
        /// Set only by the merge and override constructors. The merge constructor reads these flags
        /// to decide which source values to take.
        /// </summary>
        public bool HasSurfaceColor { get; }
        public bool HasTransparency { get; }

        /// <summary>
        /// Plain white material whose only content is the given diffuse texture id, with unit
        /// scale.
        /// </summary>
        public MaterialDesc(Guid diffTextureId)
        {
            // The elapsed time since this start point is added to the scene's material timing at
            // the end of the constructor.
            var startms = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;

            data.diffuse_color = new Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };
            data.diffuse_map_id = diffTextureId;
            data.scale = new Vector2 { x = 1.0f, y = 1.0f };
            // Called only after the data fields are filled, so the id is computed from the
            // finished record.
            CalculateId();
            DocumentStack.GetCurrentScene().Add(this);

            DocumentStack.GetCurrentScene().stats.timings.mats += DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - startms;
        }

        /// <summary>
        /// Combines several records into one that is not added to the scene. The name concatenates
        /// every source name, for example "Merged mat: Brick  Glass  ". Diffuse colour and
        /// transparency come from the last source that flags them, so later entries in the list
        /// win.
        /// </summary>
        public MaterialDesc(List<MaterialDesc> merge)
        {
            data.name = "Merged mat: ";
            foreach (MaterialDesc des in merge)
            {
                data.name += des.data.name + "  ";
                if (des.HasSurfaceColor)
                {
                    data.diffuse_color = des.data.diffuse_color;
                    HasSurfaceColor = true;
                }

                if (des.HasTransparency)
                {
                    data.transparency = des.data.transparency;
                }
            }

            CalculateId();
        }

        /// <summary>
        /// Room-space material. A null colour yields white, because each channel falls back to 1
        /// through the null-coalescing operator. Otherwise each byte channel is divided by 255, so
        /// Red 128 becomes about 0.502.
        /// </summary>
        public MaterialDesc(float transparency, Color color = null)
        {
            var startms = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;

            data.name = "Room's space material";
            data.transparency = transparency;
            data.diffuse_color = new Vector3
            {
                x = color?.Red / 255f ?? 1,
                y = color?.Green / 255f ?? 1,
                z = color?.Blue / 255f ?? 1
            };
            CalculateId();

            DocumentStack.GetCurrentScene().Add(this);
            DocumentStack.GetCurrentScene().stats.timings.mats += DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - startms;
        }

        /// <summary>
        /// Material built from view filter graphics overrides; it is not added to the scene here.
        /// Override transparency is a percentage, so 40 becomes 0.4. The 0.8 grey stays unless a
        /// projection fill pattern is set and its colour is valid.
        /// </summary>
        public MaterialDesc(OverrideGraphicSettings gs, string filterName)
        {
            var startms = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;

            data.name = filterName;
            data.diffuse_color = new Vector3 { x = 0.8f, y = 0.8f, z = 0.8f };
            data.transparency = gs.Transparency / 100.0f;
            HasTransparency = gs.Transparency > 0;

            if (gs.ProjectionFillPatternId.IntegerValue > -1 && gs.ProjectionFillColor.IsValid)
            {
                HasSurfaceColor = true;
                data.diffuse_color.x = gs.ProjectionFillColor.Red / 255.0f;
                data.diffuse_color.y = gs.ProjectionFillColor.Green / 255.0f;
                data.diffuse_color.z = gs.ProjectionFillColor.Blue / 255.0f;
            }

            CalculateId();

            DocumentStack.GetCurrentScene().stats.timings.mats += DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - startms;
        }

        /// <summary>
        /// Builds a material from a render node. When the node has a material id, the Id is derived
        /// from that id plus the appearance asset id, or from the override asset's hash.
        /// Construction stops early if the scene already holds that Id. Otherwise the asset is
        /// resolved and walked, and the collected flags are folded into the final data before the
        /// record is added.
        /// </summary>
        public MaterialDesc(MaterialNode node, bool renderAppearance)
        {
            var startms = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;

            try
            {
                _isDiffuseScaleUse = false;
                _bumpScaleX = _bumpScaleY = 1;
                Material material = null;
                data.name = "Unknown";
                // A MaterialId of -1 means no material element, so the Id is computed from the
                // finished data near the end instead.
                if (node.MaterialId.IntegerValue != -1)
                {
                    material = DocumentStack.GetCurrentDocument().GetElement(node.MaterialId) as Material;
                    // Example: material id 123 with appearance asset 456 gives the key "123456".
                    // Nodes sharing material and appearance therefore map to the same Guid.
                    var id = node.HasOverriddenAppearance
                        ? node.GetAppearanceOverride().GetHashCode().ToString()
                        : $"{node.MaterialId.IntegerValue}{material?.AppearanceAssetId.IntegerValue}";
                    if (material != null)
                    {
                        data.name = material.Name;
                    }

                    Id = DocumentStack.GetCurrentScene().MakeGuid(id);
                    // This early return leaves this instance unregistered and only partly filled.
                    // The finally block still records the time spent.
                    if (DocumentStack.GetCurrentScene().HasMaterial(Id)) return;
                }

                try
                {
                    if (node.Color.IsValid)
                    {
                        data.diffuse_color = new Vector3
                        {
                            x = node.Color.Red / 255.0f,
                            y = node.Color.Green / 255.0f,
                            z = node.Color.Blue / 255.0f
                        };
                    }
                    else
                    {
                        data.diffuse_color = new Vector3 { x = 0.5f, y = 0.5f, z = 0.5f };
                    }
                    // Glossiness from the node is scaled by 1/255 here. SetGlossiness replaces it
                    // later from the material-type table.
                    data.transparency = (float)node.Transparency;
                    data.glossness = node.Glossiness / 255.0f;
                }
                catch (Exception e)
                {
                    data.diffuse_color = new Vector3 { x = 0.5f, y = 0.5f, z = 0.5f };
                    Log.Write("Color getting exception: {0}", e.ToString());
                }

                data.angle = 0;
                data.offset = new Vector2();
                data.scale = new Vector2 { x = 1, y = 1 };
                _hardwoodTintEnabled = false;
                _hardwoodTintColor = new XYZ(1, 1, 1);

                Asset asset = null;

                try
                {
                    asset = node.HasOverriddenAppearance ? node.GetAppearanceOverride() : node.GetAppearance();
                }
                catch (Exception)
                {
                    // I think we cannot always get appearance for some types of filers - temporary solution is suppressing exceptions
                }


                // An empty asset from the node is replaced by the material's
                // AppearanceAssetElement rendering asset. If that is still missing or empty, an
                // application appearance asset with the same library name and name is searched
                // for.
                if (asset != null && asset.Size == 0 && material != null)
                {
                    var assetElement = DocumentStack.GetCurrentDocument().GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
                    if (assetElement != null)
                    {
                        asset = assetElement.GetRenderingAsset();
                    }

                    if (asset == null || asset.Size == 0)
                    {
                        foreach (Asset a in DocumentStack.GetCurrentDocument().Application.get_Assets(AssetType.Appearance))
                        {
                            if (asset.LibraryName == a.LibraryName && asset.Name == a.Name)
                            {
                                asset = a;
                                break;
                            }
                        }
                    }
                }

                if (material != null)
                {
                    // The material's generic transparency parameter is an integer percentage and
                    // overrides the node value, so 30 becomes 0.3.
                    var transparencyParam = material.get_Parameter(BuiltInParameter.GENERIC_TRANSPARENCY);
                    if (transparencyParam != null)
                    {
                        data.transparency = transparencyParam.AsInteger() / 100f;
                    }

                    // Glass that reports no transparency is given 0.7, so it still renders
                    // see-through.
                    if (material.MaterialCategory == "Glass" && data.transparency == 0f)
                    {
                        data.transparency = 0.7f;
                    }

                    data.name = material.Name;
                    // The class and the asset name are upper-cased before matching against
                    // MaterialType names. A null asset passes an empty name.
                    SetMaterialType(material.MaterialClass.ToUpper(), asset?.Name.ToUpper() ?? string.Empty);
                }


                // The property walk only runs when render appearance is requested. Without it, no
                // textures, tints, scales or decals are read.
                if (renderAppearance)
                {
                    GetAssetProperties(asset);
                }

                // The bump scale becomes the texture scale when no diffuse texture_RealWorldScaleX
                // was seen. Only that X property sets the flag.
                if (!_isDiffuseScaleUse)
                {
                    data.scale.x = (float)_bumpScaleX;
                    data.scale.y = (float)_bumpScaleY;
                }

                if (_hardwoodTintEnabled)
                {
                    data.diffuse_color = new Vector3
                    {
                        x = (float)_hardwoodTintColor.X,
                        y = (float)_hardwoodTintColor.Y,
                        z = (float)_hardwoodTintColor.Z
                    };
                }

                // Without a diffuse texture, the tint multiplies the base colour: 0.5 grey with
                // tint (0.8, 0.6, 0.4) gives (0.4, 0.3, 0.2). With a texture, the next block
                // instead makes the tint itself the colour.
                if (data.diffuse_map_id.IsEmpty() && _useTint)
                {
                    data.diffuse_color.x *= (float)_tintColor.X;
                    data.diffuse_color.y *= (float)_tintColor.Y;
                    data.diffuse_color.z *= (float)_tintColor.Z;
                }

                if (!data.diffuse_map_id.IsEmpty() && _useTint)
                {
                    data.diffuse_color = new Vector3
                    {
                        x = (float)_tintColor.X,
                        y = (float)_tintColor.Y,
                        z = (float)_tintColor.Z
                    };
                }

                // Offsets from texture_RealWorldOffset are real-world distances and are converted
                // into texture units by the scale. For example, an offset of -2 at scale 0.5
                // becomes -1.
                if (_useWorldOffset)
                {
                    data.offset.x *= data.scale.x;
                    data.offset.y *= data.scale.y;
                }

                // Requires all four corners, although only top_left, top_right and bottom_right
                // enter the math. Example: corners (0.2,0.8), (0.7,0.8), (0.7,0.3) give spans 0.5
                // and 0.5, so the scale is 2,2. The raw offsets are -0.4 and -1.6, and removing
                // whole units leaves -0.4 and -0.6.
                if (_decal.Count == 4)
                {
                    var x = _decal["top_right-1"].x - _decal["top_left-1"].x;
                    var y = _decal["top_right-1"].y - _decal["bottom_right-1"].y;
                    // Spans of 0.01 or less are treated as no span, and the scale stays 1.
                    data.scale.x = Math.Abs(x) > 0.01 ? 1 / x : 1;
                    data.scale.y = Math.Abs(y) > 0.01 ? 1 / y : 1;
                    data.offset.x = -_decal["top_left-1"].x * data.scale.x;
                    data.offset.y = -_decal["top_left-1"].y * data.scale.y;
                    data.offset.x -= (float)Math.Truncate(data.offset.x);
                    data.offset.y -= (float)Math.Truncate(data.offset.y);
                    // A fractional offset between 0.01 and 0.99 on either axis cannot be kept as a
                    // plain tiling offset. The diffuse texture and the corner map are handed to
                    // the scene as the current decal, and this material's diffuse map is cleared.
                    if ((Math.Abs(data.offset.x) > 0.01 && Math.Abs(data.offset.x) < 0.99) ||
                        (Math.Abs(data.offset.y) > 0.01 && Math.Abs(data.offset.y) < 0.99))
                    {
                        DocumentStack.GetCurrentScene().CurrentDecalTextureId = data.diffuse_map_id;
                        data.diffuse_map_id = (Guid)System.Guid.Empty;
                        DocumentStack.GetCurrentScene().CurrentDecal = _decal;
                    }
                }

                // A texture with no tint or hardwood tint gets a white base colour, so the bitmap
                // is shown unmodified.
                if (!data.diffuse_map_id.IsEmpty() & (!_useTint && !_hardwoodTintEnabled))
                {
                    data.diffuse_color = new Vector3 { x = 1, y = 1, z = 1 };
                }

                // The bump, glossiness and roughness tables are indexed by material_type, so they
                // must run after SetMaterialType and any metal flag have set it.
                SetBumpAmount();
                SetGlossiness();
                SetRoughness();

                if (node.MaterialId.IntegerValue == -1)
                {
                    CalculateId();
                }
                DocumentStack.GetCurrentScene().Add(this);
            }
            catch (Exception e)
            {
                Log.WriteError("MaterialDesc", e);
                if (e is IOException) throw;
                Id = Guid.NewGuid();
                DocumentStack.GetCurrentScene().Add(this);
            }
            finally
            {
                DocumentStack.GetCurrentScene().stats.timings.mats += DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - startms;
            }
        }

        /// <summary>
        /// Material backed by a texture file, with alpha testing at 0.1 and the given cull mode.
        /// The texture is added to the scene first, and its Id becomes the diffuse map.
        /// </summary>
        public MaterialDesc(string texturePath, int materialType, vimexp.MaterialDesc.CullMode cullMode = default(vimexp.MaterialDesc.CullMode))
        {
            var startms = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;

            data.name = System.IO.Path.GetFileNameWithoutExtension(texturePath);
            data.diffuse_color = new Vector3 { x = 1.0f, y = 1.0f, z = 1.0f };
            TextureDesc textureDesc = new TextureDesc(texturePath);
            data.scale = new Vector2 { x = 1.0f, y = 1.0f };
            data.alpha_test_value = 0.1f;
            data.alpha_test = true;
            data.material_type = materialType;
            DocumentStack.GetCurrentScene().Add(textureDesc);
            data.diffuse_map_id = textureDesc.Id;
            data.cullMode = cullMode;
            CalculateId();
            DocumentStack.GetCurrentScene().Add(this);

            DocumentStack.GetCurrentScene().stats.timings.mats += DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - startms;
        }

        /// <summary>
        /// Looks up the bump amount by material_type in an 18-entry table. material_type must lie
        /// in 0..17, or the indexing throws.
        /// </summary>
        private void SetBumpAmount()
        {
            var bumpAmountDic = new[]
            {
                1f, 1, 1f, 1f, 0.2f, 0.5f,
                1f, 0.5f, 1f, 1f, 0.5f, 1f,
                .6f, 1f, 0.5f, 1f, 1f, 1f
            };
            data.bumpamount = bumpAmountDic[data.material_type];
        }

        /// <summary>
        /// Replaces any glossiness read earlier from the node or from generic_glossiness with the
        /// per-type table value.
        /// </summary>
        private void SetGlossiness()
        {
            var glossinessDic = new[]
            {
                0.1f, 1, 0f, 0.2f, 1, 0.2f,
                0.1f, 0.8f, 1f, 0.6f, 1f, 0.2f,
                .3f, 1f, 0.1f, 0.2f, 0.2f, 0.2f
            };
            data.glossness = glossinessDic[data.material_type];
        }

        /// <summary>
        /// Same 18-entry indexing by material_type as the bump and glossiness tables.
        /// </summary>
        private void SetRoughness()
        {
            var roughnessDic = new[]
            {
                1f, 0.7f, 1f, .9f, 0f, 0.8f,
                .7f, .1f, 0f, .4f, 0f, 0.7f,
                .8f, 0f, 1f, 1f, 1f, 1f
            };
            data.roughness = roughnessDic[data.material_type];
        }

        /// <summary>
        /// Chooses material_type by finding a MaterialType name inside the material class, then
        /// inside the asset name. Both searches walk the enum by decrementing from Gap down to
        /// Diffuse, so the highest-valued matching name wins.
        /// </summary>
        private void SetMaterialType(string materialClass, string assetName)
        {
            // PLANT and FABRIC classes are forced to Diffuse before any name matching.
            if (materialClass == "PLANT" || materialClass == "FABRIC") //Common, but fragile, better solution is welcomed
            {
                data.material_type = (int)MaterialType.Diffuse;
                return;
            }
            for (var type = MaterialType.Gap; type >= MaterialType.Diffuse; type--)
            {
                if (materialClass.Contains(type.ToString()))
                {
                    data.material_type = (int)type; 
                    // A class that matches only Diffuse does not end the search. The asset name is
                    // still checked for a more specific type.
                    if (data.material_type == (int)MaterialType.Diffuse) break;
                    return;
                }
            }
            for (var type = MaterialType.Gap; type >= MaterialType.Diffuse; type--)
            {
                if (assetName.Contains(type.ToString()))
                {
                    data.material_type = (int)type;
                    return;
                }
            }
            // Reached when no name matches in either string.
            data.material_type = (int)MaterialType.Diffuse;
        }

        /// <summary>
        /// Visits every property of an asset or property container in index order. A null container
        /// is skipped.
        /// </summary>
        private void GetAssetProperties(AssetProperties properties)
        {
            if (null != properties)
            {
                for (var i = 0; i < properties.Size; i++)
                {
                    var prop = CommonUtils.GetByIndex(properties, i);
                    GetAssetProperty(prop);
                }
            }
        }

        /// <summary>
        /// Reads the property's own value first, then descends into lists, nested assets, nested
        /// property sets and reference targets. Reference names are pushed on _assetProp during
        /// their descent, so deeper values are classified by that reference.
        /// </summary>
        private void GetAssetProperty(AssetProperty prop)
        {
            TestProperty(prop);

            switch (prop.Type)
            {
                case AssetPropertyType.APT_List:
                    {
                        var list = prop as AssetPropertyList;

                        if (list.GetValue().Count > 0)
                        {
                            foreach (var _prop in list.GetValue())
                            {
                                GetAssetProperty(_prop);
                            }
                        }
                    }
                    break;

                case AssetPropertyType.APT_Asset:
                    {
                        var propToAsset = prop as Asset;

                        if (propToAsset != null)
                            GetAssetProperties(propToAsset);
                    }
                    break;

                case AssetPropertyType.APT_Properties:
                    {
                        var propToSchema = prop as AssetProperties;

                        if (propToSchema != null)
                            GetAssetProperties(propToSchema);
                    }
                    break;

                case AssetPropertyType.APT_Reference:
                    {
                        var propReference = prop as AssetPropertyReference;
                        if (propReference != null)
                        {
                            _assetProp.Push(prop.Name);
                            if (propReference.GetAllConnectedProperties().Count > 0)
                            {
                                foreach (var prop2 in propReference.GetAllConnectedProperties())
                                {
                                    GetAssetProperty(prop2);
                                }
                            }
                            _assetProp.Pop();
                        }
                    }
                    break;
            }

            // References already walked their connected properties in the switch above, so only
            // other properties go through WriteConnectedProperties.
            if (prop is AssetPropertyReference)
            {
                PropReference();
            }
            else
            {
                WriteConnectedProperties(prop);
            }
        }

        private static void PropReference()
        {
        }

        /// <summary>
        /// Walks the bitmaps or sub-assets connected to a property with that property's name on the
        /// stack. This routes, for example, a unifiedbitmap_Bitmap under generic_diffuse to the
        /// diffuse map.
        /// </summary>
        private void WriteConnectedProperties(AssetProperty prop)
        {
            if (prop.NumberOfConnectedProperties > 0) // connected to bitmaps
            {
                _assetProp.Push(prop.Name);
                for (var i = 0; i < prop.NumberOfConnectedProperties; i++)
                {
                    GetAssetProperty(prop.GetConnectedProperty(i));
                }
                _assetProp.Pop();
            }
        }

        /// <summary>
        /// Sends each value-bearing property type to its parser. A failure in one property is
        /// logged and skipped so the walk continues, except that IOException is rethrown.
        /// </summary>
        private void TestProperty(AssetProperty prop)
        {
            try
            {
                switch (prop.Type)
                {
                    case AssetPropertyType.APT_Boolean:
                        ParseBoolProperty(prop);
                        break;
                    case AssetPropertyType.APT_String:
                        ParseStringProperty(prop);
                        break;
                    case AssetPropertyType.APT_Integer:
                        ParseIntegerProperty(prop);
                        break;
                    case AssetPropertyType.APT_Double:
                        ParseDoubleProperty(prop);
                        break;
                    case AssetPropertyType.APT_Distance:
                        ParseDistanceProperty(prop);
                        break;
                    case AssetPropertyType.APT_DoubleArray4d:
                        ParseArray4dProperty(prop);
                        break;
                    case AssetPropertyType.APT_DoubleArray2d:
                        ParseArray2dProperty(prop);
                        break;
                }
            }
            catch (Exception e)
            {
                Log.WriteError("TestProperty", e);
                if (e is IOException) throw;
            }
        }

        /// <summary>
        /// A non-empty bitmap path becomes a texture. It is the diffuse map in a diffuse context
        /// and the bump map in any other context.
        /// </summary>
        private void ParseStringProperty(AssetProperty prop)
        {
            if (prop.Name == "unifiedbitmap_Bitmap" && !string.IsNullOrEmpty(((AssetPropertyString)prop).Value))
            {
                if (IsDiffuseProperty())
                {
                    data.diffuse_map_id = Textures.CreateTexture(((AssetPropertyString)prop).Value);
                }
                else
                {
                    data.bump_map_id = Textures.CreateTexture(((AssetPropertyString)prop).Value);
                }
            }
        }

        /// <summary>
        /// Any positive value enables the hardwood tint. The constructor then uses the hardwood
        /// tint colour as the diffuse colour.
        /// </summary>
        private void ParseIntegerProperty(AssetProperty prop)
        {
            if (prop.Name == "hardwood_tint_enabled")
            {
                _hardwoodTintEnabled = ((AssetPropertyInteger)prop).Value > 0;
            }
        }

        /// <summary>
        /// Double values are read only in a diffuse context.
        /// </summary>
        private void ParseDoubleProperty(AssetProperty prop)
        {
            if (!IsDiffuseProperty()) return;

            var value1 = (float)((AssetPropertyDouble)prop).Value;
            switch (prop.Name)
            {
                // The angle is negated, reduced below 360 in magnitude, shifted into 0..360 and
                // then converted to radians. For example, 30 becomes 330, about 5.76 rad, and -400
                // becomes 40, about 0.70 rad.
                case "texture_WAngle":
                    {
                        value1 = -value1;
                        if (Math.Abs(value1) > 360)
                        {
                            value1 %= 360;
                        }

                        if (value1 < 0)
                        {
                            value1 += 360;
                        }

                        data.angle = value1 * (float)Math.PI / 180.0f;
                        break;
                    }
                case "generic_glossiness":
                    {
                        data.glossness = value1;
                        break;
                    }
                case "generic_transparency":
                    {
                        data.transparency = value1;
                        break;
                    }
            }
        }

        /// <summary>
        /// Converts inches and centimetres to feet, then maps names to fields. Scales are the
        /// reciprocal of the real-world tile size, so a 2 ft tile gives scale 0.5.
        /// </summary>
        private void ParseDistanceProperty(AssetProperty prop)
        {
            var isDiffuse = IsDiffuseProperty();
            var value = (float)((AssetPropertyDistance)prop).Value;

            if (((AssetPropertyDistance)prop).DisplayUnitType == DisplayUnitType.DUT_DECIMAL_INCHES)
            {
                value *= 0.08333333f;
            }
            if (((AssetPropertyDistance)prop).DisplayUnitType == DisplayUnitType.DUT_CENTIMETERS)
            {
                value *= 0.0328084f;
            }

            switch (prop.Name)
            {
                case "unifiedbitmap_RealWorldScaleX":
                    data.scale.x = 1.0f / value;
                    break;
                case "unifiedbitmap_RealWorldScaleY":
                    data.scale.y = 1.0f / value;
                    break;
                // For the texture_ variant, the diffuse context writes the live scale, while other
                // contexts only store the bump scale used as a fallback.
                case "texture_RealWorldScaleX":
                    if (isDiffuse)
                    {
                        _isDiffuseScaleUse = true;
                        data.scale.x = 1.0f / value;
                    }
                    else
                    {
                        _bumpScaleX = 1.0f / value;
                    }
                    break;
                case "texture_RealWorldScaleY":
                    if (isDiffuse)
                    {
                        data.scale.y = 1.0f / value;
                    }
                    else
                    {
                        _bumpScaleY = 1.0f / value;
                    }
                    break;
                case "unifiedbitmap_RealWorldOffsetX":
                    data.offset.x = value;
                    break;
                case "unifiedbitmap_RealWorldOffsetY":
                    data.offset.y = value;
                    break;
                // texture_ offsets are stored negated and flagged, so the constructor later
                // multiplies them by the final scale. unifiedbitmap_ offsets are kept as read.
                case "texture_RealWorldOffsetX":
                    data.offset.x = -value;
                    _useWorldOffset = true;
                    break;
                case "texture_RealWorldOffsetY":
                    data.offset.y = -value;
                    _useWorldOffset = true;
                    break;
            }
        }

        /// <summary>
        /// Boolean values are read only in a diffuse context.
        /// </summary>
        private void ParseBoolProperty(AssetProperty prop)
        {
            if (!IsDiffuseProperty()) return;
            switch (prop.Name)
            {
                case "common_Tint_toggle":
                    if (((AssetPropertyBoolean)prop).Value)
                    {
                        _useTint = true;
                        // Takes the tint colour if it was already read. Otherwise the later
                        // common_Tint_color case applies it.
                        _tintColor = _tempTintColor == null ? _tintColor : _tempTintColor;
                    }

                    break;
                case "generic_is_metal":
                    if (((AssetPropertyBoolean)prop).Value)
                    {
                        // The metal flag fixes the specular colour and material type. It can
                        // override the type chosen by SetMaterialType, depending on which runs
                        // first.
                        data.specular_color = new Vector3 { x = 0.9f, y = 0.9f, z = 0.9f };
                        data.material_type = (int)MaterialType.Metal;
                    }

                    break;
            }
        }

        /// <summary>
        /// Records each decal corner's 2D point once. Repeated names are ignored because of the
        /// ContainsKey check, which also keeps Add from throwing.
        /// </summary>
        private void ParseArray2dProperty(AssetProperty prop)
        {
            var offsetscale = new vim.Vector2();
            if (!_decal.ContainsKey(prop.Name))
            {
                switch (prop.Name)
                {
                    case "top_left-1":
                        offsetscale.x = (float)((AssetPropertyDoubleArray2d)prop).Value[0];
                        offsetscale.y = (float)((AssetPropertyDoubleArray2d)prop).Value[1];
                        _decal.Add(prop.Name, offsetscale);
                        break;
                    case "top_right-1":
                        offsetscale.x = (float)((AssetPropertyDoubleArray2d)prop).Value[0];
                        offsetscale.y = (float)((AssetPropertyDoubleArray2d)prop).Value[1];
                        _decal.Add(prop.Name, offsetscale);
                        break;
                    case "bottom_right-1":
                        offsetscale.x = (float)((AssetPropertyDoubleArray2d)prop).Value[0];
                        offsetscale.y = (float)((AssetPropertyDoubleArray2d)prop).Value[1];
                        _decal.Add(prop.Name, offsetscale);
                        break;
                    case "bottom_left-1":
                        offsetscale.x = (float)((AssetPropertyDoubleArray2d)prop).Value[0];
                        offsetscale.y = (float)((AssetPropertyDoubleArray2d)prop).Value[1];
                        _decal.Add(prop.Name, offsetscale);
                        break;
                }
            }
        }

        /// <summary>
        /// Only the first three of the four components are used, as red, green and blue.
        /// </summary>
        private void ParseArray4dProperty(AssetProperty prop)
        {
            switch (prop.Name)
            {
                // Diffuse colour properties are applied in any context, not only in diffuse ones.
                case "generic_diffuse":
                case "wallpaint_color":
                    {
                        data.diffuse_color.x = (float)((AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(0);
                        data.diffuse_color.y = (float)((AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(1);
                        data.diffuse_color.z = (float)((AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(2);
                        break;
                    }
                case "common_Tint_color":
                    {
                        _tempTintColor = new XYZ(((AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(0),
                                ((AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(1),
                                ((AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(2));
                        // Applies the tint colour right away only when the toggle is already on
                        // and no tint has been taken yet.
                        if (_tintColor.X == 1 && _tintColor.Y == 1 && _tintColor.Z == 1 && _useTint)
                        {
                            _tintColor = _tempTintColor;
                        }
                        break;
                    }
                case "hardwood_tint_color":
                    {
                        _hardwoodTintColor = new XYZ(((AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(0),
                                ((AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(1),
                                ((AssetPropertyDoubleArray4d)prop).GetValueAsDoubles().ElementAt(2));
                        break;
                    }
            }
        }

        /// <summary>
        /// An empty stack means a top-level property, which counts as diffuse. Otherwise the
        /// innermost enclosing name must mention diffuse, color, decal (in any case) or
        /// generic_cutout_opacity.
        /// </summary>
        private bool IsDiffuseProperty()
        {
            if (_assetProp.Count == 0) return true;

            return _assetProp.Peek().Contains("diffuse") ||
                _assetProp.Peek().Contains("color") ||
                _assetProp.Peek().ToLower().Contains("decal") ||
                _assetProp.Peek().Contains("generic_cutout_opacity");
        }
    }
}

/*
 * Builds an exportable material from a fragment's appearance array and, optionally, its named
 * property store. The constructor takes colors, roughness and transparency from fixed array slots,
 * or uses gray defaults, and then sets fixed mapping defaults. ProcessProperties then walks the
 * named properties to override the name, colors, transparency and texture scale, and to pick at
 * most one diffuse texture and one bump texture. Texture values are resolved to files under the
 * Program Files folder or used as given, and are cached per raw path in the store's mapping so
 * that materials referring to the same path share one TextureDesc. CalculateId runs only after
 * every field, texture, whitening and room override has been applied.
 */
using Vector3 = vim.Vector3;
using Vector2 = vim.Vector2;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using amazon.lib;
using vim.Vimexp2;
using vimexp;

namespace Evvirel
{
    public class MaterialDesc : SceneMaterial
    {
        /// <summary>
        /// Folder suffixes appended to ProgramFolder; ResolveTexturePath tries them in the listed
        /// order with only the texture's bare file name, and the first existing file wins.
        /// </summary>
        public static readonly IReadOnlyCollection<string> MaterialsFolders = new List<string>
        {
            @"\Common Files\Autodesk Shared\Materials\Textures\1\Mats\",
            @"\Common Files\Autodesk Shared\Materials\Textures\2\Mats\",
            @"\Common Files\Autodesk Shared\Materials\Textures\3\Mats\"
        };
        /// <summary>
        /// Set at most once, because TryAddTexture assigns it only while it is null; when non-null,
        /// StoreMaterials in MeshExport adds it to the scene next to the material.
        /// </summary>
        internal TextureDesc diffuseTexture;
        internal TextureDesc bumpTexture;
        /// <summary>
        /// Used only for resource paths containing "external.dependency": the part after the last
        /// "Mats" is appended to each entry in listed order, so earlier entries take precedence
        /// when several exist.
        /// </summary>
        public static readonly IReadOnlyCollection<string> ExternalDepencyPaths = new List<string>
        {
            // Revit external dependecy paths
            @"\Common Files\Autodesk Shared\Materials\2021\assetlibrary_base.fbm\Mats",
            @"\Common Files\Autodesk Shared\Materials\2020\assetlibrary_base.fbm\Mats",
            @"\Common Files\Autodesk Shared\Materials\2019\assetlibrary_base.fbm\Mats",
            @"\Common Files\Autodesk Shared\Materials\2018\assetlibrary_base.fbm\Mats",
            @"\Common Files\Autodesk Shared\Materials\2017\assetlibrary_base.fbm\Mats",
            @"\Common Files\Autodesk Shared\Materials\2016\assetlibrary_base.fbm\Mats",
            @"\Common Files\Autodesk Shared\Materials\2015\assetlibrary_base.fbm\Mats",
            @"\Common Files\Autodesk Shared\Materials\2014\assetlibrary_base.fbm\Mats",
            @"\Common Files\Autodesk Shared\Materials\2013\assetlibrary_base.fbm\Mats",
            @"\Common Files\Autodesk Shared\Materials\2012\assetlibrary_base.fbm\Mats"
          };
        /// <summary>
        /// An empty value means the folder has not been computed yet; if the environment variable
        /// is missing the cache stays empty and the checks repeat on the next read.
        /// </summary>
        private string _ProgramFolderCache = String.Empty;
        /// <summary>
        /// Set only when a diffuse-color property parses, and read after the property loop to
        /// decide whether the integer fallback color may replace the diffuse color.
        /// </summary>
        private bool hasColor = false;
        /// <summary>
        /// A 4-byte IntPtr with no PROCESSOR_ARCHITEW6432 variable selects ProgramFiles; an 8-byte
        /// IntPtr, or that variable being present, selects ProgramFiles(x86).
        /// </summary>
        private string ProgramFolder
        {
            get
            {
                //if cache is not empty, it means we already did all checks(expensive) and take the cached value from _ProgramFolderCache. 
                if (!String.IsNullOrEmpty(_ProgramFolderCache))
                    return _ProgramFolderCache;

                //Check if the program is 32bit 
                if (IntPtr.Size == 4 && String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))
                    _ProgramFolderCache = Environment.GetEnvironmentVariable("ProgramFiles");
                else if (IntPtr.Size == 8 
                        || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))//Check if the program is running on a x64 architecture
                    _ProgramFolderCache = Environment.GetEnvironmentVariable("ProgramFiles(x86)");

                return _ProgramFolderCache;
            }
        }


        /// <summary>
        /// Each array slot is unboxed as float, so slots 4–9, 13 and 14 must hold boxed floats or
        /// the cast throws; a null matStorage skips all property and texture handling.
        /// </summary>
        public MaterialDesc(Array array_mat, MaterialStorage matStorage, bool isRoom=false)
        {
            // The start tick is passed to UpdateTiming at the end so the whole construction is
            // counted under the materials subject.
            long ticks = ExportStats.TimeStamp;

            if (array_mat != null)
            {
                data.diffuse_color = new Vector3
                {
                    x = (float)array_mat.GetValue(4),
                    y = (float)array_mat.GetValue(5),
                    z = (float)array_mat.GetValue(6),
                };

                data.specular_color = new Vector3
                {
                    x = (float)array_mat.GetValue(7),
                    y = (float)array_mat.GetValue(8),
                    z = (float)array_mat.GetValue(9),
                };

                // Invariant culture keeps '.' as the decimal separator in the generated name
                // whatever the locale; a later "Name" property replaces this text.
                data.name = string.Format("Color diffuse R={0} G={1} B={2}",
                    data.diffuse_color.x.ToString(CultureInfo.InvariantCulture),
                    data.diffuse_color.y.ToString(CultureInfo.InvariantCulture),
                    data.diffuse_color.z.ToString(CultureInfo.InvariantCulture));

                // Slot 13 is inverted into roughness, e.g. 0.8 gives 0.2.
                data.roughness = 1.0f - (float)array_mat.GetValue(13);
                // Exactly 1.0 is mapped to 0, and any other value is kept, e.g. 0.3 stays 0.3.
                data.transparency = (float)array_mat.GetValue(14) == 1.0 ? 0.0f : (float)array_mat.GetValue(14); //set default to 0 if discard property are to be white(0)
            }
            else
            {
                data.name = "unnamed material";
                data.diffuse_color = new Vector3 { x = 0.5f, y = 0.5f, z = 0.5f };
                data.specular_color = new Vector3 { x = 0.1f, y = 0.1f, z = 0.1f };
                data.transparency = 0.0f;
                data.roughness = 1.0f;
            }

            data.author_name = String.Empty;
            data.glossness = 0.1f;

            // add SceneMaterial defaults:
            data.alpha_test = false;
            data.alpha_test_value = 0.35f;
            data.bumpamount = 1.0f;
            data.diffuse_map_id = vimexp.Guid.Empty;
            data.bump_map_id = vimexp.Guid.Empty;
            data.normalmap_type = vimexp.MaterialDesc.NormalMapType.NMT_UNKNOWN;

            //from TextureDesc
            data.angle = 0.0f;
            data.offset = new Vector2
            {
                x = 0.0f,
                y = 0.0f,
            };
            data.scale = new Vector2
            {
                x = 1.0f,
                y = 1.0f,
            };

            // add MaterialDesc defaults:
            data.material_type = 0;
            data.cullMode = vimexp.MaterialDesc.CullMode.MD_CM_NONE;

            if (matStorage != null)
            {
                // Runs before the hierarchy fallback below, because that fallback only fires when
                // neither texture was found here.
                ProcessProperties(matStorage);

                //if textures are not exists in the fragment, then steal it from the model
                if (diffuseTexture == null && bumpTexture == null)
                {
                    // Hierarchy properties go through the same TryAddTexture rules, so the first
                    // matching diffuse or bump texture is kept.
                    foreach (var prop in matStorage.GetTextureFromHierarchy())
                    {
                        TryAddTexture(prop, matStorage);
                    }
                }
            }

            if (diffuseTexture != null)
            {
                // Any diffuse texture makes the diffuse color white unless KeepDiffuseColor finds
                // "paint" in the texture's path.
                if (!KeepDiffuseColor(diffuseTexture.path))
                    data.diffuse_color = new Vector3() { x = 1, y = 1, z = 1 };
            }

            // there is a room. need to add absolute transparency
            if (isRoom)
            {
                // Placed after all array and property handling, so a room is fully transparent
                // regardless of what those set.
                data.transparency = 1.0f;
            }

            // Called last, after all data fields and texture ids are final.
            CalculateId();

            ExportStats.UpdateTiming(ExportStats.Subject.Mats, ticks);
        }

        /// <summary>
        /// Defaults to a normal map, and switches to a height map when the name without its
        /// extension ends in ".norm", e.g. "brick.norm.png" gives "brick.norm". Errors are logged
        /// and leave the type as already set.
        /// </summary>
        private void tryParseNormalMapType(string texturePath)
        {
            try
            {
                //if there is no ending .norm on material - it's by default Direct 
                data.normalmap_type = vimexp.MaterialDesc.NormalMapType.NMT_NORMALMAP;

                //test for .norm ending
                string withoutEnding = Path.GetFileNameWithoutExtension(texturePath);
                if (withoutEnding.EndsWith(".norm"))
                    data.normalmap_type = vimexp.MaterialDesc.NormalMapType.NMT_HEIGHTMAP;
            }
            catch (Exception e)
            {
                Log.WriteError("tryParseNormalMapType: " + texturePath, e);
            }
        }

        /// <summary>
        /// Case-insensitive check on diffuseTexture's path, e.g. "Wallpaint_01.jpg" gives true.
        /// </summary>
        private bool KeepDiffuseColor(string pathToTexture)
        {
            return diffuseTexture.path.ToLower().Contains("paint");
        }

        /// <summary>
        /// These two keys are never taken as a diffuse texture.
        /// </summary>
        private bool IsNotBrushOrBreak(KeyValuePair<string, string> property)
        {
            return property.Key != "lcogl_protein_break_def_map" && property.Key != "lcogl_protein_brush_def_map";
        }

        /// <summary>
        /// Checks run in order. A picture with "bump" in its key or value becomes the bump texture
        /// if there is none yet. Any value containing "standing.seam" replaces the bump texture
        /// even if one exists. Otherwise a non-bump picture becomes the diffuse texture if there is
        /// none yet and the key is not excluded.
        /// </summary>
        private void TryAddTexture(KeyValuePair<string, string> property, MaterialStorage matStorage)
        {
            var isBump = property.Key.ToLower().Contains("bump") || property.Value.ToLower().Contains("bump");
            var isPicture = MaterialStorage.IsPicture(property);

            if (isPicture && isBump && bumpTexture == null)
            {
                // An unresolved path leaves bumpTexture null and bump_map_id empty, so a later
                // property can still fill the bump slot.
                bumpTexture = CreateTextureDesc(property.Value, matStorage, true, out data.bump_map_id);
                return;
            }

            //If it's Standing seam, additional parsing for normal map type required.
            if (property.Value.ToLower().Contains("standing.seam"))
            {
                bumpTexture = CreateTextureDesc(property.Value, matStorage, true, out data.bump_map_id);

                //Parse for .norm file
                if (bumpTexture != null)
                    tryParseNormalMapType(bumpTexture.path);
            }
            else if (isPicture && !isBump && diffuseTexture == null && IsNotBrushOrBreak(property))
            {
                diffuseTexture = CreateTextureDesc(property.Value, matStorage, false, out data.diffuse_map_id);
            }
        }


        /// <summary>
        /// Reads the 8 characters after each "R:", "G:" and "B:" tag. Each later tag is searched
        /// from 12 characters past the previous tag, so with "R:" at 0, "G:" must start at index 12
        /// or later. A missing tag gives false, and a too-short substring throws and is caught as
        /// false.
        /// </summary>
        bool TryParseColor(string value, out Vector3 color)
        {
            color = default(Vector3);
            try
            {
                float r = 0, g = 0, b = 0;
                value = value.Replace(',', '.');
                int pos = value.IndexOf("R:");
                if (pos < 0)
                    return false;
                // A failed parse is ignored and leaves the component at 0.
                float.TryParse(value.Substring(pos + 2, 8), NumberStyles.Currency, CultureInfo.InvariantCulture, out r);
                pos = value.IndexOf("G:", pos + 12);
                if (pos < 0)
                    return false;
                float.TryParse(value.Substring(pos + 2, 8), NumberStyles.Currency, CultureInfo.InvariantCulture,  out g);
                pos = value.IndexOf("B:", pos + 12);
                if (pos < 0)
                    return false;
                float.TryParse(value.Substring(pos + 2, 8), NumberStyles.Currency, CultureInfo.InvariantCulture, out b);
                // When all three components are 0, color keeps its default(Vector3) but the method
                // still returns true, so the caller still uses it.
                if (r != 0 || g != 0 || b != 0)
                {
                    color = new Vector3 { x = r, y = g, z = b };
                }

                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Parses a decimal integer and splits it into channels divided by 256, e.g. 16711680 gives
        /// R 255, so x is about 0.996 and y and z are 0. Non-numeric input gives false.
        /// </summary>
        bool ParseColorFromInt32(string propValue, out Vector3 color)
        {
            try
            {
                var colorToInt = Color.FromArgb(int.Parse(propValue));
                color = new Vector3() { x = colorToInt.R / 256f, y = colorToInt.G / 256f, z = colorToInt.B / 256f };
                return true;
            }
            catch (Exception)
            {
                color = default(Vector3);
                return false;
            }
        }

        /// <summary>
        /// Makes one pass over the properties, where a later property with the same role overwrites
        /// an earlier one, then applies scale and the fallback color after the loop. Any exception
        /// is swallowed and keeps what was set up to that point.
        /// </summary>
        void ProcessProperties(MaterialStorage matStorage)
        {
            try
            {
                // ao_samples is used only to check that it is non-zero before scaling.
                float scaleX = 1, scaleY = 1, ao_samples = 1;
                bool oaMaterialColorCorrect = false;
                Vector3 oaMaterialColor = new Vector3();

                foreach (var matProp in matStorage.GetProperties())
                {
                    switch (matProp.Key)
                    {
                        case "Name":
                            data.name = matProp.Value;
                            break;
                        case "generic_diffuse":
                        case "lcogl_protein_generic_diffuse":
                        case "Color":
                        case "lcogl_protein_concrete_color":
                        case "lcogl_protein_masonrycmu_color":
                        case "lcogl_protein_metal_color":
                        case "lcogl_protein_wallpaint_color":
                        case "lcogl_protein_ceramic_color":
                        case "lcogl_protein_plasticvinyl_color":
                            // Every key listed here sets the diffuse color and marks hasColor.
                            if (TryParseColor(matProp.Value, out Vector3 color))
                            {
                                data.diffuse_color = color;
                                hasColor = true;
                            }
                            
                            break;
                        case "lcogl_protein_common_Tint_color":
                            if (TryParseColor(matProp.Value, out Vector3 tintColor))
                            {
                                data.tint_color = tintColor;
                            }
                            
                            break;
                        case "Type":
                            if (matProp.Value == "Glazing" ||
                                matProp.Value == "Glass")
                            {
                                // Glazing and glass get 0.7, but a transparency property later in
                                // the sequence overwrites it.
                                data.transparency = 0.7f;
                            }
                            break;
                        // A non-zero integer color under this key is only stored here, and is
                        // applied after the loop if no diffuse color was found.
                        case "lcldrevit_parameter_-1002110":
                            if (matProp.Value != "0")
                            {
                                if (ParseColorFromInt32(matProp.Value, out Vector3 oaColor))
                                {
                                    oaMaterialColor = oaColor;
                                    oaMaterialColorCorrect = true;
                                }
                            }
                            break;
                        case "Transparency":
                        case "LcOaMaterialTransparency":
                            float transparency;
                            float.TryParse(matProp.Value.Replace(',', '.'), NumberStyles.Currency, CultureInfo.InvariantCulture, out transparency);
                            // Values above 1 are read as 0–255, e.g. 128 gives about 0.502; a
                            // failed parse gives 0.
                            data.transparency = transparency > 1 ? transparency / 255 : transparency;
                            break;
                        default:
                            // Matches by substring, so any key containing these names counts; all
                            // other keys go to TryAddTexture, which ignores values that are not
                            // pictures or standing-seam paths.
                            if (matProp.Key.Contains("ao_samples"))
                            {
                                float.TryParse(matProp.Value.Replace(',', '.'), NumberStyles.Currency, CultureInfo.InvariantCulture, out ao_samples);
                            }
                            else if(matProp.Key.Contains("RealWorldScaleX"))
                            {
                                float.TryParse(matProp.Value.Replace(',', '.'), NumberStyles.Currency, CultureInfo.InvariantCulture, out scaleX);
                            }
                            else if (matProp.Key.Contains("RealWorldScaleY"))
                            {
                                float.TryParse(matProp.Value.Replace(',', '.'), NumberStyles.Currency, CultureInfo.InvariantCulture, out scaleY);
                            }
                            else
                            {
                                TryAddTexture(matProp, matStorage);
                            }
                            break;
                    }
                    
                }

                // A zero in any of the three values skips scaling entirely.
                if (scaleX != 0 && scaleY != 0 && ao_samples != 0)
                {
                    // Both scales above 10 are divided by 12 first, e.g. 24 becomes 2, so
                    // data.scale.x goes from 1 to 0.5, the same as a direct scale of 2.
                    if (scaleX > 10 && scaleY > 10)
                    {
                        scaleX /= 12;// test if real scale is already metric
                        scaleY /= 12;
                    }
                    data.scale.x /= scaleX;
                    data.scale.y /= scaleY;
                }
                
                // If no diffuse color for material, but there is RGB supplirmental color for it - use secondly color
                if (!hasColor && oaMaterialColorCorrect)
                {
                    // Used only when no diffuse-color property parsed.
                    data.diffuse_color = oaMaterialColor;
                }
            }
            catch (Exception)
            { 
            }
        }

        /// <summary>
        /// Returns the cached TextureDesc for a raw path already seen in this store. Otherwise it
        /// resolves the path, and an unresolved path returns null with an empty id and is not
        /// cached, so it is resolved again next time.
        /// </summary>
        TextureDesc CreateTextureDesc(string path, MaterialStorage matStorage, bool isBump, out vimexp.Guid textureId)
        {
            TextureDesc textureDesc;
            if (matStorage.TexturePathToIdMapping.TryGetValue(path, out textureDesc))
            {
                textureId = textureDesc.Id;
                return textureDesc;
            }

            var resolvedPath = ResolveTexturePath(path, isBump);
            if (string.IsNullOrEmpty(resolvedPath))
            {
                textureId = vimexp.Guid.Empty;
                return null;
            }
            
            textureDesc = new TextureDesc(resolvedPath);
            textureId = textureDesc.Id;

            // Keyed by the raw path, not the resolved one, and added only after a lookup miss, so
            // the key is never duplicated.
            matStorage.TexturePathToIdMapping.Add(path, textureDesc);
            return textureDesc;
        }

        /// <summary>
        /// Tries external-dependency folders, then the materials folders by file name, then the
        /// path itself; an empty string means no existing file was found.
        /// </summary>
        private string ResolveTexturePath(string resourcePath, bool IsBump)
        {
            if (string.IsNullOrEmpty(resourcePath))
                return string.Empty;

            try
            {
                if (resourcePath.Contains("external.dependency"))
                {
                    // Keeps the tail after the last "Mats", e.g. "...\Mats\wood\oak.png" gives
                    // "\wood\oak.png".
                    resourcePath = resourcePath.Substring(resourcePath.LastIndexOf("Mats") + 4);
                    foreach (var item in ExternalDepencyPaths)
                    {
                        var testPath = ProgramFolder + item + resourcePath;
                        if (File.Exists(testPath))
                        {
                            return testPath;
                        }
                    }
                    // External-dependency paths never fall back to the path as given.
                    return string.Empty;
                }

                var justFilename = Path.GetFileName(resourcePath);
                foreach (var folder in MaterialsFolders)
                {
                    var testPath = ProgramFolder + folder + justFilename;
                    if (File.Exists(testPath))
                    {
                        return testPath;
                    }
                }

                // Checked last, so an installed material file with the same name takes precedence
                // over the given path.
                if (File.Exists(resourcePath))
                    return resourcePath;
            }
            catch (Exception e)
            {
                // File or string errors are logged and give an empty result.
                Log.WriteError("ResolveTexturePath", e);
            }

            return String.Empty;
        }

        /// <summary>
        /// Returns true if materials are equal.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool CheckEquality(MaterialDesc other)
        {
            // The checks run in order, and the first difference is logged and returns false.
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;

            
            // Textures are compared by path with null-propagation, so two missing textures count
            // as equal.
            if (diffuseTexture?.path != other.diffuseTexture?.path)
            {
                Log.Warning("Fragments have different textures: " + diffuseTexture?.path + " != " + other.diffuseTexture?.path);
                return false;
            }

            if (bumpTexture?.path != other.bumpTexture?.path)
            {
                Log.Warning("Fragments have different bump textures: " + bumpTexture?.path + " != " + other.bumpTexture?.path);
                return false;
            }

            // Colors are compared with AlmostEqual; roughness, name, transparency and scale use
            // exact equality.
            if (!data.diffuse_color.AlmostEqual(other.data.diffuse_color))
            {
                Log.Warning(string.Format("Fragments have different diffuse color: {0} != {1}", data.diffuse_color, other.data.diffuse_color));
                return false;
            }

            if (!data.specular_color.AlmostEqual(other.data.specular_color))
            {
                Log.Warning(string.Format("Fragments have different specular color: {0} != {1}", data.specular_color, other.data.specular_color));
                return false;
            }

            if (data.roughness != other.data.roughness)
            {
                Log.Warning(string.Format("Fragments have different roughness: {0} != {1}", data.roughness, other.data.roughness));
                return false;
            }

            if (data.name != other.data.name)
            {
                Log.Warning("Fragments have different names: " + data.name + " != " + other.data.name);
                return false;
            }

            if (data.transparency != other.data.transparency)
            {
                Log.Warning(string.Format("Fragments have different transparency: {0} != {1}", data.transparency, other.data.transparency));
                return false;
            }

            if (data.scale.x != other.data.scale.x)
            {
                Log.Warning(string.Format("Fragments have different X scale: {0} != {1}", data.scale.x, other.data.scale.x));
                return false;
            }

            if (data.scale.y != other.data.scale.y)
            {
                Log.Warning(string.Format("Fragments have different Y scale: {0} != {1}", data.scale.y, other.data.scale.y));
                return false;
            }

            return true;
        }
    }
}

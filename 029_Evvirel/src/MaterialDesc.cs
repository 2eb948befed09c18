/*
 * Converts AutoCAD entity colors, materials and AEC bodies into scene material data with a
 * content-derived Id. The constructors resolve a diffuse color from ACI, layer, true-color or
 * by-block sources, scaling each 0–255 channel to 0–1. They then let an AutoCAD material override
 * the result through UpdateByExtendedMaterial and finish with SetId. Material and layer lookups go
 * through the shared Export.m_transaction, so that transaction must be open while these run.
 * TryAecMaterial chooses a material by testing which AEC body contains the most sample points.
 */
using Autodesk.AutoCAD.GraphicsInterface;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Aec.Modeler;
using vim;
using vim.Vimexp2;
using vimexp;
using Body = Autodesk.Aec.Modeler.Body;

namespace Evvirel
{
    public class MaterialDesc : SceneMaterial
    {
        /// <summary>
        /// Texture mapper taken from the diffuse map, or else the bump map. Its axis lengths feed
        /// the texture scale.
        /// </summary>
        public Mapper m_mapper;
        public MaterialDesc():base()
        {
            CalculateId();
        }

        /// <summary>
        /// Channels are scaled to 0–1. For example, red 255 gives x = 1.0 and 128 gives about
        /// 0.502.
        /// </summary>
        public MaterialDesc(short index)
        {
            Autodesk.AutoCAD.Colors.Color color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, index);
            data.diffuse_color = new Vector3()
            {
                x = (float)color.ColorValue.R / (float)255.0,
                y = (float)color.ColorValue.G / (float)255.0,
                z = (float)color.ColorValue.B / (float)255.0
            };
            this.SetId();
        }

        /// <summary>
        /// Assumes the vector's components are 0–255 channel values, not already normalized ones.
        /// </summary>
        public MaterialDesc(Autodesk.AutoCAD.Geometry.Vector3d color)
        {
            data.diffuse_color = new Vector3()
            {
                x = (float)color.X / (float)255.0,
                y = (float)color.Y / (float)255.0,
                z = (float)color.Z / (float)255.0
            };
            this.SetId();
        }

        /// <summary>
        /// Resolves ACI, by-layer and explicit colors. Returns null when a by-layer color has an
        /// invalid layer id, and for any other method, such as by-block. The layer read needs
        /// Export.m_transaction open.
        /// </summary>
        public static Autodesk.AutoCAD.Colors.Color GetTheRigthColor(Autodesk.AutoCAD.Colors.EntityColor col, ObjectId layerId)
        {
            if (col.IsByAci)
            {
                return Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, col.ColorIndex);
            }
            else if (col.IsByLayer)
            {
                if(!layerId.IsValid)
                {
                    return null;
                }
                LayerTableRecord layer = (LayerTableRecord)Export.m_transaction.GetObject(layerId, OpenMode.ForRead);
                return layer.Color;
            }
            else if (col.IsByColor)
            {
                return Autodesk.AutoCAD.Colors.Color.FromEntityColor(col);
            }
            return null;
        }

        /// <summary>
        /// Steps run in this order, and later ones override earlier ones: entity or block color,
        /// then the AutoCAD material, then an explicit true color, then entity alpha transparency.
        /// With both ent and br_color null, diffuse_color keeps its default.
        /// </summary>
        public MaterialDesc(Entity ent, Autodesk.AutoCAD.Colors.Color br_color, ObjectId autocad_matId, Autodesk.AutoCAD.Colors.EntityColor true_color)
        {
            if (ent == null && br_color != null)
            {
                data.diffuse_color = new Vector3()
                {
                    x = (float)br_color.ColorValue.R / (float)255.0,
                    y = (float)br_color.ColorValue.G / (float)255.0,
                    z = (float)br_color.ColorValue.B / (float)255.0
                };
            }
            else if (ent != null)
            {
                if (ent.Color.IsByAci)
                {
                    Autodesk.AutoCAD.Colors.Color color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, ent.Color.ColorIndex);
                    data.diffuse_color = new Vector3()
                    {
                        x = (float)color.ColorValue.R / (float)255.0,
                        y = (float)color.ColorValue.G / (float)255.0,
                        z = (float)color.ColorValue.B / (float)255.0
                    };
                }
                else if (ent.Color.IsByLayer)
                {
                    var layer_color = Utils.GetColorByLayer(ent, br_color);
                    data.diffuse_color = new Vector3()
                    {
                        x = (float)layer_color.ColorValue.R / (float)255.0,
                        y = (float)layer_color.ColorValue.G / (float)255.0,
                        z = (float)layer_color.ColorValue.B / (float)255.0
                    };
                }
                else if (ent.Color.IsByColor)
                {
                    data.diffuse_color = new Vector3()
                    {
                        x = (float)ent.Color.ColorValue.R / (float)255.0,
                        y = (float)ent.Color.ColorValue.G / (float)255.0,
                        z = (float)ent.Color.ColorValue.B / (float)255.0
                    };
                    
                }
                // This check sits outside the else-if chain, so a by-block color replaces anything
                // set above. Index 0 with a block reference color takes the reference's color.
                if (ent.Color.IsByBlock)
                {
                    var xrefBlockColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByBlock, ent.Color.ColorIndex);
                    if (ent.Color.ColorIndex == 0 && br_color != null)
                    {
                        xrefBlockColor = br_color;
                    }
                    data.diffuse_color = new Vector3()
                    {
                        x = (float)xrefBlockColor.ColorValue.R / (float)255.0,
                        y = (float)xrefBlockColor.ColorValue.G / (float)255.0,
                        z = (float)xrefBlockColor.ColorValue.B / (float)255.0
                    };
                }
            }
            this.UpdateByExtendedMaterial(autocad_matId);
            // An explicit true color is applied after the material, so it wins even over a
            // material's override color.
            if (true_color.IsByColor)
            {
                data.diffuse_color = new Vector3()
                {
                    x = true_color.Red / (float)255.0,
                    y = true_color.Green / (float)255.0,
                    z = true_color.Blue / (float)255.0
                };
            }
            if(ent != null && ent.Transparency.IsByAlpha)
            {
                // Alpha 255 gives transparency 0 and alpha 0 gives 1. For example, alpha 128 gives
                // 1 − 0.502 ≈ 0.498.
                data.transparency = 1 - ent.Transparency.Alpha / 255f;
            }
            // Runs last so the Id reflects the final color and transparency.
            this.SetId();
        }

        /// <summary>
        /// Same resolution as the overload above, but without the true-color and alpha-transparency
        /// steps.
        /// </summary>
        public MaterialDesc(Entity ent, Autodesk.AutoCAD.Colors.Color br_color, ObjectId autocad_matId)
        {
            if (ent == null && br_color != null)
            {
                data.diffuse_color = new Vector3()
                {
                    x = (float)br_color.ColorValue.R / (float)255.0,
                    y = (float)br_color.ColorValue.G / (float)255.0,
                    z = (float)br_color.ColorValue.B / (float)255.0
                };
            }
            else if (ent != null)
            {
                if (ent.Color.IsByAci)
                {
                    Autodesk.AutoCAD.Colors.Color color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci,ent.Color.ColorIndex);
                    data.diffuse_color = new Vector3()
                    {
                        x = (float)color.ColorValue.R / (float)255.0,
                        y = (float)color.ColorValue.G / (float)255.0,
                        z = (float)color.ColorValue.B / (float)255.0
                    };
                }
                else if(ent.Color.IsByLayer)
                {
                    var layer_color = Utils.GetColorByLayer(ent, br_color);
                    data.diffuse_color = new Vector3()
                    {
                        x = (float)layer_color.ColorValue.R / (float)255.0,
                        y = (float)layer_color.ColorValue.G / (float)255.0,
                        z = (float)layer_color.ColorValue.B / (float)255.0
                    };
                }
                else if (ent.Color.IsByColor)
                {
                    data.diffuse_color = new Vector3()
                    {
                        x = (float)ent.Color.ColorValue.R / (float)255.0,
                        y = (float)ent.Color.ColorValue.G / (float)255.0,
                        z = (float)ent.Color.ColorValue.B / (float)255.0
                    };
                }

                if (ent.Color.IsByBlock)
                {
                    var xrefBlockColor = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByBlock,ent.Color.ColorIndex);
                    if (ent.Color.ColorIndex == 0 && br_color != null)
                    {
                        xrefBlockColor = br_color;
                    }
                    data.diffuse_color = new Vector3()
                    {
                        x = (float)xrefBlockColor.ColorValue.R / (float)255.0,
                        y = (float)xrefBlockColor.ColorValue.G / (float)255.0,
                        z = (float)xrefBlockColor.ColorValue.B / (float)255.0
                    };
                }
            }
            this.UpdateByExtendedMaterial(autocad_matId);
            this.SetId();
        }

        /// <summary>
        /// With a null id it returns and leaves the data unchanged. Otherwise it takes the name,
        /// transparency, reflectivity, optional override color, mapper and texture ids from the
        /// material.
        /// </summary>
        public void UpdateByExtendedMaterial(ObjectId matId)
        {
            if (matId == ObjectId.Null)
            {
                return;
            }
            var material = (Material)Export.m_transaction.GetObject(matId, OpenMode.ForRead);
            data.name = material.Name;
            // For example, opacity 0.75 gives transparency 0.25. Any value above zero marks the
            // material as GLASS.
            data.transparency = 1f - (float)material.Opacity.Percentage;
            if (data.transparency > 0f)
            {
                data.material_type = (int)MaterialType.GLASS;
            }

            data.glossness = (float)material.Reflectivity;
            if (material.Diffuse.Color.Method == Method.Override)
                data.diffuse_color = new Vector3() { x = material.Diffuse.Color.Color.Red / 255f, y = material.Diffuse.Color.Color.Green / 255f, z = material.Diffuse.Color.Color.Blue / 255f };

            if (material.Diffuse.Map != null && material.Diffuse.Map.Mapper != null)
                this.m_mapper = material.Diffuse.Map.Mapper;
            else if (material.Bump.Mapper != null)
                this.m_mapper = material.Bump.Mapper;
            data.diffuse_map_id = Textures.GetDiffTexture(material);
            data.bump_map_id = Textures.GetBumpTexture(material);
            // With a diffuse texture present, the diffuse color becomes white (1, 1, 1).
            if (data.diffuse_map_id != System.Guid.Empty)
                data.diffuse_color = new Vector3() { x = 1f, y = 1f, z = 1f };
            if (data.bump_map_id != System.Guid.Empty)
                data.bumpamount = 0.8f;
            // Scale comes from the lengths of the mapper transform's X and Y axes, so a unit
            // transform gives (1, 1).
            if (this.m_mapper != null)
                data.scale = new Vector2()
                {
                    x = (float)this.m_mapper.Transform.CoordinateSystem3d.Xaxis.Length,
                    y = (float)this.m_mapper.Transform.CoordinateSystem3d.Yaxis.Length
                };
        }

        /// <summary>
        /// Builds the key by concatenating name, color, texture ids, roughness, transparency and
        /// offset, then hashing it into a Guid. Equal values give equal Ids. Glossiness, bump
        /// amount, material type and scale are not part of the key.
        /// </summary>
        public void SetId()
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (!string.IsNullOrEmpty(data.name))
                stringBuilder.Append(data.name);
            stringBuilder.Append(data.diffuse_color.x);
            stringBuilder.Append(data.diffuse_color.y);
            stringBuilder.Append(data.diffuse_color.z);
            stringBuilder.Append(data.diffuse_map_id);
            stringBuilder.Append(data.bump_map_id);
            stringBuilder.Append(data.roughness);
            stringBuilder.Append(data.transparency);
            stringBuilder.Append(data.offset.x);
            stringBuilder.Append(data.offset.y);
            this.Id = vimexp.Utils.LongToGUID(Hash.Long(stringBuilder.ToString(), 0UL), 0UL);
        }

        /// <summary>
        /// Only bodies with a material id are candidates. Starting at −1 makes the first candidate
        /// win even if no points are inside it, and &gt;= lets a later body win ties. If no
        /// candidate exists, the material step is a no-op but SetId still runs.
        /// </summary>
        public void TryAecMaterial(
        Dictionary<Body, ObjectId> bodies,
        Point3dCollection points)
        {
            if (bodies == null || bodies.Count == 0)
                return;
            int bestInsideCount = -1;
            ObjectId matId = ObjectId.Null;
            foreach (KeyValuePair<Body, ObjectId> body in bodies)
            {
                if (!(body.Value == ObjectId.Null))
                {
                    int insideCount = this.PointBelongsToBody(points, body.Key);
                    if (insideCount >= bestInsideCount)
                    {
                        bestInsideCount = insideCount;
                        matId = body.Value;
                    }
                }
            }
            this.UpdateByExtendedMaterial(matId);
            this.SetId();
        }

        /// <summary>
        /// Counts only points reported as PointInBody.
        /// </summary>
        private int PointBelongsToBody(Point3dCollection points, Body body)
        {
            int insideCount = 0;
            foreach (Point3d point in points)
            {
                if (body.Contains(point) == PointInBodyLocation.PointInBody)
                    ++insideCount;
            }
            return insideCount;
        }
    }
}

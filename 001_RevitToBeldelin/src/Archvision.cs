/*
 * Turns an RPC content node into an exported mesh element. CreateRpc loads the RPC file through
 * ArchRPC, builds a MeshComponent with materials, UVs and surfaces, scales it with CalculateScale
 * and hands it to Export.FinishElement. Results are cached per file in scene.RpcInfos, so later
 * nodes for the same file skip loading and reuse the stored ids and scale. When the file yields
 * exactly 16 textures, CreateSingleImageFrom16 packs them into one 4x4 atlas image, which becomes
 * the single diffuse material. A failure at any step is logged and reported as false.
 */
using amazon.lib;
using ArchVisionRPC;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using vim;
using vimexp;
using SurfaceDef = vimexp.SurfaceDef;
using Color = System.Drawing.Color;

namespace RevitToBeldelin
{
    class Archvision
    {
        /// <summary>
        /// Returns true once the node is written to the scene, either from the cache or from a
        /// newly built mesh. Returns false when init fails, the file gives no points, the atlas
        /// cannot be made, or an exception is caught.
        /// </summary>
        public static bool CreateRpc(Scene scene, ElementInfo elemInfo, RPCNode node, string fileName)
        {
            try
            {
                int resCode;
                // ArchRPC must report 1 from init on every call; any other code aborts before the
                // cache is consulted.
                if ((resCode = ArchRPC.ArchRPC_Init(null)) != 1)
                {
                    amazon.lib.Log.Write($"ArchRPC_Init returns {resCode}");
                    return false;
                }

                // Every "RPC-" substring is removed, so "RPC-Oak" and "Oak" share one cache entry
                // and open the same file.
                string _fileName = fileName.Replace("RPC-", "");
                RpcInfo cur_rpc;
                if (scene.RpcInfos.ContainsKey(_fileName))
                {
                    scene.RpcInfos.TryGetValue(_fileName, out cur_rpc);

                    // A repeat node reuses the scale computed for the first node of this file, not
                    // its own asset height, applied to this node's own transform.
                    Transform trf = new Autodesk.Revit.DB.Transform(((ContentNode)node).GetTransform())
                        .ScaleBasis(cur_rpc.Scale);

                    scene.StartNode(node.NodeName, elemInfo.MeshData.CategoriesName, null, null, out elemInfo.entityId);
                    // Passing the cached RpcInfo instead of null is what separates a repeat
                    // instance from the first export further down.
                    Export.FinishElement(new ElementId(0), null, elemInfo, trf, cur_rpc);

                    return true;
                }

                List<double> UVs = new List<double>();
                List<double> points = new List<double>();
                List<int> materialIndexes = new List<int>();
                List<string> textures = new List<string>();
                // ArchRPC_Open fills flat xyz triples, UVs, pairs of (first face, face count) and
                // texture paths; its return value helps choose the material layout below.
                int rpcMaterialId = ArchRPC.ArchRPC_Open(_fileName, ref UVs, ref points, ref materialIndexes, ref textures);

                if (points != null && points.Count > 0)
                {
                    MeshComponent mesh = new MeshComponent();

                    MaterialDesc rpcMaterial = null;
                    // No textures gives one default material. One texture, or 16 combined into an
                    // atlas, gives one back-culled diffuse material. Return code 5 with textures
                    // makes every texture its own decal material with no culling. Any other
                    // texture count adds no material.
                    if (textures.Count == 0)
                    {
                        rpcMaterial = new MaterialDesc(0);
                        elemInfo.MeshData.AddMaterial(rpcMaterial.Id);
                    }
                    else if (textures.Count == 1 && rpcMaterialId != 5)
                    {
                        rpcMaterial = new MaterialDesc(textures[0], (int)MaterialType.Diffuse, vimexp.MaterialDesc.CullMode.MD_CM_BACK);
                        elemInfo.MeshData.AddMaterial(rpcMaterial.Id);
                    }
                    else if (textures.Count == 16 && rpcMaterialId != 5)
                    {
                        string final = CreateSingleImageFrom16(textures);
                        if (final == null)
                            return false;

                        rpcMaterial = new MaterialDesc(final, (int)MaterialType.Diffuse, vimexp.MaterialDesc.CullMode.MD_CM_BACK);
                        elemInfo.MeshData.AddMaterial(rpcMaterial.Id);
                    }
                    else if (rpcMaterialId == 5)
                    {
                        foreach (string texture in textures)
                        {
                            rpcMaterial = new MaterialDesc(texture, (int)MaterialType.DECAL, vimexp.MaterialDesc.CullMode.MD_CM_NONE);
                            elemInfo.MeshData.AddMaterial(rpcMaterial.Id);
                        }
                    }

                    // Every point gets its own sequential index, so each run of three indexes is
                    // one triangle with no shared vertices; 18 values give 6 points, indexes 0..5
                    // and two faces.
                    for (int i = 0; i < points.Count / 3; i++)
                    {
                        mesh.AddPoint(points[i * 3], points[i * 3 + 1], points[i * 3 + 2], true);
                        mesh.Indexes.Add((uint)mesh.Indexes.Count);
                    }
                    if (UVs != null && UVs.Count > 0)
                    {
                        foreach (double uv in UVs)
                        {
                            mesh.UV0.Add(uv);
                        }
                    }

                    if (mesh.NumPoints > 0)
                    {
                        // use default surface - all mesh faces
                        if (materialIndexes.Count == 0)
                        {
                            // Without material ranges, one surface covers every face: 6 indexes
                            // give first_face 0 and face_count 2.
                            SurfaceDef surface = new SurfaceDef();
                            surface.first_face = 0;
                            surface.face_count = mesh.Indexes.Count / 3;
                            mesh.data.surfaces.Add(surface);
                        }
                        else
                        {
                            // Each pair in materialIndexes becomes one surface; [0,4,4,2] gives
                            // faces 0–3 and 4–5. Integer division ignores an odd trailing value.
                            for (int i = 0; i < materialIndexes.Count / 2; i++)
                            {
                                SurfaceDef surface = new SurfaceDef();
                                surface.first_face = materialIndexes[i * 2];
                                surface.face_count = materialIndexes[i * 2 + 1]; 
                                mesh.data.surfaces.Add(surface);
                            }
                        }


                        // The scale is fixed from this first mesh and stored in the cache for
                        // every later node of the same file.
                        float scale = (float)CalculateScale(mesh, node);

                        Transform trf = new Autodesk.Revit.DB.Transform(((ContentNode)node).GetTransform())
                        .ScaleBasis(scale);

                        elemInfo.MeshData.mesh = mesh;
                        scene.StartNode(node.NodeName, elemInfo.MeshData.CategoriesName, null, null, out elemInfo.entityId);
                        // A null RpcInfo marks a first export; the returned mesh id, skin id and
                        // mesh count are stored in the cache entry added next.
                        MeshInfo rpc_info = Export.FinishElement(new ElementId(0), null, elemInfo, trf, null);

                        // The key was checked absent at the start of this call, so Add does not
                        // meet a duplicate here.
                        scene.RpcInfos.Add(_fileName,
                            new RpcInfo()
                            {
                                MeshId = rpc_info.MeshId,
                                SkinId = rpc_info.SkinId,
                                MeshCount = rpc_info.MeshCount,
                                Scale = scale,
                            });

                        return true;
                    }
                }
                else
                {
                    // An empty point list logs ArchRPC_Open's return code through WriteOnce and
                    // falls through to false.
                    Log.WriteOnce($"ArchRPC_Open returns [{rpcMaterialId}] for '{_fileName}'");
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("CreateRpc", ex);
            }

            return false;
        }

        /// <summary>
        /// Returns the factor that makes the mesh's z extent match the asset's Height property;
        /// mesh height 2 and Height 6 give 3. Returns 1 for a flat mesh (under 0.0001), for a
        /// category containing "Clutter", and for results within 0.001 of 1.
        /// </summary>
        private static double CalculateScale(MeshComponent mc, RPCNode node)
        {
            double height = Math.Abs(mc.bbox.maxPt.z - mc.bbox.minPt.z);
            if (height < 0.0001)
            {
                Log.WriteOnce("RPC.CalculateScale : mesh box height is 0");
                return 1;
            }

            // Every asset property is scanned. Inside the switch, continue moves to the next
            // property and break only leaves the switch, so a later "category" or "Height"
            // overrides an earlier one.
            Autodesk.Revit.DB.Visual.AssetProperties ap = ((Autodesk.Revit.DB.ContentNode)node).GetAsset();
            // Without a Height property the target stays 1, giving a scale of 1/height, which is
            // 0.5 for a mesh 2 high.
            double readedHeight = 1;
            string category = string.Empty;
            for (int i = 0; i < ap.Size; i++)
            {
                Autodesk.Revit.DB.Visual.AssetProperty aProp = CommonUtils.GetByIndex(ap, i);
                switch (aProp.Type)
                {
					case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_String:
						if (aProp.Name != "category")
							continue;

						category = ((Autodesk.Revit.DB.Visual.AssetPropertyString)aProp).Value;
                        break;

					case Autodesk.Revit.DB.Visual.AssetPropertyType.APT_Distance:
						if (aProp.Name == "Height")
						{
							readedHeight = ((Autodesk.Revit.DB.Visual.AssetPropertyDistance)aProp).Value;
							// Inch readings are converted to feet, so 72 inches become about 6.
							if (((Autodesk.Revit.DB.Visual.AssetPropertyDistance)aProp)
								.DisplayUnitType == Autodesk.Revit.DB.DisplayUnitType.DUT_DECIMAL_INCHES)
								readedHeight *= 0.0833333283662796;

							break;
						}

						continue;

					default:
						continue;
                }
            }



            double scale = (height == 0 || category.Contains("Clutter")) ? 1 : (readedHeight / height);
            // Snaps near-unity factors such as 1.0004 to exactly 1.
            if (Math.Abs(scale - 1) < 0.001)
                scale = 1;

            return scale;
        }

        /// <summary>
        /// Resizes each input to 256x256 ARGB on a transparent background, tiles the results row by
        /// row into a 1024x1024 atlas, and saves it beside the first input. Returns the saved path,
        /// or null if any image fails to load or the count is not 16.
        /// </summary>
        private static string CreateSingleImageFrom16(List<string> paths)
        {
            string finalTexturePath = null;
            List<Bitmap> foundedTextures = new List<Bitmap>();

            try
            {
                foreach (string imagePath in paths)
                {
                    Bitmap oldImage = new Bitmap(imagePath);

                    var newImage = new Bitmap(256, 256, PixelFormat.Format32bppArgb);

                    using (Graphics gr = Graphics.FromImage(newImage))
                    {
                        gr.Clear(Color.Transparent);
                        Rectangle dstSize = new Rectangle(0, 0, 256, 256);
                        Rectangle oldSize = new Rectangle(0, 0, oldImage.Width, oldImage.Height);
                        gr.DrawImage(oldImage, dstSize, oldSize, GraphicsUnit.Pixel);


                        foundedTextures.Add(newImage);
                    }
                }

                // Only an exact count of 16 tiles produces an atlas; otherwise null is returned
                // and nothing is saved.
                if (foundedTextures.Count == 16)
                {
                    int w = foundedTextures[0].Width * 4;
                    int h = foundedTextures[0].Height * 4;

                    var finalTexture = new Bitmap(w, h, PixelFormat.Format32bppArgb);

                    using (Graphics grBig = Graphics.FromImage(finalTexture))
                    {
                        grBig.Clear(Color.Transparent);

                        for (int i = 0; i < 16; i++)
                        {
                            Bitmap current = foundedTextures[i];
                            // Tile i goes to column i % 4 and row i / 4, so tile 6 lands at pixel
                            // (512, 256).
                            int x = i % 4;
                            int y = i / 4;

                            grBig.DrawImage(current, new Rectangle(x * current.Width, y * current.Height, current.Width, current.Height));
                        }
                        foreach (Bitmap textureBmp in foundedTextures)
                        {
                            textureBmp.Dispose();
                        }

                        string path = Path.GetDirectoryName(paths[0]);
                        string name = Path.GetFileNameWithoutExtension(paths[0]);
                        // If the first texture is "bark.jpg", the atlas is saved as "barkf.png" in
                        // the same folder.
                        finalTexturePath = Path.Combine(path, name + "f.png");
                        finalTexture.Save(finalTexturePath);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteError("CreateSingleImageFrom16", ex);
                finalTexturePath = null;
            }

            return finalTexturePath;
        }
    }
}

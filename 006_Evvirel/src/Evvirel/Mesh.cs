/*
 * Converts an Inventor surface body into an exporter mesh with one surface per material. Faces
 * whose appearance is an override or a feature appearance are grouped by asset hash and their
 * materials registered in the scene; every other face is drawn with the base material id the
 * caller passes. The faces are tessellated at the body's finest existing tolerance and the
 * triangles are written out with three fresh vertices each, while the material linker's list is
 * kept in the same order as the surfaces.
 */
using System;
using Inventor;
using vimexp;
using amazon.lib;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Evvirel
{
    internal class Mesh : vim.Vimexp2.vMesh
    {
        /// <summary>
        /// Set only when the mesh ends with at least one point; an exception during construction
        /// leaves it false.
        /// </summary>
        public bool isValid = false;
        public MaterialLinker m_ml = null;
#pragma warning disable 414
        public bool b_f = false;
#pragma warning restore 414

        public Mesh(SurfaceBody sbody, vimexp.Guid mat_base_id)
        {
            try
            {
                m_ml = new MaterialLinker();
                vimexp.Guid mat_id = vimexp.Guid.Empty;
                Dictionary<int, List<Face>> facesTransparent = new Dictionary<int, List<Face>>();
                List<Face> facesNotTransparent = new List<Face>();

                foreach (Face face in sbody.Faces) {
                    Asset faceColor = null;
                    var isAssigned = true;
                    try {
                        // Reading a face's own appearance can throw; the body's appearance is then
                        // used and the face goes to the base-material group.
                        faceColor = face.Appearance;
                    } catch (Exception) {
                        faceColor = sbody.Appearance;
                        isAssigned = false;
                    }
                    var assetHash = MaterialDesc.GetAssetHash(faceColor);
                    if (isAssigned) {
                        if (face.AppearanceSourceType == AppearanceSourceTypeEnum.kOverrideAppearance || face.AppearanceSourceType == AppearanceSourceTypeEnum.kFeatureAppearance) {
                            // The material is created and added to the scene the first time its
                            // hash is seen, so the lookup after the loop can find it by the same
                            // hash.
                            if (!Export.GetScene().m_mats.TryGetValue(assetHash, out mat_id)) {
                                MaterialDesc matDesc = new MaterialDesc(faceColor);
                                Export.GetScene().Add(matDesc);
                                mat_id = matDesc.Id;
                            }
                            if (facesTransparent.ContainsKey(assetHash))
                                facesTransparent[assetHash].Add(face);
                            else {
                                List<Face> list = new List<Face>() { face };
                                facesTransparent.Add(assetHash, list);
                            }
                            continue;
                        }
                    }
                    facesNotTransparent.Add(face);
                }
                double[] ArrayOfDouble0 = new double[0];
                double[] ArrayOfDouble1 = new double[0];
                double[] ArrayOfDouble2 = new double[0];
                double[] ArrayOfDouble3 = new double[0];
                int[] ArrayOfInt2 = new int[0];

                // Takes the smallest tolerance the body already has facets for, or 0.01 when it
                // has none: {0.05, 0.02, 0.1} gives 0.02.
                double tolerance = 0.01;
                sbody.GetExistingFacetTolerances(out int allCount, out ArrayOfDouble0);
                for (int i = 0; i < allCount; i++)
                    tolerance = i == 0 ? ArrayOfDouble0[i] : tolerance > ArrayOfDouble0[i] ? ArrayOfDouble0[i] : tolerance;

                if (facesNotTransparent.Count > 0) {
                    foreach (Face face in facesNotTransparent) {
                        ArrayOfDouble0 = new double[0];
                        ArrayOfDouble1 = new double[0];
                        ArrayOfDouble2 = new double[0];
                        ArrayOfDouble3 = new double[0];
                        ArrayOfInt2 = new int[0];
                        face.GetExistingFacetsAndTextureMap(tolerance, out int ArrayOfInt0Count, out int ArrayOfInt1count, out ArrayOfDouble2, out ArrayOfDouble3, out ArrayOfInt2, out ArrayOfDouble1);
                        // Facet indices are 1-based into packed arrays, three coordinates and two
                        // texture values per vertex; each index becomes a new point with its own
                        // running index, so shared vertices are repeated.
                        foreach (int ArrayOfInt0 in ArrayOfInt2) {
                            Indexes.Add((uint)Indexes.Count);
                            AddPoint(ArrayOfDouble2[(ArrayOfInt0 - 1) * 3], ArrayOfDouble2[(ArrayOfInt0 - 1) * 3 + 1], ArrayOfDouble2[(ArrayOfInt0 - 1) * 3 + 2]);
                            UV0.Add(ArrayOfDouble1[(ArrayOfInt0 - 1) * 2]);
                            UV0.Add(ArrayOfDouble1[(ArrayOfInt0 - 1) * 2 + 1]);
                        }
                    }
                    // The base material is listed first so it pairs with surface 0; face_count
                    // counts triangles of three points, so 12 points give first_face 0 and
                    // face_count 4.
                    m_ml.data.materials.Add(mat_base_id);
                    SurfaceDef sdef = new SurfaceDef();
                    sdef.first_face = 0;
                    sdef.face_count = NumPoints / 3 - sdef.first_face;
                    data.surfaces.Add(sdef);
                }

                foreach (var keyValue in facesTransparent) {
                    List<Face> faces = keyValue.Value;
                    SurfaceDef lastSurf = new SurfaceDef();
                    // Each group's surface starts at the triangle count so far: after 4 base
                    // triangles the first group starts at face 4.
                    lastSurf.first_face = NumPoints / 3;
                    foreach (Face face in faces) {
                        ArrayOfDouble0 = new double[0];
                        ArrayOfDouble1 = new double[0];
                        ArrayOfDouble2 = new double[0];
                        ArrayOfDouble3 = new double[0];
                        ArrayOfInt2 = new int[0];

                        face.GetExistingFacetsAndTextureMap(tolerance, out int coordinatesCount, out int indicesCount, out ArrayOfDouble2, out ArrayOfDouble3, out ArrayOfInt2, out ArrayOfDouble1);
                        if (indicesCount > 0) {
                            foreach (int ArrayOfInt0 in ArrayOfInt2) {
                                Indexes.Add((uint)Indexes.Count);
                                AddPoint(ArrayOfDouble2[(ArrayOfInt0 - 1) * 3], ArrayOfDouble2[(ArrayOfInt0 - 1) * 3 + 1], ArrayOfDouble2[(ArrayOfInt0 - 1) * 3 + 2]);
                                UV0.Add(ArrayOfDouble1[(ArrayOfInt0 - 1) * 2]);
                                UV0.Add(ArrayOfDouble1[(ArrayOfInt0 - 1) * 2 + 1]);
                            }
                        }

                    }
                    lastSurf.face_count = NumPoints / 3 - lastSurf.first_face;
                    data.surfaces.Add(lastSurf);
                    // The group's material is appended only when its hash is found in the scene
                    // cache.
                    if (Export.GetScene().m_mats.TryGetValue(keyValue.Key, out mat_id)) {
                        m_ml.data.materials.Add(mat_id);
                    }
                }

                // Both guids are computed after the geometry and the material list are complete.
                CalculateGuid();
                m_ml.CalculateGuid(); 
                if (NumPoints > 0)
                    isValid = true;
            }
            catch (Exception ex)
            {
                Log.Write("During creating of Mesh (surfacebody) exception ocurred: {0}", ex.ToString());
            }

        }
    }
}

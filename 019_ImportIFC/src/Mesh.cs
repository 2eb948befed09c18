/*
 * Converts an IFC item's vertex, face and line buffers into a vMesh, adding one surface per node
 * of the item's material linked list. Vertices are never shared: each triangle corner or line
 * point becomes a new point with its own sequential index. Materials built during construction
 * wait in _skinMaterials until StoreMaterials hands them to the scene.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using vim;
using vim.Vimexp2;
using vimexp;
using Vector3 = vimexp.Vector3d;
using Vector3d = vimexp.Vector3d;
using SurfaceDef = vimexp.SurfaceDef;

namespace ImportIFC {
  /// <summary>
  /// Mesh storage format
  /// </summary>
  internal class Mesh : vMesh {
    private readonly List<Material> _skinMaterials;
    private int chunkIndex;

    /// <summary>
    /// STore mesh based on ifc item
    /// </summary>
    /// <param name="ifcItem"></param>
    public Mesh(IFCItem ifcItem) {
      chunkIndex = -1;
      _skinMaterials = new List<Material>();
      double unitScale = Export.GetScene().SceneDesc.GetUnitScale();
      // Line thickness is chosen from the unit scale: 0.2 up to 0.3048, 2 up to 30.48, and 20
      // above that. For example, a scale of 1.0 gives 2.
      double lineUnitThickness = unitScale <= 0.3048 ? 0.2 : unitScale <= 30.48 ? 2 : 20;

      for (STRUCT_MATERIALS ifcMaterial = ifcItem._materials; ifcMaterial != null; ifcMaterial = ifcMaterial.next) {
        Material mat = new Material(ifcMaterial.material, ifcItem._ifcType);
        _skinMaterials.Add(mat);
        SurfaceDef sDef = new SurfaceDef();
        // first_face is the number of triangles so far, so each surface covers a contiguous range
        // of faces.
        sDef.first_face = Indexes.Count / 3;
        // Each vertex takes 6 doubles, of which the first three are read as the position, so
        // vertex 4 reads slots 24–26. Corners are added in the order 0, 2, 1.
        for (long i = 0; i < ifcMaterial.__noPrimitivesForFaces; ++i) {
          AddPoint(new Vector3(
            ifcItem._vertices[ifcItem._facesIndices[ifcMaterial.__indexArrayOffset + i * 3] * 6],
            ifcItem._vertices[ifcItem._facesIndices[ifcMaterial.__indexArrayOffset + i * 3] * 6 + 1],
            ifcItem._vertices[ifcItem._facesIndices[ifcMaterial.__indexArrayOffset + i * 3] * 6 + 2]));
          // The new index is the count before it is added, so indices run 0, 1, 2… with no reuse.
          Indexes.Add((UInt32)Indexes.Count);

          AddPoint(new Vector3(
            ifcItem._vertices[ifcItem._facesIndices[ifcMaterial.__indexArrayOffset + (i * 3 + 2)] * 6],
            ifcItem._vertices[ifcItem._facesIndices[ifcMaterial.__indexArrayOffset + (i * 3 + 2)] * 6 + 1],
            ifcItem._vertices[ifcItem._facesIndices[ifcMaterial.__indexArrayOffset + (i * 3 + 2)] * 6 + 2]));
          Indexes.Add((UInt32)Indexes.Count);

          AddPoint(new Vector3(
            ifcItem._vertices[ifcItem._facesIndices[ifcMaterial.__indexArrayOffset + (i * 3 + 1)] * 6],
            ifcItem._vertices[ifcItem._facesIndices[ifcMaterial.__indexArrayOffset + (i * 3 + 1)] * 6 + 1],
            ifcItem._vertices[ifcItem._facesIndices[ifcMaterial.__indexArrayOffset + (i * 3 + 1)] * 6 + 2]));
          Indexes.Add((UInt32)Indexes.Count);
        }

        // Line indices come in pairs, so halving the count gives the number of segments.
        for (long li = 0; li < ifcMaterial.__noPrimitivesForLines / 2; ++li) {
          int offset = (int)NumPoints;
          try {
            AddLine(new Vector3d(
                ifcItem._vertices[(int)ifcItem._linesIndices[li * 2] * 6],
                ifcItem._vertices[(int)ifcItem._linesIndices[li * 2] * 6 + 1],
                ifcItem._vertices[(int)ifcItem._linesIndices[li * 2] * 6 + 2]),
              new Vector3d(
                ifcItem._vertices[(int)ifcItem._linesIndices[li * 2 + 1] * 6],
                ifcItem._vertices[(int)ifcItem._linesIndices[li * 2 + 1] * 6 + 1],
                ifcItem._vertices[(int)ifcItem._linesIndices[li * 2 + 1] * 6 + 2]),
              lineUnitThickness);

            // The difference in NumPoints is the number of points AddLine created, and each of
            // them gets a sequential index.
            offset = (int)NumPoints - offset;
            for (int ii = 0; ii < offset; ++ii) {
              Indexes.Add((UInt32)Indexes.Count);
            }
          }
          catch (Exception e) {
            // A failing segment is logged and skipped, and the rest of the segments are still
            // processed.
            Log.Write("During parse line exception occurred: {0}", e);
          }
        }

        // The face count includes any indices added for lines, because all indices are divided by
        // 3.
        sDef.face_count = Indexes.Count / 3 - sDef.first_face;
        data.surfaces.Add(sDef);
      }

      CheckFarMesh(true);
      CalculateGuid(0);
    }

    /// <summary>
    /// Returns true if mesh contains geometry
    /// </summary>
    /// <returns></returns>
    public bool IsClosed() {
      // Returns true whenever at least one position exists, whatever the mesh's topology.
      return Positions.Count > 0;
    }

    /// <summary>
    /// Store materials and link them
    /// </summary>
    /// <returns>Index of the material, if material or mesh already exist </returns>
    public int StoreMaterials() {
      // Adds each material to the scene, then the linker, and returns the scene's result for the
      // linker. The list is cleared afterwards, so a second call links an empty list.
      vMaterialLinker ml = new vMaterialLinker();
      foreach (var sm in _skinMaterials) {
        Export.GetScene().Add(sm);
      }

      ml.SetMaterials(_skinMaterials);
      int res = Export.GetScene().Add(ml);
      _skinMaterials.Clear();
      return res;
    }
  }
}

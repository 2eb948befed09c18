/*
 * Mesh data for one exported element that, when Export.WriteSubMeshAsNode is set, keeps one
 * sub-mesh per material keyed by CurrentMaterialId. Callers set CurrentMaterialId and
 * CurrentMaterialName before assigning Mesh so the component lands in that material's slot.
 * ProcessSurfaceSources later splits the slots into separate RevitMeshData objects with
 * consecutive mesh ids. AddSurface and CheckMats keep one skin material per surface.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using System.Windows.Forms;
using amazon.lib;
using Vim;
using vim.Vimexp2;
using vimexp;

// ReSharper disable once CheckNamespace
namespace RevitToBeldelin
{
  public class RevitMeshData : MeshData
  {
    /// <summary>
    /// Assigning mesh also assigns Mesh, so in sub-mesh mode the value is stored under the current
    /// material as well.
    /// </summary>
    public override vMesh mesh
    {
      get => base.mesh;
      set
      {
        base.mesh = value;
        Mesh = value as MeshComponent;
      }
    }

    public MeshComponent Mesh
    {
      // In sub-mesh mode this reads the current material's slot, giving null when none is stored;
      // otherwise it reads the base mesh.
      get => (Export.WriteSubMeshAsNode ? GetCurrentMesh() : (vMesh)base.mesh) as MeshComponent;
      set
      {
        if (Export.WriteSubMeshAsNode)
        {
          SetCurrentMesh(value);
        }

        base.mesh = value;
      }
    }

    internal bool IsComposite => _sortedMeshes.Count > 1;

    private bool FromMeshSources { get; set; }
    internal Guid CurrentMaterialId;
    internal string CurrentMaterialName { get; set; }

    private vMesh GetCurrentMesh()
    {
      if (_sortedMeshes.TryGetValue(CurrentMaterialId, out var mesh))
      {
        return mesh.vMesh;
      }
      return null;
    }

    private void SetCurrentMesh(vMesh meshComponent)
    {
      if (!Export.WriteSubMeshAsNode)
      {
        return;
      }

      if (_sortedMeshes.TryGetValue(CurrentMaterialId, out var oldMesh) && oldMesh.Name != CurrentMaterialName)
      {
        Log.WarningOnce(1, "matName != currentMaterialName");
      }
      // With no earlier entry the default tuple gives a count of 0; otherwise the old count is
      // kept and the name is replaced by the current one.
      _sortedMeshes[CurrentMaterialId] = (meshComponent, CurrentMaterialName, oldMesh.numExtraMeshes);
    }

    private readonly Dictionary<Guid, (vMesh vMesh, string Name, int numExtraMeshes)> _sortedMeshes =
        new Dictionary<Guid, (vMesh vMesh, string Name, int numExtraMeshes)>();

    internal List<string> dbg_ops = new List<string>();
    /// <summary>
    /// Lazy: sub-meshes are built only as the caller enumerates, and i is passed by ref so ids stay
    /// consecutive across the yielded objects.
    /// </summary>
    internal IEnumerable<RevitMeshData> ProcessSurfaceSources()
    {
      var countMeshes = _sortedMeshes.Count;
      if (countMeshes == 0)
      {
        yield break;
      }

      int i = 0;
      foreach (var meshInfo in _sortedMeshes)
      {
        var matId = meshInfo.Key;
        var mesh = meshInfo.Value.vMesh;
        var matName = meshInfo.Value.Name;
        var numExtraMeshes = meshInfo.Value.numExtraMeshes;
        var ext = ProcessMesh(mesh, matId, matName, numExtraMeshes, ref i);
        if (ext == null)
        {
          continue;
        }
        var meshData = ext;
        yield return meshData;
      }
      
      // Memory Issue
      mesh = null;
    }

    public RevitMeshData()
    {
    }

    /// <summary>
    /// A sub-mesh whose Close returns false is skipped without using an id. meshId is fetched once
    /// from the scene, so a base id of 40 with three closing sub-meshes yields 40, 41 and 42. Each
    /// child gets one skin material and the parent's offset when set.
    /// </summary>
    private RevitMeshData ProcessMesh(vMesh mesh, Guid matId, string matName, int _numExtraMeshes, ref int i)
    {
      if (mesh.Close())
      {
        numExtraMeshes++;
        if (meshId < 0)
        {
          meshId = DocumentStack.GetCurrentScene().GetMeshId(mesh);
        }
          
        var meshData = new RevitMeshData
        {
          CurrentMaterialName = matName,
          mesh = mesh,
          meshId = meshId + i++,
          FromMeshSources = true,
          numExtraMeshes = _numExtraMeshes
        };
        meshData.skinMaterials.Add(matId);
        if (vOffset != null)
        {
          var offset = vOffset.Value;
          meshData.ApplyMeshOffset(ref offset);
        }
        return meshData;
      }

      return null;
    }

    public bool AddSurface(PolymeshTopology node, bool render_appearance)
    {
      // The material is recorded only when the surface was accepted, keeping surfaces and
      // skinMaterials aligned.
      if (Mesh.AddSurface(node, render_appearance))
      {
        AddCurrentMaterial();
        return true;
      }
      return false;
    }

    internal void AddCurrentMaterial()
    {
      AddMaterial(CurrentMaterialId);
    }
    internal void AddMaterial(Guid materialId)
    {
      skinMaterials.Add(materialId);
    }

    internal void CheckMats()
    {
      // Meshes with extra meshes, or built from sub-meshes, are exempt from the
      // surface-to-material count check.
      if (numExtraMeshes <= 0 &&
          !FromMeshSources &&
          mesh.data.surfaces.Count != skinMaterials.Count)
      {
        Log.WarningOnce(1, "mesh.data.surfaces.Count != skinMaterials.Count");
      }
    }
  }
}

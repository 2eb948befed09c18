/*
 * Collects the triangles and lines of one or more RVM primitives into a single mesh, giving each
 * primitive its own surface and material. The first part comes from the constructor, later parts
 * from AddPartMesh. Scene calls CloseMesh and then StoreMaterials when it stores the mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ImportRVM
{
	public class Mesh : vim.Vimexp2.vMesh
	{

		private readonly List<Material> _skinMaterials = new List<Material>();

		public Mesh (double[] _points, int[] _indexes, double[] colors, double[] lines)
		{
			Material ms = new Material(colors);
			_skinMaterials.Add(ms);
			AddTriangles(_points, _indexes, 0);
			AddLines(lines);
		}

		/// <summary>
		/// Triangles are unindexed: each index copies its point into a new vertex, so indexes
		/// [0,1,2,2,1,3] add six vertices with Indexes 0..5. With first_face 2 and nine indexes in
		/// all, face_count is 1. Empty input adds no surface.
		/// </summary>
		private void AddTriangles(double[] _points, int[] _indexes, int first_face)
		{
			if (_indexes.Length == 0 || _points.Length == 0)
				return;
			foreach (int ind in _indexes)
			{
				Indexes.Add((uint)Indexes.Count);
				AddPoint(_points[ind * 3], _points[ind * 3 + 1], _points[ind * 3 + 2], true);
			}

			var sDef = new vimexp.SurfaceDef();
			sDef.first_face = first_face;
			sDef.face_count = Indexes.Count / 3 - first_face;
			data.surfaces.Add(sDef);
		}

		public void AddPartMesh(double[] _points, int[] _indexes, double[] colors, double[] lines)
		{
			Material ms = new Material(colors);
			_skinMaterials.Add(ms);
			AddTriangles(_points, _indexes, Indexes.Count / 3);
			AddLines(lines);
		}

		public void CloseMesh()
		{
			CheckFarMesh(true);
			CalculateGuid(0);
		}
		
		/// <summary>
		/// If every material already has a surface, the lines join the last surface, which holds
		/// the triangles just added. Otherwise a new surface starts at NumPoints / 3.
		/// </summary>
		private vimexp.SurfaceDef InitSurface()
		{
			vimexp.SurfaceDef _surface = null;
			if (_skinMaterials.Count == data.surfaces.Count && data.surfaces.Count != 0)
			{
				_surface = data.surfaces.Last();
				_surface.topology = vimexp.MeshDesc.TopologyType.Triangles;
			}
			else
			{
				_surface = new vimexp.SurfaceDef();
				_surface.first_face = NumPoints / 3;
			}
			return _surface;
		}


		private void CloseSurface(vimexp.SurfaceDef surface)
		{
			surface.face_count = (NumPoints / 3) - surface.first_face;
			if (surface.face_count > 0)
			{
				// A surface that is already last in the list, the reused case, is not added twice.
				if (data.surfaces.Count == 0 || data.surfaces.Last().first_face != surface.first_face)
					data.surfaces.Add(surface);
			}
		}

		private void AddLines(double[] lines)
		{
			if (lines.Count() > 0)
			{
				var surface = InitSurface();

				var width = 0.01;
				for (int i = 0; i < lines.Count() / 6; i++)
				{
					var pt1 = new vimexp.Vector3d(lines[i * 6], lines[i * 6 + 1], lines[i * 6 + 2]);
					var pt2 = new vimexp.Vector3d(lines[i * 6 + 3], lines[i * 6 + 4], lines[i * 6 + 5]);
					var added = AddLine(pt1, pt2, width);
					if (added)
					{
						// Each accepted line adds 18 sequential indexes, that is six triangles.
						for (int idx = 0; idx < 18; idx++)
						{
							Indexes.Add((uint)Indexes.Count);
						}
					}
				}
				
				CloseSurface(surface);
			}
		}

		/// <summary>
		/// Returns the linker's id in the scene part, which Scene uses as the node's skin.
		/// </summary>
		public int StoreMaterials()
		{
			var link = new vim.Vimexp2.vMaterialLinker();
			foreach (var ms in _skinMaterials)
			{
				Export.CurrentScenePart.Add(ms);
			}
			link.SetMaterials(_skinMaterials);
			int amazonSkid = Export.CurrentScenePart.Add(link);
			_skinMaterials.Clear();
			return amazonSkid;
		}
	}
}

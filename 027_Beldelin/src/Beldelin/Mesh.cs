/*
 * Collects triangle geometry for export, grouped into surfaces. Each surface covers a run of
 * consecutive faces drawn with one material. The geometry is either a flat image rectangle or
 * faces appended from SketchUp vertex arrays. _skinMaterials holds one material per surface, in
 * surface order. StoreMaterials writes those materials to the scene part behind a MaterialLinker.
 * Close sets the Id from the definition string when one was given, and otherwise from
 * CalculateGuid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vim;
using vim.Vimexp2;
using vimexp;
using SurfaceDef = vimexp.SurfaceDef;

namespace Beldelin
{
	internal class Mesh : vMesh
	{
		public readonly List<MaterialDesc> _skinMaterials = new List<MaterialDesc>();

		public MaterialLinker m_mLinker;

		public string sk_guid = string.Empty;

		public Mesh()
		{
		}

		/// <summary>
		/// Adds each material, then the linker, and returns the linker's id from Add. The list is
		/// cleared afterwards, so a second call would store an empty linker.
		/// </summary>
		public int StoreMaterials()
		{
			var mLinker = new MaterialLinker();

			foreach (var mat in _skinMaterials)
				Export.CurrentScenePart.Add(mat);
			mLinker.SetMaterials(_skinMaterials);

			var skinID = Export.CurrentScenePart.Add(mLinker);
			_skinMaterials.Clear();
			return skinID;
		}

		/// <summary>
		/// Expects [0] width, [1] height and [2..4] colour, all as doubles. Builds the rectangle
		/// from (0,0,0) to (x,y,0) twice: 12 unshared points forming four triangles in a single
		/// surface.
		/// </summary>
		public Mesh(System.Array img_arr)
		{
			sk_guid = string.Empty;
			_skinMaterials = new List<MaterialDesc>();

			var x = (double) img_arr.GetValue(0);
			var y = (double) img_arr.GetValue(1);
			var red = (double) img_arr.GetValue(2);
			var green = (double) img_arr.GetValue(3);
			var blue = (double) img_arr.GetValue(4);

			vim.Vector3 vColor = default;
			vColor.x = (float) red;
			vColor.y = (float) green;
			vColor.z = (float) blue;

			// Four triangles: two for each of the two copies of the rectangle.
			const int indices1 = 4;
			var surDef = new SurfaceDef();
			surDef.first_face = 0;
			surDef.face_count = indices1;
			data.surfaces.Add(surDef);
			UV0.Add(1);
			UV0.Add(0);
			AddPoint(0, 0, 0);
			UV0.Add(1);
			UV0.Add(1);
			AddPoint(0, y, 0);
			UV0.Add(0);
			UV0.Add(1);
			AddPoint(x, y, 0);
			UV0.Add(0);
			UV0.Add(1);
			AddPoint(x, y, 0);
			UV0.Add(0);
			UV0.Add(0);
			AddPoint(x, 0, 0);
			UV0.Add(1);
			UV0.Add(0);
			AddPoint(0, 0, 0);

			// The first pair of triangles is indexed in reverse winding compared with the second
			// pair, so the rectangle has triangles facing each way. The UVs of the first copy are
			// mirrored in u.
			Indexes.Add(0);
			Indexes.Add(2);
			Indexes.Add(1);
			Indexes.Add(3);
			Indexes.Add(5);
			Indexes.Add(4);

			UV0.Add(0);
			UV0.Add(0);
			AddPoint(0, 0, 0);
			UV0.Add(0);
			UV0.Add(1);
			AddPoint(0, y, 0);
			UV0.Add(1);
			UV0.Add(1);
			AddPoint(x, y, 0);
			UV0.Add(1);
			UV0.Add(1);
			AddPoint(x, y, 0);
			UV0.Add(1);
			UV0.Add(0);
			AddPoint(x, 0, 0);
			UV0.Add(0);
			UV0.Add(0);
			AddPoint(0, 0, 0);

			Indexes.Add(6);
			Indexes.Add(7);
			Indexes.Add(8);
			Indexes.Add(9);
			Indexes.Add(10);
			Indexes.Add(11);

			CheckFarMesh(true);

			CalculateGuid();
		}

		/// <summary>
		/// obj_face holds 5 doubles per vertex (x, y, z, u, v), 3 vertices per triangle, so at
		/// least polygon_count × 15 values are needed. For example, polygon_count 2 reads 30 values
		/// and adds 6 points and 6 indexes.
		/// </summary>
		public void AddFace(int polygon_count, object obj_face, string def_guid, bool isMaterialTheSame)
		{
			var face_arr = obj_face as System.Array;

			SurfaceDef surDef = new SurfaceDef();
			if(isMaterialTheSame)
			{
				surDef = data.surfaces.Last();
				surDef.face_count += polygon_count;
			}
			else
			{
				// This assumes all earlier points belong to whole triangles: after 6 points, the
				// new surface starts at face 2.
				surDef.first_face = NumPoints/3;
				surDef.face_count = polygon_count;
				data.surfaces.Add(surDef);
			}

			for(var i = 0; i < polygon_count*3; i++)
			{
				AddPoint((double) face_arr.GetValue(i*5 + 0),
					(double) face_arr.GetValue(i*5 + 1),
					(double) face_arr.GetValue(i*5 + 2));
				UV0.Add((double) face_arr.GetValue(i*5 + 3));
				UV0.Add((double) face_arr.GetValue(i*5 + 4));
				// Indexes continue sequentially, so no vertex is shared between triangles.
				Indexes.Add((uint)Indexes.Count);
			}

			// Only the last def_guid is kept; Close uses it as the source of the Id.
			sk_guid = def_guid;
		}

		/// <summary>
		/// Classifies the mesh by bounding-box volume: 2 × 5 × 5 = 50 gives WALLS, while 2 × 2 × 2
		/// = 8 gives ANOTHER.
		/// </summary>
		public ObjectDesc.ObjectType GetTypeOfMesh()
		{
			double x = bbox.maxPt.x - bbox.minPt.x;
			double y = bbox.maxPt.y - bbox.minPt.y;
			double z = bbox.maxPt.z - bbox.minPt.z;
			return x * y * z > 40 ? ObjectDesc.ObjectType.WALLS : ObjectDesc.ObjectType.ANOTHER;
		}

		/// <summary>
		/// CheckFarMesh runs before the Id is set. Close always returns true.
		/// </summary>
		public override bool Close()
		{
			CheckFarMesh(true);
			if(string.IsNullOrEmpty(sk_guid))
				CalculateGuid();
			else
			{
				Id = vimexp.Utils.IntToGUID((uint)sk_guid.GetHashCode());
			}

			return true;
		}
	}
}

/*
 * Collects exported viewpoints and sheet records into three message containers, and manages a
 * scratch folder under the project's sheet folder. That folder is wiped and recreated with
 * ".thumbnails" and ".meta" subfolders, and sheet files in it get random GUID names with the
 * extension each subclass supplies. Extension methods convert between a 4x4 matrix and a 3x3
 * rotation plus position, with a static flag deciding whether the 3x3 is copied as is or
 * transposed. They also grow a bounding box from a mesh placed by a transform. Chunk records an
 * object's type code and the writer's stream position, and writes that pair back out later.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.IO;
using System;
using SilentOrbit.ProtocolBuffers;

namespace ralveto {
	public abstract class PlansExporter:IPlansExporter
	{
		/// <summary>
		/// The three containers exist from construction, but the list inside each stays null until
		/// the matching Add call creates it, so readers must null-check as ViewpointsCount does.
		/// </summary>
		protected vim.SViewPoints viewpoints = new vim.SViewPoints();
		protected vim.SViewPoints5Import viewpoints5 = new vim.SViewPoints5Import();
		protected vim.SSheetsImport sheets = new vim.SSheetsImport();
		string imageOptionsFilePath;
		public PlansExporter(vimexp.Project prj)
		{
			// The sheet folder path is captured once here; every path built by this class is
			// rooted at it, so a later change in the project has no effect.
			project = prj; imageOptionsFilePath=prj.GetSheetFolderPath();
		}
		public abstract string SheetCategoryName{get;}
		public abstract string SheetExt{get;protected set;}

		/// <summary>
		/// Destructive: whatever sits at the folder path, whether a directory tree or a single
		/// file, is removed before the empty layout is created, so this must run before any
		/// thumbnail or sheet file is written.
		/// </summary>
		public void PrepareSheetsFolders()
		{
			if(Directory.Exists(ImageOptionsFilePath))
				Directory.Delete(ImageOptionsFilePath,true);
			if(File.Exists(ImageOptionsFilePath))
				File.Delete(ImageOptionsFilePath);
			Directory.CreateDirectory(ImageOptionsFilePath);
			Directory.CreateDirectory(Path.Combine(ImageOptionsFilePath,".thumbnails"));
			Directory.CreateDirectory(Path.Combine(ImageOptionsFilePath,".meta"));
		}

		public string GetThumbPath(string sNameOrPath)
		{
			// Only the file name is kept and its extension is swapped, so "C:/out/A101.pdf" maps
			// to "<folder>/.thumbnails/A101.png"; two inputs with the same base name share one
			// thumbnail path.
			string bname = Path.ChangeExtension(Path.GetFileName(sNameOrPath), ".png");
			string pp = Path.Combine(".thumbnails", bname);
			return Path.Combine(ImageOptionsFilePath, pp);
		}
		public string MakeSheetFilePath(vim.SSheet sheet)
		{
			// The "n" format gives 32 hex digits with no dashes, so names are unique and need no
			// escaping; when a sheet is given, it also keeps the path in TempFilePath.
			string fileName = Guid.NewGuid().ToString("n");
			string filePath = Path.Combine(ImageOptionsFilePath, fileName + SheetExt);
			if(null != sheet)
				sheet.TempFilePath = filePath;
			return filePath;
		}

		public void Add(vim.SViewPoint svp)
		{
			if(null == svp)
				return;
			if(null == Viewpoints.viewpoints)
				Viewpoints.viewpoints = new List<vim.SViewPoint>();
			Viewpoints.viewpoints.Add(svp);
		}

		public void Add(vim.SViewPoint5Import svp)
		{
			if(null == svp)
				return;
			if(null == Viewpoints5.viewpoints)
				Viewpoints5.viewpoints = new List<vim.SViewPoint5Import>();
			Viewpoints5.viewpoints.Add(svp);
		}

		public void Add(vim.SSheetImport sheet)
		{
			if(null == sheet)
				return;
			if(null == Sheets.Items)
				Sheets.Items = new List<vim.SSheetImport>();
			Sheets.Items.Add(sheet);
		}

		/// <summary>
		/// Searches only the viewpoints5 list, using case-sensitive ordinal Equals; a missing
		/// container or list yields false.
		/// </summary>
		public bool HasViewpointWithSameName(string viewName)
		{
			return viewpoints5?.viewpoints?.Any(v => v.name.Equals(viewName)) == true;
		}

		/// <summary>
		/// Counts only viewpoints5 entries, not those added through the SViewPoint overload, and
		/// gives 0 while that list is still null.
		/// </summary>
		public int ViewpointsCount {get=> viewpoints5?.viewpoints?.Count??0;}
		public vim.SViewPoints Viewpoints{get=>viewpoints;}
		public vim.SViewPoints5Import Viewpoints5{get=>viewpoints5;}
		public vim.SSheetsImport Sheets{get=>sheets;}
	   public string ImageOptionsFilePath
		 {
			 get => imageOptionsFilePath;
		 }
		 public bool IsSheetBindingOnly {get; protected set;} = false;
		 public vimexp.Project project {get; private set;}
	}

	public static class Extension
	{
		/// <summary>
		/// Nothing in this class assigns the flag, so it keeps its default of false and every
		/// conversion below takes the transposing branch.
		/// </summary>
		static bool rowMajor;

		/// <summary>
		/// Replaces v by the point v * m (row vector; the fourth row is the translation).
		/// </summary>
		public static void Mul(this Matrix4 m, ref vimexp.Vector3d v)
		{
			// Only the upper 3x3 and the fourth row are read, so the _44 scale from Create is not
			// applied and there is no perspective divide. With identity rotation and _41.._43 =
			// (10, 0, 0), v = (1, 2, 3) becomes (11, 2, 3).
			v = new vimexp.Vector3d(v.x * m._11 + v.y * m._21 + v.z * m._31 + m._41, v.x * m._12 + v.y * m._22 + v.z * m._32 + m._42, v.x * m._13 + v.y * m._23 + v.z * m._33 + m._43);
		}

		/// <summary>
		/// Fills the rotation block, zeroes the last column above _44, puts position in the fourth
		/// row and stores scale in _44, then returns m.
		/// </summary>
		public static Matrix4 Create(this Matrix4 m, vim.Matrix3x3 m3, vimexp.Vector3d position, float scale = 1f)
		{
			if(rowMajor)
			{
				m._11 = m3.m00; m._12 = m3.m01; m._13 = m3.m02;
				m._21 = m3.m10; m._22 = m3.m11; m._23 = m3.m12;
				m._31 = m3.m20; m._32 = m3.m21; m._33 = m3.m22;
			}
			else
			{
				// The transposed copy turns m3's columns into rows of m, which suits the
				// row-vector product in Mul; m3.m01 = 5 ends up in m._21, not m._12.
				m._11 = m3.m00; m._12 = m3.m10; m._13 = m3.m20;
				m._21 = m3.m01; m._22 = m3.m11; m._23 = m3.m21;
				m._31 = m3.m02; m._32 = m3.m12; m._33 = m3.m22;
			}
			m._14 = m._24 = m._34 = 0d;
			m._41 = position.x;
			m._42 = position.y;
			m._43 = position.z;
			m._44 = scale;
			return m;
		}

		public static Matrix4 Create(this Matrix4 m, vimexp.Matrix3x3d m3, vimexp.Vector3d position, float scale = 1f)
		{
			// A null rotation yields the identity block, so the result is a pure translation.
			if(null == m3)
			{
				m._11 = 1d; m._12 = 0d; m._13 = 0d;
				m._21 = 0d; m._22 = 1d; m._23 = 0d;
				m._31 = 0d; m._32 = 0d; m._33 = 1d;
			}
			else if(rowMajor)
			{
				m._11 = m3.m00; m._12 = m3.m01; m._13 = m3.m02;
				m._21 = m3.m10; m._22 = m3.m11; m._23 = m3.m12;
				m._31 = m3.m20; m._32 = m3.m21; m._33 = m3.m22;
			}
			else
			{
				m._11 = m3.m00; m._12 = m3.m10; m._13 = m3.m20;
				m._21 = m3.m01; m._22 = m3.m11; m._23 = m3.m21;
				m._31 = m3.m02; m._32 = m3.m12; m._33 = m3.m22;
			}
			m._14 = m._24 = m._34 = 0d;
			m._41 = position.x;
			m._42 = position.y;
			m._43 = position.z;
			m._44 = scale;
			return m;
		}

		/// <summary>
		/// Reverses Create under the same flag, so a round trip gives back rotation and position;
		/// _44 is not returned, and this overload narrows each entry to float.
		/// </summary>
		public static void @get(this Matrix4 m, out vim.Matrix3x3 m3, out vimexp.Vector3d position)
		{
			m3 = default(vim.Matrix3x3);
			if(rowMajor)
			{
				m3.m00 = (float)m._11; m3.m01 = (float)m._12; m3.m02 = (float)m._13;
				m3.m10 = (float)m._21; m3.m11 = (float)m._22; m3.m12 = (float)m._23;
				m3.m20 = (float)m._31; m3.m21 = (float)m._32; m3.m22 = (float)m._33;
			}
			else
			{
				m3.m00 = (float)m._11; m3.m01 = (float)m._21; m3.m02 = (float)m._31;
				m3.m10 = (float)m._12; m3.m11 = (float)m._22; m3.m12 = (float)m._32;
				m3.m20 = (float)m._13; m3.m21 = (float)m._23; m3.m22 = (float)m._33;
			}
			position = default(vimexp.Vector3d);
			position.@set(m._41, m._42, m._43);
		}

		public static void @get(this Matrix4 m, out vimexp.Matrix3x3d m3, out vimexp.Vector3d position)
		{
			m3 = new vimexp.Matrix3x3d();
			if(rowMajor)
			{
				m3.m00 = m._11; m3.m01 = m._12; m3.m02 = m._13;
				m3.m10 = m._21; m3.m11 = m._22; m3.m12 = m._23;
				m3.m20 = m._31; m3.m21 = m._32; m3.m22 = m._33;
			}
			else
			{
				m3.m00 = m._11; m3.m01 = m._21; m3.m02 = m._31;
				m3.m10 = m._12; m3.m11 = m._22; m3.m12 = m._32;
				m3.m20 = m._13; m3.m21 = m._23; m3.m22 = m._33;
			}
			position = default(vimexp.Vector3d);
			position.@set(m._41, m._42, m._43);
		}

		public static vimexp.Vector3d AddPoint(this vim.BoundingBoxXYZ bb, vim.Vimexp2.vMesh mesh, vim.Vimexp2.vPos_component pos)
		{
			if(null == pos)
				return default(vimexp.Vector3d);
			// Without a mesh the transform's own position is used; with one, the mesh's box center
			// is mapped through the absolute transform. A null pos returns the default point and
			// leaves the box unchanged.
			vimexp.Vector3d point = null == mesh ? pos.AbsTransform().data_position : pos.AbsTransform().MultVector3d(mesh.bbox.GetCenter());
			bb.AddPoint(point.x, point.y, point.z);
			return point;
		}

		public static vimexp.Vector3d AddPoint(this vim.BoundingBoxXYZ bb, vim.Vimexp2.vMesh mesh, vim.Transform_d pos)
		{
			// With no transform, the mesh center, or the default point when there is no mesh, is
			// added untransformed.
			vimexp.Vector3d center = null == mesh ? default(vimexp.Vector3d) : mesh.bbox.GetCenter();
			vim.Vector3d local = new vim.Vector3d(center.x, center.y, center.z);
			if(null == pos)
			{
				bb.AddPoint(center.x, center.y, center.z);
				return center;
			}
			vim.Vector3d world = null == mesh ? pos.Orig : pos.TransformPoint(local);
			// The radius is the length of the box extent vector, and the box grows only along the
			// transform's X axis. Extent (3, 4, 0) gives radius 5, so a world point (0, 0, 0) with
			// BasisX (1, 0, 0) adds (5, 0, 0) and (-5, 0, 0).
			double radius = null == mesh ? 0d : Math.Sqrt(mesh.bbox.GetExtent().LenghtSquared);
			bb.AddPoint(world + pos.BasisX * radius);
			bb.AddPoint(world - pos.BasisX * radius);
			return new vimexp.Vector3d(world.x, world.y, world.z);
		}
	}
}
          namespace vim.Vimexp2 {
	    public class SceneObject {
      public NodeType NodeType;
      public System.Guid Id { get; set; }

      public System.Guid PropId { get; set; }

      public vim.Vimexp2.vPos_component pos { get; set; }
      public vim.Vimexp2.vProp_Component prop { get; set; }

      public System.Guid PosId { get; set; }
      public System.Guid FamilyId = System.Guid.Empty;

} // end class SceneObject

	internal class Chunk {
		public ushort m_vimexp_type;
		public long m_position;
		/// <summary>
		/// The position is taken when the chunk is created, before the object is written; Write
		/// then emits 2 bytes of type and 8 bytes of position.
		/// </summary>
		public Chunk(IVIMEXP_Object obj, System.IO.BinaryWriter writer)
		{
			m_vimexp_type = (ushort)obj.VIMEXP_object_type;
			m_position = writer.BaseStream.Position;
		}
		public void Write(System.IO.BinaryWriter writer)
		{
			writer.Write(m_vimexp_type);
			writer.Write(m_position);
		}
	}

	internal class TypeStatistic {
		public uint m_count;
		public uint m_length;
	}

           }

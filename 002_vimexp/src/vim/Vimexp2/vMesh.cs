/*
 * Holds one mesh as index, position and flat attribute lists plus a MeshDesc, and builds, welds,
 * hashes and writes it. In CreateSplittedMesh a subclass first fills the lists, then
 * OptimizePositions welds duplicate points and rebuilds Indexes, CheckFarMesh may shift every
 * point under a lock on the shared MeshData, and CalculateGuid derives Id from the final data. The
 * bounding box is cached in _bbox, and ResetBBox nulls it so the next bbox read rebuilds it from
 * Positions. Save appends the descriptor to the scene, writes the lists in a fixed order and, with
 * closeMesh set, drops Positions, Normals and UV0.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using vimexp;
using amazon;
using amazon.lib;
using ralveto;
using Guid = vimexp.Guid;

namespace vim.Vimexp2
{
	using SceneDef = vimexp.SceneDef;
	using SurfaceDef = vimexp.SurfaceDef;
	using Vector3d = vimexp.Vector3d;
	using BoundingBoxXYZ = vimexp.BoundingBoxXYZ;
	public partial class vMesh: IVIMEXP_Object
	{
		public VIMEXP_TYPE VIMEXP_object_type => VIMEXP_TYPE.MESH;
        public ushort VIMEXP_object_version => 1;

		/// <summary>
		/// Descriptor handed to the scene by Save; its surfaces give the face ranges that
		/// OptimizePositions, CalculateGuid and Save read and rewrite.
		/// </summary>
		public MeshDesc data = new MeshDesc()
		{
			storage = new StorageDef(),
			surfaces = new List<SurfaceDef>()
		};

		/// <summary>
		/// Three entries per triangle, each an index into Positions; surface first_face and
		/// face_count count triangles, not indexes.
		/// </summary>
		public List<uint> Indexes = new List<uint>();
		public List<Vector3d> Positions = new List<Vector3d>();
		public List<double> Normals = new List<double>();
		public List<double> UV0 = new List<double>();
		public List<double> Colors = new List<double>();
		public List<double> Tangents = new List<double>();
		public List<double> UV1 = new List<double>();

		/// <summary>
		/// Starts as an empty box rather than null, so until ResetBBox is called the box holds only
		/// points added through AddPoint with updateBox set.
		/// </summary>
		private BoundingBoxXYZ _bbox = new BoundingBoxXYZ();

		public BoundingBoxXYZ bbox 
		{ 
			get 
			{
				ensureBBox();
				return _bbox; 
			}
		}

        /// <summary>
        /// Vector subtracted from every position by OffsetMesh; keeps its default value when no
        /// offset was applied.
        /// </summary>
        public Vector3d vOffset { get; private set; }

		public Guid Id 
		{
			get { return data.id; }
			set { data.id = value; }
		}

		public int InstanceId { get; set; }

		/// <summary>
		/// Rebuilds only when the cache is null, from the first NumPoints positions; a non-null box
		/// is returned as it is.
		/// </summary>
		private void ensureBBox()
		{
			if (_bbox == null)
			{
				_bbox = new BoundingBoxXYZ();
				for (int i = 0; i < NumPoints; i++)
				{
					_bbox.AddPoint(Positions[i].x, Positions[i].y, Positions[i].z);
				}
			}
		}

        /// <summary>
        /// Takes a new list holding other's points, so later adds to either list do not reach the
        /// other.
        /// </summary>
        public void SetPositions(vMesh other)
        {
			ResetBBox();
            this.Positions = new List<Vector3d>(other.Positions);
        }

        /// <summary>
        /// Drops the cached box before handing out the list, since the caller may edit points.
        /// </summary>
        protected List<Vector3d> MutablePositions()
		{
			ResetBBox();
			return Positions;
		}

		public void GetPoint(int i, ref Vector3d v)
		{
			var p = Positions[i];
			v.Set(p.x, p.y, p.z);
		}
		/// <summary>
		/// Once Save with closeMesh has set Positions to null, the count comes from
		/// numPointsAfterClose instead.
		/// </summary>
		public int NumPoints => Positions != null ? Positions.Count : numPointsAfterClose;

		public const int maxPointCount = 715827882; // int.MaxValue / 3

		/// <summary>
		/// Welds points that match within 1e-6 on each axis and rebuilds Indexes from the unindexed
		/// point list, three points per triangle; returns how many degenerate triangles were
		/// dropped.
		/// </summary>
		public int OptimizePositions()
		{
			if (Indexes.Count != 0)
			{
				Log.WriteOnce("calling OptimizePositions for Indexes.Count != 0");
				Indexes.Clear();
			}

			// Non-triangle meshes keep only the first surface and get the fixed index triple 0,1,2
			// with one face, returning 0.
			if (data.topology != MeshDesc.TopologyType.Triangles)
			{
			    if (data.surfaces.Count > 1)
			        data.surfaces.RemoveRange(1, data.surfaces.Count - 1);
			    foreach (var s in data.surfaces)
			    {
			        Indexes.AddRange(new uint[] {0,1,2});
			        s.face_count = 1;
			    }
		        return 0;
			}

			double d_epsilon = 1e-6;

			var newPos = new List<Vector3d>(Positions.Count/2);
			// Triangles with repeated indexes are dropped only when there is no UV0 data;
			// otherwise every triangle is kept.
			bool removeBadTriangles = UV0.Count == 0;
			int removedCounter = 0;

			foreach (var s in data.surfaces)
			{
				// Non-regular surfaces are skipped and keep their old first_face and face_count.
				if (s.type != SurfaceDef.SurfaceType.ST_Regular)
					continue;
				int firstFace = Indexes.Count / 3;
				int first, last;
				// A positive startPointIndex selects an explicit point range; otherwise the range
				// comes from faces, e.g. first_face 2 with face_count 3 reads points 6 through 14.
				if(s.startPointIndex > 0)
				{
					first = s.startPointIndex;
					last = first + s.numPoints;
				}else
				{
					first = s.first_face * 3;
					last =  (s.first_face + s.face_count) * 3;
				}

				var newInds = new uint[3];
				int newIndOffset = 0;

				for (int i = first; i < last; i++)
				{
					Vector3d x1 = Positions[i];
					int indInNewPositions = -1;
					// Only the 50 most recently added unique points are searched, e.g. with 120 in
					// newPos j runs 70..119; a match further back is added again as a new point.
					for (int j = newPos.Count - 50 < 0 ? 0 : newPos.Count - 50; j < newPos.Count; ++j)
					{
						Vector3d x2 = newPos[j];
						if (Math.Abs(x1.x - x2.x) < d_epsilon &&
						    Math.Abs(x1.y - x2.y) < d_epsilon &&
						    Math.Abs(x1.z - x2.z) < d_epsilon)
						{
							indInNewPositions = j;
							break;
						}
					}

					if (indInNewPositions >= 0)
					{
						newInds[newIndOffset++] = (uint)indInNewPositions;
					}
					else
					{
						newPos.Add(x1);
						newInds[newIndOffset++] = (uint) (newPos.Count - 1);
					}

					// Every third point closes a triangle; for example {4,4,7} repeats index 4 and
					// is counted in removedCounter when bad triangles are being removed.
					if (newIndOffset == 3)
					{
						newIndOffset = 0;
						if (!removeBadTriangles ||
						    (newInds[0] != newInds[1] && newInds[0] != newInds[2] && newInds[1] != newInds[2]))
						{
							Indexes.AddRange(newInds);
						}
						else
						{
							removedCounter++;
						}
					}
				}

				// The surface's face range is rewritten to the triangles just emitted for it.
				s.first_face = firstFace;
				s.face_count = Indexes.Count / 3 - firstFace;
			}

			Positions = newPos;

			if (NumPoints == 0 || Indexes.Count == 0)
			{
				Log.WriteOnce(1, "empty mesh");
			}
			return removedCounter;
		}

		/// <summary>
		/// Moves points lying exactly at the lowest z down by 0.002 and those exactly at the
		/// highest z up by 0.002, e.g. z range 0..3 becomes -0.002..3.002 with inner points
		/// untouched.
		/// </summary>
		protected void Fix_Z_Fighting()
		{
			float zero_offset = 0.002f;

			double z_min = double.MaxValue;
			double z_max = double.MinValue;

			for (int i = 0; i < Positions.Count; i++)
			{
				z_min = (z_min < Positions[i].z) ? z_min : Positions[i].z;
				z_max = (z_max > Positions[i].z) ? z_max : Positions[i].z;
			}

			double new_z_min = z_min - zero_offset;
			double new_z_max = z_max + zero_offset;

			for (int i = 0; i < Positions.Count; i++)
			{
				Vector3d pos = Positions[i];
				if (pos.z == z_min)
				{
					pos.z = new_z_min;
					Positions[i] = pos;
				}
				else if (pos.z == z_max)
				{
					pos.z = new_z_max;
					Positions[i] = pos;
				}
			}
		}

		/// <summary>
		/// Stores vc as vOffset and subtracts it from every point, e.g. vc (1000,0,0) turns
		/// (1001,2,3) into (1,2,3).
		/// </summary>
		private void OffsetMesh(Vector3d vc)
		{
			if (ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.MORE_LOGS))
			{
				Log.Write("Offset for far mesh : {0}", vc);
			}

			vOffset = vc;
			for (int i = 0; i < Positions.Count; i++)
			{
				Vector3d pos = Positions[i];
				pos -= vOffset;
				Positions[i] = pos;
			}
		}

		/// <summary>
		/// Reserves room for vertexCount more points so later adds avoid repeated reallocation.
		/// </summary>
		public void GrowPositions(int vertexCount)
        {
            Positions.Capacity += vertexCount;
        }
		public void AddPoint(double x, double y, double z, bool updateBox = true)
		{
			AddPoint(new Vector3d() {x = x, y = y, z = z}, updateBox);
		}
		/// <summary>
		/// The box update goes through the bbox getter, which rebuilds a null cache from Positions,
		/// already including the new point.
		/// </summary>
		public void AddPoint(ref Vector3d v, bool updateBox = true)
		{
			Positions.Add(v);
			if (updateBox)
				bbox.AddPoint(v.x, v.y, v.z);
		}
		public void AddPoint(Vector3d v, bool updateBox = true)
		{
			AddPoint(ref v, updateBox);
		}

		public void ResetBBox()
		{
			_bbox = null;
		}

		/// <summary>
		/// The centre is the given offset when one is passed, else the box centre; only when its
		/// squared length exceeds maxFarSceneDistSq is a large extent logged and, with offset set,
		/// the mesh shifted by that centre.
		/// </summary>
		public void CheckFarMesh(bool offset = true, Vector3d? vOffset = null)
		{
		    var center = vOffset ?? bbox.GetCenter();
		    if (center.LenghtSquared > ralveto.Utils.maxFarSceneDistSq)
		    {
		        var size = bbox.GetExtent();
		        if (size.LenghtSquared > ralveto.Utils.maxFarSceneDistSq)
		        {
		            Log.Write("Mesh is far & its size is too large vc={0} vr={1}", Math.Sqrt(center.LenghtSquared),
		                Math.Sqrt(size.LenghtSquared));
		        }

		        if (offset)
		            OffsetMesh(center);
		    }
		}

		/// <summary>
		/// Per-thread scratch buffer reused by CalculateGuid; created lazily because a
		/// thread-static initializer would run on one thread only.
		/// </summary>
		[ThreadStatic]
		private static double[] vpos;

		/// <summary>
		/// Builds Id from two 64-bit hashes: the low half from positions, the high half from
		/// indexes, surface ranges, part index, source file and cylindric surfaces.
		/// </summary>
		public void CalculateGuid(int precision = 0)
		{
			var hash_lo = Hash.Reset();
			if (vpos == null)
				vpos = new double[3];
			// With precision 0 the raw coordinates are hashed.
			if (precision == 0)
			{
				for (int i = 0; i < Positions.Count; i++)
				{
					var p = Positions[i];
					vpos[0] = p.x;
					vpos[1] = p.y;
					vpos[2] = p.z;
					hash_lo.Update(vpos);
				}
			}
			else
			{
				// Each coordinate is quantized as round(abs(v)*precision + 1/precision), e.g.
				// precision 1000 and x -1.23456 give 1234.561, then 1235; the sign is dropped.
				float epsilon = 0.0f;
				if (precision != 0)
				{
					epsilon = 1.0f / precision;
				}

				for (int i = 0; i < Positions.Count; i++)
				{
					var p = Positions[i];
					vpos[0] = (long) Math.Round(Math.Abs(p.x) * precision + epsilon);
					vpos[1] = (long) Math.Round(Math.Abs(p.y) * precision + epsilon);
					vpos[2] = (long) Math.Round(Math.Abs(p.z) * precision + epsilon);
					hash_lo.Update(vpos);
				}
			}
			
			var hash_hi = Hash.Reset();
			
			hash_hi.Update(Indexes.ToArray());

            foreach(var surf in data.surfaces)
            {
            	hash_hi.Update(surf.face_count);
            	hash_hi.Update(surf.first_face);
            }

            // A zero part index and an empty source file add nothing, so they leave the hash
            // unchanged.
            if (data.partIndex != 0)
            {
            	hash_hi.Update(data.partIndex);
            }
			if (!String.IsNullOrEmpty(data.sourceFile))
			{
				hash_hi.Update(data.sourceFile);
			}


			if (data.cylindricSurfaces != null)
			{
				foreach (var cs in data.cylindricSurfaces)
				{
					hash_hi.Update(cs.min_angle);
					hash_hi.Update(cs.max_angle);
					hash_hi = cylHashWithoutAngles(cs, hash_hi);
				}
			}

			
			Id = vimexp.Utils.LongToGUID(hash_lo.Get(), hash_hi.Get());
		}

		/// <summary>
		/// Feeds the cylinder's extent, radius, origin and axis frame into the state and returns
		/// it; the caller stores the result back into hash_hi.
		/// </summary>
		public Hash.State64 cylHashWithoutAngles(CylindricSurface c_surf, Hash.State64 hash_hi) {
			hash_hi.Update(c_surf.min_x);
			hash_hi.Update(c_surf.max_x);
			hash_hi.Update(c_surf.radius);
			hash_hi.Update(c_surf.origin.x);
			hash_hi.Update(c_surf.origin.y);
			hash_hi.Update(c_surf.origin.z);
			hash_hi.Update(c_surf.axis.x);
			hash_hi.Update(c_surf.axis.y);
			hash_hi.Update(c_surf.axis.z);
			hash_hi.Update(c_surf.x_dir.x);
			hash_hi.Update(c_surf.x_dir.y);
			hash_hi.Update(c_surf.x_dir.z);
			hash_hi.Update(c_surf.y_dir.x);
			hash_hi.Update(c_surf.y_dir.y);
			hash_hi.Update(c_surf.y_dir.z);
			return hash_hi;
		}

		/// <summary>
		/// The base close does nothing and reports success.
		/// </summary>
		public virtual bool Close(bool createTinned) { return true; }
		public virtual bool Close() { return Close(false); }
		// Fills this part of a split mesh from the exporter's source; a host mesh class overrides it. The base has no source, so it fills nothing.
		protected virtual bool FillSplittedMesh(object meshSource, MeshSplitInfo msi, bool render_appearance, bool async) { return false; }
		/// <summary>
		/// True only when numPointsAfterClose is non-zero.
		/// </summary>
		public bool IsClosed => numPointsAfterClose != 0;

		private int numPointsAfterClose = 0;

		private const int tinnedStep = 20;
		/// <summary>
		/// Meshes with more than 400 points are compared through every 20th point.
		/// </summary>
		private bool UseTinned => 400 < NumPoints;

		public static bool createTinned = false;
		private List<Vector3d> thinnedPositions;

		/// <summary>
		/// Lets Save write UV data through a custom writer in place of UV0.
		/// </summary>
		public interface IStorage
		{
			void WriteData(BinaryWriter writer);
		}
		public IStorage uvStorage = null;

		/// <summary>
		/// When set, Save drops Positions, Normals and UV0 after writing, keeping the bounding box.
		/// </summary>
		public bool closeMesh;

		/// <summary>
		/// Cached after the first call; returns Positions itself for 400 points or fewer, otherwise
		/// every 20th point, e.g. 1000 points give indexes 0,20,...,980, 50 in all.
		/// </summary>
		private List<Vector3d> GetTinnedPositions()
        {
        	if (thinnedPositions == null)
            {
				if (Positions == null)
				{
					return null;
				}

	            if (!UseTinned)
	            {
		            thinnedPositions = Positions;
	            }
	            else
                {
                	thinnedPositions = new List<Vector3d>(NumPoints / tinnedStep);
                	for (int i = 0; i < NumPoints; i += tinnedStep)
                	{
                		thinnedPositions.Add(Positions[i]);
                	}
                }
            }
            return thinnedPositions;
        }
        /// <summary>
        /// Treats meshes as equal on same reference or Id; otherwise point counts must match, box
        /// centre and extent must agree within 0.001, and then the sampled points must agree.
        /// </summary>
        public bool CompareTinned(vMesh other)
        {
        	if (ReferenceEquals(this, other) || this.Id == other.Id)
		        return true;
        	if (this.NumPoints != other.NumPoints)
		        return false;

	        float epsilon = 0.001f;
	        if (!this.bbox.GetCenter().AlmostEqual(other.bbox.GetCenter(), epsilon) ||
	            !this.bbox.GetExtent().AlmostEqual(other.bbox.GetExtent(), epsilon)
	        )
	        {
		        return false;
	        }

	        // A mesh with live Positions is walked with stride 20 when tinned, while an already
	        // thinned list is walked with stride 1.
	        int tinnedStepThis = 1, tinnedstepOther = 1;
	        List<Vector3d> thisP, otherP;
	        if (Positions != null)
	        {
		        thisP = this.Positions;
		        tinnedStepThis = this.UseTinned ? tinnedStep : 1;
	        }
	        else
	        {
		        thisP = GetTinnedPositions();
		        tinnedStepThis = 1;
	        }

	        if (thisP == null)
		        return false;

	        if (other.Positions != null)
	        {
		        otherP = other.Positions;
		        tinnedstepOther = other.UseTinned ? tinnedStep : 1;
	        }
	        else
	        {
		        otherP = other.GetTinnedPositions();
		        tinnedstepOther = 1;
	        }

	        if (otherP == null)
		        return false;


			int i1 = 0, i2 = 0;
		        // When this mesh has 400 points or fewer the loop steps by 1, so every point is
		        // compared; otherwise every 20th point index drives the loop count.
		        for (int i = 0; i < this.NumPoints; i += this.UseTinned ? tinnedStep : 1)
		        {
			        if (!thisP[i1].AlmostEqual(otherP[i2], epsilon))
			        {
				        return false;
			        }

			        i1 += tinnedStepThis;
			        i2 += tinnedstepOther;
		        }

				return true;
		}

		/// <summary>
		/// Only fills the box cache, logging once when Positions is already gone.
		/// </summary>
		public void CloseMesh(bool createTinned = false)
		{
			ensureBBox();
			if (Positions == null)
				Log.WriteOnce("calling CloseMesh for closed mesh");
		}

		/// <summary>
		/// When set, Save writes a new descriptor with a fresh random id that shares this mesh's
		/// surfaces list.
		/// </summary>
		public bool clone = false;

		/// <summary>
		/// Returns false after logging any error except IOException, which is rethrown.
		/// </summary>
		public bool Save(BinaryWriter writer, SceneDef sceneDef)
		{
			// Normals are emptied first, so the normals block is written from an empty list.
			Normals.Clear();
			try
			{
				if (sceneDef.meshes == null)
					sceneDef.meshes = new List<MeshDesc>();
				if (clone)
				{
					var md = new MeshDesc();
					md.id = Guid.NewGuid();
					md.storage = new StorageDef();
					md.surfaces = data.surfaces;
					sceneDef.meshes.Add(md);
					// The stream offset is read before any list is written, so it marks where this
					// mesh's data starts.
					md.storage.offset = writer.BaseStream.Position;
				}
				else
				{
					sceneDef.meshes.Add(data);
					data.storage.offset = writer.BaseStream.Position;
				}

				// A point cloud with colours needs three colour values per point, e.g. 100 points
				// need 300.
				if (data.topology == MeshDesc.TopologyType.Points && Colors.Count > 0)
				{
					if (NumPoints * 3 != Colors.Count)
						throw new InvalidDataException(String.Format("For point cloud number of points ({0}) must be match with number of Colors ({1})", NumPoints, Colors.Count / 3));
				} 

				int fCount = 0;
				foreach (var s in data.surfaces)
				{
					fCount += s.face_count;
				}
				// Indexes past the surfaces' total faces are cut, e.g. 10 faces and 36 indexes
				// leave 30.
				if (Indexes.Count / 3 > fCount)
				{
					var message = String.Format("Mesh.Save: Indexes.Count * 3({0}) > face_count({1})", Indexes.Count * 3, fCount);
					if (Log.WarningOnce(5, message))
					{
						Log.WriteError(message, null);
					}

					Indexes.RemoveRange(fCount * 3, Indexes.Count - fCount * 3);
				}

				byte[] pad = null;

				// Lists are written in a fixed order: indexes, positions, colours, UV0 or
				// uvStorage, UV1, normals, tangents.
				Utils.WriteListUint(Indexes, writer, pad);

				Utils.WriteListDoubleToFloat(Positions, writer, pad);
				Utils.WriteListDoubleToFloat(Colors, writer);

				if (uvStorage != null)
					uvStorage.WriteData(writer);
				else
					Utils.WriteListDoubleToFloat(UV0, writer);
				Utils.WriteListDoubleToFloat(UV1, writer);

				Utils.WriteListDoubleToFloat(Normals, writer);
				Utils.WriteListDoubleToFloat(Tangents, writer);

				// The box is built before Positions is dropped so bbox stays readable afterwards.
				if (closeMesh)
				{
					ensureBBox();

					Positions = null;
					Normals = null;
					UV0 = null;
				}
			}
			catch (Exception ex)
			{
				Log.Write("Error at Mesh.Save : '{0}'", ex.Message);
				if (ex is IOException)
				    throw;
				return false;
			}

			return true;
		}

		/// <summary>
		/// The lock on meshData keeps meshes sharing it from racing: once meshData has an offset,
		/// CheckFarMesh uses it as the centre; without one, this mesh's vOffset is passed to
		/// ApplyMeshOffset.
		/// </summary>
		public bool CreateSplittedMesh(MeshData meshData, Object meshSource, MeshSplitInfo msi, bool render_appearance, bool async)
        {
            if(!FillSplittedMesh(meshSource, msi, render_appearance, async))
            	return false;
            OptimizePositions();
            lock (meshData)
            {
                CheckFarMesh(true, meshData.vOffset);
                if (!meshData.vOffset.HasValue)
                    meshData.ApplyMeshOffset(vOffset);
            }
            // Welding and offsetting moved points, so the cache is cleared; the Id is hashed last
            // from the final points.
            ResetBBox();
            CalculateGuid();
            return true;
        }

        /// <summary>
        /// Replaces the geometry with the 36-vertex box table as 12 unindexed triangles on one
        /// surface, placed at the old box centre with y lowered by half its height, e.g. centre y 5
        /// and height 4 give y 3.
        /// </summary>
        protected void SetRoomMesh()
        {
	        // Create default box.
			double[] room_vertices = {
		        -1, 1, -1, 1, 1, -1, -1, -1, -1,
		        1, 1, -1, 1, -1, -1, -1, -1, -1,
		        -1, 1, 1, -1, -1, 1, 1, 1, 1,
		        1, -1, 1, 1, 1, 1, -1, -1, 1,
		        1, 1, -1, 1, 1, 1, 1, -1, 1,
		        1, 1, -1, 1, -1, 1, 1, -1, -1,
		        -1, 1, -1, -1, -1, 1, -1, 1, 1,
		        -1, 1, -1, -1, -1, -1, -1, -1, 1,
		        -1, -1, 1, -1, -1, -1, 1, -1, 1,
		        1, -1, 1, -1, -1, -1, 1, -1, -1,
		        -1, 1, 1, 1, 1, 1, -1, 1, -1,
		        1, 1, 1, 1, 1, -1, -1, 1, -1
	        };

	        // compute offset
	        Vector3d offset;
	        double scaleY;
	        if (bbox.IsValid)
	        {
		        offset = bbox.GetCenter();
		        scaleY = (bbox.maxPt - bbox.minPt).y / 2;
	        }
	        else
	        {
		        offset = Vector3d.ZERO;
		        scaleY = 0;
	        }

	        // The old box is read before clearing, since MutablePositions drops the cache.
	        MutablePositions().Clear();
	        Indexes.Clear();

	        // UV will not calculate properly (floor as example)
	        if (UV0 != null)
		        UV0.Clear();

	        // set points
	        for (uint i = 0; i < room_vertices.Length / 3; i++)
	        {
		        AddPoint(offset.x + room_vertices[i * 3],
			        offset.y - scaleY + room_vertices[i * 3 + 1],
			        offset.z + room_vertices[i * 3 + 2]);
		        Indexes.Add(i);
	        }

	        // set faces
	        data.surfaces.Clear();
	        var defSurfaceDef = new SurfaceDef();
	        defSurfaceDef.first_face = 0;
	        defSurfaceDef.face_count = Indexes.Count / 3;
	        data.surfaces.Add(defSurfaceDef);
        }

        /// <summary>
        /// Throws for null or for an instance of exactly vMesh; a subclass instance gets the room
        /// geometry and is then closed.
        /// </summary>
        public static vMesh CreateRoomMesh(vMesh mesh)
        {
	        if (mesh == null)
	        {
		        throw new ArgumentNullException("mesh must specified");
	        }

	        if (mesh.GetType() == typeof(vMesh))
	        {
		        throw new ArgumentException("mesh must be derived from vMesh");
	        }

	        mesh.SetRoomMesh();
	        mesh.Close();

	        return mesh;
        }

        /// <summary>
        /// Adds six points at distance r along ±x, ±y and ±z from center and eight triangles; the
        /// indexes used are 0 to 5.
        /// </summary>
        public void AddBigPoint(Vector3d center, double r)
		{
			var index_count = Indexes.Count;

			AddPoint(new Vector3d(center.x - r, center.y, center.z));
			AddPoint(new Vector3d(center.x, center.y + r, center.z));
			AddPoint(new Vector3d(center.x + r, center.y, center.z));
			AddPoint(new Vector3d(center.x, center.y - r, center.z));
			AddPoint(new Vector3d(center.x, center.y, center.z + r));
			AddPoint(new Vector3d(center.x, center.y, center.z - r));
			Indexes.Add(0);
			Indexes.Add(4);
			Indexes.Add(1);

			Indexes.Add(1);
			Indexes.Add(4);
			Indexes.Add(2);

			Indexes.Add(2);
			Indexes.Add(4);
			Indexes.Add(3);

			Indexes.Add(3);
			Indexes.Add(4);
			Indexes.Add(0);

			Indexes.Add(5);
			Indexes.Add(0);
			Indexes.Add(1);

			Indexes.Add(5);
			Indexes.Add(1);
			Indexes.Add(2);

			Indexes.Add(5);
			Indexes.Add(2);
			Indexes.Add(3);

			Indexes.Add(5);
			Indexes.Add(3);
			Indexes.Add(0);
		}

		/// <summary>
		/// Returns false for lines shorter than 0.0001; otherwise appends three flat quads along
		/// the line, offset from it by multiples of thickness.
		/// </summary>
		public bool AddLine(Vector3d startPoint, Vector3d endPoint, double thickness)
		{
			if ((endPoint - startPoint).Lengh() < 0.0001f)
				return false;
			var line_plane_normal = (endPoint - startPoint).Normalise();
			var point_plane_normal = new Vector3d(line_plane_normal.z, line_plane_normal.x, line_plane_normal.y);
			var point_plane_normal_2 = line_plane_normal.Cross(point_plane_normal);

			var pt_1 = startPoint - point_plane_normal_2 * thickness * 0.5;
			var pt_4 = startPoint + point_plane_normal_2 * thickness * 0.5;
			var pt_3 = startPoint + point_plane_normal * thickness;

			var pt_2 = endPoint - point_plane_normal_2 * thickness * 0.5;
			var pt_5 = endPoint + point_plane_normal_2 * thickness * 0.5;
			var pt_6 = endPoint + point_plane_normal * thickness;

			FlatQuadrilateral(pt_1, pt_2, pt_5, pt_4);
			FlatQuadrilateral(pt_3, pt_6, pt_2, pt_1);
			FlatQuadrilateral(pt_4, pt_5, pt_6, pt_3);

			return true;
		}

		/// <summary>
		/// Pairs start and end points by position and does nothing when the counts differ.
		/// </summary>
		public void AddPlolyline(IEnumerable<Vector3d> start_points, IEnumerable<Vector3d> end_points, double thickness)
		{
			if (start_points.Count() == end_points.Count())
			{
				for (int i = 0; i < start_points.Count(); i++)
				{
					AddLine(start_points.ElementAt(i), end_points.ElementAt(i), thickness);
				}
			}
		}

		/// <summary>
		/// Appends the quad as two triangles, (p1,p2,p4) and (p4,p2,p3), as six unindexed points
		/// without adding indexes.
		/// </summary>
		private void FlatQuadrilateral(Vector3d p1, Vector3d p2, Vector3d p3, Vector3d p4)
		{
			var index_count = Indexes.Count;

			AddPoint(p1.x, p1.y, p1.z);
			AddPoint(p2.x, p2.y, p2.z);
			AddPoint(p4.x, p4.y, p4.z);

			AddPoint(p4.x, p4.y, p4.z);
			AddPoint(p2.x, p2.y, p2.z);
			AddPoint(p3.x, p3.y, p3.z);
		}
	}
}

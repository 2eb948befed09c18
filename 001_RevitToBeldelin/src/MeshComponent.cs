/*
 * Converts Revit geometry into the mesh buffers inherited from vMesh. Each surface-adding call
 * appends a SurfaceDef recording where its triangles start in Indexes, then appends points,
 * triangle indexes and, when requested, per-corner UV pairs to UV0. Cylindrical faces are stored
 * as parametric records in data.cylindricSurfaces instead of triangles. Close merges adjacent
 * cylinder pieces, checks room facets for z-fighting, registers the mesh with the current scene
 * and closes it. CreateRoom builds a standalone mesh from a room's solid, and Phases reads a
 * view's phase name and phase filter and copies the document's phases into the scene's entity
 * storage, all through DocumentStack's current scene and document.
 */
using amazon.lib;
using Autodesk.Revit.DB;
using RevitToBeldelin.Sheets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ralveto;
using static ralveto.Utils;
using vim.Vimexp2;
using vimexp;

namespace RevitToBeldelin
{
	/// <summary>
	/// Surface-adding methods append to shared inherited buffers, so successive calls accumulate
	/// into one mesh until Close is called.
	/// </summary>
	public class MeshComponent : vMesh
	{
		/// <summary>
		/// Format string for CreateRoom's failure log; {0} receives the exception message.
		/// </summary>
		internal const string FailedCreatingRoomMeshStr = "creating Room.MeshComponent: '{0}'";

		/// <summary>
		/// Read from the global settings on each access, so a changed setting applies from the next
		/// read.
		/// </summary>
		internal static int MaxFacesPerMesh => GlobalConfig.SettingsInstance.MaxMeshFaces;

		/// Adds a line-like polygon as a single triangle.
		public bool AddLineSurface(IList<XYZ> points, Transform transform)
		{
			// The first face is the current triangle count (three indexes per triangle), taken
			// before any index is added. The triangle uses the first three new points, numbered
			// from the point count before this call; points past the third are still appended and
			// counted in numPoints, but no triangle references them.
			var surf = new SurfaceDef { first_face = Indexes.Count / 3 };
			var basePointIndex = NumPoints;
			Indexes.Add((uint)(basePointIndex + 0));
			Indexes.Add((uint)(basePointIndex + 1));
			Indexes.Add((uint)(basePointIndex + 2));
			surf.face_count = 1;
			surf.numPoints = points.Count;
			surf.topology = MeshDesc.TopologyType.OpenSpace;
			data.surfaces.Add(surf);
			var v = new Vector3d();
			// A null or identity transform skips OfPoint; both branches append the points in the
			// same order, so the triangle's indexes hold either way.
			if (transform == null || transform.IsIdentity)
			{
				foreach (var p in points)
				{
					CommonUtils.ToSVector3d(p, ref v, false, false);
					AddPoint(ref v, true);
				}
			}
			else
			{
				foreach (var p in points)
				{
					CommonUtils.ToSVector3d(transform.OfPoint(p), ref v, false, false);
					AddPoint(ref v, true);
				}
			}

			return true;
		}

		/// <summary>
		/// Records a cylindrical face as a parametric cylinder and reports its angular span through
		/// grad. Returns false, after counting the reason in the scene's cylinder stats, when an
		/// edge is neither a line nearly parallel to the axis nor an arc whose normal is nearly
		/// parallel to it (absolute dot product below 0.95 fails), or when the radius exceeds the
		/// configured maximum.
		/// </summary>
		public bool AddSurface(CylindricalFace node, out int grad)
		{
			var bboxUV = node.GetBoundingBox();
			var n = 6.283186307179586 / (bboxUV.Max.U - bboxUV.Min.U);
			// U is the face's angle parameter, so its span in degrees, rounded, gives grad: a span
			// of π/2 gives 90. grad is set before any rejection, so callers get it even when false
			// is returned.
			grad = (int)(180 * (bboxUV.Max.U - bboxUV.Min.U) / Math.PI + 0.5);
			// divider is the ratio computed above, rounded to the nearest integer.
			var divider = (int)(n + 0.5);
			var axis = node.Axis;
			// Every edge of every loop is checked before anything is built, so a rejected face
			// leaves data untouched.
			foreach (EdgeArray eArray in node.EdgeLoops)
			{
				foreach (var o in eArray)
				{
					var curve = ((Edge)o).AsCurve();
					if (curve is Line l)
					{
						if (Math.Abs(l.Direction.DotProduct(axis)) < 0.95)
						{
							DocumentStack.GetCurrentScene().RevitStats.CylindricalStats.SkippedHasCurvedBound++;
							return false;
						}
					}
					else if (curve is Arc a)
					{
						if (Math.Abs(a.Normal.DotProduct(axis)) < 0.95)
						{
							DocumentStack.GetCurrentScene().RevitStats.CylindricalStats.SkippedHasCurvedBound++;
							return false;
						}
					}
					else
					{
						DocumentStack.GetCurrentScene().RevitStats.CylindricalStats.SkippedHasCurvedBound++;
						return false;
					}
				}
			}

			var surf = new SurfaceDef { type = SurfaceDef.SurfaceType.Cylindric };
			// mat_index is taken before the new SurfaceDef is added, so it refers to the last
			// surface already in data.surfaces, or is -1 when there is none.
			var cyl = new CylindricSurface
			{
				min_angle = bboxUV.Min.U,
				max_angle = bboxUV.Max.U,
				min_x = bboxUV.Min.V,
				max_x = bboxUV.Max.V,
				two_sided = node.IsTwoSided,
				mat_index = data.surfaces.Count - 1,
				divider = divider,
				orientation_matches_surface_orientation = node.OrientationMatchesSurfaceOrientation
			};
			CommonUtils.ToSVector3d(axis, ref cyl.axis, false, true);
			CommonUtils.ToSVector3d(node.Origin, ref cyl.origin, false, true);
			var cylSurface = node.GetSurface() as CylindricalSurface;
			cyl.radius = cylSurface.Radius;
			CommonUtils.ToSVector3d(cylSurface.XDir, ref cyl.x_dir, false, true);
			CommonUtils.ToSVector3d(cylSurface.YDir, ref cyl.y_dir, false, true);

			// The radius test runs after the record is filled but before either list changes, so
			// an oversized cylinder leaves only the SkippedLargeRadius count behind.
			if (cyl.radius > GlobalConfig.SettingsInstance.RevitMaxCylinderRadius)
			{
				DocumentStack.GetCurrentScene().RevitStats.CylindricalStats.SkippedLargeRadius++;
				return false;
			}

			data.surfaces.Add(surf);
			if (data.cylindricSurfaces == null)
				data.cylindricSurfaces = new List<CylindricSurface>();
			data.cylindricSurfaces.Add(cyl);
			DocumentStack.GetCurrentScene().RevitStats.CylindricalSurfaces++;
			return true;
		}

		/// <summary>
		/// A mesh with no points or no indexes is still closed when it holds a cylindric surface;
		/// only when both are missing does it return false without touching the scene.
		/// </summary>
		public override bool Close(bool createTinned)
		{
			if (NumPoints == 0 || Indexes.Count == 0)
			{
				if (data.cylindricSurfaces == null || data.cylindricSurfaces.Count == 0)
				{
					return false;
				}
			}

			// Cylinders are merged before the mesh is added to the scene and closed, so the stored
			// list is already combined when CloseMesh runs.
			TryCombineCyl();
			CheckForZFighting();
			CheckFarMesh(true, default(Vector3d?));
			CalculateGuid(0);
			DocumentStack.GetCurrentScene().Add(this);
			CloseMesh(createTinned);
			return true;
		}

		/// <summary>
		/// Appends a polymesh as one surface: points first, then each facet's vertex indexes offset
		/// by the point count before the call, so facet (0,1,2) on a mesh already holding 10 points
		/// becomes triangle 10,11,12. UVs are written per corner, six values per facet, only when
		/// renderAppearance is set and the polymesh has UVs. A cancelled pulse returns false,
		/// leaving what was added so far.
		/// </summary>
		public bool AddSurface(PolymeshTopology node, bool renderAppearance)
		{
			var surf = new SurfaceDef
			{
				first_face = Indexes.Count / 3,
				face_count = node.NumberOfFacets
			};
			data.surfaces.Add(surf);
			IList<UV> uvs = null;
			if (renderAppearance && node.NumberOfUVs > 0)
			{
				uvs = node.GetUVs();
			}

			var points = node.GetPoints();
			var basePointIndex = NumPoints;
			var v = new Vector3d();
			foreach (var p in points)
			{
				CommonUtils.ToSVector3d(p, ref v, false, false);
				AddPoint(ref v, true);
			}

			// The progress helper gets a 15000 ms threshold; its callback logs the current element
			// as name[id] or Unknown with the facet counter when processing runs longer, and the
			// message callback reports the share of facets done.
			int progressTime = 15000;
			int facetIndex = 0;
			int fragsCount = node.GetFacets().Count;
			var progress = new ProgressLongOps();
			progress.Init(null,
				(i, msg) => Export.SetProgress(msg ??
					$"processing mesh surf #{data.surfaces.Count} : {(int)(100.0 * facetIndex / fragsCount)}%"),
				() =>
				{
					string ecx = "Unknown";
					if (DocumentStack.GetCurrentScene().CurrentElementId != null)
					{
						var e = DocumentStack.GetCurrentDocument().GetElement(DocumentStack.GetCurrentScene().CurrentElementId);
						if (e != null)
						{
							ecx = $"{e.Name}[{e.Id.IntegerValue}]";
						}
					}

					Log.Write("CreateMesh time is longer than {0}s [{1}], frags {2}/{3}",
						progressTime / 1000, ecx, facetIndex, fragsCount);
					return Export.GetProgressMsg();
				},
				progressTime);

			foreach (PolymeshFacet facet in node.GetFacets())
			{
				if (!progress.Pulse())
					return false;
				facetIndex++;
				Indexes.Add((uint)(facet.V1 + basePointIndex));
				Indexes.Add((uint)(facet.V2 + basePointIndex));
				Indexes.Add((uint)(facet.V3 + basePointIndex));
				if (uvs != null)
				{
					UV0.Add(uvs[facet.V1].U);
					UV0.Add(uvs[facet.V1].V);
					UV0.Add(uvs[facet.V2].U);
					UV0.Add(uvs[facet.V2].V);
					UV0.Add(uvs[facet.V3].U);
					UV0.Add(uvs[facet.V3].V);
				}
			}

			// A decal quad is added only when the current decal has four corner entries, its
			// texture id is set, and this polymesh has exactly four points.
			if (DocumentStack.GetCurrentScene().CurrentDecal.Count == 4)
			{
				if (!DocumentStack.GetCurrentScene().CurrentDecalTextureId.IsEmpty() && points.Count == 4)
				{
					AddDecal(points, node);
				}
			}

			progress.Done();
			return true;
		}

		/// <summary>
		/// Builds a textured quad for the current decal over a four-point polymesh. The normal
		/// comes from points 0, 1 and 2; if both its X and Y parts exceed 0.01, only an empty
		/// SurfaceDef is added. Otherwise the quad goes on the plane the normal mostly faces,
		/// offset 0.01 along the normal, and its corners are written into the passed points list.
		/// </summary>
		void AddDecal(IList<XYZ> points, PolymeshTopology node)
		{
			double gp = 0.01;
			XYZ u = points[1] - points[0], v = points[2] - points[0];
			XYZ norm = u.CrossProduct(v).Normalize();
			vim.Vector2 leftaxis = new vim.Vector2();
			vim.Vector2 rightaxis = new vim.Vector2();
			// Size comes from the decal's corners: top_left (1, 3) and bottom_right (4, 1) give
			// scaleX 3 and scaleY 2.
			double scaleX = DocumentStack.GetCurrentScene().CurrentDecal["bottom_right-1"].x -
								DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x;
			double scaleY = DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].y -
								DocumentStack.GetCurrentScene().CurrentDecal["bottom_right-1"].y;
			var w = 1.0;
			int i;
			if (Math.Abs(norm.X) > gp && Math.Abs(norm.Y) > gp)
			{
				data.surfaces.Add(new SurfaceDef { first_face = 0, face_count = 0 });
			}
			else
			{
				SurfaceDef surf = new SurfaceDef();
				// Normal mainly along X, so the quad lies in a Y-Z plane; left is the quad's
				// minimum Y when top_left x is negative, otherwise its maximum Y.
				if (Math.Abs(norm.X) > gp)
				{
					leftaxis.x = (float)points.GetMinY();
					leftaxis.y = (float)points.GetMaxZ();
					rightaxis.x = (float)points.GetMaxY();
					rightaxis.y = (float)points.GetMinZ();
					var left = (DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x < 0
						? leftaxis.x
						: rightaxis.x);
					// A negative bottom_left y is relative to the quad's lowest Z (lowest Z 10 and
					// y -2 give bottom 8); a non-negative y is used as an absolute Z.
					var bottom = (DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y < 0
						? rightaxis.y + DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y
						: DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y);
					// gp becomes the X coordinate: with norm.X positive the quad sits at
					// points[1].X + 0.01, with norm.X negative at points[1].X - 0.01, moving it
					// off the face along the normal.
					gp = (norm.X < 0 ? gp : gp * -1);
					gp = points[1].X - gp;
					// Corners 1 and 3 take Y = left minus top_right x, corners 0 and 2 add scaleX;
					// the top pair is raised by scaleY and every Z is lowered by norm.Z.
					points[1] = new XYZ(gp, left - DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x,
						(bottom + scaleY) - norm.Z);
					points[0] = new XYZ(gp,
						left - DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x + scaleX,
						(bottom + scaleY) - norm.Z);
					points[3] = new XYZ(gp, left - DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x,
						(bottom) - norm.Z);
					points[2] = new XYZ(gp,
						left - DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x + scaleX,
						(bottom) - norm.Z);
				}
				else if (Math.Abs(norm.Y) > gp)
				{
					// Normal mainly along Y, so the quad lies in an X-Z plane at points[0].Y moved
					// by 0.01 times norm.Y.
					w = norm.Y;
					leftaxis.x = (float)points.GetMinX();
					leftaxis.y = (float)points.GetMaxZ();
					rightaxis.x = (float)points.GetMaxX();
					rightaxis.y = (float)points.GetMinZ();
					// left defaults to the first point's X plus top_left x; it becomes top_left x
					// itself when both the quad's X span and the decal's left and right x are
					// symmetric about zero, or when the quad's maximum X is within 0.01 of
					// top_right x.
					var left = points[0].X + DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x;
					if (
						rightaxis.x == -leftaxis.x)
						if (DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x ==
							-DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x)
							left = DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x;
					if (Math.Abs(Math.Abs(rightaxis.x - DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x)) <
						gp)
						left = DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x;
					var bottom = (DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y < 0
						? rightaxis.y + DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y
						: DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y);
					var centery = points[0].Y + gp * w;
					points[2] = new XYZ(left, centery, bottom);
					points[3] = new XYZ(left + scaleX, centery, bottom);
					points[0] = new XYZ(left, centery, bottom + scaleY);
					points[1] = new XYZ(left + scaleX, centery, bottom + scaleY);
				}
				else
				{
					// Remaining case, a mainly horizontal face: decal corner x and y are used
					// directly and each Z is moved by 0.01 times norm.Z.
					points[0] = new XYZ(DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].x,
						(double)DocumentStack.GetCurrentScene().CurrentDecal["top_left-1"].y,
						points[0].Z + gp * norm.Z);
					points[1] = new XYZ(DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].x,
						(double)DocumentStack.GetCurrentScene().CurrentDecal["top_right-1"].y,
						points[1].Z + gp * norm.Z);
					points[2] = new XYZ(DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].x,
						(double)DocumentStack.GetCurrentScene().CurrentDecal["bottom_left-1"].y,
						points[2].Z + gp * norm.Z);
					points[3] = new XYZ(DocumentStack.GetCurrentScene().CurrentDecal["bottom_right-1"].x,
						(double)DocumentStack.GetCurrentScene().CurrentDecal["bottom_right-1"].y,
						points[3].Z + gp * norm.Z);
					w = -norm.Z;
				}

				// The decal surface starts at the current triangle count, with face_count set to
				// the polymesh facet count plus two.
				surf = new SurfaceDef
				{
					first_face = Indexes.Count / 3,
					face_count = node.NumberOfFacets + 2
				};
				data.surfaces.Add(surf);
				i = NumPoints;
				Vector3d sv = new Vector3d();
				foreach (var p in points)
				{
					CommonUtils.ToSVector3d(p, ref sv, false, false);
					AddPoint(sv, true);
				}

				// Two triangles with one winding, then the same corners with reversed winding, so
				// the decal shows from both sides; each pair is followed by its twelve per-corner
				// UV values.
				Indexes.Add((uint)(0 + i));
				Indexes.Add((uint)(2 + i));
				Indexes.Add((uint)(1 + i));

				Indexes.Add((uint)(1 + i));
				Indexes.Add((uint)(2 + i));
				Indexes.Add((uint)(3 + i));
				UV0.Add(0);
				UV0.Add(1);
				UV0.Add(0);
				UV0.Add(0);
				UV0.Add(1);
				UV0.Add(1);
				UV0.Add(1);
				UV0.Add(1);
				UV0.Add(0);
				UV0.Add(0);
				UV0.Add(1);
				UV0.Add(0);
				Indexes.Add((uint)(2 + i));
				Indexes.Add((uint)(0 + i));
				Indexes.Add((uint)(1 + i));

				Indexes.Add((uint)(2 + i));
				Indexes.Add((uint)(1 + i));
				Indexes.Add((uint)(3 + i));
				UV0.Add(0);
				UV0.Add(0);
				UV0.Add(0);
				UV0.Add(1);
				UV0.Add(1);
				UV0.Add(1);
				UV0.Add(0);
				UV0.Add(0);
				UV0.Add(1);
				UV0.Add(1);
				UV0.Add(1);
				UV0.Add(0);
			}
		}

		/// <summary>
		/// Copies facets startPol to startPol+numPolys-1 into a new surface, giving every corner
		/// its own point through AddPoint with its last argument false; no indexes are written.
		/// With async false, one log line appears after 15 s, then progress is sent at most every
		/// 500 ms by the scene's stopwatch, and a true SetProgress result aborts with false.
		/// </summary>
		bool CreateSplitMesh(PolymeshTopology node, int startPol, int numPolys, bool renderAppearance, bool async)
		{
			int endPol = startPol + numPolys;
			var longTimeWarned = false;
			int progressTime = 15000;
			var sw = Stopwatch.StartNew();
			var lastProgTime = sw.ElapsedMilliseconds;
			var lastTime = lastProgTime;
			var currentId = startPol;
			var remaining = numPolys;

			var surf = new SurfaceDef
			{
				first_face = Indexes.Count / 3,
				face_count = numPolys
			};
			data.surfaces.Add(surf);
			var hasUVs = renderAppearance && node.NumberOfUVs > 0;
			for (int i = startPol; i < endPol; i++)
			{
				var pol = node.GetFacet(i);
				if (!async)
				{
					if (!longTimeWarned)
					{
						if (sw.ElapsedMilliseconds - lastTime > progressTime)
						{
							longTimeWarned = true;
							string ecx = "Unknown";
							if (DocumentStack.GetCurrentScene().CurrentElementId != null)
							{
								var e = DocumentStack.GetCurrentDocument().GetElement(DocumentStack.GetCurrentScene().CurrentElementId);
								if (e != null)
								{
									ecx = $"{e.Name}[{e.Id.IntegerValue}]";
								}
							}

							// The logged counters are the range's first facet index and its size,
							// not the current position.
							Log.Write("CreateMesh time is longer than {0}s [{1}], frags {2}/{3}",
								progressTime / 1000, ecx, currentId, remaining);
						}
					}
					else
					{
						if (DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds - lastProgTime > 500)
						{
							lastProgTime = DocumentStack.GetCurrentScene().stats._sw.ElapsedMilliseconds;
							// Percentage is relative to the range: facet 150 of a 200-facet range
							// starting at 100 reports 25%.
							if (Export.SetProgress(
								$"processing mesh surf #{data.surfaces.Count} : {(int)(100.0 * (i - startPol) / remaining)}%"))
								return false;
						}
					}
				}

				if (hasUVs)
				{
					var uv = node.GetUV(pol.V1);
					UV0.Add(uv.U);
					UV0.Add(uv.V);
					uv = node.GetUV(pol.V2);
					UV0.Add(uv.U);
					UV0.Add(uv.V);
					uv = node.GetUV(pol.V3);
					UV0.Add(uv.U);
					UV0.Add(uv.V);
				}

				var p = node.GetPoint(pol.V1);
				AddPoint(p.X, p.Y, p.Z, false);
				p = node.GetPoint(pol.V2);
				AddPoint(p.X, p.Y, p.Z, false);
				p = node.GetPoint(pol.V3);
				AddPoint(p.X, p.Y, p.Z, false);
			}

			return true;
		}

		/// Creates a copy with new point lists.
		internal MeshComponent Clone()
		{
			// The serialize-then-deserialize round trip gives the copy its own data object, so
			// edits to either mesh's surfaces or cylinders stay separate; the initializer sets
			// only these four members.
			return new MeshComponent()
			{
				Indexes = new List<uint>(Indexes),
				Positions = new List<Vector3d>(Positions),
				Colors = new List<double>(Colors),
				data = MeshDesc.Deserialize(MeshDesc.SerializeToBytes(data))
			};
		}

		/// <summary>
		/// Applies the inverse of trans to every position in place; a null or identity transform
		/// leaves the points untouched.
		/// </summary>
		internal void TransformPointsInv(vim.Transform_d trans)
		{
			if (trans == null || trans.IsIdentity) return;
			var pos = MutablePositions();
			vim.Vector3d v = new vim.Vector3d();

			for (int i = 0; i < pos.Count; i++)
			{
				v.Set(pos[i].x, pos[i].y, pos[i].z);
				v = trans.TransformPointInv(v);
				pos[i] = new Vector3d(v.x, v.y, v.z);
			}
		}

		/// <summary>
		/// meshSource is cast to ExportMeshSource; the material id is appended to the split's skin
		/// materials only after the facet range was copied.
		/// </summary>
		protected override bool FillSplittedMesh(object meshSource, MeshSplitInfo msi, bool renderAppearance, bool async)
		{
			var src = meshSource as ExportMeshSource;
			if (!CreateSplitMesh(src.Node, msi.start_poly, msi.num_polys, renderAppearance, async))
				return false;
			msi.meshData.skinMaterials.Add(src.CurrentMaterialId);
			return true;
		}

		/// <summary>
		/// Merges cylinder records that are pieces of one cylinder adjoining in angle: each is
		/// hashed without its angles, the list is sorted by hash then min_angle, and one pass
		/// widens the first record of each run and removes the rest.
		/// </summary>
		private void TryCombineCyl()
		{
			// Same cylinder means axis, origin, x_dir and y_dir differ by at most 1e-6 in squared
			// length, radius and x range by at most 0.001, and a's max_angle meets b's min_angle
			// within 0.001, so b must directly follow a.
			bool IsCylSame(CylindricSurface a, CylindricSurface b)
			{
				const double delta = 1e-6;
				const double tolerance = 0.001;
				if ((a.axis - b.axis).LenghtSquared > delta) return false;
				if ((a.origin - b.origin).LenghtSquared > delta) return false;
				if (Math.Abs(a.radius - b.radius) > tolerance) return false;
				if (Math.Abs(a.min_x - b.min_x) > tolerance) return false;
				if (Math.Abs(a.max_x - b.max_x) > tolerance) return false;
				if (Math.Abs(a.max_angle - b.min_angle) > tolerance) return false;
				if ((a.x_dir - b.x_dir).LenghtSquared > delta) return false;
				if ((a.y_dir - b.y_dir).LenghtSquared > delta) return false;
				return true;
			}

			if (data.cylindricSurfaces == null || data.cylindricSurfaces.Count < 2) return;
			foreach (var cyl in data.cylindricSurfaces)
			{
				cyl.hash = cylHashWithoutAngles(cyl, vim.Hash.Reset(0ul)).Get();
			}

			// Angles within 0.001 compare equal, so such records have no fixed order after
			// sorting.
			data.cylindricSurfaces.Sort((a, b) =>
				a.hash != b.hash ? (a.hash > b.hash ? 1 : -1) :
				Math.Abs(a.min_angle - b.min_angle) <= 0.001 ? 0 :
				a.min_angle > b.min_angle ? 1 : -1);
			var firstCyl = data.cylindricSurfaces[0];
			var maxAngle = firstCyl.max_angle;
			int firstIdx = 0, sameCylsCount = 1;
			for (int i = 1; i < data.cylindricSurfaces.Count; i++)
			{
				var cyl = data.cylindricSurfaces[i];
				// Each record is compared with the first of the current run, whose max_angle
				// changes only when the run ends. Example: [0, π/2] then [π/2, π] on one cylinder
				// become a single record [0, π].
				if (IsCylSame(firstCyl, cyl))
				{
					maxAngle = cyl.max_angle;
					sameCylsCount++;
				}
				else
				{
					if (sameCylsCount > 1)
					{
						firstCyl.max_angle = maxAngle;
						// After the removal, i is set to firstIdx + 1, where the mismatching
						// record now sits, and that record starts the next run.
						data.cylindricSurfaces.RemoveRange(firstIdx + 1, sameCylsCount - 1);
						i = firstIdx + 1;
					}

					firstCyl = cyl;
					firstIdx = i;
					sameCylsCount = 1;
				}
			}

			// A run reaching the end of the list is closed here, since the loop closes a run only
			// on a mismatch.
			if (sameCylsCount > 1)
			{
				firstCyl = data.cylindricSurfaces[firstIdx];
				firstCyl.max_angle = maxAngle;
				data.cylindricSurfaces.RemoveRange(firstIdx + 1, sameCylsCount - 1);
			}
		}

		/// <summary>
		/// Only meshes of elements whose category parses as RoomFacet are treated; no current
		/// element, or one without a category, leaves the mesh as is.
		/// </summary>
		private void CheckForZFighting()
		{
			if (DocumentStack.GetCurrentScene().CurrentElementId == null)
				return;
			var currentElement = DocumentStack.GetCurrentDocument().GetElement(DocumentStack.GetCurrentScene().CurrentElementId);
			var ot = ObjectDesc.ObjectType.UnknownRvtObject;
			if ((currentElement != null) && (currentElement.Category != null))
				ot = CommonUtils.ParseType(currentElement.Category);
			if (ot == ObjectDesc.ObjectType.RoomFacet)
			{
				Fix_Z_Fighting();
			}
		}

		/// <summary>
		/// Builds a standalone mesh from the room calculator's solid, triangulating each face and
		/// giving every triangle three new points. Returns null when there is no solid, no points
		/// result, Revit throws InvalidOperationException, or another exception occurs, which is
		/// logged once. The mesh is neither closed nor added to the scene here.
		/// </summary>
		internal static MeshComponent CreateRoom(RoomCalculator rc, SpatialElement room)
		{
			MeshComponent ret = null;
			Mesh mesh2 = null;
			Vector3d v = new Vector3d();
			try
			{
				var solid = rc.GetGeometry(room);
				if (solid == null)
				{
					return null;
				}

				ret = new MeshComponent();
				var surface = new SurfaceDef
				{
					first_face = ret.Indexes.Count / 3
				};
				foreach (Face face in solid.Faces)
				{
					mesh2 = face.Triangulate();
					if ((mesh2 != null))
					{
						for (var i = 0; i < mesh2.NumTriangles; i++)
						{
							var triangle = mesh2.get_Triangle(i);
							var p0 = triangle.get_Vertex(0);
							var p1 = triangle.get_Vertex(1);
							var p2 = triangle.get_Vertex(2);
							CommonUtils.ToSVector3d(p0, ref v, false, false);
							ret.AddPoint(ref v, true);
							CommonUtils.ToSVector3d(p1, ref v, false, false);
							ret.AddPoint(ref v, true);
							CommonUtils.ToSVector3d(p2, ref v, false, false);
							ret.AddPoint(ref v, true);
							// Indexes take the index count itself, so they run 0, 1, 2 and onward,
							// each triangle referring to the three points just appended.
							ret.Indexes.Add((uint)ret.Indexes.Count);
							ret.Indexes.Add((uint)ret.Indexes.Count);
							ret.Indexes.Add((uint)ret.Indexes.Count);
						}
					}
				}

				if (ret.NumPoints == 0) return null;
				// face_count is derived from the point count: 12 points from first face 0 give 4
				// triangles.
				surface.face_count = (ret.NumPoints / 3) - surface.first_face;
				ret.data.surfaces.Add(surface);
			}
			catch (Autodesk.Revit.Exceptions.InvalidOperationException)
			{
				return null;
			}
			catch (Exception ex)
			{
				Log.WriteOnce(FailedCreatingRoomMeshStr, ex.Message);
				return null;
			}

			return ret;
		}
	}

	public static class Phases
	{
		/// <summary>
		/// Returns the view's phase element name; an empty string when the document is invalid, the
		/// id invalid or the element missing; and New Construction when the view has no phase
		/// parameter. Exceptions, including one from a null view, are logged and the empty result
		/// returned.
		/// </summary>
		static public string GetCurrentPhaseName(Autodesk.Revit.DB.View view)
		{
			string phase = "";

			try
			{
				if (view.Document != null && view.Document.IsValidObject)
				{
					Parameter parameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE);

					if (parameter != null)
					{
						ElementId phaseId = parameter.AsElementId();
						if (phaseId != ElementId.InvalidElementId)
						{
							Element phaseElement = view.Document.GetElement(phaseId);
							if (phaseElement != null)
							{
								phase = phaseElement.Name;
							}
						}
					}
					else
					{
						phase = "New Construction";
					}
				}
			}
			catch (Exception e)
			{
				Log.Write("GetCurrentPhaseName exception: {0}", e.ToString());
			}
			return phase;
		}

		/// <summary>
		/// Maps the phase filter by substring match on its lowercased name, returning at the first
		/// hit, so check order decides overlaps: Show Previous + New gives PreviousAndNew. Missing
		/// parameter or invalid id gives None; an unusable view, no match, or a logged exception
		/// gives Complete.
		/// </summary>
		static public PhaseFilterEnum GetPhaseFilterView(Autodesk.Revit.DB.View view)
		{
			PhaseFilterEnum result = PhaseFilterEnum.Complete;
			try
			{
				if (view != null && view.Document != null && view.Document.IsValidObject)
				{
					Parameter parameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER);

					ElementId phaseId;

					if (parameter == null || ((phaseId = parameter.AsElementId()) == ElementId.InvalidElementId))
					{
						result = PhaseFilterEnum.None;
					}
					else
					{
						var name = view.Document.GetElement(phaseId).Name.ToLower();

						if (name.Contains("complete"))
							return PhaseFilterEnum.Complete;
						if (name.Contains("demo + new"))
							return PhaseFilterEnum.DemolishedAndNew;
						if (name.Contains("show all"))
							return PhaseFilterEnum.All;
						if (name.Contains("previous + demo"))
							return PhaseFilterEnum.PreviousAndDemolished;
						if (name.Contains("previous + new"))
							return PhaseFilterEnum.PreviousAndNew;
						if (name.Contains("previous phase"))
							return PhaseFilterEnum.Previous;
						if (name.Contains("show new"))
							return PhaseFilterEnum.New;
					}
				}
			}
			catch (Exception ex)
			{
				Log.WriteOnce(1, "Error at GetPhaseFilterView : " + ex.Message);
			}
			return result;
		}

		/// <summary>
		/// Adds one PhaseDef per document phase to the scene's entity storage, keyed by the phase's
		/// integer id. A failed sequence-number read is logged and the phase is still added without
		/// it; any other failure is logged and ends the loop.
		/// </summary>
		public static void ExportPhases()
		{
			try
			{
				Autodesk.Revit.DB.PhaseArray phases = DocumentStack.GetCurrentDocument().Phases;
				EntityStorage es = DocumentStack.GetCurrentScene().EntityStorage;
				foreach (Autodesk.Revit.DB.Phase phase in phases)
				{
					vim.PhaseDef def = new vim.PhaseDef() {name = phase.Name,};
					try
					{
						def.sequence_number = phase.get_Parameter(BuiltInParameter.PHASE_SEQUENCE_NUMBER).AsInteger();
					}
					catch (Exception e)
					{
						Log.WriteError("ExportPhases.get PHASE_SEQUENCE_NUMBER", e);
					}

					es.AddPhase(phase.Id.IntegerValue, def);
				}
			}
			catch (Exception e)
			{
				Log.WriteError("ExportPhases", e);
			}
		}
	}
}

using Vector3 = vim.Vector3;
using Matrix4 = ralveto.Matrix4;
using System;
using Autodesk.Navisworks.Api.Interop.ComApi;
using vimexp;
using static ralveto.Extension;

using vMesh = vim.Vimexp2.vMesh;

namespace Evvirel {

	/// <summary>
	/// Navisworks geometry listener – converts COM callbacks into vimexp meshes
	/// </summary>
	public class CallbackGeomListener : InwSimplePrimitivesCB {
		#region Public Enums

		public enum ProjectionType {
			PlaneYX,
			Plane_YX,
			PlaneZX,
			Plane_ZX,
			PlaneZY,
			Plane_ZY
		}

		#endregion

		#region Private Fields

		// Minimum squared length for UV tuple
		private readonly double min_sq2;

		// Reusable buffer to avoid allocations
		private float[] cc = new float[4];

		#endregion

		#region Public Props

		/// <summary>Transformation matrix to apply to vertices</summary>
		public Matrix4 Transform { get; set; } = null;

		/// <summary>Current world scale (affects line thickness)</summary>
		public double WorldScale { get; set; }

		/// <summary>Target meshes (line/point)</summary>
		public vMesh[] Meshes { get; set; } = null;

		/// <summary>Vertex properties flags</summary>
		public nwEVertexProperty VertexProps { get; set; }

		/// <summary>Detected topology type (arbitrary last detected)</summary>
		public MeshDesc.TopologyType? Topology { get; set; } = null;

		/// <summary>Whether to export points</summary>
		public bool ExportPoints { get; set; }

		/// <summary>Whether to export lines</summary>
		public bool OptionsExportLines { get; set; } = false;

		#endregion

		#region Constructor

		public CallbackGeomListener() {
			double tmp = 1E-3 * 1E-3;
			min_sq2 = tmp * tmp; // 1e-12
		}

		#endregion

		#region Primitives Implementation

		/// <summary>
		/// Line creation with thickness by world scale
		/// </summary>
		public void Line(InwSimpleVertex v1, InwSimpleVertex v2) {
			// Topology stays Lines when lines are skipped. When they are exported it reports
			// Triangles, because the line goes into Meshes[0] with the triangles.
			Topology = MeshDesc.TopologyType.Lines;
			if (!OptionsExportLines) {
				return;
			}
			Topology = MeshDesc.TopologyType.Triangles;

			// Convert COM arrays to Vector3d (double) for maximum precision
			((Array)v1.coord).CopyTo(cc, 0);
			// cc is one shared buffer, so each vertex must be read before the next CopyTo. A COM
			// array longer than four elements makes CopyTo throw.
			Vector3d A = new Vector3d(cc[0], cc[1], cc[2]);
			((Array)v2.coord).CopyTo(cc, 0);
			Vector3d B = new Vector3d(cc[0], cc[1], cc[2]);

			// Apply transformation
			if (Transform != null) {
				Transform.Mul(ref A);
				Transform.Mul(ref B);
			}

			Vector3d BA = B - A;
			double len2 = BA.LenghtSquared;
			double thick = GetThickness(len2);
			Meshes[0].AddLine(new Vector3d(A.x, A.y, A.z), new Vector3d(B.x, B.y, B.z), thick);
		}

		/// <summary>
		/// Adds a point considering vertex colors if available and applying transformation
		/// </summary>
		private void addPoint(int topoIndex, InwSimpleVertex v1) {
			// Meshes[topoIndex] must exist. Point passes 1, so Meshes needs two entries whenever
			// ExportPoints is on.
			Array coord = (Array)v1.coord;
			var topoMesh = Meshes[topoIndex];

			// Only the first three color components are appended per point.
			if ((VertexProps & nwEVertexProperty.eCOLOR) != 0) {
				((Array)v1.color).CopyTo(cc, 0);
				topoMesh.Colors.Add(cc[0]);
				topoMesh.Colors.Add(cc[1]);
				topoMesh.Colors.Add(cc[2]);
			}

			coord.CopyTo(cc, 0);
			Vector3d A = new Vector3d(cc[0], cc[1], cc[2]);

			if (Transform != null) {
				Transform.Mul(ref A);
			}
			else {
				A = new Vector3d(A.x, A.y, A.z);
			}

			topoMesh.AddPoint(ref A, true);
		}

		/// <summary>
		/// Point geometry only
		/// </summary>
		public void Point(InwSimpleVertex v1) {
			Topology = MeshDesc.TopologyType.Points;
			if (!ExportPoints) {
				return;
			}
			// Index 1 is the point mesh; triangles and lines go to index 0.
			addPoint(1, v1);
		}


		/// <summary>
		/// Snap points are ignored. The empty body still satisfies InwSimplePrimitivesCB.
		/// </summary>
		public void SnapPoint(InwSimpleVertex v1) {
		}

		/// <summary>
		/// Adds the three transformed triangle vertices to the main mesh
		/// </summary>
		public void Triangle(InwSimpleVertex v1, InwSimpleVertex v2, InwSimpleVertex v3) {
			Topology = MeshDesc.TopologyType.Triangles;

			((Array)v1.coord).CopyTo(cc, 0);
			Vector3d A = new Vector3d(cc[0], cc[1], cc[2]);
			((Array)v2.coord).CopyTo(cc, 0);
			Vector3d B = new Vector3d(cc[0], cc[1], cc[2]);
			((Array)v3.coord).CopyTo(cc, 0);
			Vector3d C = new Vector3d(cc[0], cc[1], cc[2]);

			if (Transform != null) {
				Transform.Mul(ref A);
				Transform.Mul(ref B);
				Transform.Mul(ref C);
			}

			// Vertices are appended in callback order, which keeps the winding as delivered.
			var mesh = Meshes[0];
			mesh.AddPoint(ref A, true);
			mesh.AddPoint(ref B, true);
			mesh.AddPoint(ref C, true);
		}

		#endregion

		#region UV Computation & Thickness Utilities

		/// <summary>
		/// Vector triangle area double squared formula |u x v|^2
		/// </summary>
		public static double TriSquareSq(Vector3d u, Vector3d v) {
			// |u x v| is twice the triangle area, so this returns (2·area)². For example,
			// u=(1,0,0) and v=(0,1,0) give 1 for an area of 0.5.
			return new Vector3(
				u.y * v.z - u.z * v.y,
				u.z * v.x - u.x * v.z,
				u.x * v.y - u.y * v.x).LengthSquared();
		}

		#endregion

		#region Helpers

		/// <summary>
		/// Determines the projection plane for texture coordinates
		/// </summary>
		public ProjectionType GetProjectionType(Vector3 v) {
			// The largest absolute component picks the plane, with ties going to Y, then X. For
			// example, (1,1,0) gives PlaneZX, and the zero vector gives Plane_ZX.
			if (Math.Abs(v.Y) >= Math.Abs(v.X) && Math.Abs(v.Y) >= Math.Abs(v.Z)) {
				return v.Y > 0 ? ProjectionType.PlaneZX : ProjectionType.Plane_ZX;
			}
			else if (Math.Abs(v.X) >= Math.Abs(v.Y) && Math.Abs(v.X) >= Math.Abs(v.Z)) {
				return v.X > 0 ? ProjectionType.PlaneZY : ProjectionType.Plane_ZY;
			}
			else {
				return v.Z > 0 ? ProjectionType.PlaneYX : ProjectionType.Plane_YX;
			}
		}

		/// <summary>
		/// Z of the result is always 0. Plane_YX takes the default branch and keeps X and Y
		/// unchanged.
		/// </summary>
		private void CalcTexCoords(ref Vector3 A, ProjectionType pt) {
			switch (pt) {
				case ProjectionType.PlaneZX:
					A = new Vector3(-A.X, -A.Z, 0);
					break;
				case ProjectionType.Plane_ZX:
					A = new Vector3(A.X, -A.Z, 0);
					break;
				case ProjectionType.PlaneZY:
					A = new Vector3(A.Y, -A.Z, 0);
					break;
				case ProjectionType.Plane_ZY:
					A = new Vector3(-A.Y, -A.Z, 0);
					break;
				case ProjectionType.PlaneYX:
					A = new Vector3(-A.X, A.Y, 0);
					break;
				default:
					A = new Vector3(A.X, A.Y, 0);
					break;
			}
		}

		/// <summary>
		/// Heuristic line thickness depending on scene scale
		/// </summary>
		private double GetThickness(double length) {
			// Depends on WorldScale alone. For example, 500 gives 1, 50 gives 0.1, 1 gives 0.05,
			// 0.5 gives 0.01, and 0.3 or below gives 0.001.
			if (WorldScale > 300d) return 1;
			if (WorldScale > 30d) return 0.1;
			if (WorldScale >= 1d) return 0.05;
			if (WorldScale > 0.3) return 0.01;
			return 0.001;
		}

		#endregion
	}
}

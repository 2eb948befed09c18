/*
 * Static helpers for the export covering geometry, coordinate transforms, site location, a
 * registry lookup and export settings. Planar loops are projected into 2D for Poly2Tri
 * triangulation, and reference models and base-point positionings get their transforms here.
 * ExportSettings combines built-in defaults, registry flags and a settings file. Several helpers
 * catch exceptions and return an empty string, null or an identity-based result instead of
 * throwing.
 */
using Poly2Tri;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using System.Text;
using ralveto;
using vim;
using vimexp;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Datatype;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TS = Tekla.Structures.Model;
using TSG = Tekla.Structures.Geometry3d;
using Tekla.Structures.Model.UI;
using amazon.lib;
using static vim.HostApp;
using System.Collections;
using TSM = Tekla.Structures.Model;
using System.Security.Cryptography;
using Tekla.Structures.Plugins;

namespace Evvirel
{
	static class Utils
	{
		/// <summary>
		/// Returns an empty string when the model cannot be created or queried, whatever the
		/// exception.
		/// </summary>
		public static string GetModelPath()
		{
			try
			{
				return new Tekla.Structures.Model.Model().GetInfo().ModelPath;
			}
			catch
			{
				return String.Empty;
			}

		}

		public static double Max(double d1, double d2)
		{
			return (d1 > d2 ? d1 : d2);
		}

		/// <summary>
		/// Both bounds are inclusive: Clamp(12, 0, 10) gives 10 and Clamp(-1, 0, 10) gives 0.
		/// </summary>
		public static double Clamp(double value, double min, double max)
		{
			if (value < min)
				return min;

			if (value > max)
				return max;

			return value;
		}

		/// <summary>
		/// Triangulates the planar outer loop loops[0] with holes loops[1..]. It builds a frame
		/// from the first edge and the point farthest from that edge's line, rotates points into
		/// it, and triangulates the two in-plane coordinates. contour is cleared and refilled with
		/// three rotated-back vertices per triangle, so the indices run 0, 1, 2…; two triangles
		/// give six vertices and indices 0–5. Returns null on any exception, such as an outer loop
		/// with fewer than two points.
		/// </summary>
		public static int[] Triangulate(List<List<Vector>> loops, ref List<Vector> contour)
		{
			try
			{
				List<Vector> loop = loops[0];

				Vector versor1 = new Vector(loop[1] - loop[0]);
				int ind = 0;
				double maxValue = 0;

				for (int i = 2; i < loop.Count; i++)
				{
					double value = versor1.Cross(new Vector(loop[i] - loop[0])).GetLength();

					if (maxValue < value)
					{
						maxValue = value;
						ind = i;
					}
				}

				Vector vec2 = new Vector(loop[ind] - loop[0]);

				// The cross product of the edge and the far-point vector is normal to the loop's
				// plane; the third axis is then crossed from that normal and the edge.
				Vector vec1 = versor1.Cross(vec2);
				vec1.Normalize();

				versor1.Normalize();
				Vector vec3 = vec1.Cross(versor1);
				vec3.Normalize();

				Matrix matrix = new Matrix();

				matrix[0, 0] = vec1.X; matrix[0, 1] = vec1.Y; matrix[0, 2] = vec1.Z;
				matrix[1, 0] = versor1.X; matrix[1, 1] = versor1.Y; matrix[1, 2] = versor1.Z;
				matrix[2, 0] = vec3.X; matrix[2, 1] = vec3.Y; matrix[2, 2] = vec3.Z;

				Matrix matrixT = matrix.GetTranspose();

				double x = 0;

				List<PolygonPoint> polyline = new List<PolygonPoint>();

				foreach (var point in loop.Select(v => new Vector(matrixT * v)))
				{
					x = point.X;
					// The Z result becomes the 2D x and the Y result the 2D y; the rebuild after
					// triangulation swaps them back. The shared out-of-plane coordinate is kept in
					// x.
					polyline.Add(new PolygonPoint(point.Z, point.Y));
				}

				Polygon p = new Polygon(polyline);

				for (int i = 1; i < loops.Count; i++)
				{
					Polygon hole = new Polygon(loops[i].Select(v => new Vector(matrixT * v)).Select(flat => new PolygonPoint(flat.Z, flat.Y)).ToList());
					p.AddHole(hole);
				}

				P2T.Triangulate(p);

				contour.Clear();
				List<int> indices = new List<int>();

				foreach (var triangle in p.Triangles)
				{
					foreach (var point in triangle.Points)
					{
						Vector vector = new Vector(matrix * new Vector(x, point.Y, point.X));
						contour.Add(vector);
						indices.Add(indices.Count);
					}
				}

				return indices.ToArray();
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Yields the project base point's positioning first when one exists, then always an
		/// identity Origin entry, so the sequence has one or two items.
		/// </summary>
		public static IEnumerable<vim.Positioning> GetAvailablePositionings()
		{
			var basePoint = ProjectInfo.GetProjectBasePoint();
			if (basePoint != null)
			{
				vim.Positioning positioning = GetPositioning(basePoint);
				yield return positioning;
			}
			yield return new vim.Positioning
			{
				Name = "Origin",
				Transform = vim.Transform_d.CreateIdentity()
			};
		}

		public static IEnumerable<vim.Positioning> GetCustomPositionings()
		{
			return ProjectInfo.GetBasePoints().Select(basePoint => GetPositioning(basePoint));
		}

		/// <summary>
		/// Starts from identity and returns it unchanged when model is null or any step throws.
		/// Otherwise the reference model's position, divided by the scene scale, goes into the
		/// fourth row and its Scale into m33. When a project base point exists, its frame is
		/// multiplied by this local matrix and the product's rotation and translation rows are
		/// copied back.
		/// </summary>
		public static vim.SceneReferenceLocation GenerateReferenceModelMatrix(Tekla.Structures.Model.ReferenceModel model)
		{
			var result = new vim.SceneReferenceLocation
			{
				m00 = 1,
				m01 = 0,
				m02 = 0,
				m03 = 0,
				m10 = 0,
				m11 = 1,
				m12 = 0,
				m13 = 0,
				m20 = 0,
				m21 = 0,
				m22 = 1,
				m23 = 0,
				m30 = 0,
				m31 = 0,
				m32 = 0,
				m33 = 1
			};

			try
			{
				var basePoint = ProjectInfo.GetProjectBasePoint();
				double scale = SceneDesc.GetScale();
				Tekla.Structures.Geometry3d.Matrix transform = null;

				if (basePoint != null)
				{
					Point point = basePoint.ConvertFromBasePoint(new Point(0, 0, 0));
					Vector v = new Vector(point);
					// Each axis is the unit vector from the converted origin to a converted unit
					// point, so it follows the base point's orientation.
					Vector axisX = GetAxisVector(basePoint, new Point(1, 0, 0), v);
					Vector axisY = GetAxisVector(basePoint, new Point(0, 1, 0), v);
					Vector axisZ = GetAxisVector(basePoint, new Point(0, 0, 1), v);

					transform = new Tekla.Structures.Geometry3d.Matrix
					{
						[0, 0] = axisX.X,
						[0, 1] = axisX.Y,
						[0, 2] = axisX.Z,
						[1, 0] = axisY.X,
						[1, 1] = axisY.Y,
						[1, 2] = axisY.Z,
						[2, 0] = axisZ.X,
						[2, 1] = axisZ.Y,
						[2, 2] = axisZ.Z,
						[3, 0] = point.X / scale,
						[3, 1] = point.Y / scale,
						[3, 2] = point.Z / scale
					};
				}

				if (model == null)
					return result;

				result.m33 = model.Scale;
				result.m30 = model.Position.X / scale;
				result.m31 = model.Position.Y / scale;
				result.m32 = model.Position.Z / scale;

				// Only nonzero rotations are applied, and the rotation is about Y, with degrees
				// turned into radians. For example, 90° gives an X basis of (0, 0, -1).
				if (model.Rotation != 0)
				{
					double angle = model.Rotation * Math.PI / 180;
					var xBasis = new vim.Vector3d
					{
						x = Math.Cos(angle),
						y = 0,
						z = -Math.Sin(angle)
					};
					var yBasis = new vim.Vector3d
					{
						x = 0,
						y = 1,
						z = 0
					};
					var zBasis = new vim.Vector3d
					{
						x = Math.Sin(angle),
						y = 0,
						z = Math.Cos(angle)
					};

					result.m00 = xBasis.x;
					result.m01 = xBasis.y;
					result.m02 = xBasis.z;
					result.m10 = yBasis.x;
					result.m11 = yBasis.y;
					result.m12 = yBasis.z;
					result.m20 = zBasis.x;
					result.m21 = zBasis.y;
					result.m22 = zBasis.z;
				}

				if (transform == null)
					return result;

				var localTransform = new Tekla.Structures.Geometry3d.Matrix
				{
					[0, 0] = result.m00,
					[0, 1] = result.m01,
					[0, 2] = result.m02,
					[1, 0] = result.m10,
					[1, 1] = result.m11,
					[1, 2] = result.m12,
					[2, 0] = result.m20,
					[2, 1] = result.m21,
					[2, 2] = result.m22,
					[3, 0] = result.m30,
					[3, 1] = result.m31,
					[3, 2] = result.m32
				};
				transform *= localTransform;

				result.m00 = transform[0, 0];
				result.m01 = transform[0, 1];
				result.m02 = transform[0, 2];
				result.m10 = transform[1, 0];
				result.m11 = transform[1, 1];
				result.m12 = transform[1, 2];
				result.m20 = transform[2, 0];
				result.m21 = transform[2, 1];
				result.m22 = transform[2, 2];
				result.m30 = transform[3, 0];
				result.m31 = transform[3, 1];
				result.m32 = transform[3, 2];
				return result;
			}
			catch
			{
				return result;
			}
		}

		/// <summary>
		/// Latitude and longitude are fixed values; only Angle comes from the model, as the negated
		/// north direction, so a north direction of 30 gives -30.
		/// </summary>
		public static vim.SiteLocation GetSiteLocation(Tekla.Structures.Model.Model model)
		{
			double nothDir = model.GetInfo().NorthDirection;

			return new vim.SiteLocation
			{
				Latitude = 45,
				Longitude = 0,
				PlaceName = string.Empty,
				Angle = -nothDir
			};
		}

		/// <summary>
		/// Reads Location under the current user's 64-bit registry view, and falls back to local
		/// machine when the user key or its value is missing. Returns empty when neither key exists
		/// or on any exception. If the machine key exists but has no such string value, the result
		/// is null.
		/// </summary>
		public static string GetEvvirelLocation()
		{
			try
			{
				var ckU = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Registry64);
				var ckL = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);

				var ck = ckU.OpenSubKey("SOFTWARE\\Daltalia LLC\\Beldelin");
				if (ck?.GetValue("Location") == null)
					ck = ckL.OpenSubKey("SOFTWARE\\Daltalia LLC\\Beldelin");

				if (ck == null)
					return string.Empty;

				return ck.GetValue("Location") as string;
			}
			catch(Exception ex)
			{
				DorviLin.SLog.Write("On GetEvvirelLocation: {0}", new object[]
				{
					ex.ToString()
				});
				return string.Empty;
			}
		}

		/// <summary>
		/// Unit vector from originVector to the converted point; a zero-length difference gives NaN
		/// components.
		/// </summary>
		private static Vector GetAxisVector(BasePoint basePoint, Point point, Vector originVector)
		{
			var result = new Vector(basePoint.ConvertFromBasePoint(point) - originVector);
			return new Vector(result.X / result.GetLength(), result.Y / result.GetLength(), result.Z / result.GetLength());
		}

		/// <summary>
		/// Builds a transform that rotates by AngleToNorth about Z and translates so that the base
		/// point's model location lands on its east/west, north/south and elevation values. All
		/// lengths are divided by 304.8, and the angle goes straight into Cos and Sin. For example,
		/// with angle 0, model X 304.8 and east/west 609.6, the X translation is 2 − 1 = 1.
		/// </summary>
		private static vim.Positioning GetPositioning(Tekla.Structures.Model.BasePoint basePoint)
		{
			var transform = new ralveto.Matrix4(false)
			{
				_14 = basePoint.EastWest / 304.8,
				_24 = basePoint.NorthSouth / 304.8,
				_34 = basePoint.Elevation / 304.8
			};

			var vector = new ralveto.Matrix4(false)
			{
				_14 = basePoint.LocationInModelX / 304.8,
				_24 = basePoint.LocationInModelY / 304.8,
				_34 = basePoint.LocationInModelZ / 304.8
			};

			double angle = basePoint.AngleToNorth;

			var basisTransform = new ralveto.Matrix4(false);
			basisTransform.SetBasisX(Math.Cos(angle), Math.Sin(angle), 0.0);
			basisTransform.SetBasisY(-Math.Sin(angle), Math.Cos(angle), 0.0);
			basisTransform.SetBasisZ(0.0, 0.0, 1.0);

			vector = basisTransform * vector;

			transform._14 = transform._14 - vector._14;
			transform._24 = transform._24 - vector._24;
			transform._34 = transform._34 - vector._34;

			return new vim.Positioning
			{
				Name = basePoint.Name,
				// The product keeps its translation in the fourth column; Transform_d reads the
				// bases from the rows and the origin from the fourth row, so it takes the transpose.
				Transform = new vim.Transform_d((transform * basisTransform).transpose(), true, false)
			};
		}


		/// <summary>
		/// Settings start from the private constructor's defaults, are adjusted by registry flags,
		/// and are then overridden from tekla_export_settings.txt through
		/// GlobalConfig.LoadSettings.
		/// </summary>
		internal class ExportSettings
		{
			const int Version = 0;
			public bool SplitNWDToScenes { get; private set; }
			public int MaxDepth { get; private set; }
			public bool NoProps { get; private set; }
			public bool SceneTransform { get; private set; }
			public bool SFL_props { get; private set; }
			public bool CheckGeomExist { get; private set; }
			public bool LogAllModelItem { get; private set; }
			public int FileVersion { get; private set; }
			public bool CheckCylinder { get; private set; }
			public bool UseDefaultModelMatrix { get; private set; }
			public bool AddNodeForMultiplyRoots { get; private set; }
			public int LimitedMeshPrecision { get; private set; }
			public bool SkipTextObjects { get; private set; }

			/// <summary>
			/// Leaves every property at its type default, false or 0; the export defaults come only
			/// from the private constructor.
			/// </summary>
			public ExportSettings()
			{

			}

			/// <summary>
			/// The int argument only selects this overload; its value is never read.
			/// </summary>
			private ExportSettings(int dummy)
			{
				MaxDepth = 50;
				SplitNWDToScenes = true;
				NoProps = false;
				SceneTransform = false;
				SFL_props = true;
				CheckGeomExist = true;
				UseDefaultModelMatrix = false;
				AddNodeForMultiplyRoots = true;
				LimitedMeshPrecision = 1000;

				LoadFromRegistry();
			}

			/// <summary>
			/// Each value read from the global configuration replaces the default and is logged
			/// only when it differs from it.
			/// </summary>
			private void LoadFromRegistry()
			{
				int maxDepth = ralveto.Utils.GlobalConfig.GetNavisMaxHierarchyDepth(MaxDepth);
				if (MaxDepth != maxDepth)
				{
					amazon.lib.Log.Write($"MaxDepth from registy = {maxDepth}");
					MaxDepth = maxDepth;
				}

				// Splitting into scenes stays on unless the disable flag is set.
				bool splitScenes = !ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.Export_NWD_Scenes_Disable);
				if (SplitNWDToScenes != splitScenes)
				{
					amazon.lib.Log.Write($"SplitNWDToScenes from registy = {splitScenes}");
					SplitNWDToScenes = splitScenes;
				}

				bool noProps = ralveto.Utils.GlobalConfig.HasLogFlags(ralveto.Utils.GlobalConfig.LogFlag.No_Props);
				if (noProps != NoProps)
				{
					amazon.lib.Log.Write($"NoProps from registy = {noProps}");
					NoProps = noProps;
				}
			}

			/// <summary>
			/// Log flags are reset before the defaults read them in LoadFromRegistry. A memberwise
			/// copy of the defaults is passed to LoadSettings together with them. The callback
			/// resets LimitedMeshPrecision to 1000 unless its base-10 log is whole. For example,
			/// 100 and 10000 pass, 500 fails because its log is about 2.7, and a negative value
			/// gives NaN and is reset.
			/// </summary>
			public static ExportSettings Create()
			{
				ralveto.Utils.GlobalConfig.ResetLogFlags();
				var defaultSettings = new Utils.ExportSettings(1);
				var standartSettings = (Utils.ExportSettings)defaultSettings.MemberwiseClone();
				ExportSettings settings = ralveto.Utils.GlobalConfig.LoadSettings<Utils.ExportSettings>("tekla_export_settings.txt", defaultSettings, standartSettings, (exportSettings =>
				{
					double pow = Math.Log10(exportSettings.LimitedMeshPrecision);
					if (pow != Math.Truncate(pow))
					{
						amazon.lib.Log.Write("Invalid LimitedMeshPrecision ({0}). Setting to default. ", new object[] { exportSettings.LimitedMeshPrecision });
						exportSettings.LimitedMeshPrecision = 1000;
					}
				}), null, null);
				return settings;
			}
		}
	}
}

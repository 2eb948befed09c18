using System;
using System.Collections.Generic;
using System.IO;

using amazon.lib;
using ICSharpCode.SharpZipLib.Core;

namespace vim
{
	public partial class MarkerAPI
	{
		/// <summary>
		/// Reads one BCF viewpoint into m, the reverse of bcf_exportViewpointAsync: the camera, lines
		/// and clipping planes go from metres and the exchange file's axes (X = -x, Y = -z, Z = y) back
		/// to feet and world coordinates; the components go through the host (env) to visual
		/// operations and a camera target; the snapshot is copied. Each field gets the time given.
		/// </summary>
		private ResultInfo bcf_importViewpoint(IEnvBCF env, SMarker m, DateTime time, Dictionary<string, bcf.VisualizationInfo> viewpoints, Dictionary<string, bcf.SnapShot> snapshots, bcf.ViewPoint view, bool first)
		{
			bcf.VisualizationInfo info = null;
			bcf.SnapShot snap = null;
			if (viewpoints != null && !string.IsNullOrEmpty(view.Viewpoint))
				viewpoints.TryGetValue(view.Viewpoint, out info);
			if (snapshots != null && !string.IsNullOrEmpty(view.Snapshot))
				snapshots.TryGetValue(view.Snapshot, out snap);
			if (info == null && snap == null)
				return new ResultInfo(Result.NoChanges);

			if (info != null)
			{
				SMarker.CameraTransform ct = null;
				if (info.PerspectiveCamera != null)
				{
					var c = info.PerspectiveCamera;
					ct = bcf_importCamera(SMarker.CameraTransform.CameraType.Perspective, c.CameraViewPoint, c.CameraDirection, c.CameraUpVector);
					ct.fov = (float)c.FieldOfView;
				}
				else if (info.OrthogonalCamera != null)
				{
					var c = info.OrthogonalCamera;
					ct = bcf_importCamera(SMarker.CameraTransform.CameraType.Orthogonal, c.CameraViewPoint, c.CameraDirection, c.CameraUpVector);
					ct.viewToWorldScale = (float)M2Foot(c.ViewToWorldScale);
				}

				List<SMarker.Plane> sectioncuts = null;
				if (info.ClippingPlanes != null && info.ClippingPlanes.Length > 0)
				{
					sectioncuts = new List<SMarker.Plane>(info.ClippingPlanes.Length);
					foreach (var cp in info.ClippingPlanes)
					{
						if (cp.Location == null || cp.Direction == null)
							continue;
						// The exchange file's direction is the reverse of the plane normal (see the export).
						var d = new bcf.Direction { X = cp.Direction.X, Y = cp.Direction.Y, Z = cp.Direction.Z }.Normalise();
						var n = new Vector3 { x = (float)d.X, y = (float)-d.Z, z = (float)d.Y };
						var p = bcf_toViewer(cp.Location);
						double dist = -(n.x * p.x + n.y * p.y + n.z * p.z);
						sectioncuts.Add(new SMarker.Plane { normal = n, dist = (float)dist, exist_bind = true, normal_bind = n, dist_bind = dist });
					}
				}

				List<SMarker.Line> lines = null;
				if (info.Lines != null && info.Lines.Length > 0)
				{
					lines = new List<SMarker.Line>(info.Lines.Length);
					foreach (var l in info.Lines)
					{
						if (l.StartPoint == null || l.EndPoint == null)
							continue;
						lines.Add(new SMarker.Line {
							start = bcf_toViewer(l.StartPoint).ToVector3(),
							end = bcf_toViewer(l.EndPoint).ToVector3()
						});
					}
				}

				if (env != null)
				{
					if (info.Components != null)
					{
						var res = env.ImportVisual(info.Components);
						if (!res.Result.IsOk)
							return res.Result;
						m.visual_operations = res.VisualOperations;
						m.t_visual_operations = time;
					}
					if (ct != null)
					{
						// The host looks for the target in its scene with the camera and the cuts as
						// the viewer shows them.
						var bind = new BindTransform(project);
						var marker_sectioncuts = new List<Marker.Plane>();
						if (sectioncuts != null)
							foreach (var p in sectioncuts)
								marker_sectioncuts.Add(new Marker.Plane(true, bind, p));
						var target = env.FindTarget(new Marker.CameraTransform(true, bind, ct), marker_sectioncuts);
						if (target.Result.res == Result.UserCancel)
							return target.Result;
						if (target.Result.IsOk && target.Finded)
						{
							ct.target = target.target_world_coords;
							ct.target_bind = target.target_world_coords.ToVector3d();
							ct.exist_target = true;
						}
					}
				}

				if (ct != null)
				{
					m.camera = ct;
					m._t_camera = time;
				}
				if (sectioncuts != null)
				{
					m.sectioncuts = sectioncuts;
					m._t_sectioncuts = time;
				}
				if (lines != null)
				{
					m.lines = lines;
					m.t_lines = time;
				}
			}

			if (snap != null && snap.stream != null)
			{
				// Each viewpoint gets its own copy, as one snapshot file may be named by several.
				var stream = new MindTouch.IO.ChunkedMemoryStream();
				StreamUtils.Copy(snap.stream, stream, new byte[64 * 1024]);
				snap.stream.Position = 0;
				stream.Position = 0;
				string ext = Path.GetExtension(view.Snapshot);
				if (string.IsNullOrEmpty(ext)) ext = ".png";
				m.snapshot = new SMarker.Snapshot { filename = Guid.NewGuid().ToString() + ext, data_original = stream };
				m._t_snapshot = time;
			}
			return ResultInfo.Ok;
		}

		// A point of the exchange file, in metres and its axes, in feet and world axes.
		private Vector3d bcf_toViewer(bcf.Point p)
		{
			return new Vector3d(M2Foot(p.X), M2Foot(p.Y), M2Foot(p.Z)).FromBCF();
		}

		private SMarker.CameraTransform bcf_importCamera(SMarker.CameraTransform.CameraType type, bcf.Point position, bcf.Direction direction, bcf.Direction up)
		{
			var d = new bcf.Direction { X = direction.X, Y = direction.Y, Z = direction.Z }.Normalise();
			var u = new bcf.Direction { X = up.X, Y = up.Y, Z = up.Z }.Normalise();
			var ct = new SMarker.CameraTransform { type = type, exist_bind = true };
			ct.position_bind = bcf_toViewer(position);
			ct.forward_bind = new Vector3d(d.X, d.Y, d.Z).FromBCF().ToVector3();
			ct.up_bind = new Vector3d(u.X, u.Y, u.Z).FromBCF().ToVector3();
			// Without a 3D bind the stored world pose is the bind pose.
			ct.position = ct.position_bind.ToVector3();
			ct.forward = ct.forward_bind;
			ct.up = ct.up_bind;
			return ct;
		}

		/// <summary>
		/// Copies the view of from (bind, camera, lines, visual operations, section cuts) and its
		/// snapshot into to, with their times.
		/// </summary>
		private static void bcf_copyViewAndSnapshot(SMarker from, SMarker to)
		{
			to.bind3d = from.bind3d;
			to._t_bind3d = from._t_bind3d;
			to.camera = from.camera;
			to._t_camera = from._t_camera;
			to.lines = from.lines;
			to.t_lines = from.t_lines;
			to.visual_operations = from.visual_operations;
			to.t_visual_operations = from.t_visual_operations;
			to.sectioncuts = from.sectioncuts;
			to._t_sectioncuts = from._t_sectioncuts;
			to.snapshot = from.snapshot;
			to._t_snapshot = from._t_snapshot;
		}
	}
}

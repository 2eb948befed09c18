/*
 * Fills a scene descriptor with camera, sun time and project location from a Revit view and
 * document, mapping Revit's (X, Y, Z) to (X, Z, -Y). NewSceneDesc passes nulls, so only the units
 * are set to meters. NewProjectDesc fills the rest when it is given a camera and a document.
 */
using Autodesk.Revit.DB;
using System;
using vim.Vimexp2;
using vimexp;
using Vector3 = vim.Vector3;

namespace RevitToBeldelin
{
	public class SceneDesc : SceneDescriptor
	{
		private SceneDesc(View3D camera, Document document)
		{
			if (camera != null)
			{
				var f = camera.GetOrientation().ForwardDirection.Normalize();
				// For example, eye (1, 2, 3) becomes (1, 3, -2); direction and up use the same
				// swap.
				data.cam_pos = new Vector3
				{
					x = (float)camera.GetOrientation().EyePosition.X,
					y = (float)camera.GetOrientation().EyePosition.Z,
					z = -(float)camera.GetOrientation().EyePosition.Y
				};
				data.cam_dir = new Vector3
				{
					x = (float)f.X,
					y = (float)f.Z,
					z = -(float)f.Y
				};
				data.cam_up = new Vector3
				{
					x = (float)camera.GetOrientation().UpDirection.X,
					y = (float)camera.GetOrientation().UpDirection.Z,
					z = -(float)camera.GetOrientation().UpDirection.Y
				};

				var sc = camera.SunAndShadowSettings;
				if (sc != null)
				{
					var date = sc.ActiveFrameTime.ToLocalTime();
					// In Lighting mode the frame time is ignored and today's noon is used instead.
					if (sc.SunAndShadowType == SunAndShadowType.Lighting)
					{
						date = DateTime.Now;
						date = new DateTime(date.Year, date.Month, date.Day, 12, 0, 0);
					}

					data.year = date.Year;
					data.month = date.Month;
					data.day = date.Day;
					data.hour = date.Hour;
					data.minutes = date.Minute;
				}
			}

			data.units = vimexp.Units.meter;

			if (document != null)
			{
				var siteLocation = document.SiteLocation;
				data.obsolete_rotation = 0;
				// The latitude is scaled and floored to an int; 50 is used when there is no site
				// location.
				if (siteLocation != null)
					data.obsolete_latitude = (int) Math.Floor(siteLocation.Latitude * 57.29577);
				else
					data.obsolete_latitude = 50;
				// Linked documents and those without an active location keep rotation 0 and no
				// location. The position is read at the internal origin, and its angle is stored
				// as whole degrees.
				if (document.ActiveProjectLocation != null && !document.IsLinked)
				{
					var basePoint = new XYZ(0, 0, 0);
					var pp = document.ActiveProjectLocation.GetProjectPosition(basePoint);
					data.location = new vimexp.ProjectLocation
					{
						EastWest = pp.EastWest,
						NorthSouth = pp.NorthSouth,
						Angle = pp.Angle,
						Elevation = pp.Elevation
					};
					data.obsolete_rotation = (int) (180 * pp.Angle / Math.PI);
				}
			}
		}

		public static SceneDesc NewSceneDesc()
		{
			return new SceneDesc(null, null);
		}
		public static SceneDesc NewProjectDesc(View3D camera, Document document)
		{
			return new SceneDesc(camera, document);
		}
	}
}

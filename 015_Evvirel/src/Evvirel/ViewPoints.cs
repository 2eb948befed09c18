/*
 * Reads, applies and exports the saved camera views of the active Navisworks document.
 * GetViewpointsData flattens the saved-view tree behind a default entry. SetEvvirelSchedulerView
 * applies the first view whose display name matches, with its camera, colour, transparency and
 * hidden overrides. Export writes the current view, and optionally every saved view, into the
 * sheets, making each view current before its sections are read. Points map (x, y, z) to (-x, z,
 * -y) divided by Utils.GetScale, and UpdatedSectionsToBox builds its box planes in that frame.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Interop.ComApi;
using System;
using System.Collections.Generic;
using System.Text;
using v = Autodesk.Navisworks.Api;

using vim;

namespace Evvirel {
	public static class ViewPoints
	{
		/// <summary>
		/// A null list is ignored; otherwise the planes and the flag are handed to SB17Tools.
		/// </summary>
		public static void SectionsExecute(List<SPlane5> planes, bool isEnable = true)
		{
			if (planes == null)
				return;

			SB17Tools.EnableEvvirelSectionPlanes(planes, isEnable);
		}

		/// <summary>
		/// Folders add no entry themselves but recurse into their children. Each saved viewpoint
		/// adds one entry, and other item types are skipped.
		/// </summary>
		private static void AppendDataFromSavedItem(this List<ViewpointData> viewpointsData, SavedItem item)
		{
			FolderItem folder;
			SavedViewpoint savedViewpoint;
			if ((folder = item as FolderItem) != null)
			{
				foreach (var item1 in folder.Children)
					viewpointsData.AppendDataFromSavedItem(item1);
			}
			else if ((savedViewpoint = item as SavedViewpoint) != null)
				viewpointsData.Add(new ViewpointData(savedViewpoint));
		}
		/// <summary>
		/// On error the exception is logged and the entries gathered so far are returned, which
		/// always include the default entry.
		/// </summary>
		public static List<ViewpointData> GetViewpointsData()
		{
			var data = new List<ViewpointData>();
			// The first entry always stands for the current camera and has an empty GUID.
			// SetEvvirelSchedulerView treats this same name as "do nothing".
			data.Add(new ViewpointData ("Default view", Guid.Empty) );
			try
			{
				FolderItem folder = (FolderItem)v.Application.ActiveDocument.SavedViewpoints.RootItem;
				foreach (var item in folder.Children)
					data.AppendDataFromSavedItem(item);
			}
			catch( Exception e)
			{
				amazon.lib.Log.WriteError("GetViewpointsData", e);
			}
			return data;
		}

		/// <summary>
		/// Moves the camera, then rebuilds temporary colour, transparency and hidden state from the
		/// view. ao is returned even when ContainsAppearanceOverrides is false. vo stays null when
		/// the view has no visibility overrides.
		/// </summary>
		static void ApplySavedViewpoint(SavedViewpoint sv, out AppearanceOverrides ao, out VisibilityOverrides vo)
        {
			Application.ActiveDocument.ActiveView.CopyViewpointFrom(sv.Viewpoint, ViewChange.FromCamera);

			ao = sv.GetAppearanceOverrides();
			vo = null;
			// Оверрайды от сохраненных видов не сбрасываются при переключении на другой вид,
			// поэтому перед установкой оверрайдов из сохраненного вида все временные материалы сбрасываются
			Autodesk.Navisworks.Api.Application.ActiveDocument.Models.ResetAllTemporaryMaterials();

			if (sv.ContainsAppearanceOverrides && ao != null)
			{
				// Colour and transparency are applied independently, so an override that carries
				// only one of them leaves the other as the reset left it.
				foreach (MaterialOverride mo in ao.MaterialOverrides)
				{
					var modelItems = new List<ModelItem>(new[] { mo.Item }); // creates a list with one value OfModelItem mo.Item
					
					if (mo.Color != null)
						Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryColor(modelItems, mo.Color);// sets materials color mo.Color with list of ModelsItems modelItems

					if (mo.Transparency != null)
						Autodesk.Navisworks.Api.Application.ActiveDocument.Models.OverrideTemporaryTransparency(modelItems, mo.Transparency.Value); // sets nullable double? transparency mo.Transparency with list of ModelsItems modelItems
				}
			}

			if (sv.ContainsVisibilityOverrides)
			{
				vo = sv.GetVisibilityOverrides();
				if (vo != null)
				{
					// Clearing first makes every item visible again, so items hidden by an earlier
					// view do not stay hidden.
					Autodesk.Navisworks.Api.Application.ActiveDocument.Models.ResetAllHidden();
					amazon.lib.Log.Write("Visibility Overrides has found. Reset All Hidden");

					ModelItemCollection hiddenItemsCollection = vo.Hidden;
					if (hiddenItemsCollection != null && !hiddenItemsCollection.IsEmpty)
					{
						Autodesk.Navisworks.Api.Application.ActiveDocument.Models.SetHidden(hiddenItemsCollection, true);
						amazon.lib.Log.Write("New visibility overrides applied");
					}
				}
			}
		}

		/// <summary>
		/// Searches depth-first. Folders are only searched, never matched. The first leaf with a
		/// matching name that is a SavedViewpoint is applied and ends the search; a matching item
		/// of another type is passed over.
		/// </summary>
		static bool SelectViewEvvirelScheduler(SavedItem item, string sheduler_view, out AppearanceOverrides ao, out VisibilityOverrides vo)
		{
			FolderItem folder = item as FolderItem;
			ao = null;
			vo = null;
			if (folder != null)
			{
				foreach (var item1 in folder.Children)
				{
					if (SelectViewEvvirelScheduler(item1, sheduler_view, out ao, out vo))
						return true;
				}
			}
			else
			{
				if (item.DisplayName == sheduler_view)
				{
					SavedViewpoint sv = item as SavedViewpoint;
					if (sv != null)
					{
						ApplySavedViewpoint(sv, out ao, out vo);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// An empty name or the default entry returns at once, with null outputs and the flag
		/// false. The flag is set only after a view has been applied. Errors are logged and leave
		/// the flag false.
		/// </summary>
		public static void SetEvvirelSchedulerView(string sheduler_view, out bool userViewpointIsActivated, out AppearanceOverrides ao, out VisibilityOverrides vo)
		{
			ao = null;
			vo = null;
			userViewpointIsActivated = false;
			if (String.IsNullOrEmpty(sheduler_view) || sheduler_view == "Default view") return;
			try
			{
				FolderItem folder = (FolderItem)v.Application.ActiveDocument.SavedViewpoints.RootItem;
				foreach (var item in folder.Children)
				{
					if (SelectViewEvvirelScheduler(item, sheduler_view, out ao, out vo))
					{
						userViewpointIsActivated = true;
						break;
					}
				}
			}
			catch (Exception e)
			{
				amazon.lib.Log.WriteError("SetEvvirelSchedulerView", e);
			}
		}
		/// <summary>
		/// The running total is passed through the parameter: each leaf adds one and each folder
		/// adds its children's totals, so the result is the leaf count.
		/// </summary>
		static int GetViewPointsCount( InwOpSavedView viewpoint, int count)
		{
			InwOpFolderView opFolder = viewpoint as InwOpFolderView;
			if (opFolder != null)
			{
				foreach( object item in opFolder.SavedViews())
				{
					count = GetViewPointsCount( (InwOpSavedView)item, count);
				}
			}
			else
			{
				count++;
			}
			return count;
		}
		/// <summary>
		/// Each folder passes on a copy of the path with its own name appended, plus a fresh hash
		/// set. Duplicates are therefore detected only among leaves that sit directly in the same
		/// folder. Exceptions are caught per node, so the siblings of a failing item still export.
		/// </summary>
		static void ExportHierarhy(VSHEETS vsheets, InwOpSavedView viewpoint, ProgressBar pb, List<string> fpath, ref HashSet<ulong> vp_hashes )
		{
			if (pb.isCanceled)
				return;

			try
			{
				InwOpFolderView opFolder = viewpoint as InwOpFolderView;
				if (opFolder != null)
				{
					List<string> newpath = new List<string>(fpath);
					newpath.Add(opFolder.name);
					HashSet<ulong> temp_vp_hashes = new HashSet<ulong>();
					foreach ( InwOpSavedView item in opFolder.SavedViews())
					{
						ExportHierarhy(vsheets, item, pb, newpath, ref temp_vp_hashes);
					}
				}
				else
				{
					ExportViewPoint(vsheets, viewpoint, pb, fpath, ref vp_hashes);
				}
			}
			catch( Exception e)
			{
				amazon.lib.Log.WriteError("ExportHierarhy viewpoints", e);
			}
		}
		/// <summary>
		/// Stores the live camera and sections under the fixed id current_view and makes that id
		/// the home viewpoint. Nothing is added when there is no current view.
		/// </summary>
		static void ExportCurrentView(VSHEETS vsheets)
		{
			var anView = v.ComApi.ComApiBridge.State.CurrentView;
			if (anView != null)
			{
				SViewPoint5Import svp = new SViewPoint5Import { guid = anView.GetHashCode().ToString(), name = "current view" };
				svp.camera = toSCameraCOM(anView);
				svp.owningSourceId = System.IO.Path.GetFileNameWithoutExtension(v.Application.ActiveDocument.FileName);
				svp.sections = SB17Tools.GetSection(SB17Tools.RequestType.ExportCurrentView);

				svp.guid = "current_view";

				vsheets.Viewpoints5.homeGuid = svp.guid;
				vsheets.Add(svp);
			}
		}
		/// <summary>
		/// Replaces the sections with six planes, in this order: a pair along the dominant vertical
		/// direction, two horizontal planes, then a perpendicular vertical pair. Missing planes are
		/// taken from the document bounding box. A list with fewer than two planes is left as it
		/// is.
		/// </summary>
		public static void UpdatedSectionsToBox(List<SPlane5> svp_sections)
		{
			try
			{
				if (svp_sections.Count < 2)
					return;

				double scale = Utils.GetScale();
				double maxX, maxZ, maxY, minX, minZ, minY;
				BoundingBox3D bb = v.Application.ActiveDocument.GetBoundingBox(true);
				// The box is brought into the export frame by negating X and Y and keeping Z as
				// height. Negation swaps min and max, so each bound is chosen by comparison: X
				// from 2 to 10 gives minX -10 and maxX -2.
				maxX = -bb.Max.X > -bb.Min.X ? -bb.Max.X : -bb.Min.X;
				maxZ = bb.Max.Z > bb.Min.Z ? bb.Max.Z : bb.Min.Z;
				maxY = -bb.Max.Y > -bb.Min.Y ? -bb.Max.Y : -bb.Min.Y;

				minX = -bb.Max.X < -bb.Min.X ? -bb.Max.X : -bb.Min.X;
				minZ = bb.Max.Z < bb.Min.Z ? bb.Max.Z : bb.Min.Z;
				minY = -bb.Max.Y < -bb.Min.Y ? -bb.Max.Y : -bb.Min.Y;

				maxX /= scale;
				maxZ /= scale;
				maxY /= scale;
				minX /= scale;
				minZ /= scale;
				minY /= scale;

				// делим массив на две части, горизонтальные и вертикальные секции
				List<SPlane5> horizontals = new List<SPlane5>();
				List<SPlane5> verticals = new List<SPlane5>();
				List<SPlane5> horNew = new List<SPlane5>();
				List<SPlane5> verNew = new List<SPlane5>();
				foreach (var svp_s in svp_sections)
				{
					Vector3D normal = new Vector3D(svp_s.normal.x, svp_s.normal.y, svp_s.normal.z);
					Vector3D up = new Vector3D(0, 1, 0);
					// A plane counts as horizontal when its normal is within 0.001 of parallel to
					// export Y. Only the first two such planes are kept, and every other plane
					// counts as vertical.
					if (1 - Math.Abs(normal.Dot(up)) < 0.001)
					{
						if (horizontals.Count < 2)
						{
							horizontals.Add(svp_s);
						}
					}
					else
					{
						verticals.Add(svp_s);
					}
				}
				// дополняем горизонтальные сверху и снизу по границам модели
				if (horizontals.Count == 0)
				{
					// Model Z is the export height, so the downward-facing plane takes maxZ and
					// the upward-facing one takes -minZ.
					SPlane5 gorPlane = new SPlane5 { dist = maxZ, normal = new Vector3 { x = 0, y = -1, z = 0 } };
					SPlane5 gorPlane2 = new SPlane5 { dist = -minZ, normal = new Vector3 { x = 0, y = 1, z = 0 } };
					horizontals.Add(gorPlane);
					horizontals.Add(gorPlane2);
				}
				else if (horizontals.Count == 1)
				{
					SPlane5 gorPlane;
					// The added plane faces the opposite way from the existing one.
					if (horizontals[0].normal.y < 0)
						gorPlane = new SPlane5 { dist = -minZ, normal = new Vector3 { x = 0, y = 1, z = 0 } };
					else
						gorPlane = new SPlane5 { dist = maxZ, normal = new Vector3 { x = 0, y = -1, z = 0 } };
					horizontals.Add(gorPlane);
				}
				// дополняем вертикальные секции
				if (verticals.Count == 0)
				{
					SPlane5 verPlane = new SPlane5 { dist = maxX, normal = new Vector3 { x = -1, y = 0, z = 0 } };
					horNew.Add(verPlane);
					verPlane = new SPlane5 { dist = -minX, normal = new Vector3 { x = 1, y = 0, z = 0 } };
					horNew.Add(verPlane);
					verPlane = new SPlane5 { dist = maxY, normal = new Vector3 { x = 0, y = 0, z = -1 } };
					verNew.Add(verPlane);
					verPlane = new SPlane5 { dist = -minY, normal = new Vector3 { x = 0, y = 0, z = 1 } };
					verNew.Add(verPlane);
				}
				else
				{
					Vector3D side = new Vector3D();
					double max_dot = 0;
					double max_val = 0;
					// Picks the vertical normal most aligned with export X or Z, by absolute dot
					// product, and keeps its dist. A later plane replaces it only when it is
					// strictly better aligned.
					foreach (SPlane5 vertical in verticals)
					{
						Vector3D normal = new Vector3D(vertical.normal.x, vertical.normal.y, vertical.normal.z);
						Vector3D side1 = new Vector3D(1, 0, 0);
						Vector3D side2 = new Vector3D(0, 0, 1);
						if (Math.Abs(normal.Dot(side1)) > max_dot)
						{
							max_dot = Math.Abs(normal.Dot(side1));
							side = normal;
							max_val = vertical.dist;
						}
						if (Math.Abs(normal.Dot(side2)) > max_dot)
						{
							max_dot = Math.Abs(normal.Dot(side2));
							side = normal;
							max_val = vertical.dist;
						}
					}
					// Flattening onto XZ keeps the box sides vertical even when the chosen plane
					// is slightly tilted.
					side = new Vector3D(side.X, 0, side.Z);
					side = side.Normalize();
					double dist2, dis;
					{
						SPlane5 ver = new SPlane5 { dist = max_val, normal = new Vector3 { x = (float)side.X, y = (float)side.Y, z = (float)side.Z } };
						horNew.Add(ver);
					}
					// The opposite side, and the perpendicular pair made by crossing with +Y, take
					// their dist from a matching plane or from the bounds via GetSuitablePlane.
					side = side * -1.0;
					{
						GetSuitablePlane(verticals, side, maxX, minX, maxY, minY, out dist2);
						SPlane5 ver = new SPlane5 { dist = dist2, normal = new Vector3 { x = (float)side.X, y = (float)side.Y, z = (float)side.Z } };
						horNew.Add(ver);
						Vector3D angle = side.Cross(new Vector3D(0, 1, 0));
						GetSuitablePlane(verticals, angle, maxX, minX, maxY, minY, out dis);
						SPlane5 ver1 = new SPlane5 { dist = dis, normal = new Vector3 { x = (float)angle.X, y = (float)angle.Y, z = (float)angle.Z } };
						verNew.Add(ver1);
						angle = angle * -1.0;
						GetSuitablePlane(verticals, angle, maxX, minX, maxY, minY, out dis);
						SPlane5 ver2 = new SPlane5 { dist = dis, normal = new Vector3 { x = (float)angle.X, y = (float)angle.Y, z = (float)angle.Z } };
						verNew.Add(ver2);
					}
				}
				// The input is cleared only here, so an exception while the planes are being built
				// leaves the caller's list untouched.
				svp_sections.Clear();
				foreach (var hor in horNew)
				{
					svp_sections.Add(hor);
				}
				foreach (var hor in horizontals)
				{
					svp_sections.Add(hor);
				}
				foreach (var ver in verNew)
				{
					svp_sections.Add(ver);
				}
			}
			catch (Exception e)
			{
				amazon.lib.Log.WriteError("Update section planes to box", e);
			}
		}
		/// <summary>
		/// Returns the dist of the first vertical plane whose normal has a dot product above 0.99
		/// with norm2. Otherwise the axis with the best positive dot product wins: +X gives -minX,
		/// -X gives maxX, +Z gives -minZ and -Z gives maxZ. For (0.6, 0, -0.8), -Z scores 0.8
		/// against 0.6 for +X, giving maxZ. A zero norm2 gives 0. Callers pass their Y bounds as
		/// minZ and maxZ.
		/// </summary>
		public static void GetSuitablePlane(List<SPlane5> verticals, Vector3D norm2, double maxX, double minX, double maxZ, double minZ, out double dist2)
		{
			dist2 = 0;
			Vector3D normal = new Vector3D();
			foreach (SPlane5 vertical in verticals)
			{
				normal = new Vector3D(vertical.normal.x, vertical.normal.y, vertical.normal.z);
				if (normal.Dot(norm2) > 0)
				{
					if (1 - normal.Dot(norm2) < 0.01)
					{
						dist2 = vertical.dist;
						return;
					}
				}
			}
			double max_dot = 0;
			double max_val = 0;
			Vector3D side = new Vector3D(1, 0, 0);
			if (side.Dot(norm2) > max_dot)
			{
				max_dot = side.Dot(norm2);
				max_val = -minX;
			}
			side = new Vector3D(-1, 0, 0);
			if (side.Dot(norm2) > max_dot)
			{
				max_dot = side.Dot(norm2);
				max_val = maxX;
			}
			side = new Vector3D(0, 0, 1);
			if (side.Dot(norm2) > max_dot)
			{
				max_dot = side.Dot(norm2);
				max_val = -minZ;
			}
			side = new Vector3D(0, 0, -1);
			if (side.Dot(norm2) > max_dot)
			{
				max_dot = side.Dot(norm2);
				max_val = maxZ;
			}
			dist2 = max_val;
		}

		/// <summary>
		/// Exports the current view. With doAllViewpoints it then sizes the progress bar by the
		/// leaf count and exports each top-level item with an empty path and a new hash set.
		/// Exceptions are logged, not rethrown.
		/// </summary>
		public static void Export( VSHEETS vsheets, ProgressBar pb, bool doAllViewpoints)
        {
            InwOpState10 state = v.ComApi.ComApiBridge.State;
			Viewpoint oldStateView = v.Application.ActiveDocument.ActiveView.CreateViewpointCopy();
			try
            {
                ExportCurrentView(vsheets);

				if (!doAllViewpoints)
					return;
				
				int totalViewpointsCount = 0;
				foreach ( InwOpSavedView item in state.SavedViews())
				{
					totalViewpointsCount = GetViewPointsCount(item, totalViewpointsCount);
				}
				pb.Maximum = totalViewpointsCount;
				pb.Value = 0;
				pb.Begin("Export of viewpoints started");

				foreach ( InwOpSavedView item in state.SavedViews())
				{
					if (pb.isCanceled)
						return;
					List<string> path = new List<string>();
					HashSet<ulong> vp_hashes = new HashSet<ulong>();
					ExportHierarhy(vsheets, item, pb, path, ref vp_hashes);
				}
			}
			catch( Exception e)
            {
                amazon.lib.Log.Write("During export of viewpoints exception occurred: {0}", e.ToString());
            }
			// Restores the camera copied at the start, since ExportViewPoint makes each exported
			// view current.
			v.Application.ActiveDocument.ActiveView.CopyViewpointFrom(oldStateView, ViewChange.Immediate);
        }
		/// <summary>
		/// Folder names are joined without a separator and appended to the view name to form the
		/// guid. The progress bar steps for every view, even one without an anonymous view, which
		/// is then skipped.
		/// </summary>
		public static void ExportViewPoint( VSHEETS vsheets, InwOpSavedView savedview, ProgressBar pb, List<string> fpath, ref HashSet<ulong> vp_hashes)
		{
			InwOpView view = savedview as InwOpView;
			StringBuilder sb_path = new StringBuilder();
			foreach (string path in fpath)
			{
				sb_path.Append(path);
			}
			string exportpath = (sb_path.Length > 0) ? sb_path.ToString() : string.Empty;
			if (view != null)
			{
				InwOpAnonView anView = view.anonview;
				pb.PerformStep($"Export of viewpoint: {view.name}");

				if (anView != null)
				{
					string viewpointName = view.name + exportpath;

					// Вычисляем допустимую длину имени файла
					int maxNameLength = (255 - (uint.MaxValue.ToString().Length+1));
					// 244 characters remain after room is kept for an underscore and the ten
					// digits of uint.MaxValue. A 300-character id is cut to 244 characters and
					// gets _ plus the full name's hash.
					if (viewpointName.Length > maxNameLength)
					{
						uint viewpointNameHas = vim.Hash.Int(viewpointName, 0);
						viewpointName = viewpointName.Substring(0, maxNameLength) +"_"+ viewpointNameHas.ToString();
					}

					SViewPoint5Import svp = new SViewPoint5Import()
					{
						owningSourceId = System.IO.Path.GetFileNameWithoutExtension(v.Application.ActiveDocument.FileName),
						guid = viewpointName,
						name = view.name,
						camera = toSCameraCOM(anView),
						path = fpath
					};
					// The view is made current before GetSection is called, so the section request
					// runs with this view active.
					v.ComApi.ComApiBridge.State.CurrentView = anView;
					svp.sections = SB17Tools.GetSection(SB17Tools.RequestType.ExportViewPoint);

					ulong svp_hash = CalculateHashSVP(svp);
					// Add returns false for a hash already in the set, so a view with the same
					// name and camera as an earlier leaf in that set is skipped.
					if (vp_hashes.Add(svp_hash))
					{
						vsheets.Add(svp);
					}
				}
			}
		}

		/// <summary>
		/// Nine doubles follow the name: forward, position and up, each as x, y, z. Sections and
		/// path do not affect the hash.
		/// </summary>
		private static unsafe ulong CalculateHashSVP( SViewPoint5Import svp)
		{   // Хэш считается по имени и камере
			vim.Hash.State64 state = vim.Hash.Reset();

			state.Update(svp.name);

			double* nums = stackalloc double[9];
			nums[0] = svp.camera.forward.x;
			nums[1] = svp.camera.forward.y;
			nums[2] = svp.camera.forward.z;
			nums[3] = svp.camera.position.x;
			nums[4] = svp.camera.position.y;
			nums[5] = svp.camera.position.z;
			nums[6] = svp.camera.up.x;
			nums[7] = svp.camera.up.y;
			nums[8] = svp.camera.up.z;
			state.Update(nums, 9);
			return state.Get();
		}


		/// <summary>
		/// Directions use the same (-x, z, -y) swap as positions, but without scaling. Field of
		/// view is fixed at 45 and the view-to-world scale at 1.
		/// </summary>
		static CameraTransform5 toSCameraCOM(InwOpAnonView anonView)
        {
            InwNvViewPoint saved_camera = anonView.ViewPoint;
            double scale = Utils.GetScale();

            Vector3D camera_pos = new Vector3D(-(saved_camera.Camera.Position.data1 / scale), (saved_camera.Camera.Position.data3 / scale), -(saved_camera.Camera.Position.data2 / scale));
            Rotation3D camera_rot = new Rotation3D(new Autodesk.Navisworks.Api.UnitVector3D(saved_camera.Camera.Rotation.GetAxis().data1, saved_camera.Camera.Rotation.GetAxis().data2, saved_camera.Camera.Rotation.GetAxis().data3), saved_camera.Camera.Rotation.angle);

            // otritsanie
            Rotation3D s_rotation = new Rotation3D(0, 0, -1, 0);
            Rotation3D YZinverse = Utils.MultiplyRotation3D(s_rotation, camera_rot.Invert());
            Rotation3D X_rot = Utils.MultiplyRotation3D(camera_rot, YZinverse);
            Vector3D forwardVector = new Vector3D(X_rot.A, X_rot.B, X_rot.C);

            // Up is built without roll: the horizontal part of forward is turned a quarter turn,
            // (x, y) to (y, -x), and crossed with forward. Forward (1, 0, 0) gives (0, -1, 0),
            // then up (0, 0, 1), which exports as (0, 1, 0) with forward (-1, 0, 0).
            Vector3D upVector = new Vector3D(forwardVector.X, forwardVector.Y, 0);
            upVector = upVector.Normalize();
            upVector = new Vector3D(upVector.Y, -upVector.X, 0);
            upVector = upVector.Cross(forwardVector);
            upVector = upVector.Normalize();

            vim.Vector3d vim_orthoCameraPos = new vim.Vector3d { x = camera_pos.X, y = camera_pos.Y, z = camera_pos.Z };
            if (saved_camera.Camera.Projection == Autodesk.Navisworks.Api.Interop.ComApi.nwEProjection.eProjection_ORTHOGRAPHIC)
            {
                //for orthogonal camera we have to calculate camera position from the active view
                v.Viewpoint viewpoint = v.ComApi.ComApiBridge.ToViewpoint(anonView);
                Vector3D orthoCameraPos = Utils.CalculateOrthoCameraPos(v.Application.ActiveDocument.ActiveView, viewpoint);
                // A null result keeps the converted COM position; any other result goes through
                // the same swap and scaling.
                if (orthoCameraPos != null)
                    vim_orthoCameraPos = new vim.Vector3d { x = -(orthoCameraPos.X / scale), y = (orthoCameraPos.Z / scale), z = -(orthoCameraPos.Y / scale) };
            }
            CameraTransform5 camera = new CameraTransform5
            {
                type = (saved_camera.Camera.Projection == Autodesk.Navisworks.Api.Interop.ComApi.nwEProjection.eProjection_ORTHOGRAPHIC) ? CameraTransform5.CameraType.Orthogonal : CameraTransform5.CameraType.Perspective,
                position = vim_orthoCameraPos,
                forward = new vim.Vector3 { x = (float)-forwardVector.X, y = (float)forwardVector.Z, z = (float)-forwardVector.Y },
                up = new vim.Vector3 { x = (float)-upVector.X, y = (float)upVector.Z, z = (float)-upVector.Y },
                fov = 45,
				viewToWorldScale = 1,
            };
            return camera;
        }
    }
}

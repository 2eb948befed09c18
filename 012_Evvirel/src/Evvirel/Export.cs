/*
 * Runs one export of the active Rhino document. DoExport saves the progress bar and arguments in
 * static fields, then opens a Project and creates the scene part. When model3d is set, it exports
 * viewpoints and the document, and it then builds the preview. Close later finalizes the scene and
 * the project using that same static state, so it needs a prior DoExport. GetCountOfObjects counts
 * objects and groups them by layer before export.
 */
using Microsoft.Win32;
using Rhino;
using System;
using Loc = LocResources.Resources;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.DocObjects;
using System.Collections.Generic;
using System.IO;
using ralveto;
using amazon.lib;

namespace Evvirel
{
	using vim;
	using static ralveto.Utils;
	using vimexp;
	using HierarchyNodeType = ralveto.db.HierarchyNodeType;

	class Export
	{
		private static ProgressBar pb;
		private static ExportArgs exportArgs;
		internal static Utils.ExportSettings exportSettings;

		static RhinoScene CurrentScenePart { get; set; }
		private RhinoEntityExport nodesEntities;
		public static Project project;

		public static RhinoScene GetScene()
		{
			return CurrentScenePart;
		}

		private void Init()
		{
			var scene_desc = new SceneDesc();

			// Besides building the entity export, the factory saves it in nodesEntities, so that
			// field is set only once the project calls it.
			Func<EntityStorage, EntityExport> entity_export_ctor = (EntityStorage storage) => nodesEntities = RhinoEntityExport.Create(storage);

			string filePath = RhinoDoc.ActiveDoc.Path == null ? "" : RhinoDoc.ActiveDoc.Path;
			var fileName = Path.GetFileNameWithoutExtension(RhinoDoc.ActiveDoc.Name == null ? "Unnamed" : RhinoDoc.ActiveDoc.Name);

			Project.ExportContext project_exp_context = new Project.ExportContext
			{
				AuthoringToolName = string.Format("Rhino v.{0}", RhinoApp.SdkVersion),
				CadModelFilePath = filePath,
				CadModelName = fileName,
				ExportArgs = exportArgs,
				SceneDesc = scene_desc.data
			};
			project_exp_context.SiteLocation = new SiteLocation{ Latitude = 45, Longitude = 0, PlaceName = "", Angle = 0 };
			exportSettings = Utils.ExportSettings.Create();

			project = Project.OpenProject(project_exp_context, entity_export_ctor);
			string sceneId = (RhinoDoc.ActiveDoc.RuntimeSerialNumber + Hash.Int(fileName)).ToString();
			// On a repeat export, the previous scene part's node is handed to the new part; on the
			// first run it is null.
			var prev_node_id = CurrentScenePart?.Node;
			CurrentScenePart = new RhinoScene(
				project.CreateScenePart(
					sceneId, 
					filePath, 
					prev_node_id, 
					Transform_d.CreateIdentity(), 
					fileName, null, 
					item_id =>
					{
						// Writes the document's name and file path attributes on the scene's item.
						nodesEntities.ExportEntityAttributes(item_id, RhinoDoc.ActiveDoc);
					}
					)
				);
			project.nodesEntities.DoneEntity();
		}

		private Export(ExportArgs axport_args)
		{
			exportArgs = axport_args;
		}
		public static bool b_useRenderAppearence = true;

		public static void DoExport(ExportArgs exportArgs, ProgressBar _pb)
		{
			pb = _pb;
			var ex = new Export(exportArgs);

			ex.Init();

			if (exportArgs.export_params.model3d)
			{
				var viewPointsInfo = new VSHEETS(project);
				viewPointsInfo = ViewPoints.Export(viewPointsInfo, pb, exportArgs.export_params.view, CurrentScenePart.SceneDesc.GetUnitScale());
				project.planesExp = viewPointsInfo;

				CurrentScenePart.ExportDocument(exportArgs, pb);
			}

			Preview.Create();
		}

		/// <summary>
		/// Returns Error when no scene exists. An exception while closing the scene becomes
		/// ExceptionFail and forces the project to close in cancel mode. The project's result
		/// replaces res only while res is still ok, so the first failure is the one kept.
		/// </summary>
		public static ResultInfo Close(bool isCancel)
		{
			using (new LogStopwatch(isCancel ? "Project.Cleanup" : "Project.Close"))
			{
				var res = new ResultInfo(Result.Error, null, null);
				var scene = GetScene();
				if (scene == null)
					return res;
				res = new ResultInfo(Result.Ok, null, null);
				scene.Done();

				try
				{
					if (scene.Close(isCancel).IsOk)
						res = ResultInfo.Ok;
				}
				catch (Exception ex)
				{
					res = new ResultInfo(Result.ExceptionFail, ex.Message, null);
					isCancel = true;
				}
				project.OnProgress += pb.updateCommitSceneMsg;
				pb.SetInfo(Loc.CommittingScenes);
				var res1 = project.Close(isCancel, exportArgs.export_params.model3d);
				if (res.IsOk && !res1.IsOk)
					res = res1;
				project.OnProgress -= pb.updateCommitSceneMsg;
				return res;
			}
		}

		/// <summary>
		/// Adds one for robj and recurses into the objects of each block definition, adding every
		/// visited object to its layer's list. For example, count 0 plus an instance whose
		/// definition holds two plain objects returns 3.
		/// </summary>
		public static int GetCountOfObjects(
			int count,
			RhinoObject robj,
			Dictionary<int, List<RhinoObject>> sorted_objects)
		{
			count++;

			List<RhinoObject> objects = null;
			if (sorted_objects.TryGetValue(robj.Attributes.LayerIndex, out objects))
			{
				objects.Add(robj);
			}
			else
			{
				sorted_objects.Add(robj.Attributes.LayerIndex, new List<RhinoObject>() { robj });
			}

			if (robj is InstanceObject)
			{
				var objs = (robj as InstanceObject).InstanceDefinition.GetObjects();

				foreach (var obj in objs)
				{
					count = GetCountOfObjects(count, obj, sorted_objects);
				}
			}


			return count;

		}
	}



}

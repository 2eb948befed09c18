/*
 * Converts a 12d XML file into a project scene. Parse loads the document and calls Init, which
 * opens the project, builds one scene part for the file and records its header attributes and
 * positionings. Each model element is then exported into that scene, with one progress step per
 * model. Close finishes the scene and closes the project, in cancel mode when needed. The current
 * scene part and the namespace manager are static, so GetScene and the entity exporter see the
 * most recent Parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.IO;

using amazon.lib;
using vim;
using vimexp;

namespace Import12d
{
	class Export
	{
		static Scene CurrentScenePart { get; set; }
		static public XmlNamespaceManager ns { get; private set; }
        vim.ExportArgs exportArgs;
		Project project;
		Import12dEntityExport nodesEntities;
		public Evvirel.ProgressBar exportProgress;
		XmlDocument m_xDoc;

		public bool Parse(string file_path)
		{
			XmlDocument xDoc = new XmlDocument();
			// With no resolver, external DTDs and entities referenced by the file are not fetched.
			xDoc.XmlResolver = null;
			xDoc.Load(file_path);
			m_xDoc = xDoc;
			Init(file_path);

            XmlElement root = xDoc.DocumentElement;
			exportProgress.Maximum = root.GetElementsByTagName("model").Count;
			foreach (XmlNode item in root.GetElementsByTagName("model"))
			{
				CurrentScenePart.Export12DModel(item);
				exportProgress.PerformStep("");
			}
			return true;
		}

		/// <summary>
		/// Registers the namespaces in scope on the first element. The unprefixed default gets the
		/// prefix xml12d, because XPath can only match namespaced elements through a prefix; that
		/// is what queries such as //xml12d:application rely on.
		/// </summary>
		private XmlNamespaceManager GetNameSpaceManager(XmlDocument xDoc)
		{
			XmlNamespaceManager manager = new XmlNamespaceManager(xDoc.NameTable);
			XPathNavigator nav = xDoc.CreateNavigator();
			nav.MoveToFollowing(XPathNodeType.Element);
			var nsList = nav.GetNamespacesInScope(XmlNamespaceScope.All);
			foreach (var ns in nsList)
			{
				manager.AddNamespace(string.IsNullOrWhiteSpace(ns.Key) ? "xml12d" : ns.Key, ns.Value);
			}

			return manager;
		}

		public Export(vim.ExportArgs export_args, Evvirel.ProgressBar _pb)
		{
			exportArgs = export_args;
			exportProgress = _pb;
		}

		public static Scene GetScene()
		{
			return CurrentScenePart;
		}

		void Init(string file_path)
		{
			// The previous scene part's node is saved before the reset and passed to
			// CreateScenePart.
			var previousNode = CurrentScenePart?.Node;
			CurrentScenePart = null;
			SceneDesc sceneDesc = new SceneDesc(m_xDoc);
			Project.ExportContext exportContext =
						new Project.ExportContext()
						{
							AuthoringToolName = "12D Import",
							CadModelFilePath = file_path,
							CadModelName = Path.GetFileName(file_path),
							ExportArgs = exportArgs,
							SceneDesc = sceneDesc.data,
							SiteLocation = new SiteLocation() { Longitude = 0, Latitude = 0, Elevation = 0, Angle = 0 }
						};

			// ns is set before the project and scene part are created, because
			// ExportProjectAttributes in the fillProps callback reads Export.ns.
			ns = GetNameSpaceManager(m_xDoc);

			this.project = Project.OpenProject(exportContext,
				(storage) => { return nodesEntities = Import12dEntityExport.Create(storage); }, null);
			// The unit name is a hash of the file name, so the same file name yields the same unit
			// name.
			string unitName = Hash.Long(exportContext.CadModelName, 0).ToString();
			CurrentScenePart = new Scene(project.CreateScenePart(
					   unitName,
					   exportContext.CadModelName,
					   previousNode,
					   Transform_d.CreateIdentity(),
					   displayName: exportContext.CadModelName,
					   modelTag: null,
					   fillProps: (nodeId) =>
					   {
						   nodesEntities.ExportProjectAttributes(nodeId, m_xDoc, file_path);
					   }),
					   sceneDesc);

			project.nodesEntities.SavePositioningsToDb(GetAvailablePositionings(CurrentScenePart.SceneDesc.GetUnitScale()));
			project.nodesEntities.DoneEntity();
		}

		public IEnumerable<Positioning> GetAvailablePositionings(double scale)
		{
			List<Positioning> positionings = new List<Positioning>();
			Positioning infoPoint = new Positioning()
			{
				Name = "Origin",
				Transform = Transform_d.CreateIdentity()
			};
			positionings.Add(infoPoint);

			return positionings;
		}

		public ResultInfo Close()
		{
			// Returns NullObject without touching anything if no scene or project exists. A failed
			// or throwing scene close forces cancel to true, so project.Close runs in cancel mode.
			// The project's result replaces the overall result only when the scene part closed
			// successfully.
			bool cancel = exportProgress.isCanceled;
			using (new ralveto.Utils.LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close"))
			{
				var result = new ResultInfo(Result.NullObject, null);

				if (CurrentScenePart == null || project == null) return result;

				result = new ResultInfo(Result.OK, null);
				CurrentScenePart.Done();
				try
				{
					var res = CurrentScenePart.Close(cancel);
					if (res.IsOk) result = ResultInfo.Ok;
					else { result = new ResultInfo(Result.Error, null); cancel = true; }
				}
				catch (Exception e)
				{
					result = new ResultInfo(Result.Error, e.Message);
					cancel = true;
				}
				// The progress handler is attached only for the project close and detached
				// afterwards.
				project.OnProgress += exportProgress.updateCommitSceneMsg;
				exportProgress.SetInfo(LocResources.Resources.CommittingScenes);
				var res_2 = project.Close(cancel, exportArgs.export_params.model3d);
				if ((result.IsOk) && (!res_2.IsOk)) result = res_2;
				project.OnProgress -= exportProgress.updateCommitSceneMsg;

				return result;
			}
		}

		public void CreateViewPoint()
		{
		}
	}
}

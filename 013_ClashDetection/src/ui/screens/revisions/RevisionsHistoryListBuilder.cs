/*
 * Loads a cloud project's revision history and turns each entry into a revision model through the
 * sibling panel. Build fetches the list in one blocking call, converts the entries to raw data,
 * and marks the highest-numbered revision as the latest. It then asks the panel to reorder, center
 * the current revision and refresh. The progress indicator follows the builder's BuildActivated
 * event, which is wired once in Start.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using ui.common;
using UnityEngine;

namespace ui.screens.revisions
{
	[RequireComponent(typeof (RevisionsHistoryPanel))]
	public sealed class RevisionsHistoryListBuilder : ListBuilder
	{
		/// <summary>
		/// Reused on every parse, so each Build replaces the previous contents of the same list.
		/// </summary>
		IList<RevisionModel.RawData> rawData = new List<RevisionModel.RawData>(10);
	    private RevisionsHistoryPanel Controller;
        public IProjectRevisionContext Context
        {
            get { return Controller.Context; }
        }

	    /// <summary>
	    /// The panel is fetched in Awake so it is already set when Start wires the indicator
	    /// handler.
	    /// </summary>
	    private void Awake()
	    {
	        Controller = GetComponent<RevisionsHistoryPanel>();
	    }

	    private void Start()
	    {
	        Connect();
	    }

        public override void Connect()
	    {
	        BuildActivated += activated =>
	        {
	            if (activated)
                    Controller.ActivateProgressIndicator();
                else
                    Controller.DeactivateProgressIndicator();
	        };
	    }

	    public override void Disconnect()
	    {
	    }

        public override void Build()
        {
            // Only cloud projects have a revision history here; a missing or non-cloud context
            // builds nothing.
            if (Context == null || !Context.IsCloud)
                return;

            Debug.Log("It's going to revisions history building for: " + Context.Title + ", id: " + Context.Id);

            BuildStarted();

            var result = new ResultInfo();

            List<amazon.lib.RevisionControl.Prj4_Revision> revisionsList = amazon.lib.RevisionControl.Prj4_GetListRevisions(Context.Id, out result);
            // A failed request is logged and the build ends without touching the panel.
            if (result.res != Result.OK)
            {
                Debug.LogError("GetListRevisions error:\n\n result: " + result.res + "\n info: " + result.info + "\n ex: " + result.ex);
                BuildStoped();
                return;
            }

            RevisionModel latestRevision = null;
            var revisions = ParseRevisionList(revisionsList);
            for (int i = 0; i < revisions.Count; i++)
            {
                var data     = revisions[i];
                var revision = Controller.CreateRevisionModel(data);

                // Entries the panel does not turn into a model are skipped and cannot become the
                // latest.
                if (revision == null)
                    continue;

                // The comparison is <=, so when numbers tie the later entry in the list wins.
                if (latestRevision == null || latestRevision.Revision <= revision.Revision)
                    latestRevision = revision;

            }

            Controller.LatestRevision = latestRevision;
            Controller.ReorderElements();
            Controller.CenterTheElement(Controller.CurrentRevision);
            Controller.Refresh();

            BuildStoped();
        }

        public override void CancelBuilding()
		{
        }

		private IList<RevisionModel.RawData> ParseRevisionList(List<amazon.lib.RevisionControl.Prj4_Revision> revisions_list)
		{
			rawData.Clear();

			// A null list gives an empty result rather than an error.
			if (revisions_list == null)
				return rawData;

			string debugData = String.Format("---- revisions raw data:");

            foreach (amazon.lib.RevisionControl.Prj4_Revision revision in revisions_list)
            {
                debugData += "\n #" + revision.number + ", author: " + revision.author + ", date: " + revision.created + ", version: " + revision.project_version;

                var data = new RevisionModel.RawData
                {
                    Revision = revision.number,
                    Author = revision.author,
                    Date = revision.created,
                    Version = revision.project_version
                };
                rawData.Add(data);
            }

            Debug.Log(debugData);

			return rawData;
		}
		
	}
}

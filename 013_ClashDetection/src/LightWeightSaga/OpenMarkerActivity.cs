/*
 * Opens the scene with the issue tracker and waits until markers have been added. It then opens
 * every marker whose GUID text equals the "markerid" argument. A missing argument or no match
 * marks the WorkLog failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using application;
using aux;
using ui.screens;
using UnityEngine;

namespace LightWeightSaga
{
    public class OpenMarkerActivity : Activity
    {
        private bool markersLoaded = false;

        public override IEnumerator DoWork(WorkItem item)
        {
            markersLoaded = false;
            // Subscribing before OpenWithIssueTracker means a markers-added event raised during
            // that call still sets the flag.
            Singleton<Markers2>.Instance.OnMarkersAdded += InstanceOnMarkersAdded;

            WorkLog=new WorkLog(this, WorkResult.Ok);
            LSingleton<SceneScreenLogic>.Instance.OpenWithIssueTracker();

            yield return null;

            // Yields one step at a time until InstanceOnMarkersAdded fires.
            while (!markersLoaded)
            {
                yield return null;
            }

            string markerguid;
            object markerguidObj;
            if (item.Arguments.TryGetValue("markerid", out markerguidObj))
            {
                markerguid = Convert.ToString(markerguidObj);
            }
            else
            {
                WorkLog.Result = WorkResult.Failed;
                WorkLog.ErrorMessage = " provide markerid with activity ";
                yield break;
            }

            bool found = false;
            // There is no break, so every marker with a matching GUID is opened.
            foreach (var c in Singleton<Markers2>.Instance.markers)
            {
                Debug.Log($"Marker ID {c.data.Id} Guid {c.data.GUID} Guid To Search {markerguid}");
                // This is a plain string comparison, so the case and format of the GUID text must
                // match exactly.
                if (c.data.GUID.ToString() != markerguid) continue;

                Singleton<GUIMarkers>.Instance.OpenMarkersAndPanels(c, true, false);
                found = true;
            }

            if (!found)
            {
                WorkLog.Result = WorkResult.Failed;
                WorkLog.ErrorMessage = " can't find marker with id: " + markerguid;
                yield break;
            }

        }

        private void InstanceOnMarkersAdded(List<MarkerComponent> markerComponents)
        {
            markersLoaded = true;
            // The handler unsubscribes itself, so it fires once per DoWork run.
            Singleton<Markers2>.Instance.OnMarkersAdded -= InstanceOnMarkersAdded;
        }
    }
}

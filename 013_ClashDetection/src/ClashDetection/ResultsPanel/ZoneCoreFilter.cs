using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using amazon.lib;
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// Zone options combine scene zones, zones seen in clashes and selected zones found in neither,
    /// with no name listed twice.
    /// </summary>
    public class ZoneCoreFilter : ClashPropCoreFilter<string>
    {
        private CancellationTokenSource loaderCancelTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Stays null until RefreshDataFromClashes is called; null means no zones are excluded from
        /// the scene pass.
        /// </summary>
        private HashSet<string> zonesInClashes; // can be null
        
        public override IEnumerable<string> GetAllDatas()
        {
            // set missing zones first so that they show first in the list when things are unchecked and lists refresh
            var missingSelectedZones = new HashSet<string>(selectedDatas);

            // show known zones first, these will get removed from selectedDatas so it only keeps the missing ones at the end
            var allSceneZones = SceneBuilder.Instance.ZonesCache; // we do NOT use .Zones here because it may be empty since they are loaded async
            foreach (var zoneData in allSceneZones)
            {
                string zone = zoneData.Name;
                
                // skip zones that are part of the clashes, these are returned below
                if (zonesInClashes == null || !zonesInClashes.Contains(zone))
                {
                    missingSelectedZones.Remove(zone);
                    yield return zone;
                }
            }
            
            // then show zones that are part of the clashes, exclude from missing zones if found here
            if (zonesInClashes != null)
            {
                foreach (string zone in zonesInClashes)
                {
                    missingSelectedZones.Remove(zone);
                    yield return zone;
                }
            }
            
            // finally return selected zones that were not returned earlier, may be missing from the project - so these are probably no longer part of the clashes - but allow removing by user
            foreach (var zone in missingSelectedZones)
            {
                yield return zone;
            }
        }

        public void RefreshDataFromClashes(HashSet<string> zonesInClashes)
        {
            this.zonesInClashes = zonesInClashes;
        }
        
        public async Task RefreshDataFromProject()
        {
            // Must be reached on a live SceneBuilder; the token lets CancelProjectDataRefresh stop
            // the load.
            ResultInfo result = await SceneBuilder.Instance.UpdateZonesAsync(loaderCancelTokenSource.Token, true);
            if (result.IsOkOrNoChanges == false)
            {
                Debug.LogErrorFormat("Failed to get project zones: {0}", result.ToString());
            }
        }

        public void CancelProjectDataRefresh()
        {
            // The token source is recreated after each cancel, so later refreshes receive a fresh token.
            loaderCancelTokenSource.Cancel();
            loaderCancelTokenSource = new CancellationTokenSource();
        }

        protected override bool CheckIsMatchSelection(ClashDetectionDataWrapper singleClash)
        {
            string zoneCaption = singleClash.ZoneCaption;
            // Exact string match on the zone caption; no trimming or case folding is applied.
            return selectedDatas.Contains(zoneCaption);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using amazon.lib;

namespace vim {
    public partial class MarkerAPI {

        /// <summary>
        /// What the host does for BCF import and export: turns its visual state (visibility,
        /// selection, colours) into BCF components and back, and finds the camera target in its scene.
        /// </summary>
        public interface IEnvBCF {
            bool AllowRClashExport { get; }
            Task<EnvBCFExportResult> ExportVisualAsync(Marker marker);
            EnvBCFImportResult ImportVisual(bcf.Components components);
            EnvBCFFindTargetResult FindTarget(Marker.CameraTransform marker_camera, List<Marker.Plane> marker_sectioncuts);
        }

        public class EnvBCFExportResult {
            public ResultInfo Result;
            public bcf.Components Components;
        }

        public class EnvBCFImportResult {
            public ResultInfo Result;
            public SMarker.VisualOperations VisualOperations;
        }

        public class EnvBCFFindTargetResult {
            public ResultInfo Result;
            public bool Finded;
            public Vector3 target_world_coords;
        }

        public class ImportFromBCFResult {
            public struct StatsData {
                public int Created;
                public int Updated;
                public int Rejected;
            }
            public ResultInfo Result;
            public StatsData Stats;
        }
    }
}

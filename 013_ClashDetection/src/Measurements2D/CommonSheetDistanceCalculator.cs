/*
 * Turns a measurement drawn on a sheet into real lengths or an area, trying three sources in turn.
 * The custom-viewport calculator goes first. After that, each sheet vertex is mapped to a list of
 * scene positions, each tagged with a viewport id, and only viewports that hold every vertex
 * become VertsHolder candidates. Candidates from Manual viewports are tried first and must agree
 * with each other. If they are absent or disagree, the precise calculator runs when non-manual
 * candidates exist, and those non-manual candidates are tried last the same way. TryGetArea and
 * TryCalculate follow this same path.
 */
using UnityEngine;
using System.Collections.Generic;
using vim;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Measurements2D
{
	public class CommonSheetDistanceCalculator : SheetDistanceCalculator
	{
		private readonly ralveto.Project.Sheet sheetDoc;

	    private readonly PreciseSheetDistanceCalculator _preciseSheetCalculator;
        private readonly CustomViewportDistanceCalculator _customViewportCalculator;

        /// <summary>
        /// Sheet dimensions that turn normalized sheet UVs into sheet units, both for the 2D side
        /// of the scale ratio and for holder areas.
        /// </summary>
        private Vector2 sheetSize;

		public CommonSheetDistanceCalculator(ralveto.Project.Sheet sheetDoc,
            PreciseSheetDistanceCalculator preciseSheetCalculator,
		    CustomViewportDistanceCalculator customViewportCalculator,
            Vector2 sheetSize
            )
		{
			this.sheetDoc = sheetDoc;
		    this.sheetSize = sheetSize;

            _customViewportCalculator = customViewportCalculator;
            _preciseSheetCalculator = preciseSheetCalculator;
		}

        /// <summary>
        /// Returns one scene-space distance per consecutive vertex pair, so n vertices give n-1
        /// values; scene points (0,0,0) and (3,4,0) give [5].
        /// </summary>
        private float[] GetManualDistances(VertsHolder holder)
        {
            float[] distances = new float[holder.verts.Length - 1];
            for (int i = 0; i < holder.verts.Length - 1; i++)
            {
                distances[i] = (holder.verts[i].scenePos - holder.verts[i+1].scenePos).magnitude;
            }
            return distances;
        }

	    public override bool TryGetArea(Vector2[] verts, out float area)
	    {
	        // A successful custom-viewport result is returned as is, without consulting any
	        // viewport geometry.
	        if (_customViewportCalculator.TryGetArea(verts, out area))
	        {
	            return true;
	        }

            // Keyed by sheet position, so a repeated vertex such as a closing point shares one
            // entry, holding the list from the last transform of that point.
            Dictionary<Vector2, List<SheetsHelper.Transfrom2SceneData>> positions = new Dictionary<Vector2, List<SheetsHelper.Transfrom2SceneData>>();
            List<VertsHolder> potentialInnerVertsHolders = new List<VertsHolder>();

            for (int i = 0; i < verts.Length; i++)
            {
                Vector2 vert = verts[i];
                List<SheetsHelper.Transfrom2SceneData> tranformed = SheetsHelper.TransformSheetPosition2Scene(sheetDoc, vert);
                positions[vert] = tranformed;
            }

            // Each scene mapping of the first vertex proposes a viewport, which is kept only when
            // every other vertex also has a mapping with the same portId.
            for (int i = 0; i < positions[verts[0]].Count; i++)
            {
                bool canUseViewPort = true;
                SheetsHelper.Transfrom2SceneData[] viewportVerts = new SheetsHelper.Transfrom2SceneData[verts.Length];
                viewportVerts[0] = positions[verts[0]][i];
                for (int j = 1; j < verts.Length; j++)
                {
                    var vert = verts[j];

                    var verttInView = GetPosWithPortID(positions[vert], viewportVerts[0].portId);

                    if (verttInView == null)
                    {
                        canUseViewPort = false;
                        break;
                    }
                    else
                    {
                        viewportVerts[j] = verttInView;
                    }
                }

                if (canUseViewPort)
                {
                    // The ratio comes from the first vertex's viewport, which every vertex in the
                    // holder shares because all were matched by portId.
                    potentialInnerVertsHolders.Add(new VertsHolder(viewportVerts, Get3d2dRate(viewportVerts[0].port)));
                }
            }

            List<VertsHolder> holdersByAreaCalculation = new List<VertsHolder>();

            List<VertsHolder> possibleManualSource = new List<VertsHolder>();

            area = 0;

            // Manual viewports are preferred; the rest are kept as a fallback, and their presence
            // also decides whether the precise calculator is tried.
            foreach (VertsHolder vHolder in potentialInnerVertsHolders)
            {
                if (vHolder.viewPort.creationType == SViewPort.CreationType.Manual)
                {
                    holdersByAreaCalculation.Add(vHolder);
                }
                else
                {
                    possibleManualSource.Add(vHolder);
                }
            }

            bool calculated = false;

            if (holdersByAreaCalculation.Count > 0)
            {
                calculated = TryGetAreaManual(holdersByAreaCalculation, out area);
            }
            
            // The precise calculator gets the raw sheet vertices and rescales that array in place.
            if (!calculated && _preciseSheetCalculator != null && possibleManualSource.Count > 0)
            {
                calculated = _preciseSheetCalculator.TryGetArea(verts, out area);
            }

            // Reached when manual viewports were absent or disagreed and the precise calculator
            // was missing or failed.
            if (!calculated && possibleManualSource.Count > 0)
            {
                calculated = TryGetAreaManual(possibleManualSource, out area);
            }

            return calculated;
	    }

        private SheetsHelper.Transfrom2SceneData GetPosWithPortID(List<SheetsHelper.Transfrom2SceneData> poses, string portID)
        {
            foreach (SheetsHelper.Transfrom2SceneData pos in poses)
            {
                if (pos.portId == portID)
                {
                    return pos;
                }
            }
            return null;
        }

        /// <summary>
        /// Scene length per sheet unit for a viewport: the scene distance between its port
        /// positions (0,0) and (1,1), divided by the sheet-space diagonal of its UV rect. A 10-unit
        /// scene diagonal over a 5-unit sheet diagonal gives 2, so a sheet length of 3 measures 6
        /// in the scene.
        /// </summary>
        private float Get3d2dRate(SViewPort viewPort)
        {
            Vector3 zeroUVs = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewPort, Vector2.zero);
            Vector3 oneNormalizedUVs = SheetsHelper.TransformPortPos2Scene(sheetDoc, viewPort, Vector2.one);

            float viewport3dSize = (oneNormalizedUVs - zeroUVs).magnitude;

            Rect viewportUVs = SheetsHelper.GetPortRectUV(sheetDoc.sheet, viewPort);
            Vector2 viewport2dSize = (viewportUVs.max - viewportUVs.min) * sheetSize;

            float viewport2d3dRatio = viewport3dSize / viewport2dSize.magnitude;

            return viewport2d3dRatio;
        }

        /// <summary>
        /// Succeeds when each holder's area is within 0.5 of the previously accepted one, and
        /// returns the last area. The comparison chains, so 10, 10.3, 10.6 passes even though the
        /// ends differ by 0.6. An empty list would give true and 0, but callers only pass non-empty
        /// lists.
        /// </summary>
        private bool TryGetAreaManual(List<VertsHolder> holders, out float area)
        {
            bool calculated = true;
            area = 0;
            int i = 0;
            foreach (VertsHolder holder in holders)
            {
                float hArea = GetHolderArea(holder);
                if (i == 0 || IsDiffAllowed(hArea, area))
                {
                    area = hArea;
                }
                else
                {
                    calculated = false;
                    break;
                }
                ++i;
            }

            return calculated;
        }

        /// <summary>
        /// Maps each vertex's port UV to sheet UV and scales it by sheetSize. It then takes the
        /// area GetMassCenter reports and multiplies it by the squared ratio, since area scales
        /// with the square of length: a ratio of 2 turns 3 square sheet units into 12.
        /// </summary>
        private float GetHolderArea(VertsHolder holder)
        {
            float area = 0;
            Vector2[] vertsUVs = new Vector2[holder.verts.Length];

            for (int i = 0; i < vertsUVs.Length; i++)
            {
                vertsUVs[i] = SheetsHelper.TransformPortUV2SheetUV(sheetDoc.sheet, holder.viewPort, holder.verts[i].portUV);
                vertsUVs[i] *= sheetSize;
            }
            
            aux.MarkupHelper.Math2d.GetMassCenter(vertsUVs, out area);

            area *= holder.viewport2d3dRatio * holder.viewport2d3dRatio;

            return area;
        }

        /// <summary>
        /// Area tolerance is strict: 10 and 10.49 agree, while 10 and 10.5 do not.
        /// </summary>
        private bool IsDiffAllowed(float a, float b)
        {
            return Mathf.Abs(a - b) < 0.5f;
        }

        /// <summary>
        /// Runs the same candidate search as TryGetArea on the vertex chain built from the edges,
        /// comparing per-edge scene distances instead of areas.
        /// </summary>
        public override bool TryCalculate(Edge[] edges, out float[] distances)
		{
            distances = new float[0];

            if (_customViewportCalculator.TryCalculate(edges, out distances))
            {
                return true;
            }

            Vector2[] verts = DistanceCalculatorHelper.EdgesToVertices(edges);

            Dictionary<Vector2, List<SheetsHelper.Transfrom2SceneData>> positions = new Dictionary<Vector2, List<SheetsHelper.Transfrom2SceneData>>();

			List<VertsHolder> potentialInnerVertsHolders = new List<VertsHolder>();

			for (int i = 0; i < verts.Length; i++)
			{
				Vector2 vert = verts[i];
				List<SheetsHelper.Transfrom2SceneData> tranformed = SheetsHelper.TransformSheetPosition2Scene(sheetDoc, vert);
				positions[vert] = tranformed;
			}

			for (int i = 0; i < positions[verts[0]].Count; i++)
			{
				bool canUseViewPort = true;
				SheetsHelper.Transfrom2SceneData[] viewportVerts = new SheetsHelper.Transfrom2SceneData[verts.Length];
				viewportVerts[0] = positions[verts[0]][i];
				for (int j = 1; j < verts.Length; j++)
				{
					var vert = verts[j];

				    var verttInView = GetPosWithPortID(positions[vert], viewportVerts[0].portId);

					if (verttInView == null)
					{
						canUseViewPort = false;
						break;
					}
					else
					{
						viewportVerts[j] = verttInView;
					}
				}

				if (canUseViewPort)
				{
					potentialInnerVertsHolders.Add(new VertsHolder( viewportVerts, Get3d2dRate(viewportVerts[0].port)) );
				}
			}

            var holdersByAreaCalculation = new List<VertsHolder>();

            var possibleManualSource = new List<VertsHolder>();

            foreach (var vHolder in potentialInnerVertsHolders)
            {
                if (vHolder.viewPort.creationType == SViewPort.CreationType.Manual)
                {
                    holdersByAreaCalculation.Add(vHolder);
                }
                else
                {
                    possibleManualSource.Add(vHolder);
                }
            }

            bool calculated = false;

            if (holdersByAreaCalculation.Count > 0)
            {
                calculated = TryCalculateManual(holdersByAreaCalculation, out distances);
            }

            if (!calculated && _preciseSheetCalculator != null && possibleManualSource.Count > 0)
            {
                calculated = _preciseSheetCalculator.TryCalculate(edges, out distances);
            }

            if (!calculated && possibleManualSource.Count > 0)
            {
                calculated = TryCalculateManual(possibleManualSource, out distances);
            }
            
            return calculated;
        }

        /// <summary>
        /// Distance tolerance is inclusive at 0.001, far tighter than the 0.5 used for areas.
        /// </summary>
        private bool IsDifAllowed(float dist1, float dist2)
        {
            float eps = 1e-3f;
            return Mathf.Abs(dist1-dist2) <= eps;
        }

        /// <summary>
        /// Uses the first holder's distances as the reference, and every other holder must match
        /// them edge by edge. On a mismatch it returns false while distances still holds the first
        /// holder's values.
        /// </summary>
        private bool TryCalculateManual(List<VertsHolder> list, out float[] distances)
        {
            distances = new float[list[0].verts.Length - 1];

            distances = GetManualDistances(list[0]);
            for (int i = 1; i < list.Count; i++)
            {
                float[] currentDistances = GetManualDistances(list[i]);

                for (int k = 0; k < currentDistances.Length; k++)
                {
                    if (!IsDifAllowed(currentDistances[k], distances[k]))
                    {
                        return false;
                    }
                }
            }
            
            return true;
        }

        /// <summary>
        /// Groups two transformed positions and takes its viewPort from pos1 only.
        /// </summary>
        private struct PositionsPair
        {
            public SheetsHelper.Transfrom2SceneData pos1;
            public SheetsHelper.Transfrom2SceneData pos2;
            public SViewPort viewPort;

            public PositionsPair(SheetsHelper.Transfrom2SceneData pos1, SheetsHelper.Transfrom2SceneData pos2)
            {
                this.pos1 = pos1;
                this.pos2 = pos2;
                this.viewPort = pos1.port;
            }
        }

        /// <summary>
        /// One candidate viewport holding every vertex: the vertices mapped through it, the
        /// viewport taken from the first vertex, and its scene-per-sheet-unit ratio from
        /// Get3d2dRate.
        /// </summary>
        private struct VertsHolder
        {
            public SheetsHelper.Transfrom2SceneData[] verts;
            public SViewPort viewPort;
            public float viewport2d3dRatio;

            public VertsHolder(SheetsHelper.Transfrom2SceneData[] verts, float ratio2d3d)
            {
                this.verts = verts;
                this.viewPort = verts[0].port;
                viewport2d3dRatio = ratio2d3d;
            }
        }
    }
}

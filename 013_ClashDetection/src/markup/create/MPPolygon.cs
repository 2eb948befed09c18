/*
 * Edits a closed polygon whose vertices are held by PolygonMarkupData in innerData, with one
 * handle per vertex. OnBeforeRender tests the first edge and reverses the vertex order when a
 * point just beside it falls outside the polygon. DrawSelection draws one line per edge, can leave
 * out the closing edge while the polygon is being created, and can show a snap marker on the first
 * vertex. The drawLastEdge and drawSnap toggles mark the selection as changed so that the next
 * DrawSelection applies them.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    public class MPPolygon : SingleEditableMarkupShape<PolygonMarkupData>
    {
        public class PositionData : IPositionData
        {
            public Vector2[] vertices;

            public PositionData(Vector2[] pvertices)
            {
                // The vertices are copied one by one, so the snapshot does not share the live
                // array.
                vertices = new Vector2[pvertices.Length];
                for (int i = 0; i < pvertices.Length; i++)
                {
                    vertices[i] = pvertices[i];
                }
            }
        }

        public Vector2 position;
        public Vector2 size;
        public override StatActionType? StatisticsEvent => StatActionType.MarkupPolyline;
        protected override string SavePropsKey => "polyline";
        public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();
        bool drawLastEdge = true;
        private ISnap spawnedSnap;
        private bool drawSnap;

        Polygon polygon => innerData.polygon;
        Vector2[] vertices => innerData.vertices;

        protected override IPositionData GetCurrentPositionData()
        {
            // A snapshot is made only with at least three vertices, and null is returned
            // otherwise.
            if(vertices != null && vertices.Length > 2)
            {
                return new PositionData(vertices);
            }

            return null;
        }

        public override void SetPositionFromData(IPositionData pData)
        {
            if (pData is PositionData positionData)
            {
                SetPosition(positionData.vertices);
            }
        }

        public MPPolygon(PolygonMarkupData baseData, IUIData auxData) : base(baseData, auxData)
        {
        }

        public void SetPosition(Vector2[] vertices)
        {
            innerData.SetPosition(vertices);
        }

        // flip clock-wise points to be counter clock-wise
        public override void OnBeforeRender()
        {
            // (y, -x) is perpendicular to the first edge. If a point 0.001 from the edge's
            // midpoint along that direction is not inside the polygon, the order is reversed. For
            // the edge (0,0)→(1,0), the probe point is (0.5, -0.001).
            var vector1 = polygon.edges[0].p2 - polygon.edges[0].p1;
            Vector2 nvector1 = new Vector2(vector1.y, -vector1.x);
            if (!polygon.IsPointInside(polygon.edges[0].GetMiddle() + nvector1.normalized * 0.001f))
            {
                // flip
                SetPosition(vertices.Reverse().ToArray());
            }
        }

        public void ToggleDrawLastEdge(bool drawLastEdge)
        {
            if (this.drawLastEdge != drawLastEdge)
            {
                this.drawLastEdge = drawLastEdge;
                selectionChanged = true;
            }
        }

        public void ToggleDrawSnapAroundStartPoint(bool drawSnap)
        {
            if (this.drawSnap != drawSnap)
            {
                this.drawSnap = drawSnap;
                // Marking the selection as changed makes the next DrawSelection add or remove the
                // snap marker.
                selectionChanged = true;
                refreshRect = true;
                if (!drawSnap && spawnedSnap != null)
                {
                    RecycleSnap();
                }
            }
        }

        protected void RecycleSnap()
        {
            if (this.spawnedSnap != null)
            {
                this.spawnedSnap.Recycle();
                this.spawnedSnap = null;
            }
        }

        public override Vector2 GetMassCenter()
        {
            return aux.MarkupHelper.Math2d.GetMassCenter(vertices);
        }

        public override void ClearView()
        {
            base.ClearView();
            ToggleDrawLastEdge(false);
            ToggleDrawSnapAroundStartPoint(false);
        }

        public override void DrawSelection()
        {
            if (!selectionChanged) return;
            selectionChanged = false;

            // Without the last edge, one line fewer is drawn, so a polygon with 4 vertices shows 3
            // lines.
            Edge[] edges = new Edge[drawLastEdge ? polygon.edges.Length : polygon.edges.Length - 1];
            for (int e = 0; e < edges.Length; e++)
            {
                edges[e] = polygon.edges[e];
            }

            //pool lines
            if (spawnedLines.Count != edges.Length)
            {
                foreach (var spawnedLine in this.spawnedLines)
                {
                    spawnedLine.Recycle();
                }

                this.spawnedLines.Clear();

                for (int i = 0; i < edges.Length; i++)
                {
                    var line = uidata.SpawnLine();
                    spawnedLines.Add(line);
                }

                refreshRect = true;
            }

            if (drawSnap && spawnedSnap == null)
            {
                spawnedSnap = uidata.SpawnSnap();
            }
            else if (!drawSnap && spawnedSnap != null)
            {
                RecycleSnap();
            }

            // The snap marker is placed on the first vertex, in GUI coordinates.
            if (drawSnap && polygon != null && polygon.vertices.Length > 0)
            {
                spawnedSnap.SetPosition(relative2gui(polygon.vertices[0]));
            }

            PositionLines(edges, spawnedLines);

            if (isHandlesVisible)
            {
                RedrawHandles();
            }
        }

        public override void Move(Vector2 offset)
        {
            innerData.Move(offset);
        }

        public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            // The handle index is a vertex index, and out-of-range indices are ignored.
            if (handle < 0 || handle >= vertices.Length) return;
            Vector2 diff = p2 - p1;
            // The vertex array from innerData is changed directly and then passed back through
            // SetPosition.
            vertices[handle] += diff;
            SetPosition(vertices);
        }

        public override bool IsClicked(Vector2 pos)
        {
            if (ShowSelection)
            {
                return innerData.IsRectOrBoundsClicked(pos);
            }
            return base.IsClicked(pos);
        }

        public override Vector2 GetHandlePosition(HandleIndex handle)
        {
            // Handle n sits on vertex n of the polygon.
            return polygon.vertices[handle.val];
        }

        protected override int InnerGetHandlesCount()
        {
            return polygon.vertices.Length;
        }

        protected override void ReleaseSelection()
        {
            base.ReleaseSelection();
            this.RecycleItems(spawnedLines);
            RecycleSnap();
        }

        public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
        {
            inspectors.HandleShowPolygon(this, dummyInspector, openData);
        }
    }
}

/*
 * Edits a freehand pen stroke whose vertices are held by PenMarkupData in innerData. While
 * drawing, AddVertex and ReplaceLastVertex can draw live segments between the last two vertices,
 * keeping a limited number of reused lines. When selected, the stroke shows its axis-aligned
 * bounding box as four lines. The stroke has no handles, so dragging anything moves the whole
 * stroke, and the polygon is rebuilt when the mouse is released.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    public class MPPen : SingleEditableMarkupShape<PenMarkupData>
    {
        public class PositionData : IPositionData
        {
            public List<Vector2> vertices;

            public PositionData(List<Vector2> pvertices)
            {
                // The list is copied, so later edits to the live vertex list leave the snapshot
                // unchanged.
                vertices = new List<Vector2>(pvertices.Count);
                vertices.AddRange(pvertices);
            }
        }

        public override StatActionType? StatisticsEvent => StatActionType.MarkupPen;
        protected override string SavePropsKey => "pen2";
        public List<ISelectionLine> spawnedRectLines = new List<ISelectionLine>();
        public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();
        private bool _buildCreationLinesOnAddVertex;
        
        public float xMin => innerData.xMin;
        public float yMin => innerData.yMin;
        public float xMax => innerData.xMax;
        public float yMax => innerData.yMax;
        public Vector2 position => innerData.position;
        public Vector2 size => innerData.size;
        public Polygon polygonAABB => innerData.polygonAABB;
        public List<Vector2> vertices => innerData.vertices;

        public bool buildCreationLinesOnAddVertex
        {
            get { return _buildCreationLinesOnAddVertex; }
            set
            {
                _buildCreationLinesOnAddVertex = value;
                // Turning live drawing off returns every live segment line.
                if (!_buildCreationLinesOnAddVertex)
                {
                    this.RecycleItems(spawnedLines);
                }

                refreshRect = true; /* force update */
                
            }
        }

        public MPPen(PenMarkupData baseData, IUIData auxData) : base(baseData, auxData)
        {
        }

        public override bool IsClicked(Vector2 pos)
        {
            if (ShowSelection)
            {
                // While the selection is shown, clicks are tested against the stroke's rectangle
                // or bounds instead of the base test.
                return innerData.IsRectOrBoundsClicked(pos);
            }

            return base.IsClicked(pos);
        }

        public override void ClearView()
        {
            base.ClearView();
            // Clearing the view also turns off live drawing and recycles its lines.
            buildCreationLinesOnAddVertex = false;
        }

        public void CallRebuildPolygon()
        {
            innerData.CallRebuildPolygon();
        }

        public void AddVertex(Vector2 vert)
        {
            innerData.AddVertex(vert);

            if (buildCreationLinesOnAddVertex)
            {
                if (vertices.Count >1)
                {
                    int CREATE_LIMIT = 30;     // limit the number of creation lines so long strokes don't crash
                    ISelectionLine line;
                    // Once more than 30 lines exist, the oldest line is moved to the end and
                    // reused, so no more than 31 lines exist and only the recent part of the
                    // stroke is drawn this way.
                    if (spawnedLines.Count > CREATE_LIMIT)
                    {
                        line = spawnedLines[0];
                        spawnedLines.RemoveAt(0);
                        spawnedLines.Add(line);
                    }
                    else
                    {
                        line = uidata.SpawnLine();
                        spawnedLines.Add(line);
                    }
                    // Each live line joins the second-to-last vertex to the newest one.
                    line.SetPosition(relative2gui(vertices[vertices.Count-2]), relative2gui(vertices[vertices.Count-1]));
                    refreshRect = true;
                }
            }
        }

        public void ReplaceLastVertex(Vector2 vert)
        {
            innerData.ReplaceLastVertex(vert);

            if (buildCreationLinesOnAddVertex)
            {
                // Only the newest live line is moved, so it follows the replaced end point.
                if (vertices.Count >1 && spawnedLines.Count > 0)
                {
                    spawnedLines[spawnedLines.Count - 1].SetPosition(relative2gui(vertices[vertices.Count-2]), relative2gui(vertices[vertices.Count-1]));
                    refreshRect = true;
                }
            }
        }

        protected override IPositionData GetCurrentPositionData()
        {
            return new PositionData(vertices);
        }

        public override void SetPositionFromData(IPositionData pData)
        {
            if (pData is PositionData positionData)
            {
                SetPosition(positionData.vertices);
            }
        }

        public void SetPosition(List<Vector2> vertices)
        {
            innerData.SetPosition(vertices);
        }

        public override Vector2 GetMassCenter()
        {
            return aux.MarkupHelper.Math2d.GetMassCenter(vertices.ToArray());
        }

        public override void DrawSelection()
        {
            if (!selectionChanged) return;
            selectionChanged = false;

            if (!spawnedRectLines.Any())
            {
                // The bounding box always needs exactly four lines, and they are spawned once.
                for (int i = 0; i < 4; i++)
                {
                    var line = uidata.SpawnLine();
                    spawnedRectLines.Add(line);
                }

                refreshRect = true;
            }

            PositionLines(GetRectEdges().ToArray(), spawnedRectLines);

            if (isHandlesVisible)
            {
                RedrawHandles();
            }
        }

        private List<Edge> GetRectEdges()
        {
            // The edges trace the box corners in the order (xMin,yMin), (xMin,yMax), (xMax,yMax),
            // (xMax,yMin).
            var edges = new List<Edge>
            {
                new Edge(new Vector2(xMin, yMin), new Vector2(xMin, yMax)),
                new Edge(new Vector2(xMin, yMax), new Vector2(xMax, yMax)),
                new Edge(new Vector2(xMax, yMax), new Vector2(xMax, yMin)),
                new Edge(new Vector2(xMax, yMin), new Vector2(xMin, yMin))
            };
            return edges;
        }

        public override void Move(Vector2 offset)
        {
            // The vertex list is shifted by the offset and passed back to innerData through
            // SetPosition.
            aux.MarkupHelper.Math2d.ShiftVertices(vertices, offset);
            SetPosition(vertices);
        }

        public override void OnMouseUp()
        {
            // Releasing the mouse only rebuilds the polygon from the current vertices.
            CallRebuildPolygon();
        }

        public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            // Dragging any handle index moves the whole stroke by the drag distance.
            Move(p2 - p1);
        }

        protected override int InnerGetHandlesCount()
        {
            // A pen stroke has no handles of its own.
            return 0;
        }

        public override Vector2 GetHandlePosition(HandleIndex handle)
        {
            return Vector2.zero;
        }

        protected override void ReleaseSelection()
        {
            base.ReleaseSelection();
            this.RecycleItems(spawnedRectLines);
        }

        public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
        {
            inspectors.HandleShowPen(this, dummyInspector, openData);
        }
    }
}

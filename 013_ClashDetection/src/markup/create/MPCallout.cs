/*
 * Edits a callout markup made of a possibly rotated rectangle (the text area) and a two-segment
 * arrow that runs from jointStart on the rectangle, through a movable joint, to an arrowhead. All
 * geometry is held by the CalloutMarkupData in innerData, and this class turns user input into new
 * positions for it. Rectangle handles 0–7 are placed through MPRect, and rectangle moves and
 * resizes go through SetPositionByArrowheadAndRectCenter with the arrowhead passed back unchanged.
 * Selection lines are spawned on the first DrawSelection that sees a change and are returned in
 * ReleaseSelection, while OnMouseUp flips any negative size that a drag left behind.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    /// <summary>
    /// An arrow that consists of 3 parts. Similar to MPRect, MPCallout has a size and a rotation angle.
    /// Also, MPCallout has two more handles: the first defines where to place the middle joint; the second defines the coords where the arrowhead points.
    /// </summary>
    public class MPCallout : SingleEditableMarkupShape<CalloutMarkupData>, ICreatableByDrag
    {
        /// <summary>
        /// Snapshot of the full callout geometry, produced by GetCurrentPositionData and applied by
        /// SetPositionFromData.
        /// </summary>
        public class PositionData : IPositionData
        {
            public Vector2 position;
            public Vector2 size;
            public float rotation;
            public Vector2 positionJoint;
            public Vector2 positionEnd;

            public PositionData(Vector2 position, Vector2 size, float rotation, Vector2 positionJoint, Vector2 positionEnd)
            {
                this.position = position;
                this.size = size;
                this.rotation = rotation;
                this.positionJoint = positionJoint;
                this.positionEnd = positionEnd;
            }
        }

        public override StatActionType? StatisticsEvent => StatActionType.MarkupCallout;

        protected override string SavePropsKey => "callout";

        /// <summary>
        /// Handle layout: indices 0–7 are the rectangle handles, 8 is the joint and 9 is the
        /// arrowhead, for 10 handles in total.
        /// </summary>
        private const int JOINT_HANDLE_INDEX = 8;
        private const int ARROWHEAD_HANDLE_INDEX = 9;
        private const int HANDLES_COUNT = 10;
        /// <summary>
        /// Holds one line per polygon vertex and is filled only once, in DrawSelection.
        /// </summary>
        public List<ISelectionLine> spawnedRectLines = new List<ISelectionLine>();
        private ISelectionLine jointLine;
        private ISelectionLine arrowLine;
        public Vector2 position => innerData.position;
        public Vector2 size => innerData.size;
        public Polygon polygon => innerData.polygon;
        public Vector2 positionJoint => innerData.positionJoint;
        public Vector2 positionEnd => innerData.positionEnd;
        public Vector2 jointStart => innerData.jointStart;
        int jointEdgeIndex => innerData.jointEdgeIndex;
        public float rotation => innerData.rotation;
        public float rotationRad => innerData.rotationRad;

        public override bool hasCalloutBorder
        {
            get { return innerData.hasCalloutBorder; }
            set { innerData.SetCalloutBorder(value); }
        }

        /// <summary>
        /// The key is built on VersionSavePropsKey, so the border flag is stored next to the other
        /// saved callout properties.
        /// </summary>
        private string keyHasBorder => VersionSavePropsKey + "hasCalloutBorder";

        public override void SaveProps()
        {
            base.SaveProps();
            PlayerPrefs.SetInt(keyHasBorder, hasCalloutBorder ? 1 : 0);
        }

        public override void LoadProps()
        {
            base.LoadProps();
            // The default of 1 turns the border on when no value has been saved yet.
            hasCalloutBorder = PlayerPrefs.GetInt(keyHasBorder, 1) == 1;
        }

        public MPCallout(CalloutMarkupData baseData, IUIData auxData) : base(baseData, auxData)
        {
        }

        public void SetPosition(Vector2 position, Vector2 size, float rotation, Vector2 positionJoint, Vector2 positionEnd)
        {
            innerData.SetPosition(position, size, rotation, positionJoint, positionEnd);
        }

        protected override IPositionData GetCurrentPositionData()
        {
            return new PositionData(position, size, rotation, positionJoint, positionEnd);
        }

        public override void SetPositionFromData(IPositionData pData)
        {
            // A snapshot of any other type is ignored, and the callout stays where it is.
            if (pData is PositionData positionData)
            {
                SetPosition(positionData.position, positionData.size, positionData.rotation, positionData.positionJoint, positionData.positionEnd);
            }
        }

        public override Vector2 GetMassCenter()
        {
            // The arrowhead, rather than the rectangle centre, is reported as the shape's centre.
            return positionEnd;
        }

        public override void DrawSelection()
        {
            // Nothing is redrawn unless the selection has changed, and the flag is cleared before
            // the lines are rebuilt.
            if (!selectionChanged) return;
            selectionChanged = false;

            // Rectangle lines are spawned once, one per vertex, and refreshRect is set so the new
            // lines get shown.
            if (!spawnedRectLines.Any())
            {
                for (int i = 0; i < polygon.vcount; i++)
                {
                    var line = uidata.SpawnLine();
                    spawnedRectLines.Add(line);
                }

                refreshRect = true;
            }

            if (jointLine == null)
            {
                jointLine = uidata.SpawnLine();
                refreshRect = true;
            }

            if (arrowLine == null)
            {
                arrowLine = uidata.SpawnLine();
                refreshRect = true;
            }

            // Both arrow segments are drawn in GUI space, first jointStart to the joint and then
            // the joint to the arrowhead.
            jointLine.SetPosition(relative2gui(jointStart), relative2gui(positionJoint));
            arrowLine.SetPosition(relative2gui(positionJoint), relative2gui(positionEnd));

            PositionLines(polygon.edges, spawnedRectLines);

            if (isHandlesVisible)
            {
                RedrawHandles();
            }
        }

        public HandleData GetCreationHandleData()
        {
            // Uses index -1, which lies outside the 0–9 range of the regular handles.
            return GetHandleByIndex(new HandleIndex(-1));
        }

        public void SetPositionByDragStart(Vector2 pos, float imgPixelWidth)
        {
            // The size is fixed in image pixels and divided by the pixel width for both axes, so
            // 150×40 on a 1500-pixel-wide image becomes (0.1, 0.0267).
            Vector2 pixelsSize = new Vector2(150f, 40f); // size in pixel on image
            Vector2 relativeSize = pixelsSize / imgPixelWidth; // size relative to image size
            // A new callout starts with its arrowhead and its rectangle centre at the same point.
            innerData.SetPositionByArrowheadAndRectCenter(pos, pos, relativeSize);
        }

        public override void Move(Vector2 offset)
        {
            // A move that began on the text area shifts only the rectangle and keeps the arrowhead
            // where it was, while any other move shifts the rectangle, joint and arrowhead by the
            // same offset.
            if (this.innerData.lastSelectedByTextArea)
            {
                //move arrow
                innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + offset, size);
            }
            else
            {
                SetPosition(position + offset, size, rotation, positionJoint + offset, positionEnd + offset);
            }
        }

        public override Vector2 GetHandlePosition(HandleIndex handle)
        {
            // Normal handles below 8 are rectangle handles and are placed by MPRect from the
            // callout polygon.
            if (handle.isNormal)
            {
                if (handle.val < JOINT_HANDLE_INDEX)
                {
                    return MPRect.GetHandlePosition(handle, polygon);
                }
                else if (handle.val == JOINT_HANDLE_INDEX)
                {
                    return positionJoint;
                }
                else if (handle.val == ARROWHEAD_HANDLE_INDEX)
                {
                    return positionEnd;
                }
            }

            // A non-normal index, or one above 9, logs an error and returns the origin.
            Debug.LogError($"wrong {nameof(GetHandlePosition)} call");
            return Vector2.zero;
        }

        protected override int InnerGetHandlesCount()
        {
            return HANDLES_COUNT;
        }

        public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            // Negative handle indices, such as the creation handle, do nothing.
            if (handle < 0) return;

            var diff = p2 - p1;
            // The drag is rotated by -rotationRad into the rectangle's own axes so that the size
            // changes along its edges, even when the rectangle is rotated.
            var diffUnrotated = aux.MarkupHelper.Math2d.RotateVertex(diff, -rotationRad);

            switch (handle)
            {
                case 0:
                    {
                        // Corner handles (0, 2, 4, 6) move the centre by half the world drag and
                        // change the size by the local drag, using a different sign for each
                        // corner, so the opposite corner stays put. For handle 4 at zero rotation,
                        // a drag of (0.02, 0.01) moves the centre by (0.01, 0.005) and grows the
                        // size by (0.02, 0.01).
                        innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + diff / 2, size - diffUnrotated);
                    }
                    break;
                case 1:
                    {
                        // Edge handles (1, 3, 5, 7) keep only one local axis of the drag, then
                        // rotate it back to world space and halve it to get the centre shift, so
                        // only the dragged edge moves.
                        Vector2 diifUnrotatedHalfy = new Vector2(0, diffUnrotated.y);
                        Vector2 moveOffset = aux.MarkupHelper.Math2d.RotateVertex(diifUnrotatedHalfy, rotationRad) / 2;
                        innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + moveOffset, size - diifUnrotatedHalfy);
                    }
                    break;
                case 2:
                    {
                        Vector2 sizeOffset = new Vector2(diffUnrotated.x, -diffUnrotated.y);
                        innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + diff / 2, size + sizeOffset);
                    }
                    break;
                case 3:
                    {
                        Vector2 diifUnrotatedHalfx = new Vector2(diffUnrotated.x, 0);
                        Vector2 moveOffset = aux.MarkupHelper.Math2d.RotateVertex(diifUnrotatedHalfx, rotationRad) / 2;
                        innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + moveOffset, size + diifUnrotatedHalfx);
                    }
                    break;
                case 4:
                    {
                        innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + diff / 2, size + diffUnrotated);
                    }
                    break;
                case 5:
                    {
                        Vector2 diifUnrotatedHalfy = new Vector2(0, diffUnrotated.y);
                        Vector2 moveOffset = aux.MarkupHelper.Math2d.RotateVertex(diifUnrotatedHalfy, rotationRad) / 2;
                        innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + moveOffset, size + diifUnrotatedHalfy);
                    }
                    break;
                case 6:
                    {
                        Vector2 sizeOffset = new Vector2(-diffUnrotated.x, diffUnrotated.y);
                        innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + diff / 2, size + sizeOffset);
                    }
                    break;
                case 7:
                    {
                        Vector2 diifUnrotatedHalfx = new Vector2(diffUnrotated.x, 0);
                        Vector2 moveOffset = aux.MarkupHelper.Math2d.RotateVertex(diifUnrotatedHalfx, rotationRad) / 2;
                        innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position + moveOffset, size - diifUnrotatedHalfx);
                    }
                    break;
                case JOINT_HANDLE_INDEX:
                    {
                        // The joint and arrowhead handles move only their own point, and the
                        // rectangle is left unchanged.
                        SetPosition(position, size, rotation, positionJoint + diff, positionEnd);
                    }
                    break;
                case ARROWHEAD_HANDLE_INDEX:
                    {
                        SetPosition(position, size, rotation, positionJoint, positionEnd + diff);
                    }
                    break;
            }
        }

        public override void OnMouseUp()
        {
            base.OnMouseUp();

            // Dragging a handle past the opposite edge can leave a negative size. On release it is
            // made positive around the same centre, so (-0.1, 0.04) becomes (0.1, 0.04).
            Vector2 sz = size;
            bool resetSize = false;

            if (sz.x < 0)
            {
                sz.x = -sz.x;
                resetSize = true;
            }

            if (sz.y < 0)
            {
                sz.y = -sz.y;
                resetSize = true;
            }

            if (resetSize)
            {
                innerData.SetPositionByArrowheadAndRectCenter(positionEnd, position, sz);
            }
        }

        /// <summary>
        /// A point counts as a click on the text when it lies inside the rectangle polygon, and the
        /// arrow is not tested.
        /// </summary>
        public override bool IsClickedOnText(Vector2 pos)
        {
            if (polygon.IsPointInside(pos))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public override void CallInspector(IHasInspectors inspectors, bool dummyInspector, InspectorOpenData openData)
        {
            inspectors.HandleShowCallout(this, dummyInspector, openData);
        }

        protected override void ReleaseSelection()
        {
            // Returns the rectangle lines and both arrow lines spawned in DrawSelection.
            base.ReleaseSelection();
            this.RecycleItems(spawnedRectLines);
            RecycleLine(ref jointLine);
            RecycleLine(ref arrowLine);
        }
    }
}

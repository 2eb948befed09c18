/*
 * Edits an axis-aligned crop rectangle, stored in innerData as a centre and a size with rotation
 * always 0, and can also shade the image outside it. Eight handles are placed by MPRect, and
 * dragging them changes the centre and size directly in relative coordinates. When drawOuterArea
 * is on, RefreshOuterArea spawns four panels from a prefab into a container and sets them to cover
 * the left, top, bottom and right of the crop area. Creation starts from a zero size at the press
 * point and grows through handle 4, and OnMouseUp makes any negative size positive.
 */
using System.Linq;
using System.Collections.Generic;
using iGUI;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

namespace markup.create
{
    public class MPCropArea : SingleEditableMarkupShape<CropMarkupData>
    {
        public class PositionData: IPositionData
        {
            public Vector2 position;
            public Vector2 size;
            public float rotation;
            public Vector2 positionJoint;
            public Vector2 positionEnd;

            public PositionData(Vector2 position, Vector2 size, float rotation)
            {
                this.position = position;
                this.size = size;
                this.rotation = rotation;
            }
        }
        public List<ISelectionLine> spawnedLines = new List<ISelectionLine>();
        public List<iGUIPanel> spawnedPanels = new List<iGUIPanel>();
        /// <summary>
        /// Handle 4 is the one returned as the creation handle.
        /// </summary>
        const int TOP_RIGHT = 4;
        const int HANDLES_COUNT = 8;
        iGUIPanel cropPanelPrefab;
        iGUIContainer outerCropAreaContainer;
        Transform outerCropAreaTransform;
        public Vector2 size => innerData.size;
        public Vector2 center => innerData.center;
        public Polygon polygon => innerData.polygon;

        public override StatActionType? StatisticsEvent => StatActionType.MarkupCropArea;

        bool _drawOuterArea;
        /// <summary>
        /// Alpha of the outer panels while they are see-through, with 1 used otherwise.
        /// </summary>
        float alphaWhenTransparent = 0.7f;
        bool transparentPanels = true;

        protected override string SavePropsKey => "MPViewPort";

        public bool drawOuterArea
        {
            // The setter refreshes the outer panels only when the value actually changes.
            get { return _drawOuterArea; }
            set
            {
                if (_drawOuterArea != value)
                {
                    _drawOuterArea = value;
                    RefreshOuterArea();
                }
            }
        }

        public void SetOuterPanelsAlpha(bool transparent)
        {
            // The chosen alpha is applied to the panels that already exist, and it is stored so
            // panels spawned later in RefreshOuterArea get the same alpha.
            transparentPanels = transparent;
            for (int i = 0; i < spawnedPanels.Count; i++)
            {
                spawnedPanels[i].color.a = transparentPanels ? alphaWhenTransparent : 1f;
            }
        }

        public MPCropArea
        (
            CropMarkupData baseData,
            IUIData auxData,
            iGUIPanel cropPanelPrefab,
            iGUIContainer outerCropAreaContainer,
            Vector2 positionCenter,
            Vector2 pSize
        ) : base(baseData, auxData)
        {
            this.cropPanelPrefab = cropPanelPrefab;
            this.outerCropAreaContainer = outerCropAreaContainer;
            // The container's transform is cached as the parent for spawned panels.
            this.outerCropAreaTransform = outerCropAreaContainer.transform;
            SetPosition(positionCenter, pSize);
        }

        protected override IPositionData GetCurrentPositionData()
        {
            // The crop area has no rotation, so the snapshot always records 0.
            return new PositionData(center, size, 0f);
        }

        public override void SetPositionFromData(IPositionData pData)
        {
            if (pData is PositionData positionData)
            {
                SetPosition(positionData.position, positionData.size);
            }
        }

        public override Vector2 GetMassCenter()
        {
            return center;
        }

        public override void DrawSelection()
        {
            if (!selectionChanged) return;
            selectionChanged = false;

            if (!spawnedLines.Any())
            {
                for (int i = 0; i < polygon.vcount; i++)
                {
                    var line = uidata.SpawnLine();
                    spawnedLines.Add(line);
                }

                refreshRect = true;
            }

            PositionLines(polygon.edges, spawnedLines);

            if (isHandlesVisible)
            {
                RedrawHandles();
            }
        }

        public HandleData GetCreationHandleData()
        {
            return GetHandleByIndex(new HandleIndex(TOP_RIGHT));
        }

        /// <summary>
        /// The image width is not used here. The area starts with zero size at the press point and
        /// is then grown by dragging handle 4.
        /// </summary>
        public void SetPositionByDragStart(Vector2 pos, float imgWidth)
        {
            SetPosition(pos, Vector2.zero);
        }

        public void RefreshOuterArea()
        {
            // The container's enabled state is changed only when it differs from drawOuterArea.
            if (outerCropAreaContainer.enabled != drawOuterArea)
            {
                outerCropAreaContainer.setEnabled(drawOuterArea);
            }

            if (drawOuterArea)
            {
                // Four panels are spawned only once and then reused on later refreshes.
                if (!spawnedPanels.Any())
                {
                    for (int i = 0; i < 4; i++)
                    {
                        spawnedPanels.Add(cropPanelPrefab.Spawn(outerCropAreaTransform));
                        spawnedPanels[i].color.a = transparentPanels ? alphaWhenTransparent : 1f;
                    }

                    refreshRect = true;
                }

                // Relative coordinates run from 0 to 1 in x and from 0 to aspect in y. An image of
                // 1000×500 gives an aspect of 0.5.
                float aspect = imgSize.y / imgSize.x;
                var cropRectArea = GetBounds();

                //compute sizes for potentially overlapping panels edges by 1 pixel
                float imgPixelWidthCeil = Mathf.Ceil(imgSize.x);
                // Outer panels are extended by a whole image width or height beyond the image, and
                // rounded up to whole pixels.
                float imgPixelHeightCeil = Mathf.Ceil(imgSize.y);

                // cover whole area on the left from the cropping area
                var pos0 = relative2gui(new Vector2(0, aspect)) - new Vector2(imgPixelWidthCeil, imgPixelHeightCeil);
                var size0 = relative2guiSize(new Vector2(cropRectArea.xMin, aspect)) + new Vector2(imgPixelWidthCeil, 2 * imgPixelHeightCeil);
                spawnedPanels[0].setPositionAndSize(new Rect(pos0, size0));

                // cover area above the cropping rectangle
                var pos1 = relative2gui(new Vector2(cropRectArea.xMin, aspect));
                // The top panel starts at the left panel's right edge, so no gap is left between
                // them.
                pos1.x = pos0.x + size0.x;
                var size1 = relative2guiSize(new Vector2(cropRectArea.xMax - cropRectArea.xMin, aspect - cropRectArea.yMax));
                pos1 -= new Vector2(0, imgPixelHeightCeil);
                size1 += new Vector2(0, imgPixelHeightCeil);
                spawnedPanels[1].setPositionAndSize(new Rect(pos1, size1));

                // cover area under the cropping rectangle
                var pos2 = relative2gui(new Vector2(cropRectArea.xMin, cropRectArea.yMin));
                // The bottom panel is placed at the same x as the top panel and reaches one image
                // height beyond its relative height.
                pos2.x = pos0.x + size0.x;
                var size2 = relative2guiSize(new Vector2(cropRectArea.xMax - cropRectArea.xMin, cropRectArea.yMin));
                size2 += new Vector2(0, imgPixelHeightCeil);
                spawnedPanels[2].setPositionAndSize(new Rect(pos2, size2));

                // cover area on the right from the cropping rectangle
                var pos3 = relative2gui(new Vector2(cropRectArea.xMax, aspect));
                // The right panel starts at the top panel's right edge and is widened and
                // heightened past the image on every outer side.
                pos3.x = pos1.x + size1.x;
                var size3 = relative2guiSize(new Vector2(1 - cropRectArea.xMax, aspect));
                pos3 -= new Vector2(0, imgPixelHeightCeil);
                size3 += new Vector2(imgPixelWidthCeil, 2 * imgPixelHeightCeil);
                spawnedPanels[3].setPositionAndSize(new Rect(pos3, size3 ));
            }
            else if (spawnedPanels.Any())
            {
                // When the outer area is turned off, the panels are recycled and the list is
                // cleared, so the next enable spawns new ones.
                foreach (var panel in spawnedPanels)
                {
                    panel.Recycle(true);
                }
                spawnedPanels.Clear();
                refreshRect = true;
            }
        }

        public void SetPosition(Vector2 positionCenter, Vector2 pSize)
        {
            innerData.SetPosition(positionCenter, pSize);
        }

        public override void Move(Vector2 offset)
        {
            SetPosition(center + offset, size);
        }

        public override void DragHandle(Vector2 p1, Vector2 p2, int handle)
        {
            if (handle < 0) return;

            // With no rotation, the drag is used directly. Corner handles (0, 2, 4, 6) move the
            // centre by half the drag and change the size by the drag with per-corner signs. Edge
            // handles keep only one axis. For handle 4, a drag of (0.02, 0.01) moves the centre by
            // (0.01, 0.005) and grows the size by (0.02, 0.01).
            var diff = p2 - p1;

            switch (handle)
            {
                case 0:
                    {
                        SetPosition(center + diff / 2, size - diff);
                    }
                    break;
                case 1:
                    {
                        var half = new Vector2(0, diff.y);
                        var hh = half / 2;
                        SetPosition(center + hh, size - half);
                    }
                    break;
                case 2:
                    {
                        var sizeOffset = new Vector2(diff.x, -diff.y);
                        SetPosition(center + diff / 2, size + sizeOffset);
                    }
                    break;
                case 3:
                    {
                        var half = new Vector2(diff.x, 0);
                        var hh = half / 2;
                        SetPosition(center + hh, size + half);
                    }
                    break;
                case 4:
                    {
                        SetPosition(center + diff / 2, size + diff);

                    }
                    break;
                case 5:
                    {
                        var half = new Vector2(0, diff.y);
                        var hh = half / 2;

                        SetPosition(center + hh, size + half);
                    }
                    break;
                case 6:
                    {
                        var sizeOffset = new Vector2(-diff.x, diff.y);
                        SetPosition(center + diff / 2, size + sizeOffset);
                    }
                    break;
                case 7:
                    {
                        var half = new Vector2(diff.x, 0);
                        var hh = half / 2;
                        SetPosition(center + hh, size - half);
                    }
                    break;
            }
        }

        public override void OnMouseUp()
        {
            base.OnMouseUp();

            // A drag past the opposite edge can leave a negative size, which is made positive
            // around the same centre on release.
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
                SetPosition(center, sz);
            }
        }

        public override bool IsRotationHandler(int handleIndx)
        {
            // The crop area offers no rotation handle.
            return false;
        }

        protected override int InnerGetHandlesCount()
        {
            // There are two handles per edge, one for the corner and one for the edge itself, so a
            // rectangle has 8.
            return polygon.edges.Length * 2;
        }

        public override Vector2 GetHandlePosition(HandleIndex handle)
        {
            return MPRect.GetHandlePosition(handle, polygon);
        }

        protected override void ReleaseSelection()
        {
            base.ReleaseSelection();
            this.RecycleItems(spawnedLines);
        }

        /// <summary>
        /// No inspector is opened for the crop area.
        /// </summary>
        public override void CallInspector(IHasInspectors manager, bool dummyInspector, InspectorOpenData openData)
        {
            
        }
    }
}

/*
 * Holds the markups of the current image, converting raw markup data into editable markups through
 * a shared auxiliary data object and keeping a crop area and its outer container aligned with the
 * image rect. It keeps the first 2D pin markup in place while swapping it between regular and
 * stamp forms, deletes markups in bulk while recording each removal for history, and pastes copies
 * with an offset. LateUpdate gathers rect refresh requests from the manager, the crop area and the
 * markups into a deferred container refresh. Bounds helpers return the union of markup and crop
 * bounds in normalized image coordinates.
 */
using System.Collections.Generic;
using UnityEngine;
using iGUI;
using System.Linq;
using System;
using static markup.create.MarkupsHistory;
using aux;

namespace markup.create 
{
    public class MarkupManager : MarkupShapeDrawerWithUI<IEditableMarkup>
    {
        [NonSerialized]
        private MPCropArea cropArea;
        [SerializeField]
        public iGUIContainer cropOuterAreaContainer;
        [SerializeField]
        public iGUIPanel cropPanelPrefab;
        [Header("shape Prefabs")]
        [SerializeField]
        public iGUIPanel linePrefab;
        [SerializeField]
        public MarkupHandle handlePrefab;
        [SerializeField]
        public iGUIPanel snapPrefab;

        public float widthPoints { get; private set; }
        /// <summary>
        /// Built once in Awake from the container and prefabs, then refreshed by GetAuxData; every
        /// conversion shares this one instance.
        /// </summary>
        private AuxData _auxData;
        protected override void Awake()
        {
            base.Awake();
            _auxData = new AuxData(markupsContainer, linePrefab,handlePrefab,snapPrefab);
        }

        public IUIData GetAuxData()
        {
            // Width points and image size are copied in on each call, so conversions use the
            // values from the latest Refresh and the latest rect.
            _auxData.widthPoints = widthPoints;
            _auxData.imgSize = currentImageRect.size;
            return _auxData;
        }


        public IEditableMarkup Convert2EditableMarkup(IRawData rawMarkup) => rawMarkup.GetEditableMarkup(GetAuxData());

        public void Refresh(List<IRawData> markupsList, IVectorTexureView sheetDrawer, Rect rect, float widthPoints) 
        {
            // Stored before the action is handed to the base Refresh, so markups converted inside
            // it see the new width points.
            this.widthPoints = widthPoints;
            Action innerRefresh = () =>
                {
                    if (markupsList != null)
                    {
                        foreach (var jw in markupsList)
                        {
                            var sw = Convert2EditableMarkup(jw);
                            this.AddMarkup(sw);
                        }
                    }
                };
            Refresh(innerRefresh, sheetDrawer, rect);
        }


        protected override void HangleRectChanged(bool changedPosition, bool changedSize)
        {
            base.HangleRectChanged(changedPosition, changedSize);
            // The crop outer container follows the image rect's position and size so the crop
            // overlay stays over the image.
            if (changedPosition)
            {
                var newPos = currentImageRect.position;
                iGUIHelper.CheckPositionForSmallVaules(ref newPos);
                if (cropOuterAreaContainer != null)
                    cropOuterAreaContainer.setPosition(newPos);
            }

            if (changedSize)
            {
                var size2 = currentImageRect.size;
                if (cropArea != null)
                {
                    cropArea.ChangeImageSize(size2);
                }
                if (cropOuterAreaContainer != null)
                {
                    cropOuterAreaContainer.setWidth(size2.x);
                    cropOuterAreaContainer.setHeight(size2.y);
                }
            }
        }



        public IEditableMarkup PasteMarkup(IRawData clipboardMarkup)
        {            
            var newMarkup = Convert2EditableMarkup(clipboardMarkup);
            if (newMarkup != null)
            {
                AddMarkup(newMarkup);

                if (newMarkup.StatisticsEvent != null)
                    Statistics.AddStat(newMarkup.StatisticsEvent.Value);

                // Taking the difference of two transformed points turns a 30 by -30 screen step
                // into a local-space vector that does not depend on the transform's origin; if
                // local units were half of screen units, the copy would move by 15 and -15.
                var pos0 = TransformPointToLocal(Vector2.zero);
                var pos1 = TransformPointToLocal(new Vector2(30f, -30f)) - pos0;
                newMarkup.Move(pos1);
                newMarkup.UpdateRenderShape = true;
            }
            return newMarkup;
        }

        public void Create2DPinIfNotCreated(Vector2 sheetSize, bool visible, float scale)
        {
            GetPinMarkup(out IPinMarkup pin);
            if (pin == null)
            {
                // The default spot is the middle of the UI screen with 60 units taken off the
                // height, so a 1920 by 1080 screen gives the screen point (960, 510) before
                // conversion to local space.
                var data = new RegularPinMarkupRaw.MarkupData(TransformPointToLocal(new Vector2(aux.UnityHelpers.ui3ScreenWidth, aux.UnityHelpers.ui3ScreenHeight - 60) * 0.5f), scale, sheetSize, visible);
                RegularPinMarkupRaw newPin = new RegularPinMarkupRaw(data);
                var pinMarkup = Convert2EditableMarkup(newPin);
                // Inserted at index 0 so the new pin is the first markup GetPinMarkup finds.
                AddMarkup(pinMarkup, 0);//first
            }
        }

        public void ChangePinToStamp(Vector2 sheetSize, ColorTypeEnum color, string abr)
        {
            int n = GetPinMarkup(out IPinMarkup pin);
            if (n >= 0 && pin!=null)
            {
                // The old pin is removed and its replacement is inserted at the same index n,
                // keeping the old pin's position, size and visibility.
                RemoveMarkupAt(n);

                var data = new StampMarkupRaw.MarkupData(pin.PinPosition, pin.PinSize, color, abr, sheetSize, pin.PinVisible);
                var newPin = new StampMarkupRaw(data);
                var pinMarkup = Convert2EditableMarkup(newPin);
                AddMarkup(pinMarkup, n);
            }
        }

        public void ChangePinToRegular(Vector2 sheetSize)
        {
            int n = GetPinMarkup(out IPinMarkup pin);
            if (n >= 0 && pin!=null)
            {
                RemoveMarkupAt(n);
                var data = new RegularPinMarkupRaw.MarkupData(pin.PinPosition, pin.PinSize, sheetSize, pin.PinVisible);
                var newPin = new RegularPinMarkupRaw(data);
                var pinMarkup = Convert2EditableMarkup(newPin);
                AddMarkup(pinMarkup, n);
            }
        }

        public IPinMarkup GetPinMarkup()
        {
            GetPinMarkup(out var pin);
            return pin;
        }

        /// <summary>
        /// Returns the index of the first markup that converts to a 2D pin, or -1 with pin left
        /// null when none does.
        /// </summary>
        public int GetPinMarkup(out IPinMarkup pin)
        {
            pin = null;
            for (int i = 0; i < markups.Count; i++)
            {
                pin = markups[i].As2DPin();
                if (pin != null)
                    return i;
            }
            return -1;
        }

        public List<IRawData> GetCurrentMarkupsCopyInRawFormat() => markups.ConvertAll(m => m.Convert2Raw());


        public List<MarkupDeleted> DeleteAllButPin(MarkupLayerType layerType)
        {
            var removedMarkups = new List<MarkupDeleted>();
            // Walks backwards so removing an entry does not shift the indices still to be visited;
            // each record stores the index the markup had when removed, so the records come out in
            // descending order.
            for (int i = markups.Count - 1; i >= 0; i--)
            {
                var markup = markups[i];
                if (!markup.Is2DPin())
                {
                    IRawData data = markup.Convert2Raw();
                    removedMarkups.Add(new MarkupDeleted(markup.GetViewType(layerType), i, data));
                    RemoveMarkupAt(i);
                }
            }
            return removedMarkups;
        }

        #region Crop Area
        public void AddCropArea(MPCropArea cropArea) => this.cropArea = cropArea;
        public MPCropArea GetCropArea() => cropArea;
        public override void Clear()
        {
            base.Clear();
            ClearCropArea();
        }

        private void ClearCropArea()
        {
            if (cropArea != null)
            {
                cropArea.drawOuterArea = false;
                cropArea = null;
            }
        }
        #endregion


        bool refreshNow;
        /// <summary>
        /// Only requests a refresh; the work happens in LateUpdate.
        /// </summary>
        public void RefreshRect()
        {
            doRefreshRect = true;
        }

        /// <summary>
        /// While hidden, pending requests refresh the container at once. While visible, requests
        /// gathered this frame from doRefreshRect, the crop area flag and the markups only set
        /// refreshNow, and the container refresh runs on the following LateUpdate, because
        /// refreshNow is checked before it is set.
        /// </summary>
        void LateUpdate()
        {
            if (!Visible)
            {
                if (doRefreshRect || refreshNow)
                {
                    RefreshContainerRect();

                    if (cropOuterAreaContainer != null)
                    {
                        cropOuterAreaContainer.refreshRect();
                    }
                    doRefreshRect = false;
                    refreshNow = false;
                }
            }
            else
            {
                if (cropArea != null)
                {
                    // The crop overlay is redrawn only when the crop area reports a selection
                    // change.
                    if (cropArea.selectionChanged)
                    {
                        cropArea.RefreshOuterArea();
                        if (cropArea.ShowSelection)
                        {
                            cropArea.DrawSelection();
                        }
                    }
                }

                DrawSelection(markups);
                bool refresh = doRefreshRect;
                if (cropArea != null)
                {
                    // The crop area's flag is cleared here, so each request triggers a single
                    // refresh.
                    refresh |= cropArea.refreshRect;
                    cropArea.refreshRect = false;
                }
                refresh |= ConsumeMarkupsRefreshRect(markups);
                if (refreshNow)
                {
                    RefreshContainerRect();

                    if (cropOuterAreaContainer != null)
                    {
                        cropOuterAreaContainer.refreshRect();
                    }
                    refreshNow = false;
                }
                if (refresh)
                {
                    doRefreshRect = false;
                    refreshNow = true;
                }
            }
        }

        
        public Rect GetUVRectOfCropAndMarkups(out bool isCropArea)
        {
            // Points are gathered in units where the image width is 1; without a crop area the
            // whole image, from (0,0) to (1, height/width), is included.
            var points = new List<Vector2>();
            if (cropArea != null)
            {
                isCropArea = true;
                var rect = cropArea.GetBounds();
                points.Add(rect.min);
                points.Add(rect.max);
            }
            else
            {
                isCropArea = false;
                points.Add(new Vector2(0,0));
                points.Add(new Vector2(1,currentImageRect.height / currentImageRect.width));
            }

            for (int i = 0; i < markups.Count; i++)
            {
                var rect = markups[i].GetBounds();
                points.Add(rect.min);
                points.Add(rect.max);
            }
            var aabb = aux.MarkupHelper.Math2d.CalculateAABB(points.ToArray());
            // Scaling y and height by width/height maps the vertical range onto 0..1 as well: for
            // a 200 by 100 image, the full-image box (0,0)-(1,0.5) ends up with height 0.5 x 2 =
            // 1.
            var uvToSheet = currentImageRect.width / currentImageRect.height;
            aabb.height *= uvToSheet;
            aabb.y *= uvToSheet;
            return aabb;
        }
        public Rect GetMarkupsAABB() 
        {
            // With no markups, an empty Rect is returned instead of calling CalculateAABB on an
            // empty array.
            if (!markups.Any())
                return new Rect();

            var points = new List<Vector2>();
            for (int i = 0; i < markups.Count; i++)
            {
                var rect = markups[i].GetBounds();
                points.Add(rect.min);
                points.Add(rect.max);
            }
            var aabb = aux.MarkupHelper.Math2d.CalculateAABB(points.ToArray());
            // Uses the same normalization as GetUVRectOfCropAndMarkups, but adds neither the crop
            // area nor the full image, so only markup bounds count.
            var uvToSheet = currentImageRect.width / currentImageRect.height;
            aabb.height *= uvToSheet;
            aabb.y *= uvToSheet;
            return aabb;
        }


    }
}

/*
 * Adapts a sheet view to the markup layer interface. It reports layer type SHEET, exposes the
 * background gesture handler and markup manager, and forwards zoom buttons to another handler.
 * OnSheetPositionUpdated, Tick and RefreshMarkupsRect each push the sheet view's current document
 * rect to the markup manager, so markups follow the sheet as it moves or zooms. SetMarkups
 * rebuilds them against the vector texture view and the sheet width in points.
 */
using System.Collections.Generic;
using aux;

namespace markup.create
{
    public class SheetLayer : IMarkupLayer, IRectProvider, IZoomButtonsHandler
    {
        public readonly ISheetView sheetView;

        private readonly IGestureHandler backgroundHandler;
        private readonly MarkupManager markups;
        private readonly IVectorTexureView markupsOverVector;
        private readonly IZoomButtonsHandler zoomHandler;

        MarkupLayerType IMarkupLayer.layerType
        {
            get { return MarkupLayerType.SHEET; }
        }

        public SheetLayer(ISheetView sheetView, ralveto.Project.Sheet sheetDocument,
            IGestureHandler backgroundHandler, IZoomButtonsHandler zoomHandler, MarkupManager markups)
        {
            this.sheetView = sheetView;
            this.backgroundHandler = backgroundHandler;
            this.markups = markups;
            // The vector texture view is fetched once here and reused by every SetMarkups call.
            this.markupsOverVector = sheetView.GetVectorTexureView();
            this.zoomHandler = zoomHandler;
        }

        public void RefreshRender()
        {
            sheetView.RefreshRender();
        }

        public void OnSheetPositionUpdated()
        {
            markups.SetImageRect(GetRect());
        }

        UnityEngine.Rect GetRect()
        {
            return sheetView.GetDocumentRect();
        }

        UnityEngine.Rect IRectProvider.GetRect()
        {
            return GetRect();
        }

        IUIData IMarkupLayer.GetAuxData()
        {
            return markups.GetAuxData();
        }

        IGestureHandler IMarkupLayer.handler
        {
            get { return backgroundHandler; }
        }

        MarkupManager IMarkupLayer.markups
        {
            get { return markups; }
        }

        void IMarkupLayer.Tick()
        {
            // Runs each tick, so the markup rect never lags the document rect by more than one
            // tick.
            markups.SetImageRect(GetRect());
        }

        void IMarkupLayer.RefreshMarkupsRect()
        {
            markups.SetImageRect(GetRect());
        }

        void IMarkupLayer.SetMarkups(List<IRawData> rawMarkups)
        {
            markups.Refresh(rawMarkups, markupsOverVector, GetRect(), sheetView.WidthInPoints);
        }

        void IMarkupLayer.ClearMarkups()
        {
            markups.Clear();
        }

        void IZoomButtonsHandler.Fit()
        {
            zoomHandler.Fit();
        }
        void IZoomButtonsHandler.ZoomIn()
        {
            zoomHandler.ZoomIn();
        }
        void IZoomButtonsHandler.ZoomOut()
        {
            zoomHandler.ZoomOut();
        }

        UnityEngine.Vector2? IMarkupLayer.FitMarkupsOnFinish()
        {
            // Sheet layers never report a fit point on finish.
            return null;
        }

        public void CreateRegular2DPinIfNotCreated(bool visible, float scale)
        {
            // Sheet extents from the view bound where the 2D pin is created; the manager skips
            // creation when a pin already exists.
            markups.Create2DPinIfNotCreated(sheetView.SheetExtents, visible, scale);
        }
    }
}

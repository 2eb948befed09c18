/*
 * Opens the markup editor to create a new issue placed on the sheet. The constructor builds
 * creation-mode open data with 2D positioning and the set-position step on, attaches the sheet
 * view, zoom handler and optional external markups, and opens the editor. It then copies the
 * editor's halftone flag into the mode and subscribes so later changes follow. The editor's done
 * and cancel results go through adapters to OnDone and OnCancel. Exit clears those listeners
 * first, so callbacks raised while the editor closes find no listeners. It then unsubscribes,
 * resyncs halftone and closes the editor.
 */
using System;
using System.Collections.Generic;
using aux;
using markup.create;
using ralveto;
using vim;

public class SheetCreateIssueMode: SheetModeBase
{
    public struct Input
    {
        public ISheetView sheetView;
        public IZoomButtonsHandler zoomHandler;
        public List<markup.IRawData> externalMarkups;

        /// <summary>
        /// externalMarkups defaults to null when the caller has none to add.
        /// </summary>
        public Input(ISheetView sheetView, IZoomButtonsHandler zoomHandler, List<markup.IRawData> externalMarkups = null)
        {
            this.sheetView = sheetView;
            this.zoomHandler = zoomHandler;
            this.externalMarkups = externalMarkups;
        }
    }

    public event Action OnCancel;
    public event Action<ReturnData> OnDone;

    public override bool CanCreateIssueFromThisMode => false;

    public SheetCreateIssueMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetView, Input input)
        : base(shared)
    {
        // The adapters read the events when they are invoked, so listeners added after
        // construction are still reached.
        Action<ReturnData> OnDoneAdapter = returnData =>
                                            {
                                                OnDone?.Invoke(returnData);
                                            };
        Action OnCancelAdapter = () =>
                                    {
                                        OnCancel?.Invoke();
                                    };
        OpenData openData = new OpenData(OpenData.Mode.eCREATION, OnDoneAdapter, OnCancelAdapter);
        openData.enterSetPositionMode = true;
        openData.enabledPositioning = OpenData.PositionMode.Mode2D;
        // sheetView fills two parameter slots here.
        openData.SetSheetPart(sheetView, sheetDocument, sheetView, input.zoomHandler, input.externalMarkups);
        MarkupEditor.Instance.Open(openData);

        RefreshHalftoneAvailability();
        HandleSheetViewportMarginsChanged(value: false);
        // The subscription comes after the first refresh, so halftone is correct even before the
        // flag first changes.
        Subscribe();
    }

    public override void Exit()
    {
        OnDone = null;
        OnCancel = null;

        Unsubscribe();
        RefreshHalftoneAvailability();
        MarkupEditor.Instance.Close();
    }

    protected override void Subscribe()
    {
        base.Subscribe();
        LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.OnChanged += RefreshHalftoneAvailability;
    }

    protected override void Unsubscribe()
    {
        base.Unsubscribe();
        LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.OnChanged -= RefreshHalftoneAvailability;
    }

    /// <summary>
    /// Reads the editor's current flag and copies it into _IsHalftoneAllowed.
    /// </summary>
    private void RefreshHalftoneAvailability()
    {
        var available = LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.Value;
        RefreshHalftoneAvailability(available);
    }

    private void RefreshHalftoneAvailability(bool available)
    {
        _IsHalftoneAllowed.Value = available;
    }
}

/*
 * Opens the markup editor in edit mode on an existing issue marker. The set-position step is
 * entered only when the issue is not over a texture. A texture part is added only when texture
 * info is supplied, carrying the markups over the texture and the screenshot properties. A sheet
 * part is always attached, carrying the markups over the sheet. Done and cancel go through
 * adapters to this mode's events. Halftone follows the editor's flag while the mode is active.
 * Exit clears the listeners, unsubscribes, resyncs halftone and closes the editor.
 */
using System;
using aux;
using issue;
using vim;
using markup;
using markup.create;
using UnityEngine;
using ralveto;

public class SheetEditIssueMode : SheetModeBase
{
    /// <summary>
    /// selectedMarkups supplies both markup lists. Its markupsOverSheet is read in every case,
    /// while markupsOverTexture is read only when texInfo has a value.
    /// </summary>
    public struct Input
    {
        public MarkerComponent issue;
        public vim.Marker issueData;
        public IssueMarkupPacks selectedMarkups;

        public TextureInfo? texInfo;
        public ImageGestureHandler.ImgProps screenshotProps;
        public IZoomButtonsHandler zoomHandler;

        public Input(
            MarkerComponent issue,
            vim.Marker issueData,
            IssueMarkupPacks selectedMarkups,

            TextureInfo? texInfo,
            ImageGestureHandler.ImgProps screenshotProps,
            IZoomButtonsHandler zoomHandler
            )
        {
            this.issue = issue;
            this.issueData = issueData;
            this.selectedMarkups = selectedMarkups;

            this.texInfo = texInfo;
            this.screenshotProps = screenshotProps;
            this.zoomHandler = zoomHandler;
        }
    }

    public event Action OnCancel;
    public event Action<ReturnData> OnDone;

    public override bool CanCreateIssueFromThisMode => false;

    public SheetEditIssueMode(SheetFullscreenLogic.SharedData shared, ISheetView sheetView, Input input)
        : base(shared)
    {
        // The adapters look up the events only when they are invoked, so late subscribers are
        // reached and Exit's clearing silences them.
        Action<ReturnData> OnDoneAdapter = returnData =>
                                            {
                                                OnDone?.Invoke(returnData);
                                            };
        Action OnCancelAdapter = () =>
                                    {
                                        OnCancel?.Invoke();
                                    };
        var mode = OpenData.Mode.eEDIT;
        OpenData openData = new OpenData(mode, OnDoneAdapter, OnCancelAdapter);
        openData.issueWrapper = new OpenData.IssueObject(input.issue, input.issueData);
        // An issue that is over a texture skips the set-position step, since its position is not
        // placed on the sheet.
        openData.enterSetPositionMode = !MarkersHelper.IsOverTexture(input.issueData);
        if (input.texInfo != null)
        {
            // The texture part uses the issue's screenshot properties and passes false as the
            // final flag.
            openData.SetTexturePart(input.texInfo.Value, input.selectedMarkups.markupsOverTexture, input.screenshotProps, false);
        }
        openData.enabledPositioning = OpenData.PositionMode.Mode2D;
        openData.SetSheetPart(sheetView, sheetDocument, sheetView, input.zoomHandler, input.selectedMarkups.markupsOverSheet);
        MarkupEditor.Instance.Open(openData);

        RefreshHalftoneAvailability();
        // Margins are handled with false here, as in the create mode.
        HandleSheetViewportMarginsChanged(value: false);
        Subscribe();
    }

    public override void Exit()
    {
        // Listeners are dropped before the editor closes, so a done or cancel raised during Close
        // reaches no one.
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

    private void RefreshHalftoneAvailability()
    {
        // Copies the editor's current halftone flag into _IsHalftoneAllowed.
        var available = LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.Value;
        RefreshHalftoneAvailability(available);
    }

    private void RefreshHalftoneAvailability(bool available)
    {
        _IsHalftoneAllowed.Value = available;
    }
}

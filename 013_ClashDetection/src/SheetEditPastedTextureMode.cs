/*
 * Opens the markup editor in edit mode on a pasted texture. The only part given is a texture built
 * from the pasted texture with an UNKNOWN background, with no markups and no screenshot
 * properties. Unlike the sheet issue modes, it attaches no sheet part and does not touch viewport
 * margins. Done and cancel are forwarded through adapters to this mode's events, and halftone
 * tracks the editor's flag. Exit clears the listeners before it closes the editor.
 */
using System;
using aux;
using markup;
using markup.create;
using ralveto;

public class SheetEditPastedTextureMode : SheetModeBase
{
    public struct Input
    {
        public GUIMarkerChat.PastedTextureData pasteData;

        public Input(GUIMarkerChat.PastedTextureData pasteData)
        {
            this.pasteData = pasteData;
        }
    }

    public event Action OnCancel;
    public event Action<ReturnData> OnDone;

    public override bool CanCreateIssueFromThisMode => false;

    public SheetEditPastedTextureMode(SheetFullscreenLogic.SharedData shared, Input input)
        : base(shared)
    {
        Action<ReturnData> OnDoneAdapter = returnData =>
                                            {
                                                OnDone?.Invoke(returnData);
                                            };
        Action OnCancelAdapter = () =>
                                    {
                                        OnCancel?.Invoke();
                                    };
        OpenData openData = new OpenData(OpenData.Mode.eEDIT, OnDoneAdapter, OnCancelAdapter);
        // The markups and screenshot properties are null, and the final flag is true, whereas the
        // issue edit mode passes false.
        openData.SetTexturePart(new issue.TextureInfo(input.pasteData.texture, issue.BackgroundType.UNKNOWN), null, null, true);
        MarkupEditor.Instance.Open(openData);

        RefreshHalftoneAvailability();
        // Halftone is synced before subscribing, so it starts from the editor's current flag.
        Subscribe();
    }

    public override void Exit()
    {
        // Clearing the events first means a callback raised while the editor closes finds no
        // listeners.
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
        var available = LSingleton<MarkupEditor>.Instance.Halftone2dVisibleFlags.Value;
        RefreshHalftoneAvailability(available);
    }

    private void RefreshHalftoneAvailability(bool available)
    {
        _IsHalftoneAllowed.Value = available;
    }
}

/*
 * Declares IState, a single Go action, and ITHandler, the handler set for issue tracker events.
 * ITHandler covers subscribing and unsubscribing, pasted or edited chat textures, list selection,
 * mode clicks, new issues and stamp mode, plus export and stamp button states and two button
 * connections.
 */
using UnityEngine;
using static vim.Marker;
using vim;

public interface IState
{
    void Go();
}

public interface ITHandler
{
    void SubscribeForIssueTracker();
    void UnsubscribeFromIssueTracker();
    void HandleTexturePastedInChat(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData);
    void HandleTextureEdit(GUIMarkerChat.PastedTextureData data, ChatMessageController.Data inputData);
    void HandleIssueListSelectionChanged(GUIMarkersList.ChangeData change);
    void HandleIssueModeClicked(ToggleIssueModes.Mode mode);
    void CloseIssueTracker();
    void HandleCreateNewIssue();
    void HandleEnterStampMode();

    IGetEventedProperty<bool> IsExportButtonInteractable { get; }
    IGetEventedProperty<bool> IsStampButtonInteractable { get; }
    IconButtonConnection ExportToPdfButtonConnection { get; }
    IconButtonConnection RulerButtonConnection { get; }
}

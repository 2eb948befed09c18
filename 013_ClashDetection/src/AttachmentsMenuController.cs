// New in the build: written from its caller (the chat input's ChatMessageController, which attaches files,
// photos, 360 photos and CDE documents when their entries are clicked).
using System;
using iGUI;
using ui.common;
using UnityEngine;

/// <summary>
/// The chat input's attach menu: its button opens or closes the list of entries; clicking an entry closes
/// the list and raises that entry's event.
/// </summary>
public class AttachmentsMenuController : MonoBehaviour
{
    [SerializeField] Area openButton;
    [SerializeField] iGUIElement menu;
    [SerializeField] Area filesEntry;
    [SerializeField] Area photoEntry;
    [SerializeField] Area photo360Entry;
    [SerializeField] Area docsEntry;

    public event Action OnFilesClicked;
    public event Action OnPhotoClicked;
    public event Action OnPhoto360Clicked;
    public event Action OnDocsClicked;

    public void Initialize()
    {
        menu.setEnabled(false);
        openButton.clickCallback += () => menu.setEnabled(!menu.enabled);
        filesEntry.clickCallback += () => Choose(OnFilesClicked);
        photoEntry.clickCallback += () => Choose(OnPhotoClicked);
        photo360Entry.clickCallback += () => Choose(OnPhoto360Clicked);
        docsEntry.clickCallback += () => Choose(OnDocsClicked);
    }

    void Choose(Action entryClicked)
    {
        menu.setEnabled(false);
        entryClicked?.Invoke();
    }
}

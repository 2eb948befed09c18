/*
 * Holds two pending tag lists for a multi-document tagging panel, tags to add and tags to remove,
 * and switches between a summary view and a shared tag editor to change them. Each button resets
 * the editor with the candidate tags and the current list, then routes the editor's done event to
 * the matching handler. That handler copies the edited list and drops its tags from the opposite
 * list, so no tag is both added and removed. It then returns to the summary, rewrites the labels
 * and raises OnMultiTagsChanged. GetTags hands out copies of both lists.
 */
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using UnityEngine.UI;

public class GalleryDocumentsMultitagPanel : MonoBehaviour
{
    /// <summary>
    /// Raised with true when the editor is shown and false when the summary view returns, both
    /// through ToggleView.
    /// </summary>
    public event System.Action<bool> OnBlockerDialogToggled = a => { };
    public event System.Action OnMultiTagsChanged = () => { };

    [SerializeField] private GameObject container;

    [SerializeField] private GameObject panelView;
    [SerializeField] private DocumentTagsEdit panelEdit;

    [SerializeField] private Text tagsToAddText;
    [SerializeField] private Text tagsToRemoveText;

    [SerializeField] private Button addTags;
    [SerializeField] private Button removeTags;

    private void Awake()
    {
        addTags.onClick.AddListener(OnAddTagsClick);
        removeTags.onClick.AddListener(OnRemoveTagsClick);
    }

    public bool Visible { get { return container.activeSelf; } set { container.SetActive(value); } }

    /// <summary>
    /// Empties both lists and rewrites the labels, then returns to the summary view, which also
    /// raises OnBlockerDialogToggled(false).
    /// </summary>
    public void Reset()
    {
        tagsToAdd.Clear();
        tagsToRemove.Clear();

        RefreshTagLabels();
        ShowNormalView();
    }

    //----------------TAGS MODEL logic-------------------------------
    //When adding/removing tags remove any tags that otherwise would "cancel" each other out

    private List<string> tagsToAdd = new List<string>();
    private List<string> tagsToRemove = new List<string>();

    /// <summary>
    /// With applyCurrentChanges the editor first commits what is being edited; the returned lists
    /// are copies, so callers mutating them do not change the panel's lists.
    /// </summary>
    public void GetTags(out List<string> pTagsToAdd, out List<string> pTagsToRemove, bool applyCurrentChanges)
    {
        if (applyCurrentChanges) { panelEdit.ApplyCurrentChanges(); }

        pTagsToAdd = new List<string>(tagsToAdd);
        pTagsToRemove = new List<string>(tagsToRemove);
    }

    void OnAddTagsClick()
    {
        panelEdit.Reset(aux.UserText.Add, GetAllTagsForEditTags(true),
                     tagsToAdd, /*allowAddingTags*/ true);
        ShowTagsEdit();
        // Detaching the remove handler first means only the add handler reacts to the editor's
        // done event; removing a handler that is not attached does nothing.
        panelEdit.OnDone -= PanelEdit_OnDoneRemove;
        panelEdit.OnDone += PanelEdit_OnDoneAdd;
    }

    void PanelEdit_OnDoneAdd(List<string> tags)
    {
        tagsToAdd = new List<string>(tags);
        // Example: with remove = [a, b] and the add edit confirmed as [b, c], remove becomes [a].
        tagsToRemove.RemoveAll(tag => tagsToAdd.Contains(tag));

        ShowNormalView();
        // The handler detaches itself so a later done event from another edit is not handled as an
        // add.
        panelEdit.OnDone -= PanelEdit_OnDoneAdd;

        RefreshTagLabels();

        OnMultiTagsChanged();
    }

    void OnRemoveTagsClick()
    {
        panelEdit.Reset(aux.UserText.Remove, GetAllTagsForEditTags(false), tagsToRemove,
                    /*allowAddingTags*/ false);
        ShowTagsEdit();
        // Attach and detach order differs from the add path, but the net effect is the same: only
        // the remove handler stays attached.
        panelEdit.OnDone += PanelEdit_OnDoneRemove;
        panelEdit.OnDone -= PanelEdit_OnDoneAdd;
    }

    void PanelEdit_OnDoneRemove(List<string> tags)
    {
        tagsToRemove = new List<string>(tags);
        tagsToAdd.RemoveAll(tag => tagsToRemove.Contains(tag));

        ShowNormalView();
        panelEdit.OnDone -= PanelEdit_OnDoneRemove;

        RefreshTagLabels();

        OnMultiTagsChanged();
    }

    /// <summary>
    /// Candidates are the tags found on sheets; in add mode, pending new tags not on any sheet are
    /// appended so they stay listed, while remove mode offers only existing sheet tags.
    /// </summary>
    List<StringWrapper> GetAllTagsForEditTags(bool addMode)
    {
        var allTags = aux.LSingleton<SheetsTagsCollector>.Instance.GetAll().ToList();
        if (addMode)
        {
            var tagsToAddIfNotInAllTags = tagsToAdd.FindAll(t => !allTags.Contains(t));
            allTags.AddRange(tagsToAddIfNotInAllTags);
        }

        return allTags.ConvertAll(t => new StringWrapper(t));
    }

    void ShowTagsEdit()
    {
        ToggleView(true);
    }

    void ShowNormalView()
    {
        ToggleView(false);
    }

    /// <summary>
    /// tagsView true hides the summary and shows the editor; false does the reverse.
    /// </summary>
    void ToggleView(bool tagsView)
    {
        panelView.SetActive(!tagsView);
        panelEdit.Visible = tagsView;
        OnBlockerDialogToggled(tagsView);
    }

    void RefreshTagLabels()
    {
        tagsToAddText.text = ListUtil.FormString(tagsToAdd);
        tagsToRemoveText.text = ListUtil.FormString(tagsToRemove);
    }
}

/*
 * Drives the documents side panel. ShowPanel activates the sub-panel matching one ePanel value,
 * and the Show methods fill the texts for it. Events from the document preview and the multitag
 * panel are re-raised, so callers subscribe to this panel alone. Each of the two panels' blocker
 * toggles sets its own flag in anyBlockerExists. Only that object's OnChanged reaches
 * OnBlockerDialogToggled.
 */
using System;
using System.Collections.Generic;
using ui5;
using UnityEngine;
using UnityEngine.UI;
using ralveto;

public class DocumentsRightPanel : MonoBehaviour
{
    [SerializeField]
    GameObject container;

    [SerializeField]
    GalleryDocumentPreview documentPanel;

    [SerializeField]
    GameObject selectedPanel;
    [SerializeField]
    Text selectedLabel;

    [SerializeField]
    GameObject findPanel;
    [SerializeField]
    Text foundDocumentsLabel;
    [SerializeField]
    Text findFoldersLabel;

    [SerializeField]
    GameObject folderPanel;
    [SerializeField]
    Text folderName;
    [SerializeField]
    Text sheetsCount;


    [SerializeField]
    GalleryDocumentsMultitagPanel multitagPanel;

    [SerializeField]
    Text selectedForMultitagLabel;

    /// <summary>
    /// Each event starts with an empty handler, so it can be raised without a null check.
    /// </summary>
    public event Action<Project.Document> OnPreviewDoubleClick = (a) => { };
    public event Action OnMultiTagsChanged = () => { };

    public event Action<bool> OnBlockerDialogToggled = (a) => { };
    /// <summary>
    /// Holds two flags, indexed by the values of BlockersType.
    /// </summary>
    FlagsAnyTrue anyBlockerExists = new FlagsAnyTrue(2);

    // The flag indices of anyBlockerExists, one per blocker dialog.
    enum BlockersType { DOCS_EXPANDED_VIEW, DOCS_GROUP_TAG }

    /// <summary>
    /// The forwarding lambdas run when the child panels raise their events.
    /// </summary>
    void Awake()
    {
        documentPanel.OnPreviewDoubleClick += (d) => { OnPreviewDoubleClick(d); };

        // The flag index tells the two dialogs apart, so one dialog closing does not clear the
        // other's flag.
        documentPanel.OnBlockerDialogToggled += (block) => { anyBlockerExists.Set((int)BlockersType.DOCS_EXPANDED_VIEW, block, false); };
        multitagPanel.OnBlockerDialogToggled += (block) => { anyBlockerExists.Set((int)BlockersType.DOCS_GROUP_TAG, block, false); };
        anyBlockerExists.OnChanged += (anyBlocker) => { OnBlockerDialogToggled(anyBlocker); };

        multitagPanel.OnMultiTagsChanged += () => { OnMultiTagsChanged(); };
    }

    public bool Visible
    {
        get { return container.activeSelf; }
        set { container.SetActive(value); }
    }

    public void ToggleEditable(bool isEditOperationsEnabled)
    {
        documentPanel.ToggleTagsEditable(isEditOperationsEnabled);
    }

    public void ShowDocument(NN<Project.Sheet> document)
    {
        ShowPanel(ePanel.DOCUMENT);
        documentPanel.Refresh(document);
    }

    public void ShowSelected(int docs)
    {
        ShowPanel(ePanel.SELECT);

        // The count goes through the shared XDocuments format string.
        selectedLabel.text = string.Format(aux.UserText.XDocuments, docs);
    }

    public void ShowSelectedForMultitag(int docs)
    {
        ShowPanel(ePanel.SELECT_FOR_MULTITAG);

        selectedForMultitagLabel.text = string.Format(aux.UserText.XDocuments, docs);
    }

    public void ResetMultitagPanel()
    {
        multitagPanel.Reset();
    }

    public void ShowFound(int docs, int folders)
    {
        ShowPanel(ePanel.FOUND);

        foundDocumentsLabel.text = string.Format(aux.UserText.XDocuments, docs);
        findFoldersLabel.text = string.Format(aux.UserText.XFolders, folders);
    }

    public void ShowFolder(DocumentFolder folder)
    {
        ShowPanel(ePanel.FOLDER);

        folderName.text = folder.name;
        // Shows the count returned by folder.CountSheets.
        sheetsCount.text = string.Format(aux.UserText.XDocuments, folder.CountSheets());
    }

    public void ShowEmpty()
    {
        ShowPanel(ePanel.NONE);
    }

    /// <summary>
    /// Shows at most one sub-panel: NONE hides them all. The document preview is cleared whenever
    /// it ends up hidden.
    /// </summary>
    void ShowPanel(ePanel panel)
    {
        documentPanel.gameObject.SetActive(panel == ePanel.DOCUMENT);
        selectedPanel.gameObject.SetActive(panel == ePanel.SELECT);
        findPanel.gameObject.SetActive(panel == ePanel.FOUND);
        folderPanel.gameObject.SetActive(panel == ePanel.FOLDER);
        multitagPanel.Visible = panel == ePanel.SELECT_FOR_MULTITAG;

        if (!documentPanel.gameObject.activeSelf)
            documentPanel.Clear();
    }

    public enum ePanel { NONE, DOCUMENT, FOLDER, FOUND, SELECT, SELECT_FOR_MULTITAG }


    /// <summary>
    /// The multitag panel fills both lists. applyCurrentChanges is passed to it unchanged.
    /// </summary>
    public void GetMultiTags(out List<string> pTagsToAdd, out List<string> pTagsToRemove, bool applyCurrentChanges)
    {
        multitagPanel.GetTags(out pTagsToAdd, out pTagsToRemove, applyCurrentChanges);
    }

}

/*
 * Shows one attachment row in a message editor. Init stores the attachment envelope and shows its
 * filename. Awake routes the row's delete and edit buttons to events that the owning content
 * subscribes to. Dispose releases the attachment's original and small data.
 */
using System;
using iGUI;
using UnityEngine;
using static vim.Marker;

public class MarkerMessageAttach : MonoBehaviour
{
    [SerializeField] private iGUILabel label;
    [SerializeField] private iGUIElementController deleteButton;
    [SerializeField] private iGUIElementController editButton;
    /// <summary>
    /// This is cached in Awake, so DisableEditButton only works after Awake has run.
    /// </summary>
    private iGUIContainer editButtonContainer;

    public MarkerMessageContent.Attach attachEnvelope { get; private set; }

    public event Action deleteClicked;
    public event Action editClicked;

    public void Init(MarkerMessageContent.Attach attachEnvelope)
    {
        this.attachEnvelope = attachEnvelope;
        SetText(attachEnvelope.attach.Filename);
    }

    void Awake()
    {
        deleteButton.clickCallback2 += OnDeleteClicked;
        editButton.clickCallback2 += OnEditClicked;
        editButtonContainer = editButton.GetComponent<iGUIContainer>();
    }

    private void OnDeleteClicked()
    {
        if(deleteClicked != null)
        {
            deleteClicked();
        }
    }

    private void OnEditClicked()
    {
        if(editClicked != null)
        {
            editClicked();
        }
    }

    private void SetText(string text)
    {
        label.label.text = text;
    }

    /// <summary>
    /// This reads attachEnvelope, so it must follow Init. Afterwards the envelope is null.
    /// </summary>
    public void Dispose()
    {
        if(attachEnvelope.attach.Data_original != null)
        {
            attachEnvelope.attach.Data_original.Dispose();
        }
        if(attachEnvelope.attach.Data_small != null)
        {
            attachEnvelope.attach.Data_small.Dispose();
        }

        attachEnvelope = null;
    }

    public void DisableEditButton()
    {
        editButtonContainer.enabled = false;
    }
}

/*
 * Tag picker panel: a searchable multi-select list of tags, with an input field that also works as
 * the filter, a counter of selected tags and add, clear and done buttons. Reset fills the list
 * from all known tags and preselects the given ones. Adding a tag creates it from the input text
 * and selects it. Done, or ApplyCurrentChanges, raises OnDone with the names of the selected tags.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class DocumentTagsEdit : MonoBehaviour
{
    public  event Action<List<string>> OnDone = delegate { }; // tags

    [SerializeField] Text panelCaption;
    [SerializeField] Button clearButton;
    [SerializeField] Button doneButton;
    [SerializeField] SimpleFilterViewImpl5 inputField;
    [SerializeField] Button addTagButton;
    [SerializeField] Text selectedCount;
    [SerializeField] UIMultiSelectList toggleTags;

    void Awake()
    {
        addTagButton  .onClick.AddListener(OnAddTagClicked);
        doneButton.onClick.AddListener(OnDoneClicked);
        clearButton.onClick.AddListener(OnClearClicked);

        toggleTags.Init();
        // The input field drives the list's search filter, so typing narrows the tags shown.
        toggleTags.ConnectRequest(new ToggleModel5SearchRequest(inputField, 0));

        toggleTags.OnSelectedChanged += toggleTags_OnSelectedChanged;
    }

    void toggleTags_OnSelectedChanged()
    {
        selectedCount.text = toggleTags.GetSelected().Count.ToString();
    }

    /// <summary>
    /// The list's active flag follows the panel's visibility.
    /// </summary>
    public bool Visible
    {
        get { return gameObject.activeSelf; }
        set 
        { 
            gameObject.SetActive(value);
            toggleTags.IsActive = value;
        }
    }

    //-----------------------------------------------------------------
    public void Reset(string caption, List<StringWrapper> allTags, List<string> tagsToSelect, bool addTagAllowed)
    {
        panelCaption.text = caption;

        addTagButton.interactable = addTagAllowed;

        List<string> preSelect = tagsToSelect ?? new List<string>();

        allTags.Sort();

        toggleTags.Reset(allTags.ConvertAll<IGotName>(t => t));
        toggleTags.SelectByName(preSelect);
    }

    public void ApplyCurrentChanges()
    {
        OnDoneClicked();
    }

    void OnClearClicked()
    {
        toggleTags.ClearSelection();
    }

    /// <summary>
    /// Empty text or a name already in the list is ignored. Otherwise the new tag is added and
    /// selected, and the input is cleared.
    /// </summary>
    void OnAddTagClicked()
    {
        string val = inputField.TextField.text;
        if (string.IsNullOrEmpty(val))
        {
            return;
        }
        if (toggleTags.Exists(val))
        {
            return;
        }
        var newTag = new StringWrapper(val);
        toggleTags.Add(newTag);
        toggleTags.SelectByName(new List<string>() { val });

        inputField.Clear();
    }

    /// <summary>
    /// Only the names of the selected tags are passed on, not the wrapper objects.
    /// </summary>
    void OnDoneClicked()
    {
        var resultList = toggleTags.GetSelected().ConvertAll<string>(t => t.nameStr);
        if (OnDone != null)
        {
            OnDone(resultList);
        }
    }
}

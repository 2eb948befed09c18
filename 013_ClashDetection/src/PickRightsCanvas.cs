/*
 * Popup for choosing one rights level for a named user from a filtered scroll list. Show wraps
 * each descriptor, preselects the one that is the same object as rightsToSelect, sizes the list
 * and stores a callback. A pick closes the popup and reports OK with the chosen descriptor. Hide
 * or a click on the outside area closes it and reports NONE with null. Every close clears the
 * filter text and the picker model.
 */
using System;
using System.Collections.Generic;
using project.settings;
using UnityEngine;
using UnityEngine.UI;

public class PickRightsCanvas : MonoBehaviour
{
    public enum Result
    {
        NONE,
        OK
    }

    [SerializeField]
    private Canvas canvas;
    [SerializeField]
    private Text username;
    [SerializeField]
    private Button extenralArea;
    [SerializeField]
    private FilteredScrollPicker picker;

    [SerializeField, Header("layout")]
    private LayoutElement scrollContentLayout;
    [SerializeField]
    private int maxVisibleElements = 4;

    /// <summary>
    /// Adapter that exposes a descriptor's Id as a string and its Name as nameStr, so the generic
    /// picker can list it.
    /// </summary>
    private class RightsLevelWrapper : IUniqueData
    {
        public IRightLevelDescriptor rights;
        public string Id => rights.Id.ToString();
        public string nameStr => rights.Name;

        public RightsLevelWrapper(IRightLevelDescriptor rights)
        {
            this.rights = rights;
        }
    }

    /// <summary>
    /// Completion callback. Each Show replaces it.
    /// </summary>
    private Action<Result, IRightLevelDescriptor> act;

    void Awake()
    {
        picker.Init();
        picker.OnElementPicked += HandleUserPicked;
        extenralArea.onClick.AddListener(OnExternalClick);
        // Sizes the list for the full maximum until Show shrinks it to fit the actual count.
        UpdateContentHeight(maxVisibleElements);
    }

    public void Show(string username, List<IRightLevelDescriptor> allRights, IRightLevelDescriptor rightsToSelect ,Action<Result, IRightLevelDescriptor> act)
    {
        // With the default maximum of 4, two rights give the height of 2 rows, and ten rights give
        // 4 rows with scrolling.
        int elementsToShow = Mathf.Min(maxVisibleElements, allRights.Count);
        UpdateContentHeight(elementsToShow);

        this.username.text = username;
        Visible = true;
        this.act = act;
        List<IUniqueData> dataForRefresh = new List<IUniqueData>();
        RightsLevelWrapper selectedData = null;

        foreach (IRightLevelDescriptor rights in allRights)
        {
            RightsLevelWrapper wrapper = new RightsLevelWrapper(rights);
            dataForRefresh.Add(wrapper);
            // The comparison is by reference. If no descriptor matches, selectedData stays null
            // when it goes to the picker.
            if (rights == rightsToSelect)
                selectedData = wrapper;
        }

        picker.Refresh(dataForRefresh, selectedData, true);
    }

    public void Hide()
    {
        HideWithNullResult();
    }

    private bool Visible
    {
        get => canvas.enabled;
        set
        {
            picker.IsActive = value;
            canvas.enabled = value;

            // Hiding resets the filter and the model, so the next Show starts from an empty
            // search.
            if (!value)
            {
                picker.filterInput.Clear();
                picker.ResetModel();
            }
        }
    }

    private void UpdateContentHeight(int elements)
    {
        scrollContentLayout.minHeight = picker.listBuilder.GetHeightForXElements(elements);
    }

    private void HandleUserPicked(IUniqueData data)
    {
        Result result = Result.NONE;
        RightsLevelWrapper wrapper = null;

        // Any item that is not a RightsLevelWrapper is reported as NONE with a null descriptor.
        wrapper = data as RightsLevelWrapper;

        if (wrapper != null)
            result = Result.OK;

        // The popup is hidden before the callback runs, so a callback that calls Show again is not
        // closed straight afterwards.
        Visible = false;

        act?.Invoke(result, wrapper?.rights);
    }

    private void OnExternalClick()
    {
        HideWithNullResult();
    }

    private void HideWithNullResult()
    {
        // Closing an already hidden popup does nothing, so repeated Hide calls or outside clicks
        // do not fire the callback twice.
        if (!Visible)
            return;

        Visible = false;
        act?.Invoke(Result.NONE, null);
    }
}

/*
 * Condition row for a saved search set. It shows the set's title, an optional warning icon with a
 * tooltip, and a test-selection button whose click is raised as OnTestSelectionClick once Init has
 * wired it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class SearchSetConditionView : BaseConditionView<FindItemsSettingsDropdown>
{
    [SerializeField] private float height;
    [SerializeField] private Button testSelectionBtn;
    [SerializeField] private ZText searchSetTitleLabel;
    [SerializeField] private RectTransform warningContainer;
    [SerializeField] private StaticTooltip warningTooltip;

    public event Action OnTestSelectionClick;

    public float Height => height;

    public override void Init()
    {
        base.Init();
        testSelectionBtn.onClick.AddListener(TestSelectionBtn_OnClick);
    }

    public void Refresh(string searchSetTitle, string warningCaption = null)
    {
        searchSetTitleLabel.text = searchSetTitle;
        
        // A null or empty caption hides the warning container, but the tooltip text is still set.
        bool warningIsEmpty = string.IsNullOrEmpty(warningCaption);
        warningContainer.gameObject.SetActive(!warningIsEmpty);
        warningTooltip.SetText(warningCaption);

    }

    private void TestSelectionBtn_OnClick()
    {
        OnTestSelectionClick?.Invoke();
    }
}

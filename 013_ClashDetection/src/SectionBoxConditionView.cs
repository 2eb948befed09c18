/*
 * Condition row for a section box. Init forwards the settings dropdown's apply, use-current-box
 * and edit requests, plus the test-selection click, to this view's own events, so owners subscribe
 * here instead of on the dropdown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SectionBoxConditionView : BaseConditionView<SectionBoxSettingsDropdown>
{
    [SerializeField] float height;
    [SerializeField] private Button testSelectionBtn;

    public event Action OnTestSelectionClick;
    public event Action OnApplyTo3D_Requested;
    public event Action<List<vim.Marker.Plane>> OnUseCurrent3DSectionBoxAsCondition_Requested;
    public event Action OnEditRequested;


    public float Height => height;

    public override void Init()
    {
        base.Init();

        // The lambdas read the outer events when raised, so handlers added after Init are still
        // reached.
        settingsDropdown.OnApplyTo3D_Requested += () => OnApplyTo3D_Requested?.Invoke();
        settingsDropdown.OnUseCurrent3DSectionBoxAsCondition_Requested += (List<vim.Marker.Plane> planes) => OnUseCurrent3DSectionBoxAsCondition_Requested?.Invoke(planes);
        settingsDropdown.OnEditRequested += () => OnEditRequested?.Invoke();
        testSelectionBtn.onClick.AddListener(TestSelectionBtn_OnClick);
    }

    private void TestSelectionBtn_OnClick()
    {
        OnTestSelectionClick?.Invoke();
    }
}

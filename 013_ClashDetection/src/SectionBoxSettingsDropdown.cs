/*
 * Adds three section-box actions to the shared settings dropdown: apply the condition to the 3D
 * view, take the current 3D section box as the condition, and edit. Each action collapses the
 * dropdown before acting. Each opening re-checks whether a usable current section box exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using vim;

public class SectionBoxSettingsDropdown : FindItemsSettingsDropdown
{
    [SerializeField] private SmartHoverTextButton ApplyTo3DBtn;
    [SerializeField] private SmartHoverTextButton UseCurrent3DSectionBoxBtn;
    [SerializeField] private SmartHoverTextButton EditBtn;

    public event Action OnApplyTo3D_Requested;
    public event Action<List<vim.Marker.Plane>> OnUseCurrent3DSectionBoxAsCondition_Requested;
    public event Action OnEditRequested;


    protected override void Awake()
    {
        base.Awake();
        actionList.Add(ApplyTo3DBtn, () =>
        {
            Expanded = false;
            OnApplyTo3D_Requested?.Invoke();
        });
        actionList.Add(UseCurrent3DSectionBoxBtn, () =>
        {
            Expanded = false;
            UseCurrent3DSection();
        });
        actionList.Add(EditBtn, () =>
        {
            Expanded = false;
            OnEditRequested?.Invoke();
        });
    }

    public override bool Expanded
    {
        get => base.Expanded;
        set
        {
            if (value)
            {
                List<vim.Marker.Plane> currentSectionBox = MarkersHelper.GetCurrentCut_VimPlanes();
                // The button shows only when the current cut has exactly six planes, as a box has;
                // null or any other count hides it.
                UseCurrent3DSectionBoxBtn.SetActive((currentSectionBox != null) && (currentSectionBox.Count == 6));
            }
            base.Expanded = value;
        }
    }

    private void UseCurrent3DSection()
    {
        OnUseCurrent3DSectionBoxAsCondition_Requested?.Invoke(MarkersHelper.GetCurrentCut_VimPlanes());
    }
}

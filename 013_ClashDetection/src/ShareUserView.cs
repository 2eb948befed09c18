/*
 * Shows one shared user: a colored name and email, a status with its tooltip, a rights dropdown,
 * and info and remove buttons. UpdateData reads every display value from a TeamUserWrapper and
 * treats a null wrapper as empty text with a locked dropdown. Awake links the dropdown once to
 * OnRightSelected, and ResetEvents clears that link together with the button listeners before a
 * model wires them again.
 */
using System;
using aux;
using project.settings;
using UnityEngine;
using UnityEngine.UI;

public sealed class ShareUserView : MonoBehaviour, IView5
{
    [Header("Common")]
    [SerializeField]
    private RectTransform rect;

    [Header("Team user info")]
    [SerializeField]
    private Text usernameElement;
    [SerializeField]
    private Text emailElement;    
    [Space]
    [SerializeField]
    private Text statusElement;
    [SerializeField]
    private StaticTooltip statusTolltipElement;
    [Space]
    [SerializeField]
    private AssignRightsDropdown rightsDropDown;
    public Button infoBtn;
    [Space]
    public Button removeBtn;

    private TeamUserWrapper model;    

    public event Action<IRightLevelDescriptor> OnRightSelected;

    public bool reparentOnRecycle => false;

    void Awake()
    {
        rightsDropDown.OnItemClicked += (data) =>
        {
            OnRightSelected?.Invoke(data);
        };
    }

    public void ResetEvents()
    {
        removeBtn.onClick.RemoveAllListeners();
        infoBtn.onClick.RemoveAllListeners();
        OnRightSelected = null;        
        rightsDropDown.ResetModel();
    }

    public void Repaint(float y)
    {
        rect.anchoredPosition = new Vector2(0, -y);
    }

    public void UpdateData(TeamUserWrapper pUser)
    {
        model = pUser;
        usernameElement.text = model?.ColoredFullName ?? string.Empty;
        // An empty label is disabled, so a user with no name shows only the email.
        usernameElement.enabled = !string.IsNullOrEmpty(usernameElement.text);

        emailElement.text = model?.ColoredEmail ?? string.Empty;
        emailElement.enabled = !string.IsNullOrEmpty(emailElement.text);
        statusElement.text = model?.Status ?? string.Empty;
        statusTolltipElement.Text = model?.StatusTooltip ?? string.Empty;
        var rightsList = project.settings.ProjectTeamManager.LicenseManagerInstance.AssignableRights;
        // The list of assignable rights comes from the license manager, and the user's current
        // rights are preselected.
        rightsDropDown.UpdateData(rightsList, model?.rights);

        // A null model yields false, which leaves the dropdown non-interactive.
        rightsDropDown.Interactable = model?.canEditRights ?? false;
    }
}

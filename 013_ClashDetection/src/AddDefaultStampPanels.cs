/*
 * Fills the empty-state stamp texts and connects the buttons to public events in Start. Callers
 * then show the container with either the has-rights panel or the no-rights panel. Both show
 * methods activate the container first and then pick exactly one of the two panels, so the panels
 * are never active together. Close hides only the container and leaves the last panel choice in
 * place.
 */
using UnityEngine;
using UnityEngine.UI;

public class AddDefaultStampPanels : MonoBehaviour
{

    [SerializeField]
    GameObject container;

    [Header("Have Rights")]
    [SerializeField]
    GameObject hasRightsPanel;
    [SerializeField]
    Text text1;
    [SerializeField]
    Button addDemoStamps;
    [SerializeField]
    Text text2;
    [SerializeField]
    Button createStamp;

    /// <summary>
    /// These two fields may be left unassigned, because Start skips them when they are null; the
    /// other fields are used without checks.
    /// </summary>
    [Header("optional")]
    [SerializeField]
    Text text3;
    [SerializeField]
    Button manage;

    

    [Space]
    [Header("Don't Have Rights")]
    [SerializeField]
    GameObject noRightsPanel;
    [SerializeField]
    Text noRightText;

    void Start()
    {
        text1.text = aux.UserText.StampsDescription + "\n\n" + aux.UserText.ThisProjectHasNoStampTemplates + "\n\n" + aux.UserText.AddCommonStamps;
        // The lambda reads the event at click time, so handlers added after Start still fire. The
        // empty default handler keeps the call from throwing when nobody has subscribed.
        addDemoStamps.onClick.AddListener(() => OnAddDemoStamps());

        text2.text = aux.UserText.CreateFirstStamp;
        createStamp.onClick.AddListener(() => OnCreateStamp());

        if (text3 != null) text3.text = aux.UserText.StampManagerDescription;
        if (manage != null) manage.onClick.AddListener(() => OnManageStamps());

        noRightText.text = aux.UserText.StampsDescription + "\n\n" + aux.UserText.ThisProjectHasNoStampTemplates + "\n\n" + aux.UserText.YouDontHaveRightsToCreateStamps;
    }

    public event System.Action OnAddDemoStamps = () => { };
    public event System.Action OnCreateStamp = () => { };
    public event System.Action OnManageStamps = () => { };

    public void ShowHasRightsPanel()
    {
        ToggleVisible(true);
        TogglePanelVisible(true);
    }

    public void ShowNoRightsPanel()
    {
        ToggleVisible(true);
        TogglePanelVisible(false);
    }

    public void Close()
    {
        ToggleVisible(false);
    }

    void ToggleVisible(bool visible)
    {
        container.SetActive(visible);
    }

    void TogglePanelVisible(bool hasRights)
    {
        hasRightsPanel.SetActive(hasRights);
        noRightsPanel.SetActive(!hasRights);
    }
}

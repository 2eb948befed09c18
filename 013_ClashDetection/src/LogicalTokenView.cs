/*
 * Shows one logical connective token: an AND/OR toggle and a NOT element. Clicks on either only
 * raise events; the owner changes its own state and calls Refresh to redraw.
 */
using UnityEngine;
using UnityEngine.UI;
using ui6;

public class LogicalTokenView : BaseView5
{
    [SerializeField] public float height;
    [SerializeField] private Button andOrButton;
    [SerializeField] private ZText andOrLabel;
    [SerializeField] private Button notElement;

    public event System.Action OnAndOrToggleClicked;
    public event System.Action OnClicked_NOT;
    public RectTransform RectTransform => thisContainer;

    private void Start()
    {
        andOrButton.onClick.AddListener(HandleAndOrToggle);
        notElement.onClick.AddListener(HandleNotClick);
    }

    public void Refresh(FindItems.LogicalOP logical, bool isNot)
    {
        // Any value other than AND, including EMPTY, gets the OR caption; with EMPTY the button is
        // then hidden anyway.
        andOrLabel.text = logical == FindItems.LogicalOP.AND ? aux.UserText.AND : aux.UserText.OR;
        andOrButton.gameObject.SetActive(logical != FindItems.LogicalOP.EMPTY);
        notElement.gameObject.SetActive(isNot);
    }

    private void HandleAndOrToggle()
    {
        OnAndOrToggleClicked?.Invoke();
    }

    private void HandleNotClick()
    {
        OnClicked_NOT?.Invoke();
    }
}

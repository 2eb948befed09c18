/*
 * Remove button beside a row: it relays its button click and right-click as events and fixes its
 * own height to the shared row height, so it lines up with the row cells.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class SelectionInspectorElementBtnRemove : MonoBehaviour
{
    [SerializeField] Button RemoveBtn;
    [SerializeField] RightClickArea rightClickArea;
    [HideInInspector] public RectTransform rectTransform;

    public event Action OnClick;
    public event Action OnRightClick;

    private void Awake()
    {
        RemoveBtn.onClick.AddListener(()=>OnClick());
        rightClickArea.onRightClick += () => OnRightClick?.Invoke();

        rectTransform = transform as RectTransform;
        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, HelperV5.UIElementHeight);
    }
}

/*
 * Row element for the table's first column. It shows the test name and forwards click, toggle,
 * right click and double click from its areas as separate events. It shows selection through state
 * 1 or 0 of the same multi-state button that takes the plain click.
 */
using System;
using ClashDetection.ResultsPanel;
using SelInspector;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection.TestPanel
{
    public class MainRowElement : MonoBehaviour
    {
        public ButtonStateController ButtonStateController;

        [SerializeField] private RectTransform RectTransform;
        [SerializeField] private Text NameCaption;
        [SerializeField] private Button ToggleClickArea;
        [SerializeField] private ui6.MultiStateButton6 ClickArea;
        [SerializeField] private RightClickArea rightClickArea;
        [SerializeField] private DoubleClickButton doubleClickHandler;

        public event Action OnClicked;
        public event Action OnToggleClicked;
        public event Action OnRightClicked;
        public event Action OnDoubleClicked;

        private void Awake()
        {
            ClickArea.OnClick.AddListener(() => { OnClicked?.Invoke(); });
            // The toggle area raises its own event, separate from the selection click.
            ToggleClickArea.onClick.AddListener(() => { OnToggleClicked?.Invoke(); });
            rightClickArea.onRightClick += () => { OnRightClicked?.Invoke(); };
            
            doubleClickHandler.onDoubleClick.AddListener(() => { OnDoubleClicked?.Invoke(); });
        }

        public void SetIsSelected(bool value)
        {
            ClickArea.SetState(value ? 1 : 0);
        }

        public void SetName(string value)
        {
            NameCaption.text = value;
        }

        public void SetPosition(float x, float y)
        {
            // y is negated, as in the other row elements, so a positive y places the row below the
            // anchor.
            RectTransform.anchoredPosition = new Vector2(x, -y);
        }
    }
}

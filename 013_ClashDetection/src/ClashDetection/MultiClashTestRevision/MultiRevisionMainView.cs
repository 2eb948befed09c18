/*
 * The left-hand clickable part of a multi-test revision row, showing a single caption. The
 * selected and passive flags are merged into one MultiStateButton6 state. Clicks are re-raised as
 * OnClicked for the presenter that owns the row.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ClashDetection.MultiClashTestRevision
{
    public class MultiRevisionMainView : MonoBehaviour
    {
        public event Action OnClicked;

        [SerializeField] private MultiStateButton6 clickArea;
        [SerializeField] private Text caption;
        
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private SelInspector.ButtonStateController buttonStateController;
        
        private bool isPassive;
        private bool isSelected;
        
        private void Awake()
        {
            clickArea.OnClick.AddListener(() =>
            {
                OnClicked?.Invoke();
            });
        }

        public SelInspector.ButtonStateController GetButtonStateController()
        {
            return buttonStateController;
        }

        public void SetIsPassive(bool value)
        {
            isPassive = value;
            RefreshStyle();
        }

        public void SetIsSelected(bool value)
        {
            isSelected = value;
            RefreshStyle();
        }

        private void RefreshStyle()
        {
            // For example, a passive but unselected row gets Disabled, and a selected row gets
            // Selected whether or not it is passive.
            clickArea.SetState(isSelected ? MultiStateButton6.eStates.Selected :
                isPassive ? MultiStateButton6.eStates.Disabled :
                MultiStateButton6.eStates.Normal);
        }

        public void SetCaption(string value)
        {
            // Null and empty both give an empty text. There is no line to toggle here, because the
            // local-changes line lives on MultiRevisionAddView.
            if (string.IsNullOrEmpty(value))
            {
                caption.text = string.Empty;
                return;
            }
            
            caption.text = value;
        }

        public void SetPosition(float x, float y)
        {
            rectTransform.anchoredPosition = new Vector2(x, y);
        }
    }
}

/*
 * The left-hand part of a revision row: a clickable button with one caption, usually the revision
 * number. The selected and passive flags are merged into one MultiStateButton6 state. Clicks are
 * re-raised as OnClicked to the presenter, which keeps this view in step with the matching
 * RevisionAddView.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using ui6;

namespace ClashDetection.ClashTestRevision
{
    public class RevisionMainView : MonoBehaviour
    {
        public event Action OnClicked;

        [SerializeField] private MultiStateButton6 clickArea;
        [SerializeField] private Text caption;
        
        [SerializeField] private RectTransform rectTransform;
        [SerializeField] private GameObject horizontalLine;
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
            // Selected wins over passive, so a selected archived row shows as Selected rather than
            // Disabled.
            clickArea.SetState(isSelected ? MultiStateButton6.eStates.Selected :
                isPassive ? MultiStateButton6.eStates.Disabled :
                MultiStateButton6.eStates.Normal);
        }

        public void SetCaption(string value)
        {
            // A null or empty caption, which the presenter passes for local-changes rows, shows
            // the horizontal line instead of text.
            if (string.IsNullOrEmpty(value))
            {
                caption.text = string.Empty;
                horizontalLine.SetActive(true);
                return;
            }
            
            // A real caption hides the line, so a view reused after a local-changes row does not
            // keep showing it.
            caption.text = value;
            horizontalLine.SetActive(false);
        }

        public void SetPosition(float x, float y)
        {
            rectTransform.anchoredPosition = new Vector2(x, y);
        }
    }
}

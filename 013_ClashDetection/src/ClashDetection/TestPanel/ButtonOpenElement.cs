/*
 * Clickable open button that forwards its Button click as the OnClick event, shows selection
 * through state 1 or 0 of a multi-state button, and is placed by anchored position.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RectTransform = UnityEngine.RectTransform;

namespace ClashDetection.TestPanel
{
    public class ButtonOpenElement : MonoBehaviour
    {
        [SerializeField] private RectTransform RectTransform;
        [SerializeField] private Button ClickArea;
        
        [SerializeField] private ui6.MultiStateButton6 StyleController;
        
        public event Action OnClick;

        private void Awake()
        {
            ClickArea.onClick.AddListener(() => { OnClick?.Invoke(); });
        }

        public void SetIsSelected(bool value)
        {
            StyleController.SetState(value ? 1 : 0);
        }

        public void SetPosition(float x, float y)
        {
            // y is negated, so callers pass a downward distance: y = 40 places the button at -40.
            RectTransform.anchoredPosition = new Vector2(x, -y);
        }
    }
}

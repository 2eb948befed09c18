/*
 * Shows a search set's name on a multi-state button with a warning button beside it, and passes
 * both clicks on as events. SetIsBroken switches the warning icon, the button state and the label
 * inset together.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace AppProfiler
{
    public class SearchSetElement: MonoBehaviour
    {
        [SerializeField]
        private Text mainButtonLabel;
        [SerializeField]
        private Button ButtonWarning;
        [SerializeField]
        private Image warningIcon;
        [SerializeField]
        private ui6.MultiStateButton6 multiStateButton;
        private string setName;
        
        public event Action OnClick;
        public event Action OnWarningButtonClick;


        private bool isBroken;
        private void Awake()
        {
            // Starts in the not-broken state, so the icon, the button state and the label inset
            // agree before any outside call.
            SetIsBroken(false);
            ButtonWarning.onClick.AddListener(() => {
                OnWarningButtonClick?.Invoke();
            });
            multiStateButton.OnClick.AddListener(() => {
            
                OnClick?.Invoke();   
            });
        }

        public void SetSearchsetName(string name)
        {
            setName = name;
            RefreshName();
        }
        public void SetIsBroken(bool value)
        {
            isBroken = value;
            warningIcon.gameObject.SetActive(value);
            multiStateButton.SetState(value ? 1 : 0);
            // While broken, the label's right inset grows from 32 to 92.
            UIHelper.SetRight(mainButtonLabel.rectTransform, 32 + (value ? 60 : 0));

            RefreshName();
        }
        private void RefreshName()
        {
            // A name that has not been set shows as empty text.
            mainButtonLabel.text = setName ?? "";
        }
    }
}

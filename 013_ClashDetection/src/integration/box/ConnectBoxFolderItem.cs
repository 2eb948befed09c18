/*
 * Unity row view for one folder in the Box folder list: it forwards single and double clicks from
 * its button as plain events and redraws its label and selection background on Refresh.
 */
using aux;
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace integration.box
{
    public class ConnectBoxFolderItem : BaseView5, IClickable, IDoubleClickable
    {
        /// <summary>
        /// Row height, read by the presenter when it is built.
        /// </summary>
        [SerializeField] public float height;
        [SerializeField] DoubleClickButton thisDCButton;
        [SerializeField] GameObject selectedBG;
        [SerializeField] ZText folderNameLabel;

        public event Action OnClick;
        public event Action OnDoubleClick;

        public void Start()
        {
            thisDCButton.onClick.AddListener(HandleClick);
            thisDCButton.onDoubleClick.AddListener(HandleDoubleClick);
        }

        public void Refresh(string title, bool isSelected)
        {
            folderNameLabel.text = title;

            selectedBG.SetActive(isSelected);
        }

        void HandleClick()
        {
            OnClick?.Invoke();
        }

        void HandleDoubleClick()
        {
            OnDoubleClick?.Invoke();
        }
    }
}

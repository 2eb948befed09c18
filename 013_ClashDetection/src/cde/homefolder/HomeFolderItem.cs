/*
 * Shows one home folder entry as a Unity row: the entry's title and integration title, a
 * background that marks selection, and three buttons whose clicks, double clicks and detach clicks
 * are passed on as events. Start wires the buttons to the events, and each Show overload fills the
 * two labels.
 */
using System;
using ui6;
using UnityEngine;

namespace cde.homefolder
{
    /// <summary>
    /// One row of the home folder list: the item's title, its integration's title, the selection
    /// background and a detach button. Each model kind shows itself through its own Show overload.
    /// </summary>
    public class HomeFolderItem : BaseView5, IClickable, IDoubleClickable
    {
        [SerializeField] public float height;
        [SerializeField] DoubleClickButton thisDCButton;
        [SerializeField] GameObject selectedBG;
        [SerializeField] ZText titleLabel;
        [SerializeField] ZText integrationLabel;
        [SerializeField] UnityEngine.UI.Button detachButton;

        public event Action OnClick;
        public event Action OnDoubleClick;
        public event Action OnDetachClick;

        public void Start()
        {
            // Each lambda reads the event when the click happens, so handlers subscribed after
            // Start still receive it.
            thisDCButton.onClick.AddListener(() => OnClick?.Invoke());
            thisDCButton.onDoubleClick.AddListener(() => OnDoubleClick?.Invoke());
            detachButton.onClick.AddListener(() => OnDetachClick?.Invoke());
        }

        /// <summary>
        /// The overloads differ only in model type, so a new model kind needs its own overload that
        /// feeds ShowTitles.
        /// </summary>
        public void Show(HomeFolderBoxItemModel model)
        {
            ShowTitles(model.Title, model.IntegrationTitle);
        }

        public void Show(HomeFolderForgeItemModel model)
        {
            ShowTitles(model.Title, model.IntegrationTitle);
        }

        public void Show(HomeFolderProcoreItemModel model)
        {
            ShowTitles(model.Title, model.IntegrationTitle);
        }

        /// <summary>
        /// Only the background is toggled; the labels stay as they are.
        /// </summary>
        public void SetSelected(bool isSelected)
        {
            selectedBG.SetActive(isSelected);
        }

        void ShowTitles(string title, string integrationTitle)
        {
            titleLabel.text = title;
            integrationLabel.text = integrationTitle;
        }
    }
}

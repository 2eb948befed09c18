using System;
using ui6;
using UnityEngine;

namespace cde.maingallery
{
    /// <summary>
    /// A property cell of a main gallery row (modification date, size): its text and the row's
    /// selection background.
    /// </summary>
    public class MainGalleryPropertyItem : BaseView5, IClickable, IDoubleClickable
    {
        [SerializeField] DoubleClickButton thisDCButton;
        [SerializeField] GameObject selectedBG;
        [SerializeField] ZText valueLabel;

        public event Action OnClick;
        public event Action OnDoubleClick;

        public void Start()
        {
            thisDCButton.onClick.AddListener(() => OnClick?.Invoke());
            thisDCButton.onDoubleClick.AddListener(() => OnDoubleClick?.Invoke());
        }

        public void SetValue(string value) => valueLabel.text = value;

        public void SetSelected(bool isSelected) => selectedBG.SetActive(isSelected);
    }
}

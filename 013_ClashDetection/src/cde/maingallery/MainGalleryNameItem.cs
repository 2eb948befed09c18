using System;
using ui6;
using UnityEngine;

namespace cde.maingallery
{
    /// <summary>
    /// The first cell of a main gallery row: the item's name, its selection background and the
    /// multi-select toggle of the running multi-operation.
    /// </summary>
    public class MainGalleryNameItem : BaseView5, IClickable, IDoubleClickable, IHasHeight
    {
        [SerializeField] float rowHeight;
        [SerializeField] float cellWidth;
        [SerializeField] DoubleClickButton thisDCButton;
        [SerializeField] GameObject selectedBG;
        [SerializeField] ZText nameLabel;
        [SerializeField] ui5.ButtonToggle5 multiSelectToggle;

        public event Action OnClick;
        public event Action OnDoubleClick;
        public event Action<bool> OnMultiSelectToggled;

        public float height => rowHeight;
        public float width => cellWidth;

        public void Start()
        {
            thisDCButton.onClick.AddListener(() => OnClick?.Invoke());
            thisDCButton.onDoubleClick.AddListener(() => OnDoubleClick?.Invoke());
            // A click asks for the other state; the row shows it once the operation has taken it.
            multiSelectToggle.clickCallback += () => OnMultiSelectToggled?.Invoke(!multiSelectToggle.IsOn);
        }

        public void SetName(string name) => nameLabel.text = name;

        public void SetSelected(bool isSelected) => selectedBG.SetActive(isSelected);

        public void SetMultiSelect(MultiSelectData data)
        {
            multiSelectToggle.gameObject.SetActive(data.IsActive && data.IsSelectable);
            multiSelectToggle.SetState(data.IsSelected);
            multiSelectToggle.SetInteractable(data.IsInteractable);
        }
    }
}

/*
 * Generic drop-down that shows a list of DataType models through a DynamicRadioGroupBase5 supplied
 * by a subclass. Expanding, new data or a selection change only raise a repaint flag. Update
 * applies that flag in Repaint once the expand area is visible, setting interactivity, the expand
 * element's state and whether the items canvas draws. Start wires item clicks to OnItemClicked and
 * collapse, and makes each click on the expand area toggle the list. LateUpdate collapses an open
 * list when a mouse click lands outside both the items holder and the expand element.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ui5
{
    /// <summary>
    /// DataType - data which we want to put into items list
    /// View - object that represents each element of items list
    /// </summary>
    public abstract class BaseDynamicComboBox5<DataType, View> : UIBehaviour where View : BaseRadioGroupItem5<DataType>
    {
        [Header("Expand element")]
        [SerializeField]
        private MultistateArea5 expandElement;
        [SerializeField]
        private Selectable interactiveElement;

        [Header("Items")]
        [SerializeField]
        private Canvas itemsHolder;


        public event Action<DataType> OnItemClicked;

        protected RectTransform ExpandRectTransform
        {
            get
            {
                return expandElement.Area.transform as RectTransform;
            }
        }

        protected abstract bool IsInteractable { get; }
        protected abstract DynamicRadioGroupBase5<DataType, View> ItemsController { get; }

        protected virtual void Repaint()
        {
            var isInteractable = IsInteractable;

            // Models?.Count yields null when Models is null, and null > 0 is false, so a null list
            // and an empty list both leave the element disabled.
            interactiveElement.interactable = isInteractable && (ItemsController.Models?.Count > 0);

            // The list counts as shown only while the control is interactable, so a box that is
            // expanded but not interactable still draws collapsed.
            var isComboBoxShown = isInteractable && IsExpanded;
            expandElement.State = isComboBoxShown ? 1 : 0;

            itemsHolder.enabled = isComboBoxShown;
        }

        public virtual bool IsExpanded
        {
            get
            {
                return _isExpanded;
            }

            set
            {
                if (_isExpanded == value)
                {
                    return;
                }
                _isExpanded = value;

                FireRepaintRequest();
            }
        }

        private bool _doesNeedRepaint;
        private bool _isExpanded;

        /// <summary>
        /// Only sets a flag; the repaint itself waits for Update, so several requests in one frame
        /// cost one Repaint. The items controller gets its own request.
        /// </summary>
        public void FireRepaintRequest()
        {
            _doesNeedRepaint = true;

            ItemsController.FireRepaintRequest();
        }

        /// <summary>
        /// Writes the collapsed, disabled state straight to the view and sets _isExpanded directly,
        /// so no repaint request is raised.
        /// </summary>
        public virtual void ResetView()
        {
            interactiveElement.interactable = false;
            _isExpanded = false;
            expandElement.State = 0;
            itemsHolder.enabled = false;
        }

        /// <summary>
        /// Resets model content and view
        /// </summary>
        public virtual void ResetModel()
        {
            ItemsController.Models = null;
            ItemsController.SelectedItem = default(DataType);
            ResetView();
        }

        protected override void Start()
        {
            // An item click first notifies listeners with its model and then closes the list.
            ItemsController.OnItemWasClicked += model =>
            {
                if (OnItemClicked != null)
                {
                    OnItemClicked(model);
                }
                IsExpanded = false;
            };

            ItemsController.OnSelectedItemWasChanged += FireRepaintRequest;

            expandElement.Area.onPointerClickWasOccurred += (PointerEventData data) =>
            {
                IsExpanded = !IsExpanded;
            };
        }

        public virtual void UpdateData(IReadOnlyList<DataType> items, DataType descriptor)
        {
            ItemsController.Models = items;
            ItemsController.SelectedItem = descriptor;

            FireRepaintRequest();
        }

        bool IsExternalClick
        {
            get
            {
                bool clickWasOccured = (Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1)) && !Input.GetMouseButtonDown(2);
                if (!clickWasOccured)
                {
                    return false;
                }

                bool isInsideItemsHolder = RectTransformUtility.RectangleContainsScreenPoint(ItemsController.Holder, Input.mousePosition);
                if (isInsideItemsHolder)
                {
                    return false;
                }

                bool isInsideButton = RectTransformUtility.RectangleContainsScreenPoint(expandElement.transform as RectTransform, Input.mousePosition);
                if (isInsideButton)
                {
                    return false;
                }

                return true;
            }
        }

        private void Update()
        {
            if (!UIHelper.IsVisible(expandElement.Area))
            {
                return;
            }

            // While the expand area is hidden the flag stays set, so the pending repaint runs on
            // the first visible frame.
            if (_doesNeedRepaint)
            {
                Repaint();
                _doesNeedRepaint = false;
            }
        }

        private void LateUpdate()
        {
            if (!UIHelper.IsVisible(expandElement.Area))
            {
                return;
            }

            if (!IsExpanded)
            {
                return;
            }
            if (IsExternalClick)
            {
                IsExpanded = false;
            }
        }

    }
}

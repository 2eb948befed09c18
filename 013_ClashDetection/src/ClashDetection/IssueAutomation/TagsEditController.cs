/*
 * Drives the tag editor panel for one edit and passes the caller either the tags to select or a
 * cancel. Unlike the dropdown controllers, it shows and hides the panel itself. It gets the
 * outcome through the OnReturn and OnCancel delegates placed in the refresh data, and both of them
 * clear the panel before invoking and clearing the callback.
 */
using System;
using System.Collections.Generic;
using info;
using input2;
using UnityEngine;
using vim;
using IToggleConsumer = input2.IToggleConsumer;

namespace ClashDetection.IssueAutomation
{
    using Marker = vim.Marker;
    public class TagsEditController: IToggleConsumer
    {

        private GUIMarkerEditTags6 editView;
        private Action<bool, List<string>> callback;

        public TagsEditController(GUIMarkerEditTags6 editView)
        {
            this.editView = editView;
        }

        public bool TryOpenEdit(List<string> allTags, List<string> selectedTags, RectTransform openBtnTransform,
            Action<bool, List<string>> callback)
        {
            // Only the pending callback guards against a second open; the panel's visibility is
            // not checked.
            if (this.callback != null)
            {
                Debug.LogError("Call OpenEdit by a new listener while old one is still not processed");
                return false;
            }
            
            this.callback = callback;

            // Adding new tags needs both change operations enabled globally and the ad hoc tag
            // creation operation enabled, while the add button itself is always shown.
            var data = new GUIMarkerEditTags6.RefreshData
            {
                allTags = allTags,
                selected = selectedTags,
                addAccessGranted = GlobalObservers.isChangeOperationsEnabled.Value && MarkersHelper.IsEnabled(Marker.OP.AdHocCreateTags),
                addButtonVisible = true,
                OnReturn = ApplyEditResult,
                OnCancel = CancelEdit,
                contentType = GUIMarkerEditTags6.ContentType.Tags
            };

            editView.ToggleVisible(true);
            editView.Refresh(data);
            // When the panel is placed below the button, its height follows the free vertical
            // space measured at the button. Otherwise auto height is turned off with -1.
            if (DropdownHelper.IsBottom(
                DropdownOpener.UpdatePositionBySquareButton(editView.RectTransform, openBtnTransform)))
            {
                DropdownOpener.EvalFreeVerticalSpaceAtButton(openBtnTransform, null, out _, out var height);
                editView.ToggleAutoUpdateHeight(true, height);
            }
            else
            {
                editView.ToggleAutoUpdateHeight(false, -1);
            }

            return true;
        }
        
        public void CollapseDropdown()
        {
            // Cancelling first means a pending caller gets (false, null) before the panel hides.
            // With no session open, this only clears the panel.
            CancelEdit();
            editView.ToggleVisible(false);
        }

        private void ApplyEditResult(List<string> tagsToSelect)
        {
            editView.Clear();
            callback?.Invoke(true, tagsToSelect);
            callback = null;
        }

        private void CancelEdit()
        {
            editView.Clear();
            callback?.Invoke(false, null);
            callback = null;
        }

        /// <summary>
        /// The panel itself serves as the input consumer, so activity, input and logging are all
        /// delegated to it.
        /// </summary>
        private IToggleConsumer editViewConsumer => editView;

        public bool IsActive => editViewConsumer != null && editViewConsumer.IsActive;

        public void Consume(IReusableData inputData) => editViewConsumer.Consume(inputData);

        public void Fill(Input2Log log)
        {
            log.Add("Tags Edit Controller");
            editViewConsumer.Fill(log);

        }
    }
}

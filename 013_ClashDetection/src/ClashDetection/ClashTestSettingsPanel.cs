/*
 * Settings panel for the selected clash tests that hands its behaviour to one edit item chosen by
 * how many tests are selected. An empty item covers no selection, a single item covers one test
 * and a multi item covers several. Swapping items always runs in this order: the old item releases
 * its view, the panel hides its info fields, and the new item is given the panel so it can show
 * and fill the fields it needs. Test changes, toggle input and log output are passed on to the
 * current item, and the panel counts as active for input only while it is visible and the item
 * reports itself active.
 */
using UnityEngine;
using System.Collections.Generic;
using ClashDetection.TestPanel;
using ClashDetection.TestPanel.Info;

namespace ClashDetection
{
    public class ClashTestSettingsPanel : MonoBehaviour, input2.IToggleConsumer
    {
        [SerializeField]
        RectTransform rt;

        [SerializeField]
        public GUIGesturesHandler5 gestureBlockers;

        [Header("Fields")]
        [SerializeField]
        public SelectedTestsInfo selectedTestsInfo;
        [SerializeField]
        public WarningInfo warningInfo;
        [SerializeField]
        public TitleEditableInfo titleInfo;
        [SerializeField]
        public SelectionEditableInfo selectionInfo;
        [SerializeField]
        public ClashIssueViewSettingsEditableInfo clashIssueViewSettingsInfo;
        [SerializeField]
        public TypeEditableInfo typeInfo;
        [SerializeField]
        public LevelModelsEditableInfo levelModelsInfo;
        [SerializeField]
        public GridModelsEditableInfo gridModelsInfo;
        [SerializeField]
        public IgnoreClashesEditableInfo ignoreClashesInfo;
        [SerializeField]
        public MetaDataEditableInfo metaDataInfo;
        [SerializeField]
        public GroupingEditableInfo groupingInfo;
        [SerializeField]
        public IssueAutomationEditableInfo automationInfo;
        [SerializeField]
        public AccessRightsEditableInfo whoCanEditInfo;
        [SerializeField]
        public LabelsEditableInfo tagsInfo;
        [SerializeField]
        public SingleButtonInfo importSettingsInfo;
        [SerializeField]
        public SingleButtonInfo checkoutTestsInfo;
        [SerializeField]
        public IssueAutomationMultipleActionsInfo multiActionsInfo;
        [SerializeField]
        public info.ListMultipleAddRemoveInfo labelsMultipleInfo;
        [SerializeField]
        public CaptionFillerInfo captionFillerInfo;

        [SerializeField]
        public SingleButtonInfo accessRightsMultiInfo;
        

        [Header("Editors")]
        [SerializeField]
        public info.PriorityPickerDropdown priorityPicker;
        [SerializeField]
        public info.SimpleDeadlinePickerDropdown deadlinePicker;
        [SerializeField]
        public info.ListInfoPickerDropdown assigneePicker;
        [SerializeField]
        public info.ListInfoPickerDropdown stampPicker;
        [SerializeField]
        public info.GUIMarkerEditTags6 labelsPicker;

        [SerializeField]
        public DropdownItemSimple dropdownItemSimple;
        [SerializeField]
        public StampDropdownItem dropdownItemStamp;

        /// <summary>
        /// Starts as the empty item, so the first swap always has an item to release.
        /// </summary>
        IEditItem editItem = new ClashTestEmptyEditItem();

        /// <summary>
        /// Visibility belongs to the root RectTransform's GameObject, and reading it uses
        /// activeSelf, so the result ignores whether parent objects are active.
        /// </summary>
        public bool Visible
        {
            get
            {
                return rt.gameObject.activeSelf;
            }
            set
            {
                rt.gameObject.SetActive(value);
            }
        }

        
        public void ProcessTestChanged(ClashTestDataWrapper clashTest)
        {
            editItem.ProcessTestChanged(clashTest);
        }

        #region SELECTION
        /// <summary>
        /// A null test selects the empty item, and any other test selects a single item for that
        /// test.
        /// </summary>
        public void RefreshSelection(ClashTestDataWrapper singleClashTest)
        {
            IEditItem newEditItem;
            if (singleClashTest == null)
                newEditItem = new ClashTestEmptyEditItem();
            else
                newEditItem = new ClashTestSingleEditItem(singleClashTest);
            SetEditItem(newEditItem);

        }

        /// <summary>
        /// Null or empty list gives the empty item, a list of one gives a single item for
        /// clashTests[0], and two or more give a multi item for the whole list.
        /// </summary>
        public void RefreshSelection(List<ClashTestDataWrapper> clashTests)
        {
            IEditItem newEditItem;
            if (clashTests == null || clashTests.Count == 0)
                newEditItem = new ClashTestEmptyEditItem();
            else if (clashTests.Count == 1)
                newEditItem = new ClashTestSingleEditItem(clashTests[0]);
            else
                newEditItem = new ClashTestMultiEditItem(clashTests);
            SetEditItem(newEditItem);
        }

        public void ClearSelection()
        {
            SetEditItem(new ClashTestEmptyEditItem());
        }


        /// <summary>
        /// Release comes before hiding so the old item can detach from fields that are still in
        /// their shown state. Hiding comes before SetView so each item starts from hidden fields
        /// and turns on only its own.
        /// </summary>
        void SetEditItem(IEditItem newEditItem)
        {
            editItem.ReleaseView();
            HideAllInfoFields();
            editItem = newEditItem;
            newEditItem.SetView(this);
        }


        /// <summary>
        /// Resets the info fields to hidden; the picker dropdowns and dropdown items are not
        /// touched here.
        /// </summary>
        void HideAllInfoFields()
        {
            selectedTestsInfo.Visible = false;
            warningInfo.Visible = false;
            titleInfo.Visible = false;
            selectionInfo.Visible = false;
            clashIssueViewSettingsInfo.Visible = false;
            typeInfo.Visible = false;
            levelModelsInfo.Visible = false;
            gridModelsInfo.Visible = false;
            metaDataInfo.Visible = false;
            groupingInfo.Visible = false;
            automationInfo.Visible = false;
            whoCanEditInfo.Visible = false;
            tagsInfo.Visible = false;
            importSettingsInfo.Visible = false;
            checkoutTestsInfo.Visible = false;
            multiActionsInfo.Visible = false;
            captionFillerInfo.Visible = false;
            accessRightsMultiInfo.Visible = false;
            labelsMultipleInfo.Visible = false;
            ignoreClashesInfo.Visible = false;

        }

        #endregion

        #region consumer

        /// <summary>
        /// Input reaches the current edit item only while the panel is shown and that item accepts
        /// it.
        /// </summary>
        public bool IsActive
        {
            get
            {
                return Visible && editItem.IsActive;
            }
        }

        public void Consume(input2.IReusableData inputData)
        {
            editItem.Consume(inputData);
        }

        /// <summary>
        /// Writes a header line, then the edit item's entries one tab deeper, and removes the tab
        /// again so later log lines keep their indent.
        /// </summary>
        public void Fill(input2.Input2Log log)
        {
            log.Add("Clash test settings panel");
            log.AddTab();
            editItem.Fill(log);
            log.RemoveTab();
        }

        #endregion
    }
}

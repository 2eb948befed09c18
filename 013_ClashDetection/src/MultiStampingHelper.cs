/*
 * Runs the flow for stamping many selected entities at once. ISelectionDataProvider supplies
 * either the selection or the post-selection from SceneBuilder's tree model. The handler first
 * makes sure the project has user-created stamps, then opens a stamp picker, asks for confirmation
 * and queues a CreateStampsProcess. The 256-entity limit is checked before the picker, after a
 * stamp is chosen and on the list finally read, since the selection is read again at each stage.
 */
using System.Collections.Generic;
using aux;
using ui.screens;
using UnityEngine;
using static ralveto.Project.Props5;


public static class MultiStampingHelper
{
    /// <summary>
    /// Largest selection a multistamp accepts: 256 entities pass, while 257 get a warning instead
    /// of the picker.
    /// </summary>
    private const int SMALL_MULTISTAMP_COUNT = 256;

    public interface ISelectionDataProvider
    {
        int selectedObjectsCount { get; }

        List<EntityID> GetSelectedObjects();
    }

    public struct SelectionStampsDataProvider : ISelectionDataProvider
    {
        /// <summary>
        /// Both providers look the tree model up on every access, so with no SceneBuilder the count
        /// is 0 and the list is empty.
        /// </summary>
        int ISelectionDataProvider.selectedObjectsCount => treeModel?.CountSelected ?? 0;
        SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;
        List<EntityID> ISelectionDataProvider.GetSelectedObjects()
        {
            List<EntityID> res = new List<EntityID>();
            treeModel?.GetAllSelected(res);
            return res;
        }
    }

    public struct PostSelectionStampsDataProvider : ISelectionDataProvider
    {
        int ISelectionDataProvider.selectedObjectsCount => treeModel?.CountPostSelected ?? 0;
        SceneBuilder.ITreeModel treeModel => SceneBuilder.Instance?.TreeModel;
        List<EntityID> ISelectionDataProvider.GetSelectedObjects()
        {
            List<EntityID> res = new List<EntityID>();
            treeModel?.GetAllPostSelected(res);
            return res;
        }
    }
    
    #region Hanler HandleCreateMultipleStampsBtnClicked

    public static void HandleCreateMultipleStampsBtnClicked(ISelectionDataProvider data)
    {
        if (!LSingleton<Stamps>.Instance.HasStampOrCategoryCreatedByUser())
        {
            // Only a flag value of true offers the import, template and manage options; any other
            // value shows the no-rights panel.
            if (GlobalObservers.manageStampsInteractableFlags.Value == true)
            {
                Singleton<ProjectHasNoStampsPopup>.Instance.ShowHasRightsPanel(
                            () => { HandleAddDemoStampsOnMultipleStampsCreation(data); },
                            OpenManageStampsAndCreateNewTemplate,
                            OpenManageStamps);
            }
            else
            {
                Singleton<ProjectHasNoStampsPopup>.Instance.ShowNoRightsPanel();
            }
        }
        else
        {
            MultiStamp(data);
        }
    }

    private static void MultiStamp(ISelectionDataProvider data)
    {
        if (data.selectedObjectsCount <= SMALL_MULTISTAMP_COUNT)
        {
            Singleton<GUISelectStampPopup>.Instance.Open(delegate (NN<IStampDataForList> stamp)
            {
                HandleMultiStampSelected(data, stamp);
            }, null);
        }
        else
        {
            string msg = string.Format(UserText.SelectionInspector_LargeMultistampMsgFormat, SMALL_MULTISTAMP_COUNT);
            MessageBoxPopup.Instance.ShowWarning(msg);
        }
    }

    private static void OpenManageStamps()
    {
        // The two openers differ only in the boolean passed to ManageStampsLogic.Open.
        LSingleton<ManageStampsLogic>.Instance.Open(ManageStampsUI.ReturnMode.NOT_SET, false);
    }

    private static void OpenManageStampsAndCreateNewTemplate()
    {
        LSingleton<ManageStampsLogic>.Instance.Open(ManageStampsUI.ReturnMode.NOT_SET, true);
    }

    private static void HandleAddDemoStampsOnMultipleStampsCreation(ISelectionDataProvider data)
    {
        // After the default stamps are imported, the flow restarts at MultiStamp with the same
        // provider, so the selection is counted again.
        StampsHelper.ImportDefaultStampsIntoProject_WithMessage(() =>
        {
            MultiStamp(data);
        });
    }

    private static void HandleMultiStampSelected(ISelectionDataProvider data, NN<IStampDataForList> stamp)
    {
        int n = data.selectedObjectsCount;
        // If the selection grew past the limit while the picker was open, no confirmation is shown
        // and no stamps are made.
        if (n <= SMALL_MULTISTAMP_COUNT)
        {
            string category = "\"" + StampsHelper.GetUICaption(stamp.nn.ABR, stamp.nn.desc) + "\"";
            string msg = string.Format(UserText.SelectionInspector_MultistampConfirmationMsgFormat2, category, n);
            string btn1Caption = string.Format(UserText.SelectionInspector_CreateXStampsFormat, n);
            MessageBoxPopup.Instance.ShowConfirmation(msg, btn1Caption, UserText.Cancel, (bool isContinue) =>
            {
                CallbackCreateStamps(data, isContinue, stamp);
            });
        }
    }

    private static void CallbackCreateStamps(ISelectionDataProvider data, bool isContinue, NN<IStampDataForList> stamp)
    {
        if (isContinue)
        {
            // A null list is treated as empty. The limit is tested on the list itself, and an
            // oversized list only logs an error.
            List<EntityID> selectedObjIDs = data.GetSelectedObjects() ?? new List<EntityID>();

            if (selectedObjIDs.Count <= SMALL_MULTISTAMP_COUNT)
            {
                LSingleton<Stamps>.Instance.AddToRecent(stamp.nn.TryGetStamp());
                Singleton<ProgressScreenController>.Instance.QueueProcess(new CreateStampsProcess<IStampDataForList>(stamp, selectedObjIDs));
            }
            else
            {
                UnityEngine.Debug.LogError("Exception: CallbackCreateStamps should be called when selected objects are less then threshold");
            }
        }
    }

    #endregion
}

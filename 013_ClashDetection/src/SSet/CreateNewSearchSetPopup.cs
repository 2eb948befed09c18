/*
 * Runs a modal popup for naming a new search set and choosing the folder it goes into.
 * OpenWithoutFolder stores the callbacks and the rights flag, then builds the folder dropdown from
 * a tree of row presenters, preselects the root (Guid.Empty) and shows the canvas. The visibility
 * property is the single state behind the canvas, the IsActive flag and the hotkey guards. The OK
 * button, the Enter key and a non-blank name all lead to the OK callback with the trimmed name and
 * the chosen folder GUID. Cancel and Esc lead to the cancel callback, and both paths then hide the
 * popup.
 */
using aux;
using input2;
using System;
using System.Collections;
using System.Collections.Generic;
using ui5;
using UnityEngine;
using UnityEngine.UI;

namespace SSet
{
    public class CreateNewSearchSetPopup : MonoBehaviour, IInteractableConsumer
    {
        /// <summary>
        /// Mirrors the visibility property, so the popup reports itself active exactly while it is
        /// shown.
        /// </summary>
        public bool IsActive => isVisibleProp.Value;
        public event Action OnInteracted;


        [SerializeField] Canvas canvas;
        [SerializeField] InputField inputFieldName;
        [SerializeField] Text textInfo;
        [SerializeField] GameObject objectInfo;
        [SerializeField] AppProfiler.DropdownButton foldersListDropdownButton;
        [SerializeField] Text textSelectedFolder;
        [SerializeField] Image iconSelectedFolderIsShared;
        [SerializeField] Button buttonOK;
        [SerializeField] Button buttonCancel;
        [SerializeField] AppProfiler.Dropdown foldersListDropdown;
        [SerializeField] Sprite spriteShared;
        [SerializeField] GUIGesturesHandler5 gestureBlocker;


        /// <summary>
        /// The folder picked in the dropdown. Guid.Empty stands for the root folder, both on open
        /// and for the root option.
        /// </summary>
        Guid selectedGuid;

        Action<string, Guid> okCallback;
        Action cancelCallback;

        /// <summary>
        /// Captured on each open. It decides which shared folders appear in the dropdown and which
        /// info text SelectFolder shows.
        /// </summary>
        bool hasRightsToManageSharedSets;


        /// <summary>
        /// Reused list that is cleared and refilled on every rebuild, then handed to the dropdown.
        /// </summary>
        List<AppProfiler.DropdownOptions> foldersListDropdownOptions = new List<AppProfiler.DropdownOptions>();

        /// <summary>
        /// Its handler, set in Awake, enables or disables the canvas, so every show or hide goes
        /// through this property.
        /// </summary>
        EventedProperty<bool> isVisibleProp = new EventedProperty<bool>();

        List<TriggerData> triggers;


        void Awake()
        {
            isVisibleProp.SetHandlerAndRefresh(value =>
            {
                canvas.enabled = value;
            });

            // OK starts disabled. Only the name value-changed handler enables it, once the name
            // has non-whitespace text.
            buttonOK.interactable = false;

            buttonOK.onClick.AddListener(ButtonOk_ClickHandler);
            buttonCancel.onClick.AddListener(ButtonCancel_ClickHandler);

            inputFieldName.onValueChanged.AddListener(InputFieldName_ValueChangedHandler);

            iGUIHelper.RegisterUI5Msg(isVisibleProp);

            InitHotkeys();

            // Registered once for the object's lifetime as a blocker-priority gesture handler and
            // as a key consumer. Key input then reaches Consume.
            Panels3D.Instance.AddGestureBlocker(GetBlocker(), GestureHandlersBuilder.Priority.Blocker, true);
            Panels3D.Instance.AddKeyConsumer(this);
        }


        /// <summary>
        /// The rights flag must be stored before RebuildFoldersList, because folder filtering reads
        /// it. The root is then preselected so that no folder chosen in an earlier opening carries
        /// over.
        /// </summary>
        public void OpenWithoutFolder(List<SearchSetRowPresenter> topLevelPresenters, bool _hasRightsToManageSharedSets, Action<string,Guid> _okCallback, Action _cancelCallback = null)
        {
            okCallback = _okCallback;
            cancelCallback = _cancelCallback;

            hasRightsToManageSharedSets = _hasRightsToManageSharedSets;

            RebuildFoldersList(topLevelPresenters);
            SelectFolder(UserText.SS_CreateSearchSet_RootFolderName, Guid.Empty, false);

            // The coroutine waits one frame, so the field is activated after Open below has shown
            // the canvas and cleared the name.
            FocusInputFieldAfterLayoutRefreshing();

            Open();
        }


        public IGestureHandler GetBlocker()
        {
            return gestureBlocker;
        }


        void RebuildFoldersList(List<SearchSetRowPresenter> topLevelPresenters)
        {
            foldersListDropdownOptions.Clear();
            // The root entry is always first and selects Guid.Empty, the same selection that is
            // made on open.
            foldersListDropdownOptions.Add(new AppProfiler.DropdownOptions(UserText.SS_CreateSearchSet_RootFolderName, null, null, () => SelectFolder(UserText.SS_CreateSearchSet_RootFolderName, Guid.Empty, false)));

            topLevelPresenters.ForEach(p => AddFolderToDropdown(string.Empty, p));

            foldersListDropdown.SetOptions(foldersListDropdownOptions);
        }
        /// <summary>
        /// Depth-first walk that builds slash-joined paths: a folder Walls with a child folder Ext
        /// yields Walls, then Walls/Ext. Non-folders add nothing. A skipped shared folder drops its
        /// whole subtree, because recursion happens only for folders that were added.
        /// </summary>
        void AddFolderToDropdown(string path, SearchSetRowPresenter presenter)
        {
            if (presenter.IsFolder)
            {
                //Sets within a shared folder can be stored only with rights to manage shared sets
                if (presenter.isShared && hasRightsToManageSharedSets == false)
                {
                    return;
                }


                path += presenter.Name;

                // The lambda captures this call's path after the name is appended, so each option
                // selects its own full path, GUID and shared flag.
                foldersListDropdownOptions.Add(new AppProfiler.DropdownOptions(path, presenter.isShared ? spriteShared : null, null, () => SelectFolder(path, presenter.GUID, presenter.isShared)));

                presenter.children.ForEach(c => AddFolderToDropdown($"{path}/", c));
            }
        }


        /// <summary>
        /// Info text precedence: without rights the no-rights text wins, even for a non-shared
        /// folder. With rights, shared folders get the shared text and all others the not-shared
        /// text.
        /// </summary>
        void SelectFolder(string name, Guid guid, bool isFolderShared)
        {
            textSelectedFolder.text = name;
            iconSelectedFolderIsShared.gameObject.SetActive(isFolderShared);

            selectedGuid = guid;

            string info = UserText.SS_CreateSearchSet_InfoNotSharedSet;

            if (hasRightsToManageSharedSets == false)
            {
                info = UserText.SS_CreateSearchSet_InfoNoRights;
            }
            else if (isFolderShared)
            {
                info = UserText.SS_CreateSearchSet_InfoSharedSet;
            }

            textInfo.text = info;
        }
        void InputFieldName_ValueChangedHandler(string value)
        {
            // Whitespace-only names count as empty, so a name of three spaces keeps OK disabled.
            bool empty = string.IsNullOrWhiteSpace(value);

            buttonOK.interactable = !empty;
        }


        void ButtonOk_ClickHandler()
        {
            // The name is trimmed, so "  Doors " arrives as "Doors". The callback runs before the
            // popup closes.
            okCallback?.Invoke(inputFieldName.text.Trim(), selectedGuid);
            
            Close();
        }
        void ButtonCancel_ClickHandler()
        {
            cancelCallback?.Invoke();

            Close();
        }


        void Open()
        {
            // Listeners are notified before the name field is reset and the popup becomes visible.
            OnInteracted?.Invoke();

            inputFieldName.text = string.Empty;
            SetIsActive(true);

            HelperV5.HackRefreshCanvasPixelPerfect(gameObject);
        }
        void Close()
        {
            SetIsActive(false);
        }
        void SetIsActive(bool value)
        {
            isVisibleProp.Value = value;
        }


        void FocusInputFieldAfterLayoutRefreshing()
        {
            StartCoroutine(FocusInputFieldAfterLayoutRefreshingCrt());
        }
        IEnumerator FocusInputFieldAfterLayoutRefreshingCrt()
        {
            yield return null; //wait for layout refreshing
            inputFieldName.ActivateInputField();
        }


        void InitHotkeys()
        {
            // Enter uses a full-match blocker option, while Esc is bound by key code alone. Both
            // handlers recheck visibility before acting.
            triggers = new List<TriggerData>
            {
                new TriggerData("Enter", KeyEnterPressHandler, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)),
                new TriggerData("Esc", KeyEscPressHandler, KeyCode.Escape),
            };
        }
        void KeyEnterPressHandler()
        {
            // Applies the same rule as the OK button's enabled state, so Enter does nothing on a
            // blank name.
            if (isVisibleProp.Value && string.IsNullOrWhiteSpace(inputFieldName.text) == false)
            {
                ButtonOk_ClickHandler();
            }
        }
        void KeyEscPressHandler()
        {
            if (isVisibleProp.Value)
            {
                ButtonCancel_ClickHandler();
            }
        }


        public void Consume(IReusableData inputData)
        {
            // The triggers run first. Then all input data is marked consumed, whether or not any
            // trigger matched.
            Strategy.Consume(inputData, triggers);
            inputData.ConsumeAllData();
        }
        public void Fill(Input2Log log)
        {
            log.Add("CreateNewSearchSetPopup");
        }
    }
}

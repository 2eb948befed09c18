/*
 * Exposes a window's scene references (title, list builders, scrolls, prefabs and two toolbars,
 * one for scene-and-scheduler and one for load/unload) to other code, and turns Unity's quit,
 * pause and per-frame callbacks into C# events. Code that is not a MonoBehaviour can subscribe to
 * OnApplicationQuitEvent, OnApplicationPauseEvent and OnUpdate instead of receiving Unity messages
 * itself. The component holds no logic of its own beyond this forwarding.
 */
using System;
using SSet;
using ui6;
using UnityEngine;
using UnityEngine.UI;
using AppProfiler;

namespace ui.screens.SceneAndScheduler
{
	public class SceneAndSchedulerViewer : MonoBehaviour
	{
		/// <summary>
		/// Each event is raised with a null-conditional call, so having no subscribers is harmless.
		/// </summary>
		public event Action OnApplicationQuitEvent;
		public event Action<bool> OnApplicationPauseEvent;
		public event Action OnUpdate;
		
		/// <summary>
		/// Hidden from the Inspector, so it is not saved with the prefab and is only set from code.
		/// </summary>
		[HideInInspector] public bool IsActive = false;
        public Text WindowTitle;
        public RectTransform WindowContentRT;
        public AdditionalHeaderBuilder columnBuilder;
        public ListBuilder listBuilder;

        public Transform mainParent;
        public Transform addParent;

        public SceneMainElement mainPrefab;
        public SceneAddContainerElement addPrefab;

        public LinkedScrolls linkedScrolls;
        public MultiStateButton6 mainCheckbox;
        public Text textSelectedOf;

        public SceneAndSchedulerMainColumn mainColumn;
        public GestureSystem gestureSystem;
        public SceneAndSchedulerGhost dragGhost; //add ghost
        public ScrollRect addScroll;
        public SimpleFilterViewImpl5 Filter;
        public Button CloseButton;

        public GameObject DropLine;

        [Header("Scene and scheduler")]
        public GameObject SceneAndSchedulerToolbar;
        public Button ButtonScheduleExport;
        public Button RemoveBtn; //delete from main
        public Button RenameBtn;
        public Button SceneAndSchedule_CopyColumnBtn;
        public AppProfiler.Dropdown sceneAndScheduleContextMenu;

        [Header("Load/Unload")]
        public GameObject LoadUnloadToolbar;
        public DropdownButton ContextMenuButton; //"..." menu
        public DropdownButton PresetListButton; //"load"
        public Text SelectedPresetText; //"load"
        public Button InfoButton; //on Load 3d
        public GameObject LoadUnloadBeforeLoad3DBottomLayer;
        public GameObject LoadUnloadByUserBottomLayer;
        public Button LoadUnload_CopyColumnBtn;
        public Button[] AcceptButtons;
        public Button[] CancelButtons;

        //LoadUnload
        public DropdownElement LoadUnloadContextMenuMainBtn;
        public AppProfiler.Dropdown LoadUnloadContextMenu;
        public AppProfiler.Dropdown LoadUnloadPresetListDropdown;
        public RectTransform LayoutGroupBottomButtonsByUser;
        public RectTransform LayoutGroupBottomButtonsBeforeLoad3D;

        public Canvas canvas;
        

        private void OnApplicationQuit()
        {
	        OnApplicationQuitEvent?.Invoke();
        }

        /// <summary>
        /// Unity passes true when the application pauses and false when it resumes; the flag is
        /// forwarded unchanged.
        /// </summary>
        private void OnApplicationPause(bool pause)
        {
	        OnApplicationPauseEvent?.Invoke(pause);
        }

        /// <summary>
        /// Runs once per frame while this component is enabled and active, so OnUpdate subscribers
        /// stop ticking when the window object is disabled.
        /// </summary>
        private void Update()
        {
	        OnUpdate?.Invoke();
        }
    }
}

/*
 * Shows a popup that chooses which metadata (level, area, grids, zone, room, space) a clash test
 * collects, with a collect-all checkbox that overrides the single toggles. Open loads the toggle
 * values and the level and grid models from the test revision's customization, then applies edit
 * mode and wizard mode. The level, grid and zone toggles each show a warning from CDStateHelper,
 * and their edit buttons open sub-popups. The level and grid sub-popups write through
 * ClashTestsManager, and the zone picker writes the shared visual tab model. Closing calls the
 * stored callback once with a result type; only Done and Back carry the built metadata and the
 * models taken at Open.
 */
using ClashDetection.GroupingPopupComponents;
using Evvirel.Clashes;
using static Evvirel.Clashes.ClashesAPI;
using System;
using System.Collections.Generic;
using UnityEngine;
using project;
using project.settings;
using aux;
using input2;
using ralveto;
using clashes;
using RTLTMPro;
using vim;
using static ralveto.Project.Props5;

namespace ClashDetection
{
    public class ClashMetadataPopup : PopupBase
	{
		/// <summary>
		/// Pairs a toggle with its warning refresh; area, room and space pass null, so
		/// RefreshWarning does nothing for them.
		/// </summary>
		private struct ToggleWrapper
		{
			public EditableToggleWithWarning Toggle;
			private Action refreshWarningAction;

			public ToggleWrapper(EditableToggleWithWarning toggle, Action refreshWarning)
			{
				Toggle = toggle;
				refreshWarningAction = refreshWarning;
			}

			public void RefreshWarning()
			{
				refreshWarningAction?.Invoke();
			}
		}

		public enum eResultType
		{
			Done,
			Cancel,
			Back,
			SkipAll,
		}

		/// <summary>
		/// Metadata, LevelMode and GridModels are filled only for Done and Back; Cancel and SkipAll
		/// leave them at their defaults.
		/// </summary>
		public struct Result
		{
			public eResultType Type;
			public SClashesTestClashMetadata Metadata;
			public ClashesTestLevelModel LevelMode;
			public ClashesTestGridModels GridModels;
		}

		/// <summary>
		/// Tracks the right to create and edit clash tests; the zone edit button is enabled only
		/// while this right holds, and each change refreshes the zone warning.
		/// </summary>
		private ProjectRightsObserver changeMetadataRightsObs = new ProjectRightsObserver(vim.Marker.OP.CreateAndEditClashTests);

		[SerializeField] private ClashMetadataPopupView view;
		
		private IClashesTest currentTest;
		private IClashesTestCustomization customization;
		
		private bool isEditMode;
		
		private Action<Result> callback;
		private List<ToggleWrapper> toggles;

		/// <summary>
		/// Both models are assigned only in Open, so Done and Back return them as they were when
		/// the popup opened, even after sub-popup edits.
		/// </summary>
		private ClashesTestLevelModel levelModel;
		
		/// <summary> Grid intersections search properties instance </summary>
		private ClashesTestGridModels gridModels;

		public static ClashMetadataPopup Instance => Singleton<ClashMetadataPopup>.Instance;

		protected override PopupBaseView baseView => view;

		protected override void Awake()
		{
			base.Awake();

			changeMetadataRightsObs.Awake();
			changeMetadataRightsObs.OnChanged += (bool value) =>
			{
				RefreshEvvirelZonesWarning();
			};

			// Only level, grids and zone have a warning to refresh; the list gives collect-all and
			// SetIsEditMode one place to reach all six toggles.
			toggles = new List<ToggleWrapper>
			{
				new ToggleWrapper(view.FieldLevel, RefreshLevelWarning),
				new ToggleWrapper(view.FieldArea, null),
				new ToggleWrapper(view.FieldGrids, RefreshGridWarning),
				new ToggleWrapper(view.FieldEvvirelZone, RefreshEvvirelZonesWarning),
				new ToggleWrapper(view.FieldRoom, null),
				new ToggleWrapper(view.FieldSpace, null)
			};

			// Each click flips the current value through the matching setter, so the warnings
			// refresh along with the value.
			view.CheckboxCollectAllMetadata.OnToggleButtonClicked += () => SetCollectAllMetadataCheckboxValue(!view.CheckboxCollectAllMetadata.Value);
			view.FieldLevel.OnToggleButtonClicked += () => SetLevelToggleValue(!view.FieldLevel.Value);
			view.FieldArea.OnToggleButtonClicked += () => SetAreaToggleValue(!view.FieldArea.Value);
			view.FieldGrids.OnToggleButtonClicked += () => SetGridToggleValue(!view.FieldGrids.Value);
			view.FieldEvvirelZone.OnToggleButtonClicked += () => SetZoneToggleValue(!view.FieldEvvirelZone.Value);
			view.FieldRoom.OnToggleButtonClicked += () => SetRoomToggleValue(!view.FieldRoom.Value);
			view.FieldSpace.OnToggleButtonClicked += () => SetSpaceToggleValue(!view.FieldSpace.Value);

			view.FieldLevel.OnEditButtonClicked += OnRequestEditLevelHandler;
			view.FieldEvvirelZone.OnEditButtonClicked += OnRequestEditZoneHandler;
			view.FieldGrids.OnEditButtonClicked += OnRequestEditGridHandler;

			view.ButtonNext.onClick.AddListener(OnCloseWithOkHandler);
			view.ButtonBack.onClick.AddListener(ButtonBackClickHandler);
			view.ButtonSkipAll.onClick.AddListener(ButtonSkipAllClickHandler);
		}

		/// <summary>
		/// Edit mode is set before the toggle values, so each warning refresh sees the right edit
		/// mode. Collect-all is applied last: when it is true, it forces every toggle to checked
		/// after the stored values were set, so those stored values remain the remembered user
		/// values.
		/// </summary>
		public void Open(IClashesTest test, bool editMode, Action<Result> callback, bool isWizardMode = false)
		{
			this.callback = callback;

			currentTest = test;

			SetIsEditMode(editMode);

			customization = test.Revision.Customization;

			var metadata = customization.ClashMetadata;
			
			levelModel = customization.LevelModel;
			gridModels = customization.GridModels;
			
			// A null grid list is replaced with an empty one on the copy held here.
			if(gridModels.LinkIdNameds == null)
				gridModels.LinkIdNameds = new List<Project.Props5.EntityIdNamed>();
			
			SetLevelToggleValue(metadata.IsLevel);
			SetRoomToggleValue(metadata.IsRoom);
			SetSpaceToggleValue(metadata.IsSpace);
			SetZoneToggleValue(metadata.IsZone);
			SetAreaToggleValue(metadata.IsArea);
			SetGridToggleValue(metadata.IsGrid);
			SetCollectAllMetadataCheckboxValue(metadata.CollectAll);

			SetIsActive(true);
			SetIsCreationWizardMode(isWizardMode);
		}

		/// <summary>
		/// Runs after SetIsEditMode and overrides its Cancel visibility: in wizard mode Ok and
		/// Cancel are hidden and Next, Back and Skip All are shown.
		/// </summary>
		private void SetIsCreationWizardMode(bool value)
		{
			view.ButtonOk.gameObject.SetActive(!value);
			view.ButtonCancel.gameObject.SetActive(!value && isEditMode);

			view.ButtonNext.gameObject.SetActive(value);
			view.ButtonBack.gameObject.SetActive(value);
			view.ButtonSkipAll.gameObject.SetActive(value);
		}

		private void OnRequestEditLevelHandler()
		{
			var testLevelModel = currentTest?.Revision?.Customization?.LevelModel;
			var levelModel = VisualTabModelImpl.Instance?.Level;

			// Custom means the test has its own linked level. Tagging then follows
			// IsUseLevelAboveClash; otherwise the popup starts from Default and an empty
			// descriptor.
			bool isCustom = testLevelModel.HasValue && testLevelModel.Value.LinkIdNamed.HasValue;

			WayOfLevelTaggingEnum sharedTagging = isCustom
				? (testLevelModel.Value.IsUseLevelAboveClash ? WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact :
															 WayOfLevelTaggingEnum.UseTheLevelOfTheArtifact)
				: WayOfLevelTaggingEnum.Default;

			Project.Props5.EntityIdNamed nullArtDescriptor = isCustom ? testLevelModel.Value.LinkIdNamed.Value : Project.Props5.EntityIdNamed.Empty;

			var callback = new Action<bool, WayOfLevelTaggingEnum, Project.Props5.EntityIdNamed>((bool custom, WayOfLevelTaggingEnum tagging, Project.Props5.EntityIdNamed descriptor) => {

				ClashTestsManager.Instance.SetClashTestLevels(currentTest, custom, tagging == WayOfLevelTaggingEnum.UseTheLevelAboveTheArtifact, descriptor);
				RefreshLevelWarning();
			});
			
			// The callback stores the choice through ClashTestsManager and then recomputes the
			// level warning from the updated customization.
			LevelsForClashPopup.Instance.Show(currentTest.Name, isCustom, sharedTagging, nullArtDescriptor, callback);
		}

		private void OnRequestEditZoneHandler()
		{
			// The picker starts from the visual tab's current search set. On confirm, the Zones
			// model is replaced by one holding only the new SetRef and applied; the test's own
			// customization is not touched.
			var setRef = VisualTabModelImpl.Instance.Zones.SearchSetRef;
			EvvirelZonePickerPopup.Instance.Open(setRef, result =>
			{
				if (result.IsCanceled == false)
				{
					var newZonesModel = new ZonesModel
					{
						SearchSetRef = result.SetRef
					};

					VisualTabModelImpl.Instance.Zones = newZonesModel;
					VisualTabModelImpl.Instance.ApplyChanges();

					RefreshEvvirelZonesWarning();
				}
			});
		}

		private void OnRequestEditGridHandler()
		{
			var gridModel = currentTest?.Revision?.Customization?.GridModels;
			var uiGrids = VisualTabModelImpl.Instance?.Grids;

			// Custom means the test has a non-null, non-empty grid list. Otherwise the popup gets
			// Default tagging, a zero offset and a null list.
			bool isCustom = gridModel.HasValue && gridModel.Value.LinkIdNameds != null && gridModel.Value.LinkIdNameds.Count > 0;

			WayOfGridTaggingEnum sharedTagging = isCustom ? (gridModel.Value.IsStoreGridIntersectionsInProximity? WayOfGridTaggingEnum.StoreGridIntersectionsInProximity :
																												 WayOfGridTaggingEnum.StoreTheClosestGridIntersection) 
														  : WayOfGridTaggingEnum.Default;
			
			List<Project.Props5.EntityIdNamed> grids = isCustom? gridModel.Value.LinkIdNameds : null;
			
			float gridOffset = isCustom? gridModel.Value.ProximityOfGridIntersections : 0f;

			var callback = new Action<bool, WayOfGridTaggingEnum, float, List<Project.Props5.EntityIdNamed>>((bool custom, WayOfGridTaggingEnum tagging, float within, List<Project.Props5.EntityIdNamed> descriptors) => {

				ClashTestsManager.Instance.SetClashTestGrids(currentTest, custom, tagging == WayOfGridTaggingEnum.StoreGridIntersectionsInProximity, within, descriptors);
				RefreshGridWarning();
			});

			GridsForClashPopup.Instance.Show(currentTest.Name, isCustom, sharedTagging, gridOffset, grids, callback);
		}

		private void SetIsEditMode(bool isEditMode)
		{
			this.isEditMode = isEditMode;
			view.CheckboxCollectAllMetadata.SetIsInteractable(isEditMode);
			// Every toggle and the collect-all checkbox become read-only outside edit mode.
			toggles.ForEach(t => t.Toggle.SetIsInteractable(isEditMode));
			view.ButtonCancel.gameObject.SetActive(isEditMode);
		}

		/// <summary>
		/// Example: with Level unchecked, turning collect-all on shows Level as checked, but its
		/// user value stays false. BuildMetadata therefore still writes IsLevel false, and turning
		/// collect-all off shows it unchecked again.
		/// </summary>
		private void SetCollectAllMetadataCheckboxValue(bool value)
		{
			if (value)
			{
				// SetIsInteractable(false) and Refresh(true, false) sets toggle to checked and non-interactable state, but remembers its previous checked state.
				toggles.ForEach(t => {
					t.Toggle.SetIsInteractable(false);
					t.Toggle.Refresh(true, false);
					t.RefreshWarning();
				});

			}
			else // restore remembered toggles values 
			{
				// SetIsInteractable(isEditMode) and RestoreUserValue() sets toggle to normal state and restores its previous checked(or unchecked) state,
				toggles.ForEach(t => {
					t.Toggle.SetIsInteractable(isEditMode);
					t.Toggle.RestoreUserValue();
					t.RefreshWarning();
				});
			}

			// The checkbox is updated after the toggles, with its value kept as the user value.
			view.CheckboxCollectAllMetadata.Refresh(value, true);
		}

		private void SetLevelToggleValue(bool value)
		{
			view.FieldLevel.Refresh(value, true);
			RefreshLevelWarning();
		}

		private void RefreshLevelWarning() 
		{
			// A warning is computed only while the toggle is on. The helper compares the test's
			// linked level with the visual tab's level. An empty message hides the warning, and
			// the edit button is enabled only in edit mode with a non-empty warning.
			bool toggled = view.FieldLevel.Value;
			var warning = "";
			if (toggled)
			{
				(bool isUsable, string message, bool hasNoDefault) = CDStateHelper.GetCantUseLevelsWarning(currentTest?.Revision?.Customization?.LevelModel.LinkIdNamed, VisualTabModelImpl.Instance?.Level.LinkIdNamed);
				warning = message;
			}

			var isEditEnable = isEditMode && !string.IsNullOrEmpty(warning);
			view.FieldLevel.SetIsEditButtonEnabled(isEditEnable);
			view.FieldLevel.RefreshWarning(!string.IsNullOrEmpty(warning), warning);
		}

		private void SetRoomToggleValue(bool value)
		{
			view.FieldRoom.Refresh(value, true);
		}

		private void SetSpaceToggleValue (bool value)
		{
			view.FieldSpace.Refresh(value, true);
		}

		private void SetZoneToggleValue(bool value)
		{
			view.FieldEvvirelZone.Refresh(value, true);
			RefreshEvvirelZonesWarning();
		}

		private void RefreshEvvirelZonesWarning()
		{
			bool toggled = view.FieldEvvirelZone.Value;
			var warning = "";
			// Unlike level and grids, the zone edit button also needs the create-and-edit right,
			// and it stays disabled while the toggle is off.
			bool isEditEnable = false;
			var zone = VisualTabModelImpl.Instance.Zones.SearchSetRef;
			if (toggled)
			{
				var right = changeMetadataRightsObs.Value;
				(bool isUsable, string message, bool hasNoDefault) = CDStateHelper.GetCantUseZonesWarning(zone, true);
				warning = message;
				isEditEnable = right && !string.IsNullOrEmpty(warning) && isEditMode;
			}

			view.FieldEvvirelZone.SetIsEditButtonEnabled(isEditEnable);
			view.FieldEvvirelZone.RefreshWarning(!string.IsNullOrEmpty(warning), warning);
		}

		private void SetAreaToggleValue(bool value)
		{
			view.FieldArea.Refresh(value, true);
		}

		private void SetGridToggleValue(bool value)
		{
			view.FieldGrids.Refresh(value, true);
			RefreshGridWarning();
		}

		private void RefreshGridWarning()
		{
			var caption = string.Empty;
			var showEditButton = false;
			GetGridCaptionAndEditButtonState(view.FieldGrids.Value, out caption, out showEditButton);
			
			view.FieldGrids.SetIsEditButtonEnabled(showEditButton);
			view.FieldGrids.RefreshWarning(!string.IsNullOrEmpty(caption), caption);
		}

		/// <summary>
		/// Mirrors the level rule: a caption only while the toggle is on, and the edit button only
		/// in edit mode with a non-empty caption.
		/// </summary>
		private void GetGridCaptionAndEditButtonState(bool toggleValue, out string caption, out bool showEditButton)
		{
			caption = string.Empty;

			if (toggleValue)
			{
				var grid = currentTest?.Revision?.Customization?.GridModels.LinkIdNameds;
				var searchGrids = VisualTabModelImpl.Instance?.Grids.LinkIdNameds;
				(bool isUsable, string message, bool hasNoDefault) = CDStateHelper.GetCantUseGridsWarning(grid, searchGrids, true);
				caption = message;
			}

			showEditButton = isEditMode && !string.IsNullOrEmpty(caption);
		}

		protected override void OnCloseWithCancelHandler()
		{
			SetIsActive(false);
			callback?.Invoke(new Result { Type = eResultType.Cancel });
		}

		/// <summary>
		/// Outside edit mode nothing could change, so OK reports Cancel and builds no metadata.
		/// </summary>
		protected override void OnCloseWithOkHandler()
		{
			SetIsActive(false);

			if (isEditMode)
			{
				callback?.Invoke(new Result { Type = eResultType.Done,
											  Metadata = BuildMetadata(),
											  LevelMode = levelModel,
					                          GridModels = gridModels
																});
			}
			else
			{
				callback?.Invoke(new Result { Type = eResultType.Cancel });
			}
		}

		/// <summary>
		/// Back returns the current choices so the wizard's earlier step can keep them.
		/// </summary>
		private void ButtonBackClickHandler()
		{
			SetIsActive(false);
			callback?.Invoke(new Result
			{
				Type = eResultType.Back,
				Metadata = BuildMetadata(),
				LevelMode = levelModel,
				GridModels = gridModels
			});
		}

		private void ButtonSkipAllClickHandler()
		{
			SetIsActive(false);
			callback?.Invoke(new Result { Type = eResultType.SkipAll });
		}

		protected override IEnumerable<TriggerData> GetTriggers()
		{
			var result = new List<TriggerData>(base.GetTriggers());

			// Return is added to trigger Next and Escape to trigger Back, on top of the base
			// popup's triggers.
			result.Add(TriggerData.Generate(view.ButtonNext, new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
			result.Add(TriggerData.Generate(view.ButtonBack, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));

			return result;
		}

		private SClashesTestClashMetadata BuildMetadata()
		{
			// Uses UserValue rather than the shown value, so while collect-all forces every toggle
			// on, each flag still holds the user's own choice.
			return new SClashesTestClashMetadata
			{
				CollectAll = view.CheckboxCollectAllMetadata.UserValue,
				IsLevel = view.FieldLevel.UserValue,
				IsRoom = view.FieldRoom.UserValue,
				IsZone = view.FieldEvvirelZone.UserValue,
				IsArea = view.FieldArea.UserValue,
				IsSpace = view.FieldSpace.UserValue,
				IsGrid = view.FieldGrids.UserValue
			};
		}
	}
}

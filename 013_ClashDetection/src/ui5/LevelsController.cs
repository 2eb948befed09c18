/*
 * Shows the map's level list. Applied levels from the MapModel's database are laid out as rows of
 * elemHeight, with views spawned only for rows inside the visible range, and can be filtered by
 * name search. A separate current-level row and a Base/Survey radio group choose which offset each
 * level displays, and that choice persists in PlayerPrefs. When the linked levels model is
 * missing, unconfigured or unloaded, an info panel shows a warning and, for permitted users, a
 * button that either opens level setup or loads the model. Model, filter, unit and selection
 * changes all lead to FireRefreshRequest.
 */
using System.Collections.Generic;
using aux;
using static SceneBuilder;
using UnityEngine;
using UnityEngine.UI;
using vim;
using Text = UnityEngine.UI.Text;

namespace ui5
{
	using Marker = vim.Marker;
	public sealed class	LevelsController : ListController
	{
		/// <summary>
		/// An empty query matches every level; otherwise a level matches only when its non-empty
		/// name matches wildcardRegex.
		/// </summary>
		private sealed class	LevelSearchRequest : SearchRequest5<LevelDef>
		{
			public override bool	MatchFilter(LevelDef level)
			{
				if(string.IsNullOrEmpty(StringRequest)) return true;
				if(level == null) return false;

				string	name = level.name;
				if(string.IsNullOrEmpty(name)) return false;
				if(wildcardRegex.IsMatch(name)) return true;
				return false;
			}

			public LevelSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0): base(view, orderId, true)
			{
			}
		}

		/// <summary>
		/// None is only the starting value, so the first assignment in Start always differs from it
		/// and gets saved.
		/// </summary>
		private enum		OffsetModeEnum
		{
			None			= -1,
			Base			= 0,
			Survey			= 1
		}

		private FilterImpl<LevelDef>	listFilter = new FilterImpl<LevelDef>();

		private const string	offsetModeKey = "LevelsBasePointSaveStateKey";

		[Header("Toolbar"), SerializeField]									private Area5														editProjectLevelsButton						= null;
		[Space, SerializeField]												private SimpleFilterViewImpl5										searchFilter								= null;
																			private OffsetModeEnum												_offsetMode									= OffsetModeEnum.None;
		[SerializeField]													private LevelView													currentLevelElement							= null;
		[SerializeField]													private RadioGroup5													offsetModeGroupElement						= null;

		[Header("Search info group"), SerializeField]						private Text														noMatchesFoundElement						= null;

		[Header("Information group"), SerializeField]						private GameObject													warningGroup								= null;
		[Space, SerializeField]												private Text														warningElement								= null;
		[Space, SerializeField]												private GameObject													rightsGroup									= null;
		[Space, SerializeField]												private GameObject													buttonGroup									= null;
		[SerializeField]													private Area5														actionButton								= null;
		[SerializeField]													private Text														buttonTitleElement							= null;

		/// <summary>
		/// Height from the last node pass. It is exact while searching, only grows otherwise, and
		/// is zeroed by ResetHeight.
		/// </summary>
		private float														heightCache;

		protected override void	Refresh()
		{
			base.Refresh();
			RepaintCurrentLevel();
			offsetModeGroupElement.gameObject.SetActive(IsOffsetModePresent);
			// Radio item 0 is Base and 1 is Survey, matching the enum values.
			offsetModeGroupElement.SelectedItem = (uint) (OffsetMode == OffsetModeEnum.Base ? 0 : 1);
			// The no-matches text appears only while a search is active and the last pass measured
			// zero height.
			noMatchesFoundElement.gameObject.SetActive(Mathf.Approximately(heightCache, 0.0f) && IsSearchActive);
			bool	isLevelsControlGranted = LoadedProject.Instance?.IsEnable(Marker.OP._16_ENTITY_ELEMENT_VIEW, true) ?? false;
			editProjectLevelsButton.interactable = isLevelsControlGranted;
		}

		protected override float	RefreshNodes(float minY, float maxY)
		{
			var model = Model?.DBModel.AppliedLevelsModelDescriptor.Value ?? ralveto.Project.Props5.EntityIdNamed.Empty;
			RepaintInfoPanel(model);
			// No rows are laid out while the linked levels model is not loaded; the info panel
			// carries the explanation instead.
			if(!ProjectHelper.IsLinkedModelLoaded(model)) return 0;
			return RefreshNodesImpl(minY, maxY);
		}

#region	Repaintion

		private void RepaintInfoPanel(ralveto.Project.Props5.EntityIdNamed model)
		{
			// An empty message hides the whole warning group. The action button appears only with
			// the element-view permission; users without it see the rights group instead.
			var (message, state) = FormWarningMessage(model);

			bool	hasWarning = !string.IsNullOrEmpty(message);
			warningGroup.SetActive(hasWarning);
			if(!hasWarning) return;

			warningElement.text = message;

			bool	isLevelsControlGranted = LoadedProject.Instance?.IsEnable(Marker.OP._16_ENTITY_ELEMENT_VIEW, true) ?? false;
			buttonGroup.SetActive(isLevelsControlGranted);
			rightsGroup.SetActive(!isLevelsControlGranted);
			if(!isLevelsControlGranted) return;

			// A missing or unconfigured model gets the edit label; other warnings, such as an
			// unloaded model, get Load. This matches what actionButton does in Start.
			string	title = (state == CDStateHelper.LevelsState.MISSING || state == CDStateHelper.LevelsState.NO_CONFIG) ?
						UserText.EditProjectLevels :
						UserText.GetLocalizedString("Load");
			buttonTitleElement.text = title;
		}

		/// <summary>
		/// Maps the levels-model state to a warning. Any state other than the three listed yields
		/// an empty message.
		/// </summary>
		private static (string message, CDStateHelper.LevelsState state) FormWarningMessage(ralveto.Project.Props5.EntityIdNamed descriptor)
		{
			var state = CDStateHelper.GetLevelsModelState(descriptor);
			switch(state)
			{
				case CDStateHelper.LevelsState.NO_CONFIG:
				return (UserText.ProjectLevelsAreNotConfigured, state);
				case CDStateHelper.LevelsState.EXISTS_NOT_LOADED:
				{
					string	format = UserText.GetLocalizedString("The model \"{0}\" is currently unloaded. In order to see the levels in the map, you should load it back.");
					string	color = "2B2B2BFF";
					string	message = string.Format(format, CDStateHelper.FormatByColor(descriptor.Name, color));
					return (message, state);
				}
				case CDStateHelper.LevelsState.MISSING:
				{
					string	message = CDStateHelper.GetMsgMissingLevel(descriptor, string.Empty);
					return (message, state);
				}
				default:
				return (string.Empty, state);
			}
		}

#region	Nodes

		/// <summary>
		/// Walks every level in order, adding elemHeight to y for each row that passes the filter.
		/// For example, with three levels and the second filtered out, y ends at 2 * elemHeight.
		/// siblingIndex advances for filtered rows too.
		/// </summary>
		private float				RefreshNodesImpl(float minY, float maxY)
		{
			int		siblingIndex = 0;
			float	y = 0;

			IReadOnlyList<LevelMem>	levels = Model?.DBModel.OrderedAppliedLevels.Value;
			if(levels != null)
			for(int i = 0; i < levels.Count; i++)
			{
				var level = levels[i];
				y = RefreshNode(i, level, y, minY, maxY, ref siblingIndex);
			}

			// While searching, the height follows the filtered result exactly; otherwise it only
			// grows, and it drops to zero when no row was laid out.
			if(IsSearchActive) heightCache = y; else
			if(y > 0) heightCache = Mathf.Max(y, heightCache); else ResetHeight();
			return heightCache;
		}

		private float				RefreshNode(int id, LevelDef level, float y, float minY, float maxY, ref int siblingIndex)
		{
			if(level == null) return y;
			if(!IsNodeFiltered(level))
			{
				float	visibleMinY = y;
				float	visibleMaxY = y + elemHeight;
				// A row is repainted only if its span [y, y + elemHeight] overlaps [minY, maxY];
				// rows outside the range still advance y.
				if(!(visibleMaxY < minY || visibleMinY > maxY)) RepaintNode(id, level, y, siblingIndex);
				y = visibleMaxY;
			}
			++siblingIndex;
			return y;
		}

		private void				RepaintNode(int id, LevelDef level, float y, int siblingIndex)
		{
			LevelView	nodeView = Spawn(id, 0) as LevelView;
			if(nodeView == null) return;

			bool	isSelected = ReferenceEquals(level, Model?.SelectedLevel.Value);
			// Rows stack downward, so the position is -y.
			nodeView.Refresh(-y, siblingIndex, 0, isSelected);
			nodeView.Refresh(id);

			float	offset = OffsetMode == OffsetModeEnum.Base ? level.offsetToBase : level.offsetToSurvey;
			nodeView.Repaint(level, offset);
		}

#endregion

		private void				RepaintCurrentLevel()
		{
			var	level		= Model?.CurrentLevel;
			bool isSelected	= ReferenceEquals(level, Model?.SelectedLevel.Value);
			currentLevelElement.Refresh(0, 0, 0, isSelected);
			// -2 is the id FindLevel maps to Model.CurrentLevel, so clicking this row selects the
			// current level.
			currentLevelElement.Refresh(-2);

			// With no current level, the shown offset is 0.
			float	offset = level == null ? 0 : OffsetMode == OffsetModeEnum.Base ? level.offsetToBase : level.offsetToSurvey;
			currentLevelElement.Repaint(level, offset);
		}

#endregion

		/// <summary>
		/// Assigning a new mode saves it to PlayerPrefs and requests a refresh; assigning the same
		/// value does nothing.
		/// </summary>
		private OffsetModeEnum	OffsetMode
		{
			get { return _offsetMode; }
			set
			{
				if(_offsetMode == value) return;
				_offsetMode = value;
				PlayerPrefs.SetInt(offsetModeKey, (int) _offsetMode);
				FireRefreshRequest();
			}
		}

		private bool			IsOffsetModePresent									{ get; set; }
		/// <summary>
		/// For a non-null model, level-list and descriptor changes both recompute
		/// IsOffsetModePresent, reset the height and refresh. A null model hides the offset radio.
		/// Either way, scrolling is reset.
		/// </summary>
		public MapModel			Model
		{
			get => _model;
			set
			{
				if(ReferenceEquals(_model, value)) return;
				_model = value;
				if(_model != null)
				{
					System.Action<IReadOnlyList<LevelMem>>	updateLevels = (levels) =>
					{
						IsOffsetModePresent = DetermineIsOffsetModePresent(levels);
						ResetHeight();
						FireRefreshRequest();
					};

					_model.DBModel.OrderedAppliedLevels.OnChanged += updateLevels;
					// A descriptor change reuses the same handler with the model's current level
					// list.
					_model.DBModel.AppliedLevelsModelDescriptor.OnChanged += (id) => updateLevels(_model?.DBModel.OrderedAppliedLevels.Value);
					IsOffsetModePresent = DetermineIsOffsetModePresent(_model.DBModel.OrderedAppliedLevels.Value);
					_model.SelectedLevel.OnChanged += (selectedLevel) => FireRefreshRequest();
				}
				else
				{
					IsOffsetModePresent = false;
				}
				ResetScroll();
				FireRefreshRequest();
			}
		}
		private MapModel		_model;

		/// <summary>
		/// True when any level has a non-zero base or survey offset; a null or empty list gives
		/// false.
		/// </summary>
		private bool			DetermineIsOffsetModePresent(IEnumerable<LevelMem> levels)
		{
			if(levels == null) return false;
			foreach(var level in levels) if(!Mathf.Approximately(level.offsetToBase, 0) || !Mathf.Approximately(level.offsetToSurvey, 0)) return true;
			return false;
		}

		private LevelDef		FindLevel(int index)
		{
			if(Model == null) return null;
			if(-2 == index) return Model.CurrentLevel;
			var	levels = Model.DBModel.OrderedAppliedLevels.Value;
			// An index past the end returns null, which clears the selection in
			// NodeWasClickedHandler.
			if(levels == null || index >= levels.Count) return null;
			return levels[index];
		}
		private bool			IsNodeFiltered(LevelDef level)
		{
			if(!IsSearchActive) return false;
			return !listFilter.PassFilter(level);
		}
		private bool			IsSearchActive							=> listFilter.IsActive;
		private void			ResetHeight()							=> heightCache = 0;

		protected override void	ResetCaches()							=> ResetHeight();

		protected override void	Start()
		{
			base.Start();

			var levelSearchRequest = new LevelSearchRequest(searchFilter);
			listFilter.ConnectRequest(levelSearchRequest);
			listFilter.OnFilterChanged += FireRefreshRequest;

			// Any stored value other than Survey, including no stored value, falls back to Base.
			OffsetMode = (PlayerPrefs.GetInt(offsetModeKey, (int) OffsetModeEnum.Base) == (int) OffsetModeEnum.Survey) ? OffsetModeEnum.Survey : OffsetModeEnum.Base;
			SettingsService.Instance.CurrentSettings.LinearUnitsChanged += (value) => FireRefreshRequest();

			offsetModeGroupElement.OnItemWasClicked += (id) => OffsetMode = EnumUtil.FromInt(id, OffsetModeEnum.Base);

			Initialize(currentLevelElement);
			editProjectLevelsButton.onPointerClickWasOccurred += (data) => ProjectHelper.ShowProjectLevelsCustomizationPopup();

			// A missing or unconfigured levels model opens the setup popup; otherwise the linked
			// model is loaded.
			actionButton.onPointerClickWasOccurred += (data) =>
			{
				var model = Model.DBModel.AppliedLevelsModelDescriptor.Value;
				bool	isModelMissing = !model.EntityId.IsValid;
				bool	isModelNotConfigured = !ProjectHelper.IsLinkedModelConfigured(model);
				if(isModelMissing || isModelNotConfigured)
				{
					ProjectHelper.ShowProjectLevelsCustomizationPopup();
					return;
				}
				var modelId = model.EntityId;
				HelperV5.LoadLink(modelId);
			};
		}

		public override void ResetController()
		{
			base.ResetController();
			searchFilter.Clear();
		}

		protected override void	Initialize(NodeView view)
		{
			var nodeView = view as LevelView;
			if(nodeView == null) return;

			nodeView.OnWasClicked	+= NodeWasClickedHandler;
			nodeView.Controller		 = this;
		}

		private void			NodeWasClickedHandler(int nodeId)
		{
			if(Model == null) return;
			// Setting SelectedLevel raises its OnChanged event, which the Model setter hooked to a
			// refresh.
			Model.SelectedLevel.Value = FindLevel(nodeId);
		}
	}
}

/*
 * Screen for the map view. Toolbar buttons toggle the current MapModel's eye-level offset, rooms
 * and grid flags, while close and zoom clicks and the Escape/M hotkeys are raised as events for
 * listeners. Repaints are batched through a flag checked in Update, which also recomputes the
 * cursor each frame while the screen is visible. Assigning Model hooks the model's change event
 * and passes the model to the levels list. Hiding the screen clears the model, resets the list and
 * room views, and restores the default cursor.
 */
using System;
using System.Collections.Generic;
using application.logic;
using aux;
using project;
using UnityEngine;
using static vim.Marker;
using Input = UnityEngine.Input;

namespace ui5
{
	public sealed class	MapScreen : Screen5
	{
		public static	MapScreen		Instance				=> Singleton<MapScreen>.Instance;
		public static bool				IsViewInstantiated		=> Singleton<MapScreen>.IsInstantiated();

						bool			doesNeedRepaint			= false;

		[Space, SerializeField]							private	LevelsController		levelsController		= null;
		[SerializeField]								private	MapRoomsPresenter		roomsPresenter			= null;
		[Space, Header("Zoom"), SerializeField]			private	Area5					zoomInElement			= null;
		[SerializeField]								private	Area5					zoomOutElement			= null;

		[Header("Map state"), SerializeField]			private	MultistateArea5			eyeLevelOffsetElement	= null;
		[SerializeField]								private	MultistateArea5			roomsElement			= null;

		[Space, SerializeField]							private	MultistateArea5			toggleGridsButton		= null;
		[SerializeField]								private	Area5					editGridsButton			= null;
		[SerializeField]								private	GameObject				warningGroup			= null;
		[SerializeField]								private	StaticTooltip			warningTooltip			= null;
		[Header("Common"), SerializeField]				private	Area5					closeElement			= null;
		[SerializeField]								public		GameObject				issueModesToolbar;
		[SerializeField]								public		ButtonToggle5			mode2d;
		[SerializeField]								public		ButtonToggle5			mode3d;
		[SerializeField]								public		ButtonToggle5			modeMarkup;

		public	event	Action			OnCloseWasClicked;
		public	event	Action			OnZooomInWasClicked;
		public	event	Action			OnZoomOutWasClicked;

				void	FireOnCloseWasClicked()												{ OnCloseWasClicked			?.Invoke(); }
				void	FireOnZooomInWasClicked()											{ OnZooomInWasClicked		?.Invoke(); }
				void	FireOnZoomOutWasClicked()											{ OnZoomOutWasClicked		?.Invoke(); }

		public	void	FireRepaintRequest()												{ doesNeedRepaint = true;	}

				void	Repaint()
				{
					// Each toggle shows state 1 only when a model exists and its flag is on.
					eyeLevelOffsetElement.State = Model.Value == null || !Model.Value.IsEyeOffsetEnabled.Value ? 0 : 1;
					roomsElement.State = Model.Value == null || !Model.Value.AreRoomsEnabled.Value ? 0 : 1;

					RepaintGridsGroup();
					CursorManager.SetCursor(CursorState.Value);
				}

				void	RepaintGridsGroup()
				{
					bool		isMapModeOn = Model.Value?.IsGridEnabled.Value ?? false;
					toggleGridsButton.State	= isMapModeOn ? 1 : 0;
					bool		isGridsControlGranted = LoadedProject.Instance?.IsEnable(OP._16_ENTITY_ELEMENT_VIEW, true) ?? false;
					editGridsButton.interactable = isGridsControlGranted;

					bool		hasWarning = false;
					string		tooltipMessage = string.Empty;
					// The grid warning is computed only while grids are on; otherwise the tooltip
					// is emptied and the warning group hidden.
					if(isMapModeOn)
					{
						var		data = project.settings.VisualTabModelImpl.Instance.Grids.LinkIdNameds;
						(hasWarning, tooltipMessage) = CDStateHelper.GetMapGridMissingOrNoModelWarning(data, true);
					}

					warningTooltip.Text = tooltipMessage;
					warningGroup.SetActive(isMapModeOn && hasWarning);
				}

		/// <summary>
		/// Rooms are drawn at once for the given camera, not through the repaint flag.
		/// </summary>
		public	void	Repaint3d(Camera camera)
		{
			roomsPresenter.Repaint(Model.Value, camera);
		}

				/// <summary>
				/// Runs on every Model change. A null value still reaches levelsController,
				/// clearing its model.
				/// </summary>
				void	SubscribeToModel(MapModel value)
				{
					if(value != null)
						value.OnWasChanged +=	FireRepaintRequest;
					levelsController.Model		= value;
					FireRepaintRequest();
				}

#region	UIBehaviour

		protected override void				Awake()													{ base.Awake(); forceHideOnStart = false; }

		protected override void	Start()
		{
			base.Start();

			Model.OnChanged +=	SubscribeToModel;
			CursorState.OnChanged += (value) => FireRepaintRequest();

			eyeLevelOffsetElement.Area.onPointerClickWasOccurred += (data) =>
			{
				if(Model.Value != null) Model.Value.IsEyeOffsetEnabled.Value = !Model.Value.IsEyeOffsetEnabled.Value;
			};
			roomsElement.Area.onPointerClickWasOccurred += (data) =>
			{
				if(Model.Value != null) Model.Value.AreRoomsEnabled.Value = !Model.Value.AreRoomsEnabled.Value;
			};
			toggleGridsButton.Area.onPointerClickWasOccurred += (data) =>
			{
				if(Model.Value != null) Model.Value.IsGridEnabled.Value = !Model.Value.IsGridEnabled.Value;
			};
			editGridsButton.onPointerClickWasOccurred += (data) => ProjectHelper.ShowProjectGridsCustomizationPopup();
			closeElement.onPointerClickWasOccurred += (data) => FireOnCloseWasClicked();
			zoomInElement.onPointerClickWasOccurred += (data) => FireOnZooomInWasClicked();
			zoomOutElement.onPointerClickWasOccurred += (data) => FireOnZoomOutWasClicked();
			// Covers a model assigned before Start, when OnChanged was not yet hooked.
			if(Model.Value != null)
				SubscribeToModel(Model.Value);
		}

#endregion

		public readonly EventedProperty<MapModel>			Model							= new EventedProperty<MapModel>();
		private readonly EventedProperty<CursorManager.CURSOR>	CursorState
			= new EventedProperty<CursorManager.CURSOR>(CursorManager.CURSOR.eNONE);

		/// <summary>
		/// Builds a new list on each read.
		/// </summary>
		public IList<input2.TriggerData>		Hotkeys										=> new List<input2.TriggerData> {
			new input2.TriggerData("Close Escape", FireOnCloseWasClicked, KeyCode.Escape),
			new input2.TriggerData("Close M", FireOnCloseWasClicked, KeyCode.M),
		};
		protected override void				ProcessStateChanging(ScreensEnum from, ScreensEnum to)	{}

		private void				Update()
		{
			if(!IsVisible) return;
			// A change in cursor state raises a repaint, and Repaint applies the cursor through
			// CursorManager.
			CursorState.Value = DetermineCursorState(CursorState.Value);
			if(doesNeedRepaint) { Repaint(); doesNeedRepaint = false; }
		}

		protected override void	ViewDidAppear()
		{
			base.ViewDidAppear();
			FireRepaintRequest();
		}

		protected override void	ViewDidDisappear()
		{
			base.ViewDidDisappear();
			// Setting Model to null goes through SubscribeToModel, which clears the levels list's
			// model.
			Model.Value = null;
			levelsController.ResetController();
			roomsPresenter.ReleaseViews();
			CursorState.Value = CursorManager.CURSOR.eNONE;
			// The cursor is applied here directly rather than waiting for a repaint.
			CursorManager.SetCursor(CursorState.Value);
		}

		/// <summary>
		/// Over UI or a focused field the cursor is cleared, unless a hand-hold drag is already
		/// under way, so a drag crossing UI keeps its cursor. Holding either mouse button gives
		/// hand-hold; otherwise the open hand is shown.
		/// </summary>
		private static CursorManager.CURSOR		DetermineCursorState(CursorManager.CURSOR cursorState)
		{
			if(UIHelper.IsSomeInputFieldFocusedOrAnyElementHovered && cursorState != CursorManager.CURSOR.eHAND_HOLD)
				return CursorManager.CURSOR.eNONE;
			if(Input.GetMouseButton(0) || Input.GetMouseButton(1))
				return CursorManager.CURSOR.eHAND_HOLD;

			return CursorManager.CURSOR.eHAND;
		}
	}
}

/*
 * Drives a marker info panel: a read-only column of info widgets inside a scroll view, plus a set
 * of edit panels that replace that column one at a time. Awake wraps each read-only widget in a
 * presenter controller, and each edit panel in an edit controller. An edit controller's visibility
 * requests go through a nested ContextSwitcher, which hides the info container while an edit panel
 * is shown and shows it again on return. The Show*EditInfo methods clear every edit controller and
 * then hand a data provider to one of them. Widget height changes only raise a flag, which Update
 * turns into one scroll-area recalculation per frame, and input passes through a consumer queue to
 * the switcher and on to the open edit panel.
 */
using input2;
using input2.tools;
using iGUI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace info
{
	/// <summary>
	/// Implements both input interfaces but delegates the work: Consume goes through the queue
	/// built in InitHotkeys, and Fill logs every registered editor. Fields marked SerializeField
	/// are assigned in the Unity inspector and are used in Awake without null checks, so every
	/// widget referenced there must be set or Awake throws.
	/// </summary>
	public class MarkerInfoGuiElements : MonoBehaviour, IToggleConsumer, IConsumer
	{
		//container containing basic info gui
		[SerializeField]
		private iGUIElement infoContainer;

		[SerializeField]
		public iGUIElement editInfoContainer;

		[SerializeField]
		private iGUIScrollView scrollView; // this is scroll area containing info elements. It is need to be tracked to recalculate area visiblity when values change.

		/// <summary>
		/// Its direct children that carry an iGUIElement become the scroll elements summed in
		/// RecalculateScrollAreaNow, and the ContextSwitcher calls refreshRect on it after every
		/// switch between info and edit view.
		/// </summary>
		[SerializeField]
		private iGUIElement infoElementsContainer; // this is all elements containing. It is needed for fast fining recalculating new scroll area / elements should be childs.

		#region State Elements
		/// <summary>
		/// Read-only widgets; each one is wrapped by a presenter controller in Awake and is passed
		/// as its own visibility target, so each must implement IChangeVisible.
		/// </summary>
		[Header("Fields")]

		[SerializeField]
		private MarkerInfoId idInfo = null;

		[SerializeField]
		private MarkerInfoSingleButton attachPhoto;

		[SerializeField]
		private MarkerInfoSingleButton duplicateTemplate;

		[SerializeField]
		private MarkerInfoStampColor stampColor;

		[SerializeField]
		private MarkerInfoStatus status;

		[SerializeField]
		private MarkerInfoPriority priority;

		[SerializeField]
		private MarkerInfoCommonField title = null;

		[SerializeField]
		private MarkerInfoCommonField stampTemplateAbr;

		[SerializeField]
		private MarkerInfoSelectStampTemplateField selectStampTemplate;

		[SerializeField]
		private MarkerInfoCommonField created = null;

		[SerializeField]
		private MarkerInfoCommonField deadline = null;

		[SerializeField]
		private MarkerInfoCommonField assignee = null;

		[SerializeField]
		private MarkerInfoCommonField reporter = null;

		[SerializeField]
		private ClashNumberField clashNumber = null;

		[SerializeField]
		private InfoListField grid = null;

		[SerializeField]
		private InfoListField level = null;

		[SerializeField]
		private InfoListField room = null;

		[SerializeField]
		private InfoListField space = null;

		[SerializeField]
		private InfoListField area = null;

		[SerializeField]
		private InfoListField zone = null;

		[SerializeField]
		private RFIInfoResultedIn resultedInInfo = null;

		[SerializeField]
		private ProcoreInfoAttachment procoreAttachInfo = null;

		[SerializeField]
		private ProcoreInfoStatus procoreStatus = null;


		[Space]
		[SerializeField]
		private ToggleInfoSingleField publicToggleSingle = null;

		[SerializeField]
		private ToggleInfoSingleField iAmWatchingThisSingle = null;


		[Space]
		[SerializeField]
		private MarkerInfoCommonField iAmWatchingThisInfoText = null;

		[SerializeField]
		private MarkerInfoCommonField publicInfoText = null;


		/// <summary>
		/// The Single, Add Multiple and Remove Multiple variants get their own labels in Awake and
		/// are driven by ListEditFieldController presenters, not by edit controllers.
		/// </summary>
		[Space]
		[SerializeField]
		private MarkerEditInfoListField infoWatchersSingle = null;

		[SerializeField]
		private MarkerEditInfoListField infoWatchersAddMultiple = null;

		[SerializeField]
		private MarkerEditInfoListField infoWatchersRemoveMultiple = null;


		[Space]
		[SerializeField]
		private MarkerEditInfoListField infoTagsSingle = null;

		[SerializeField]
		private MarkerEditInfoListField infoTagsAddMultiple = null;

		[SerializeField]
		private MarkerEditInfoListField infoTagsRemoveMultiple = null;

		[Space]
		[SerializeField]
		private ProcoreInfoMultiAttachment procoreMultiAttachInfo = null;

		/// <summary>
		/// Besides its presenter, this widget is also subscribed for height changes in Awake.
		/// </summary>
		[Header("Clash info")]
		[SerializeField]
		private GUIClashInfo clashInfo = null;

		#endregion State Elements

		#region Edit GUI

		//Common
		[Header("Edit Common")]

		[SerializeField]
		private GUIStampEditColor guiEditColor = null;

		[SerializeField]
		private GUIMarkerEditTitle guiEditTitle = null;

		[SerializeField]
		private GUIMarkerEditStatus guiEditStatus = null;

		[SerializeField]
		private GUIMarkerEditPriority guiEditPriority = null;

		[SerializeField]
		private GUIMarkerEditTags guiEditTags = null;

		[SerializeField]
		private GUIMarkerSelectUser guiEditSelectedUser = null;

		[SerializeField]
		private GUIMarkerSelectABR guiEditSelectedABR = null;

		[SerializeField]
		private GUIMarkerEditWatchers guiEditWatchers = null;

		[SerializeField]
		private GUIMarkerEditDate guiEditDate = null;

		[SerializeField]
		private GUIMarkerEditDateOffset guiEditDateOffset = null;

		[SerializeField]
		private GUIStampTemplateEditABR guiEditStampTemplateABR = null;

		[SerializeField]
		private GUIMarkerSelectStampTemplate guiSelectStampTemplate = null;

		/// <summary>
		/// A second GUIMarkerEditBool panel alongside editBoolGui; each gets its own
		/// BoolEditFieldController and is opened by a different Show method.
		/// </summary>
		[SerializeField]
		private GUIMarkerEditBool guiProcoreElevateRFIOptions = null;


		//Multiple
		[Header("Edit Muliple")]
		[SerializeField]
		private GUIMarkerEditBool editBoolGui = null;

		#endregion Edit GUI

		#region FIELDS CONTROLLERS
		/// <summary>
		/// Presenter controllers are created once in Awake and exposed read-only so other code can
		/// feed the info widgets; they are null until Awake has run.
		/// </summary>
		public IdFieldController idFieldController { get; private set; }
		public ClashFieldController clashFieldController { get; private set; }
		public TitleFieldController titleFieldController { get; private set; }


		//IN FIELDS

		private TitleEditFieldController titleEditFieldController;

		/// <summary>
		/// Like every Show*EditInfo method in this class, a typed entry point to ShowEditUI, so
		/// whichever edit controller held a provider is cleared before this one receives its
		/// provider.
		/// </summary>
		public void ShowTitleEditInfo(IDataProvider<GUIMarkerEditTitle.RefreshData> provider)
		{
			ShowEditUI(provider, titleEditFieldController);
		}

		/// <summary>
		/// Reuses TitleFieldController, wrapping the stampTemplateAbr widget instead of title.
		/// </summary>
		public TitleFieldController stampABRFieldController { get; private set; }

		private StampTemplateABREditFieldController stampTemplateAbrEditFieldController;

		public void ShowStampTemplateABREditInfo(IDataProvider<GUIStampTemplateEditABR.RefreshData> provider)
		{
			ShowEditUI(provider, stampTemplateAbrEditFieldController);
		}

		public ProcoreMultiAttachmentFieldController procoreMultiAttachmentFieldController { get; private set; }
		public ProcoreAttachmentFieldController procoreAttachmentFieldController { get; private set; }
		public ProcoreStatusFieldController procoreStatusFieldController { get; private set; }
		public RFIResultedInFieldController rfiResultedInFieldController { get; private set; }

		public ToggleFieldController publicToggleSingleController { get; private set; }

		public ToggleFieldController iAmWatchingThisSingleController { get; private set; }

		public CommonFieldController iAmWatchingThisTextController { get; private set; }

		public CommonFieldController publicTextController { get; private set; }

		private BoolEditFieldController boolEditFieldController;

		private BoolEditFieldController procoreElevateRFIOptionsController;

		public void ShowBoolEditInfo(IDataProvider<GUIMarkerEditBool.RefreshData> provider)
		{
			ShowEditUI(provider, boolEditFieldController);
		}

		public void ShowProcoreElevateRFIOptions(IDataProvider<GUIMarkerEditBool.RefreshData> provider)
		{
			ShowEditUI(provider, procoreElevateRFIOptionsController);
		}

		public CommonFieldController createdFieldController { get; private set; }

		public CommonFieldController deadlineFieldController { get; private set; }

		private DateEditFieldController dateEditFieldController;

		private DateOffsetEditFieldController dateOffsetEditFieldController;

		public void ShowDateEditInfo(IDataProvider<GUIMarkerEditDate.RefreshData> provider)
		{
			ShowEditUI(provider, dateEditFieldController);
		}

		public void ShowDateOffsetEditInfo(IDataProvider<GUIMarkerEditDateOffset.RefreshData> provider)
		{
			ShowEditUI(provider, dateOffsetEditFieldController);
		}

		public CommonFieldController assigneeFieldController { get; private set; }

		public CommonFieldController reporterFieldController { get; private set; }

		private SelectUserEditFieldController selectUserEditFieldController;

		private SelectABREditFieldController selectABREditFieldController;

		public void ShowUserEditInfo(IDataProvider<GUIMarkerSelectUser.RefreshData> provider)
		{
			ShowEditUI(provider, selectUserEditFieldController);
		}

		public void ShowSelectABREditInfo(IDataProvider<GUIMarkerSelectABR.RefreshData> provider)
		{
			ShowEditUI(provider, selectABREditFieldController);
		}


		public ClashNumberController clashNumberController { get; private set; }
		public ListFieldController gridController { get; private set; }
		public ListFieldController levelController { get; private set; }
		public ListFieldController roomController { get; private set; }
		public ListFieldController spaceController { get; private set; }
		public ListFieldController areaController { get; private set; }
		public ListFieldController zoneController { get; private set; }


		public ListEditFieldController infoWatchersSingleController { get; private set; }

		public ListEditFieldController infoWatchersAddMultipleController { get; private set; }

		public ListEditFieldController infoWatchersRemoveMultipleController { get; private set; }

		private WatchersEditFieldController guiEditWatchersController;

		public void ShowWatchersEditInfo(IDataProvider<GUIMarkerEditWatchers.RefreshData> provider)
		{
			ShowEditUI(provider, guiEditWatchersController);
		}

		public ListEditFieldController infoTagsSingleController { get; private set; }

		public ListEditFieldController infoTagsAddMultipleController { get; private set; }

		public ListEditFieldController infoTagsRemoveMultipleController { get; private set; }

		public TagsEditFieldController guiEditTagsController { get; private set; }

		public void ShowTagsEditInfo(IDataProvider<GUIMarkerEditTags.RefreshData> provider)
		{
			ShowEditUI(provider, guiEditTagsController);
		}

		public StatusFieldController statusFieldController { get; private set; }

		private StatusEditFieldController statusEditFieldController;

		public void ShowStatusEditInfo(IDataProvider<GUIMarkerEditStatus.RefreshData> provider)
		{
			ShowEditUI(provider, statusEditFieldController);
		}

		public SingleButtonController photoFieldController { get; private set; }

		public SingleButtonController duplicateTemplateFieldController { get; private set; }

		public PriorityFieldController priorityFieldController { get; private set; }

		private PriorityEditFieldController priorityEditFieldController;

		public void ShowPriorityEditInfo(IDataProvider<GUIMarkerEditPriority.RefreshData> provider)
		{
			ShowEditUI(provider, priorityEditFieldController);
		}

		public StampColorFieldController stampColorFieldController { get; private set; }

		StampColorEditFieldController stampColorEditFieldController;

		public void ShowStampColorEditInfo(IDataProvider<GUIStampEditColor.RefreshData> provider)
		{
			ShowEditUI(provider, stampColorEditFieldController);
		}

		/// <summary>
		/// A public field rather than a property like its neighbours, but assigned in Awake the
		/// same way.
		/// </summary>
		public SelectStampTemplateFieldController selectStampTemplateFieldController;

		private SelectStampTemplateEditFieldController selectStampTemplateEditFieldController;

		public void ShowSelectStampTemplateController(IDataProvider<GUIMarkerSelectStampTemplate.RefreshData> provider)
		{
			ShowEditUI(provider, selectStampTemplateEditFieldController);
		}

		/// <summary>
		/// Generic so one helper serves every edit controller; the constraint ties each controller
		/// to the exact provider type it accepts. Every edit controller is cleared first and the
		/// provider is set afterwards, so the controller being opened is not cleared after it has
		/// received its data.
		/// </summary>
		void ShowEditUI<DATA_PROVIDER, CONTROLLER>(DATA_PROVIDER provider, CONTROLLER controller)
			where CONTROLLER :	ISetProvider<DATA_PROVIDER>
		{
			CloseEditInfo();
			controller.SetProvider(provider);
		}

		/// <summary>
		/// Calls Clear on each edit controller in registration order; it does not call the
		/// ContextSwitcher directly.
		/// </summary>
		public void CloseEditInfo()
		{
			EditControllers.ForEach(e => e.Clear());
		}

		/// <summary>
		/// Clears only the presenter list, leaving edit controllers and any open edit panel
		/// untouched; internal, so callable only within this assembly.
		/// </summary>
		internal void ClearPresenters()
		{
			presenterControllers.ForEach(e=>e.Clear());
		}

		/// <summary>
		/// True while the switcher has an edit panel recorded as current, that is, between a show
		/// request from a notifier and the next hide request.
		/// </summary>
		public bool IsEditing()
		{
			return contextSwitcher.IsEditing();
		}

		/// <summary>
		/// Registers a presenter for ClearPresenters and returns it unchanged, so Awake can create,
		/// register and assign in one expression.
		/// </summary>
		T AddViewController<T>(T controller) where T : IClearable
		{
			presenterControllers.Add(controller);
			return controller;
		}

		/// <summary>
		/// Adds the panel to editors, which Fill logs, and the controller to EditControllers, which
		/// CloseEditInfo clears; the two lists grow in step, one entry each per call.
		/// </summary>
		T AddEditController<T>(iEditInfo editor, T controller) where T : IClearable
		{
			editors.Add(editor);
			EditControllers.Add(controller);
			return controller;
		}

		/// <summary>
		/// A height change only sets the dirty flag through RecalculateScrollArea, so several
		/// widgets resizing in the same frame cost a single recalculation in Update.
		/// </summary>
		void SubscribeForHeightChange(IHeightChanger changer) {
			changer.OnHeightChanged += RecalculateScrollArea;
		}

		/// <summary>
		/// Must be created in Awake before any edit controller, because CreateVisibilityNotifier
		/// registers every notifier with it.
		/// </summary>
		ContextSwitcher contextSwitcher;

		/// <summary>
		/// Order matters here: widgets get labels and height subscriptions first, the switcher must
		/// exist before the first CreateVisibilityNotifier call, and InitHotkeys runs last because
		/// it registers the finished switcher with the input queue.
		/// </summary>
		void Awake()
		{
			#region fields config
			infoWatchersSingle.Init("Watchers");
			infoWatchersAddMultiple.Init("Add Watchers");
			infoWatchersRemoveMultiple.Init("Remove Watchers");
			// Each subscribed widget can request a scroll-area recalculation by raising its
			// OnHeightChanged event.
			SubscribeForHeightChange(infoWatchersSingle);
			SubscribeForHeightChange(infoWatchersAddMultiple);
			SubscribeForHeightChange(infoWatchersRemoveMultiple);

			infoTagsSingle.Init("Tags");
			infoTagsAddMultiple.Init("Add Tags");
			infoTagsRemoveMultiple.Init("Remove Tags");
			SubscribeForHeightChange(infoTagsSingle);
			SubscribeForHeightChange(infoTagsAddMultiple);
			SubscribeForHeightChange(infoTagsRemoveMultiple);

			SubscribeForHeightChange(title);
			SubscribeForHeightChange(created);
			SubscribeForHeightChange(deadline);
			SubscribeForHeightChange(assignee);
			SubscribeForHeightChange(reporter);

			grid.Init("Grid");
			level.Init("Level");
			room.Init("Room");
			space.Init("Space");
			area.Init("Area");
			zone.Init("Zone");
			SubscribeForHeightChange(grid);
			SubscribeForHeightChange(level);
			SubscribeForHeightChange(room);
			SubscribeForHeightChange(space);
			SubscribeForHeightChange(area);
			SubscribeForHeightChange(zone);

			SubscribeForHeightChange(clashInfo);
			SubscribeForHeightChange(procoreAttachInfo);
			#endregion

			// The switcher disables infoContainer while an edit panel is shown and refreshes
			// infoElementsContainer after each switch.
			contextSwitcher = new ContextSwitcher(infoElementsContainer, infoContainer);
			// The switcher's toggle event is re-raised to outside listeners as this component's
			// OnToggledEditGUI.
			contextSwitcher.OnToggledEditGUI += HandleToggledEditGUI;


			// Presenters receive their widget twice: once as the UI to fill and once as its own
			// visibility target, so showing or hiding a read-only field stays with that widget and
			// does not go through the switcher.
			idFieldController =				AddViewController(new IdFieldController				(idInfo, idInfo));
			photoFieldController = AddViewController(new SingleButtonController(attachPhoto, attachPhoto));
			duplicateTemplateFieldController = AddViewController(new SingleButtonController(duplicateTemplate, duplicateTemplate));
			clashFieldController =			AddViewController(new ClashFieldController			(clashInfo, clashInfo));
			titleFieldController =			AddViewController(new TitleFieldController			(title, title));

			// Edit controllers instead get a notifier from CreateVisibilityNotifier, so when they
			// change visibility the switcher swaps the whole info container for this panel.
			titleEditFieldController =		AddEditController(guiEditTitle, new TitleEditFieldController(guiEditTitle, CreateVisibilityNotifier(guiEditTitle)));

			stampABRFieldController = 		AddViewController(new TitleFieldController(stampTemplateAbr, stampTemplateAbr));

			stampTemplateAbrEditFieldController = AddEditController(guiEditStampTemplateABR, new StampTemplateABREditFieldController(guiEditStampTemplateABR, CreateVisibilityNotifier(guiEditStampTemplateABR)));

			selectStampTemplateFieldController = AddViewController(new SelectStampTemplateFieldController(selectStampTemplate, selectStampTemplate));
			selectStampTemplateEditFieldController = AddEditController(guiSelectStampTemplate, new SelectStampTemplateEditFieldController(guiSelectStampTemplate, CreateVisibilityNotifier(guiSelectStampTemplate)));
			rfiResultedInFieldController =	AddViewController(new RFIResultedInFieldController	(resultedInInfo, resultedInInfo));
			procoreAttachmentFieldController = AddViewController(new ProcoreAttachmentFieldController(procoreAttachInfo, procoreAttachInfo));
			procoreStatusFieldController = AddViewController(new ProcoreStatusFieldController(procoreStatus, procoreStatus));
			statusFieldController =			AddViewController(new StatusFieldController			(status, status));
			statusEditFieldController =		AddEditController(guiEditStatus ,new StatusEditFieldController(guiEditStatus, CreateVisibilityNotifier(guiEditStatus)));

			priorityFieldController =		AddViewController(new PriorityFieldController		(priority, priority));
			priorityEditFieldController =	AddEditController(guiEditPriority, new PriorityEditFieldController(guiEditPriority, CreateVisibilityNotifier(guiEditPriority)));

			stampColorFieldController =		AddViewController(new StampColorFieldController		(stampColor, stampColor));
			stampColorEditFieldController =	AddEditController(guiEditColor, new StampColorEditFieldController(guiEditColor, CreateVisibilityNotifier(guiEditColor)));

			createdFieldController =		AddViewController(new CommonFieldController			(created, created));
			deadlineFieldController =		AddViewController(new CommonFieldController			(deadline, deadline));

			dateEditFieldController =		AddEditController(guiEditDate, new DateEditFieldController(guiEditDate, CreateVisibilityNotifier(guiEditDate)));
			dateOffsetEditFieldController =	AddEditController(guiEditDateOffset, new DateOffsetEditFieldController(guiEditDateOffset, CreateVisibilityNotifier(guiEditDateOffset)));


			assigneeFieldController =		AddViewController(new CommonFieldController		    (assignee, assignee));
			reporterFieldController =		AddViewController(new CommonFieldController		    (reporter, reporter));
			
			selectUserEditFieldController =	AddEditController(guiEditSelectedUser, new SelectUserEditFieldController(guiEditSelectedUser, CreateVisibilityNotifier(guiEditSelectedUser)));
			selectABREditFieldController =	AddEditController(guiEditSelectedABR, new SelectABREditFieldController(guiEditSelectedABR, CreateVisibilityNotifier(guiEditSelectedABR)));

			publicToggleSingleController =	AddViewController(new ToggleFieldController(publicToggleSingle, publicToggleSingle));
			iAmWatchingThisSingleController =   AddViewController(new ToggleFieldController(iAmWatchingThisSingle, iAmWatchingThisSingle));

			// The tag and watcher lists are registered as presenters even though their type is
			// ListEditFieldController; only guiEditTags and guiEditWatchers are edit panels here.
			infoTagsSingleController =   AddViewController(new ListEditFieldController(infoTagsSingle, infoTagsSingle));
			infoTagsAddMultipleController =  AddViewController(new ListEditFieldController(infoTagsAddMultiple, infoTagsAddMultiple));
			infoTagsRemoveMultipleController =  AddViewController(new ListEditFieldController(infoTagsRemoveMultiple, infoTagsRemoveMultiple));
			guiEditTagsController = AddEditController(guiEditTags, new TagsEditFieldController(guiEditTags, CreateVisibilityNotifier(guiEditTags)));

			infoWatchersSingleController =  AddViewController(new ListEditFieldController(infoWatchersSingle, infoWatchersSingle));
			infoWatchersAddMultipleController =  AddViewController(new ListEditFieldController(infoWatchersAddMultiple, infoWatchersAddMultiple));
			infoWatchersRemoveMultipleController =  AddViewController(new ListEditFieldController(infoWatchersRemoveMultiple, infoWatchersRemoveMultiple));
			guiEditWatchersController = AddEditController(guiEditWatchers, new WatchersEditFieldController(guiEditWatchers, CreateVisibilityNotifier(guiEditWatchers)));

			clashNumberController = AddViewController(new ClashNumberController(clashNumber, clashNumber));
			gridController = AddViewController(new ListFieldController(grid, grid));
			levelController = AddViewController(new ListFieldController(level, level));
			roomController = AddViewController(new ListFieldController(room, room));
			spaceController = AddViewController(new ListFieldController(space, space));
			areaController = AddViewController(new ListFieldController(area, area));
			zoneController = AddViewController(new ListFieldController(zone, zone));

			iAmWatchingThisTextController = AddViewController(new CommonFieldController(iAmWatchingThisInfoText, iAmWatchingThisInfoText));
			publicTextController = AddViewController(new CommonFieldController(publicInfoText, publicInfoText));

			boolEditFieldController = AddEditController(editBoolGui, new BoolEditFieldController(editBoolGui, CreateVisibilityNotifier(editBoolGui)));

			procoreElevateRFIOptionsController = AddEditController(guiProcoreElevateRFIOptions, new BoolEditFieldController(guiProcoreElevateRFIOptions, CreateVisibilityNotifier(guiProcoreElevateRFIOptions)));

			procoreMultiAttachmentFieldController = AddViewController(new ProcoreMultiAttachmentFieldController(procoreMultiAttachInfo, procoreMultiAttachInfo));

			InitHotkeys();

		}

		/// <summary>
		/// Wraps an edit panel in a notifier and registers it with the switcher, which subscribes
		/// its HandleChange before the notifier reaches the controller; this is what gives every
		/// notifier's OnChange a handler.
		/// </summary>
		private IChangeVisible CreateVisibilityNotifier(iEditInfo ui)
		{
			var notif = new VisiblityControllerNotifier(ui);
			contextSwitcher.Add(notif);
			return notif;
		}

		public event Action<bool> OnToggledEditGUI;
		/// <summary>
		/// Forwards the switcher's flag unchanged: true when an edit panel has just been shown,
		/// false when the info view is back.
		/// </summary>
		private void HandleToggledEditGUI(bool isEditMode)
		{
			if (OnToggledEditGUI != null)
			{
				OnToggledEditGUI(isEditMode);
			}
		}

		/// <summary>
		/// Runs after Awake; it rebuilds scrollElems from the container's direct children only, so
		/// grandchildren are never summed, and it queues the first size calculation, which the next
		/// Update performs.
		/// </summary>
		void Start()
		{
			scrollElems.Clear();
			foreach (Transform child in infoElementsContainer.transform)
			{
				var gui = child.gameObject.GetComponent<iGUIElement>();
				if (gui != null) {
					scrollElems.Add(gui);
				}
			}
			RecalculateScrollArea();

		}

		//Part of input2.IToggleConsumer
		//its a bit bad, we pretend that marker info is always active.
		//because obviosly we need to handle input2 events, when showing marker info
		//By doing this, we hope to handle this reasonably.
		bool IToggleConsumer.IsActive { get { return true; } }

		/// <summary>
		/// Built in InitHotkeys, so Consume depends on Awake having run.
		/// </summary>
		ConsumersQueueAll queue;

		void InitHotkeys()
		{
			// Only the switcher is registered, so input reaches nothing but the currently open
			// edit panel.
			queue = new ConsumersQueueAll("Info Elements", true);
			queue.Register(contextSwitcher);
		}

		void IConsumer.Consume(IReusableData inputData)
		{
			queue.Consume(inputData);
		}
		#region Logging

		/// <summary>
		/// Logs every edit panel registered through AddEditController, whether open or not, while
		/// the switcher's own Fill logs only the current one.
		/// </summary>
		void IConsumer.Fill(Input2Log log)
		{
			foreach (var e in editors)
			{
				e.Fill(log);
			}
		}
		#endregion
		#region Context Switcher

		/// <summary>
		/// Tracks at most one current edit panel, with null meaning the read-only info container is
		/// showing. Notifiers deliver show and hide requests from edit controllers; the switcher
		/// toggles infoContainer and the panel in opposite directions and then announces the new
		/// mode.
		/// </summary>
		class ContextSwitcher : IToggleConsumer, IConsumer
		{
			public event Action<bool> OnToggledEditGUI;
			public bool IsEditing()
			{
				return currentEditGui != null;
			}
			iGUIElement infoElementsContainer;
			iGUIElement infoContainer;
			iEditInfo currentEditGui;
			List<VisiblityControllerNotifier> notifiers = new List<VisiblityControllerNotifier>();
			public ContextSwitcher(iGUIElement infoElementsContainer, iGUIElement infoContainer)
			{
				this.infoElementsContainer = infoElementsContainer;
				this.infoContainer = infoContainer;
			}


			/// <summary>
			/// Subscribes before storing and returns the same notifier, so the caller can register
			/// and keep it in one step.
			/// </summary>
			public VisiblityControllerNotifier Add(VisiblityControllerNotifier notif)
			{
				notif.OnChange += HandleChange;
				notifiers.Add(notif);
				return notif;
			}


			/// <summary>
			/// When arg2 is true, arg1 becomes the open edit panel. When it is false, the view
			/// returns to the info container for whichever panel is current, whatever arg1 is, and
			/// nothing happens when no panel is open.
			/// </summary>
			void HandleChange(iEditInfo arg1, bool arg2)
			{
				if (arg2)
				{
					ShowEditGui(arg1);
				}
				else
				{
					ReturnToInfoView();
				}
			}

			public void ReturnToInfoView()
			{
				if (currentEditGui != null) {
					ToggleBetweenInfoAndOtherGUI(true, currentEditGui);
				}
			}

			void ShowEditGui(iEditInfo gui)
			{
				if (gui != null) {
					ToggleBetweenInfoAndOtherGUI(false, gui);
				}
			}

			/// <summary>
			/// With basicInfoVisible true, the info container is shown, editGUI hidden and
			/// currentEditGui cleared; with false the reverse happens and editGUI is recorded.
			/// Example: ShowEditGui(panel) passes false, so infoContainer is disabled,
			/// panel.ToggleVisible(true) runs, currentEditGui becomes panel and listeners receive
			/// true. refreshRect runs last so layout sees the new enabled states.
			/// </summary>
			void ToggleBetweenInfoAndOtherGUI(bool basicInfoVisible, iEditInfo editGUI)
			{
				infoContainer.setEnabled(basicInfoVisible);
				editGUI.ToggleVisible(!basicInfoVisible);
				currentEditGui = (basicInfoVisible) ? null : editGUI;

				if (OnToggledEditGUI != null)
				{
					OnToggledEditGUI(!basicInfoVisible);
				}

				infoElementsContainer.refreshRect();
			}

			#region Part of input2.IToggleConsumer
			/// <summary>
			/// Active only while an edit panel is open and that panel itself reports active; while
			/// the info view is showing, the switcher declines input.
			/// </summary>
			bool IToggleConsumer.IsActive {	get {
					bool editorsActive = (currentEditGui != null && currentEditGui.IsActive);
					return editorsActive; }
			}

			/// <summary>
			/// Input goes to the open edit panel; with none open it is dropped.
			/// </summary>
			void IConsumer.Consume(IReusableData inputData)
			{
				if (currentEditGui != null) {
					currentEditGui.Consume(inputData);
				}
			}

			#region Logging

			void IConsumer.Fill(Input2Log log)
			{
				if (currentEditGui != null) {
					currentEditGui.Fill(log);
				}
			}
			#endregion
			#endregion
		}

		/// <summary>
		/// Turns an edit controller's SetVisible call into a (panel, visible) event for the
		/// switcher, remembering which panel it belongs to so the switcher knows what to show or
		/// hide.
		/// </summary>
		class VisiblityControllerNotifier : IChangeVisible
		{
			iEditInfo editGUI;

			public Action<iEditInfo, bool> OnChange;

			public VisiblityControllerNotifier(iEditInfo editGUI)
			{
				this.editGUI = editGUI;
			}

			public void SetVisible(bool visible)
			{
				// OnChange is invoked directly; its handler is attached by ContextSwitcher.Add
				// inside CreateVisibilityNotifier, before any controller holds this notifier.
				OnChange(editGUI, visible);
			}
		}
		#endregion


		/// <summary>
		/// Filled once in Start; elements that are later destroyed or disabled are skipped when
		/// heights are summed.
		/// </summary>
		List<iGUIElement> scrollElems = new List<iGUIElement>();
		/// <summary>
		/// EditControllers and the editors list below are filled together by AddEditController, and
		/// presenterControllers by AddViewController.
		/// </summary>
		List<IClearable> EditControllers = new List<IClearable>();
		List<IClearable> presenterControllers = new List<IClearable>();
		List<iEditInfo> editors = new List<iEditInfo>();

		/// <summary>
		/// Dirty flag set by RecalculateScrollArea and consumed by Update, so many height changes
		/// in one frame produce one recalculation.
		/// </summary>
		bool heightChanged = false;

		/// <summary>
		/// Contract for widgets that announce height changes; SubscribeForHeightChange hooks their
		/// event to RecalculateScrollArea.
		/// </summary>
		public interface IHeightChanger 
		{
			event Action OnHeightChanged;
		}

		/// <summary>
		/// Clears the flag before recalculating, so a height change raised during the recalculation
		/// is picked up on the next frame.
		/// </summary>
		void Update()
		{
			if (heightChanged) {
				heightChanged = false;
				RecalculateScrollAreaNow();
			}
		}

		/// <summary>
		/// The area height is the plain sum of the heights of enabled scroll elements, with no
		/// spacing added. Example: enabled heights 40, 120 and 60 give an area of 220.
		/// </summary>
		void RecalculateScrollAreaNow()
		{
			//Memorize old value
			float oldAreaSize = scrollView.areaHeight;
			
			//Calculate new value
			float newAreaSize = 0.0f;
			foreach (iGUIElement e in scrollElems) {
				if (e != null && e.enabled) {
					newAreaSize += e.getAbsoluteRectNonScaled().height;
				}
			}
			
			//Set new area size
			scrollView.setAreaHeight(newAreaSize);
			
			
			//Correct position (because new area size may cause scroll area to change and we need to make some adjustment)
			//Here we try to keep content on the screen at the same place as it was before resize
			//Of course this keeping position works only in certain conditions
			//This is very dirty (especially considering we never know when this problem is actually a problem). But it is needed because Unity has no such feature (internal expand to fit functionality).
			if(scrollView.scrollPosition.y > 0) //we need this correciton only when scroll position is positive (content is apparently cut off on top).
			{
				// Example: the area grows from 800 to 950 while scrolled to y 120, so the
				// difference is 150 and the requested position is 270; a shrink gives a negative
				// difference and moves the position up.
				float difference = scrollView.areaHeight - oldAreaSize; //calculate this difference as different between new value and old value (scrollPosition.y value is cut off on top)
				scrollView.setVerticalScrollPosition(scrollView.scrollPosition.y + difference);
			}
		}

		/// <summary>
		/// Only marks the area dirty, so callers may invoke it as often as they like; the actual
		/// resize waits for the next Update.
		/// </summary>
		public void RecalculateScrollArea() {
			heightChanged = true;
		}

		#endregion
		#region Controllers
		/// <summary>
		/// Like every class in this region, a thin subclass that fixes FieldController's widget and
		/// RefreshData types and forwards its constructor arguments unchanged.
		/// </summary>
		public class IdFieldController : FieldController<MarkerInfoId, MarkerInfoId.RefreshData>
		{
			public IdFieldController(MarkerInfoId previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}


		/// <summary>
		/// Wraps clashInfo, whose height changes also trigger a scroll-area recalculation.
		/// </summary>
		public class ClashFieldController : FieldController<GUIClashInfo, GUIClashInfo.RefreshData>
		{
			public ClashFieldController(GUIClashInfo previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}

		/// <summary>
		/// Also used for the stamp template abbreviation widget, so it is not tied to the title
		/// field.
		/// </summary>
		public class TitleFieldController : FieldController<MarkerInfoCommonField, MarkerInfoCommonField.RefreshData>
		{
			public TitleFieldController(MarkerInfoCommonField previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}

		/// <summary>
		/// Receives a switcher notifier rather than its own widget as visibility target, like every
		/// edit controller built in Awake.
		/// </summary>
		public class TitleEditFieldController : FieldController<GUIMarkerEditTitle, GUIMarkerEditTitle.RefreshData>
		{
			public TitleEditFieldController(GUIMarkerEditTitle editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}

		public class StampTemplateABREditFieldController : FieldController<GUIStampTemplateEditABR, GUIStampTemplateEditABR.RefreshData>
		{
			public StampTemplateABREditFieldController(GUIStampTemplateEditABR editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}

		public class ProcoreMultiAttachmentFieldController : FieldController<ProcoreInfoMultiAttachment, ProcoreInfoMultiAttachment.RefreshData>
		{
			public ProcoreMultiAttachmentFieldController(ProcoreInfoMultiAttachment ui, IChangeVisible visibilityChanger) : base(ui, visibilityChanger)
			{

			}
		}

		public class ProcoreAttachmentFieldController : FieldController<ProcoreInfoAttachment, ProcoreInfoAttachment.RefreshData>
		{
			public ProcoreAttachmentFieldController(ProcoreInfoAttachment previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}

		public class ProcoreStatusFieldController : FieldController<ProcoreInfoStatus, ProcoreInfoStatus.RefreshData>
		{
			public ProcoreStatusFieldController(ProcoreInfoStatus previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}

		public class RFIResultedInFieldController : FieldController<RFIInfoResultedIn, RFIInfoResultedIn.RefreshData>
		{
			public RFIResultedInFieldController(RFIInfoResultedIn previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}

		/// <summary>
		/// Used in Awake only as a presenter, for the three tag lists and the three watcher lists.
		/// </summary>
		public class ListEditFieldController : FieldController<MarkerEditInfoListField, MarkerEditInfoListField.RefreshData>
		{
			public ListEditFieldController(MarkerEditInfoListField previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}

		public class ClashNumberController : FieldController<ClashNumberField, ClashNumberField.RefreshData>
		{
			public ClashNumberController(ClashNumberField previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}

		/// <summary>
		/// Serves the grid, level, room, space, area and zone lists, one instance each.
		/// </summary>
		public class ListFieldController : FieldController<InfoListField, InfoListField.RefreshData>
		{
			public ListFieldController(InfoListField previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}


		public class ToggleFieldController : FieldController<ToggleInfoSingleField, ToggleInfoSingleField.RefreshData>
		{
			public ToggleFieldController(ToggleInfoSingleField previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}

		/// <summary>
		/// Same type arguments as TitleFieldController but a separate type; used for created,
		/// deadline, assignee, reporter and the watching and public texts.
		/// </summary>
		public class CommonFieldController : FieldController<MarkerInfoCommonField, MarkerInfoCommonField.RefreshData>
		{
			public CommonFieldController(MarkerInfoCommonField previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}

		public class TagsEditFieldController : FieldController<GUIMarkerEditTags, GUIMarkerEditTags.RefreshData>
		{
			public TagsEditFieldController(GUIMarkerEditTags editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}

		public class SelectUserEditFieldController : FieldController<GUIMarkerSelectUser, GUIMarkerSelectUser.RefreshData>
		{
			public SelectUserEditFieldController(GUIMarkerSelectUser editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}

		public class SelectABREditFieldController : FieldController<GUIMarkerSelectABR, GUIMarkerSelectABR.RefreshData>
		{
			public SelectABREditFieldController(GUIMarkerSelectABR editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}

		public class DateEditFieldController : FieldController<GUIMarkerEditDate, GUIMarkerEditDate.RefreshData>
		{
			public DateEditFieldController(GUIMarkerEditDate editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}

		public class DateOffsetEditFieldController : FieldController<GUIMarkerEditDateOffset, GUIMarkerEditDateOffset.RefreshData>
		{
			public DateOffsetEditFieldController(GUIMarkerEditDateOffset editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}

		public class WatchersEditFieldController : FieldController<GUIMarkerEditWatchers, GUIMarkerEditWatchers.RefreshData>
		{
			public WatchersEditFieldController(GUIMarkerEditWatchers editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}

		/// <summary>
		/// Instantiated twice in Awake, once for editBoolGui and once for
		/// guiProcoreElevateRFIOptions.
		/// </summary>
		public class BoolEditFieldController : FieldController<GUIMarkerEditBool, GUIMarkerEditBool.RefreshData>
		{
			public BoolEditFieldController(GUIMarkerEditBool editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}

		public class StatusFieldController : FieldController<MarkerInfoStatus, MarkerInfoStatus.RefreshData>
		{
			public StatusFieldController(MarkerInfoStatus previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}

		public class StatusEditFieldController : FieldController<GUIMarkerEditStatus, GUIMarkerEditStatus.RefreshData>
		{
			public StatusEditFieldController(GUIMarkerEditStatus editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}

		/// <summary>
		/// Shared by the attach-photo and duplicate-template buttons, one instance each.
		/// </summary>
		public class SingleButtonController : FieldController<MarkerInfoSingleButton, MarkerInfoSingleButton.RefreshData>
		{
			public SingleButtonController(MarkerInfoSingleButton previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}

		public class PriorityFieldController : FieldController<MarkerInfoPriority, MarkerInfoPriority.RefreshData>
		{
			public PriorityFieldController(MarkerInfoPriority previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}

		public class PriorityEditFieldController : FieldController<GUIMarkerEditPriority, GUIMarkerEditPriority.RefreshData>
		{
			public PriorityEditFieldController(GUIMarkerEditPriority editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}


		public class StampColorFieldController : FieldController<MarkerInfoStampColor, MarkerInfoStampColor.RefreshData>
		{
			public StampColorFieldController(MarkerInfoStampColor previewUI, IChangeVisible visibilityChanger) : base(previewUI, visibilityChanger)
			{

			}
		}

		public class StampColorEditFieldController : FieldController<GUIStampEditColor, GUIStampEditColor.RefreshData>
		{
			public StampColorEditFieldController(GUIStampEditColor editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}

		/// <summary>
		/// Despite the editUI parameter name, Awake registers it as a presenter around the
		/// read-only selectStampTemplate widget.
		/// </summary>
		public class SelectStampTemplateFieldController : FieldController<MarkerInfoSelectStampTemplateField, MarkerInfoSelectStampTemplateField.RefreshData>
		{
			public SelectStampTemplateFieldController(MarkerInfoSelectStampTemplateField editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}

		/// <summary>
		/// The edit counterpart, opened through ShowSelectStampTemplateController and shown through
		/// the switcher.
		/// </summary>
		public class SelectStampTemplateEditFieldController : FieldController<GUIMarkerSelectStampTemplate, GUIMarkerSelectStampTemplate.RefreshData>
		{
			public SelectStampTemplateEditFieldController(GUIMarkerSelectStampTemplate editUI, IChangeVisible visibilityChanger) : base(editUI, visibilityChanger)
			{

			}
		}

		#endregion Controllers
	}
}

/*
 * Shows and edits a project's optimization settings through an IProjectOptimizationModel. Control
 * clicks write straight to Model. The model's change event queues a refresh and clears the message
 * text. Refresh copies model values into the controls and blocks them when there is no model. The
 * model is taken from ProjectOptimizationModel.Instance while the tab is visible and is released
 * when the tab starts to disappear. Apply is refused while the host database is locked.
 */
using application.logic;
using aux;
using project.settings;
using DorviLin;
using ui5;
using UnityEngine;
using UnityEngine.UI;

public class ProjectOptimizationTab : TabScreen
{
	[SerializeField] CanvasGroup cloudCompresionGroupBlocker;
	[SerializeField] RadioGroup5 cloudCompresionGroupElement;
	[SerializeField] CanvasGroup textureGroupBlocker;
	[SerializeField] ButtonToggle5 shouldOptimizeTexturesForDesctopElement;
	[SerializeField] ButtonToggle5 shouldOptimizeTexturesForIPadElement;
	[SerializeField] ButtonToggle5 shouldPurgeAllTexturesElement;

	[SerializeField] RadioGroup5 lastHopeOptimizationGroup;

	[SerializeField] Text messageText;
	[SerializeField] Button applyChangesBtton;

	private IProjectOptimizationModel _model;
	
	protected override void Awake()
	{
		base.Awake();
		
		// On a project switch the tab reloads its model, or drops it when no project is loaded,
		// and then requests a redraw.
		LoadedProject.OnProjectWasChanged += (from, to) =>
		{
			if (to != null)
				Initialize();
			else
				Model = null;
			FireReqestToRefresh();
		};
			
		cloudCompresionGroupElement.OnItemWasClicked += (id) =>
		{
			// Radio item ids are cast directly to the enum values.
			Model.CloudCompresionType = (CloudCompresionTypeEnum)id;
		};

		shouldOptimizeTexturesForDesctopElement.clickCallback += () =>
		{
			Model.ShouldTexturesAreOptimizedForDesctop = ! Model.ShouldTexturesAreOptimizedForDesctop;
		};
		
		shouldOptimizeTexturesForIPadElement.clickCallback += () =>
		{
			Model.ShouldTexturesAreOptimizedForIPad = !Model.ShouldTexturesAreOptimizedForIPad;
		};

		shouldPurgeAllTexturesElement.clickCallback += () =>
		{
			Model.ShouldTexturesArePurged = !Model.ShouldTexturesArePurged;
		};
			
		lastHopeOptimizationGroup.OnItemWasClicked += (id) =>
		{
			Model.LastHopeOptimization = (LastHopeOptimizationEnum)id;
		};

		applyChangesBtton.onClick.AddListener(HandlerOnApplyChangesClick);
	}

	private void HandlerOnApplyChangesClick()
	{
		if (Model == null)
		{
			return;
		}

		if (ViewerMaster.Instance.IsLockHostDB)
		{
			Trace.Warning(UserText.ErrorProjectIsLocked);
			return;
		}
		
		
		var op = Model.ApplyChanges();

		// A null operation means there is nothing more to run, so only a notice is shown;
		// otherwise the returned operation is processed.
		if (op == null)
		{
			Trace.Warning(UserText.ChangesApplied);
		}
		else
		{
			ApplyChangesProcess(op);
		}
	}

	protected override void Refresh()
	{
		if ( ! IsVisible)
			return;

		Screen.IsInteractable = Model != null;
			
		cloudCompresionGroupBlocker.interactable = Model != null && Model.IsCloudCompresionGroupActive;
		// unchecked((ulong)(-1)) is ulong.MaxValue, the selection given to the group when there is
		// no model.
		cloudCompresionGroupElement.SelectedItem = (Model != null ? (ulong)Model.CloudCompresionType : unchecked((ulong)(-1)));

		textureGroupBlocker.interactable = Model != null && Model.IsTexturesGroupActive;

		shouldOptimizeTexturesForDesctopElement.SetState(Model != null && Model.ShouldTexturesAreOptimizedForDesctop);
		shouldOptimizeTexturesForIPadElement.SetState(Model != null && Model.ShouldTexturesAreOptimizedForIPad);
		shouldPurgeAllTexturesElement.SetState(Model != null && Model.ShouldTexturesArePurged);

		lastHopeOptimizationGroup.SelectedItem = (Model != null ? (ulong)Model.LastHopeOptimization : unchecked((ulong)(-1)));

		applyChangesBtton.interactable = (Model != null && Model.IsChanged);
		
		// A non-empty message replaces the apply button until the text is cleared.
		bool shouldShowMessage = ! string.IsNullOrEmpty(messageText.text);
		messageText.gameObject.SetActive(shouldShowMessage);
		applyChangesBtton.gameObject.SetActive(! shouldShowMessage);
	}

	public override void ViewWillAppear()
	{
		base.ViewWillAppear();
		
		// Any message left from an earlier visit is cleared each time the tab appears.
		messageText.text = string.Empty;
		
		Initialize();

		Screen.IsInteractable = false; // UI controls aren't initialized yet.
	}

	public override void ViewDidAppear()
	{
		base.ViewDidAppear();
		
		FireReqestToRefresh();
	}

	public override void ViewWillDisappear()
	{
		base.ViewWillDisappear();
		
		if (Model != null)
		{
			UnSubscribe(Model);

			Model = null;
		}
	}

	public override void ViewDidDisappear()
	{
		base.ViewDidDisappear();
		
		if (Model != null)
		{
			Model.Revert();
		}
	}

	protected override void ReceiveWarning(string message, string title)
	{
		// Warnings and errors both go to messageText; ClearTrace empties it on the next model
		// change, which brings the apply button back.
		messageText.text = message;
		FireReqestToRefresh();
	}

	protected override void ReceiveError(string message, string title)
	{
		messageText.text = message;
		FireReqestToRefresh();
	}

	private void ClearTrace()
	{
		messageText.text = string.Empty;
	}
	
	private IProjectOptimizationModel Model
	{
		get => _model;
		set
		{
			// Assigning the same instance does nothing. Otherwise the event handlers move from the
			// old model to the new one, and the screen is interactable only when a model is set.
			if (_model == value)
			{
				return;
			}

			if (_model != null)
			{
				UnSubscribe(_model);
			}

			_model = value;
			
			if (_model != null)
			{
				Subscribe(_model);
			}

			Screen.IsInteractable = _model != null;
		}
	}

	private void Subscribe(IProjectOptimizationModel model)
	{
		model.OnModelWasChanged += FireReqestToRefresh;
		model.OnModelWasChanged += ClearTrace;
	}
	
	private void UnSubscribe(IProjectOptimizationModel model)
	{
		model.OnModelWasChanged -= FireReqestToRefresh;
		model.OnModelWasChanged -= ClearTrace;
	}
	
	private void Initialize()
	{
		// Does nothing while the tab is hidden; ViewWillAppear and project changes call it to
		// attach the shared model.
		if ( ! IsVisible)
			return;
		
		if (Model == null)
		{
			Model = ProjectOptimizationModel.Instance;
		}
		else
		{
			Subscribe(Model);
		}
	}
}

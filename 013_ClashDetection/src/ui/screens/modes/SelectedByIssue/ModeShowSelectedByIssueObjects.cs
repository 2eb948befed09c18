using System;
using System.Collections.Generic;
using aux;
using static ralveto.Project.Props5;

namespace ui.screens
{
	using ui.screens.modes.SelectedByIssue;

	/// <summary>
	/// Scene mode listing the objects an issue refers to (SelectedByIssueController on its viewer):
	/// the list on the left under its toolbar, the 3D view beside it; its search-set requests and
	/// its exit are passed on.
	/// </summary>
	public class ModeShowSelectedByIssueObjects : IMode, input2.IConsumer
	{
		private readonly EventedProperty<RectOffsetStruct> cameraConnection = new EventedProperty<RectOffsetStruct>(new RectOffsetStruct(0, 0, 0, 0));
		private readonly EventedProperty<bool> Allows3dToolbar = new EventedProperty<bool>(false);
		private readonly EventedProperty<bool> Allows3dWalk = new EventedProperty<bool>(true);
		private readonly MarkerComponent issue;
		private SelectedByIssueController controller;

		public event Action OnRequestCloseMode;
		public event Action<List<AttribValue>> OnAddToCurrentSearchSetRequested;
		public event Action<List<AttribValue>> OnCreateNewSearchSetRequested;
		public event Action OnRequestOpenMultiselectMode;

		public bool IsVisible => true;
		IGetEventedProperty<RectOffsetStruct> IMode.cameraConnection => cameraConnection;
		IGetEventedProperty<bool> IMode.Allows3dToolbar => Allows3dToolbar;
		IGetEventedProperty<bool> IMode.Allows3dWalk => Allows3dWalk;
		public IClicks3DConnection clicks3DHandler { get; } = null;

		public ModeShowSelectedByIssueObjects(MarkerComponent issue)
		{
			this.issue = issue;
		}

		public void FinishInit()
		{
			// One controller serves every visit: it ties itself to the viewer when it is made.
			controller = LSingleton<SelectedByIssueController>.Instance;
			controller.OnCreateSearchSetRequested += Controller_OnCreateSearchSetRequested;
			controller.OnAddToCurrentSearchSetRequested += Controller_OnAddToCurrentSearchSetRequested;
			controller.OnRefreshCameraRequested += RefreshCamera;
			Singleton<SelectedByIssueViewer>.Instance.OnRequestExit += Viewer_OnRequestExit;
			controller.SetIsActive(true);
			controller.Refresh(issue);
			RefreshCamera();
		}

		private void Controller_OnCreateSearchSetRequested(List<AttribValue> list) => OnCreateNewSearchSetRequested?.Invoke(list);

		private void Controller_OnAddToCurrentSearchSetRequested(List<AttribValue> list) => OnAddToCurrentSearchSetRequested?.Invoke(list);

		private void Viewer_OnRequestExit() => OnRequestCloseMode?.Invoke();

		/// The 3D view keeps clear of the object list and the toolbar above it.
		private void RefreshCamera()
		{
			cameraConnection.Value = new RectOffsetStruct(SelectedByIssueViewer.ObjectListWidth, 0, SelectedByIssueViewer.TopToolbarHeight, 0);
		}

		public void Close()
		{
			OnRequestCloseMode = null;
			OnAddToCurrentSearchSetRequested = null;
			OnCreateNewSearchSetRequested = null;
			OnRequestOpenMultiselectMode = null;
			if (controller == null)
				return;
			Singleton<SelectedByIssueViewer>.Instance.OnRequestExit -= Viewer_OnRequestExit;
			controller.OnCreateSearchSetRequested -= Controller_OnCreateSearchSetRequested;
			controller.OnAddToCurrentSearchSetRequested -= Controller_OnAddToCurrentSearchSetRequested;
			controller.OnRefreshCameraRequested -= RefreshCamera;
			controller.SetIsActive(false);
			controller = null;
		}

		public void Tick() { }

		public bool IgnoresStateShageTo(application.logic.ScreensEnum to) => false;

		public bool IsAllowsNavigation() => true;

		void input2.IConsumer.Consume(input2.IReusableData inputData) => controller?.Consume(inputData);

		void input2.IConsumer.Fill(input2.Input2Log log) => controller?.Fill(log);
	}
}

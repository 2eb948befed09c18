using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using application.logic;
using aux;
using iGUI;
using ui.common;
using UnityEngine;
using async;

namespace ui.screens.gallery.mvc
{
	/// Generic gallery screen with operation to export or delete group of items from it.
	/// Presents selector toggle button on the toolbar to enable/disable operated items selection.
	public abstract class ImageGalleryScreen : GalleryScreen
	{
		[SerializeField]	protected ToggleButton selectButton;
		[SerializeField]	protected Element exportGroupButton, deleteGroupButton;
		bool _areElementsInSelectMode;
		bool breakExport;

		// Actions that are available only from this type of gallery.
		protected abstract void RefreshGroupActions(int count);

		protected override void Awake()
		{
			base.Awake();
		}

		protected override void Start()
		{
			base.Start();
			Controller.SelectedItems.OnCountWasChanged += RefreshGroupActions;
			Controller.OnElementWasAdded += ElementWasAdded;
			selectButton.CurrentState = AreElementsInSelectMode ? 1 : 0;
			selectButton.clickCallback += () => AreElementsInSelectMode = !AreElementsInSelectMode;
			exportGroupButton.clickCallback += ExportGroup;
			deleteGroupButton.clickCallback += DeleteGroup;
			RefreshGroupActions(Controller.SelectedItems.Count);
		}

		private void ElementWasAdded(GalleryElementModel model)
		{
			if (AreElementsInSelectMode)
			{
				// In select mode the element only gains the selection-mode flag and keeps its
				// Selected flag.
				model.VisualState = model.VisualState | GalleryElementModel.VisualStateEnum.InSelecionMode;
				return;
			}
			model.VisualState = model.VisualState & ~GalleryElementModel.VisualStateEnum.InSelecionMode;
			model.VisualState = model.VisualState & ~GalleryElementModel.VisualStateEnum.Selected;
		}

		/// When it is true selecting mode the selected elements, otherwise the element open its.
		protected bool AreElementsInSelectMode
		{
			get => _areElementsInSelectMode;
			set
			{
				// Returning early keeps the elements, the toolbar and the selection unchanged when
				// the value is set to its current state.
				if (_areElementsInSelectMode == value)
					return;
				_areElementsInSelectMode = value;
				Controller.ForEach(ElementWasAdded);
				ToolbarPassivity = _areElementsInSelectMode;
				selectButton.CurrentState = _areElementsInSelectMode ? 1 : 0;
				// Leaving select mode drops the selection, so the group actions are refreshed with
				// a count of zero.
				if (!_areElementsInSelectMode)
					Controller.SelectedItems.Clear();
				RefreshGroupActions(Controller.SelectedItems.Count);
			}
		}

		protected override void OnAnimationFinished(bool minimized)
		{
			base.OnAnimationFinished(minimized);
			if (!minimized)
				Controller.CenterTheFocusedItem();
		}

		protected virtual void ResetScreen()
		{
			Controller.Clear();
			ClearSearch();
		}

		public override bool Minimized
		{
			get => base.Minimized;
			set
			{
				if (base.Minimized == value)
					return;
				base.Minimized = value;
				if (!value) // Selection mode is left when the window is restored
					AreElementsInSelectMode = false;
			}
		}

		/// Enumeration of the selected elements of that gallery to a folder.
		/// <param name="path">Output folder where are export to.</param>
		/// <returns>Enum.</returns>
		IEnumerable<float> ExportGroupImpl(string path)
		{
			// Cleared at the start so a stop requested during an earlier export does not end this
			// one at once.
			breakExport = false;
			yield return 0;
			int numberOfExportedElements = 0;
			// Selection is copied first because each exported element is unselected inside the
			// loop, which changes the live collection.
			var elements2Export = Controller.SelectedItems.ToArray();
			// Share of the bar that one element takes; with four selected each takes 0.25, so
			// element 2 at half done reports 0.25 + 0.5 * 0.25 = 0.375.
			float elementProgress = 1f / elements2Export.Length;
			for (int i = 0; i < elements2Export.Length; ++i)
			{
				// Checked before each element, so a stop takes effect only once the current
				// element's export has finished yielding.
				if (breakExport)
					yield break;
				ProgressScreen.Information = $"{i + 1} of {elements2Export.Length}";
				var baseProgress = Convert.ToSingle(i) / elements2Export.Length;
				yield return baseProgress;
				var path2Export = elements2Export[i];
				if (Controller.Find(path2Export) is ImageElementModel element)
				{
					ProgressScreen.OperationName = string.Format(UserText.Exporting, element.Title);
					// Colons in a title are replaced with dots before it becomes a file name.
					var imagePath = $"{Path.Combine(path, element.Title.Replace(':', '.'))}";
					var process = element.Export(imagePath);
					foreach (var elementProgres in process)
						yield return baseProgress + elementProgres * elementProgress;
					// Only exported elements leave the selection, so elements that were not found
					// stay selected if the export stops.
					Controller.UnSelectItem(element);
					++numberOfExportedElements;
				}
			} // for
			yield return 1.0f;
			// Reached only when the loop runs to the end; a stopped export keeps select mode and
			// the remaining selection.
			AreElementsInSelectMode = false;
		}

		private void ExportFinishedHandler(IEnumerableProcess process) {
			FeaturesController.Instance.RevertState();
		}

		private void ErrornHandler(UserDecisionEnum result)
		{
			// Next ends only the failing element; Stop ends the whole group.
			if (result == UserDecisionEnum.Next || result == UserDecisionEnum.Stop)
			{
				if (result == UserDecisionEnum.Stop)
					breakExport = true;
				VideoTrackExporter.Instance.StopExport();
			}
		}

		private void ExportGroup()
		{
			// With nothing selected no folder dialog is shown.
			if (Controller.SelectedItems.Count <= 0)
				return;
			Action<bool, string> callbackStat = (ok, path) =>
			{
				if (!ok)
					return;
				ProgressScreen.Run(ExportGroupImpl(path), errorHandler: ErrornHandler, finishAction: ExportFinishedHandler);
			};
			NativeDialogs.ShowSelectFolderDialog(string.Empty, callbackStat);
		}

		public virtual void DeleteGroup()
		{
			var itemsNumber = Controller.SelectedItems.Count;
			if (itemsNumber <= 0)
				return;
			Action<bool> callbackYes = (ok) =>
			{
				if (!ok)
					return;
				// Counted again because the selection may change while the confirmation is open.
				itemsNumber = Controller.SelectedItems.Count;
				// Remove all selected elements of gallery and refresh its in the case element were removed.
				var isContentModified = itemsNumber > 0;
				var items = new List<GalleryElementModel>(itemsNumber);
				// Elements whose Delete fails are logged and skipped, so they are never passed to
				// RemoveElement.
				foreach (var path2Delete in Controller.SelectedItems)
				{
					if (Controller.Find(path2Delete) is ImageElementModel element)
					{
						if (!element.Delete())
						{
							Trace.Error(string.Format(UserText.CantDeleteItem, element.Title));
							continue;
						}
						items.Add(element);
					} // if
				} // foreach
				itemsNumber = items.Count;
				if (itemsNumber == 0)
				{
					AreElementsInSelectMode = false;
					return;
				}
				// RemoveElement reports back once per element; the gallery refreshes and select
				// mode ends only when the countdown reaches zero.
				Action<bool> callbackState = (state) => {
					// The countdown starts from the number of elements deleted, so it reaches
					// zero once every deleted element's removal was reported.
					--itemsNumber;
					isContentModified |= state;
					if (itemsNumber != 0)
						return;
					if (isContentModified)
						Controller.Refresh(false);
					AreElementsInSelectMode = false;
				};
				foreach (var elementModel in items)
					Controller.RemoveElement(elementModel, false, callbackState);
			};
			// The prompt shows the count from when the button was clicked, not the count at
			// confirmation.
			var typeStr = string.Format(UserText.reallyDeleteGroup, itemsNumber);
			MessageBoxPopup.Instance.ShowConfirmation(typeStr, callbackYes);
		}
	}
}

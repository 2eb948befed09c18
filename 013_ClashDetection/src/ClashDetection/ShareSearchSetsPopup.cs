/*
 * Shows a popup that lets the user share selected search sets with everyone by one of four radio
 * choices, then reports success through a callback. Open resets the state, gathers the top-level
 * folders of the selected sets that are not yet shared, and enables or disables the radio buttons
 * to match. Radio, dropdown and text input events update currentState or selectedFolder, and each
 * change re-checks whether OK can be pressed. On OK, TryRunSelectedOperation runs the chosen
 * operation, which changes ParentGUID and share on the search sets and saves them through
 * SSet.DataBridge.UpdateSearchSets.
 */
using System;
using System.Collections.Generic;
using System.Text;

using aux;

using AppProfiler;

using UnityEngine;
using UnityEngine.UI;

using vim;
using amazon.lib;
using ClashDetection.GroupingPopupComponents.SelectionAB;
using System.Collections;

namespace ClashDetection
{
	using Marker = vim.Marker;
	// Popup for sharing set
	public class ShareSearchSetsPopup : GroupingPopupComponents.PopupBase
	{
		/// <summary>
		/// The order of these values must match the order of the radio buttons, because the
		/// selected button index is converted straight to this enum and index 0 is the default
		/// chosen in Open.
		/// </summary>
		private enum eState
		{
			MoveToCDFolder,
			ShareParentFolders,
			MoveToExistFolder,
			CreateNewFolder
		}

		const string CDFolderName = "Clash Detection";

		[SerializeField]
		private ShareSearchSetsPopupView view;

		/// <summary>
		/// The caller's list, changed in place by the move operations and then passed as-is to
		/// UpdateSearchSets.
		/// </summary>
		private List<MarkerSearchSet> selectedSets;
		/// <summary>
		/// Top-level ancestor folders of the selected sets whose share is not Everyone, with no
		/// duplicates; filled by Open and cleared on close.
		/// </summary>
		private List<MarkerSearchSet> parentFoldersToShare = new List<MarkerSearchSet>();
		private eState currentState;
		/// <summary>
		/// Set only by a dropdown pick; must be a shared folder for the MoveToExistFolder operation
		/// to succeed.
		/// </summary>
		private MarkerSearchSet selectedFolder;

		private Action<bool> callback;

		protected override GroupingPopupComponents.PopupBaseView baseView
		{
			get
			{
				return view;
			}
		}


		protected override void Awake()
		{
			base.Awake();

			// The dropdown is rebuilt every time it opens, so it lists folders that were shared
			// after the popup opened.
			view.RadioGroup.OnSelectionChanged += RadioGroupValueChangedHandler;
			view.SelectExistFolderButton.BeforeOpening += BuildSelectionFolderDropdown;

			view.NewFolderNameInputFolder.onValueChanged.AddListener(value => {
				RefreshOkButton();
			});

		}

		/// <summary>
		/// Steps run in this order: the state is reset before parent folders are collected, and the
		/// caption and radio availability both read parentFoldersToShare. The OK button ends up
		/// enabled because the MoveToCDFolder state has no requirements.
		/// </summary>
		public void Open(List<MarkerSearchSet> sets, Action<bool> callback)
		{
			this.selectedFolder = null;
			this.selectedSets = sets;
			this.callback = callback;

			view.RadioGroup.Select(0);
			SetCurrentState(eState.MoveToCDFolder);

			SelectFolder(null);
			view.NewFolderNameInputFolder.text = string.Empty;

			CollectAllParentFoldersOfSelectedSets();
			RefreshSharedParentCaption();
			RefreshRadioButtonInteractable();

			SetIsActive(true);
        }

		void CollectAllParentFoldersOfSelectedSets()
		{
			parentFoldersToShare.Clear();
			var unsharedParents = new HashSet<MarkerSearchSet>();

			foreach(var set in selectedSets)
			{
				if (set.ParentGUID == Guid.Empty)
				{
					return;
				}

				// The same top-level folder can be reached from several sets; the HashSet keeps
				// only one copy of it.
				var highestParent = GetHighestParentFolder(set);
				if (highestParent.share != MarkerSearchSet.ShareEnum.Everyone)
				{
					unsharedParents.Add(highestParent);
				}
			}

			parentFoldersToShare.AddRange(unsharedParents);
		}

		/// <summary>
		/// For parents named A and B, the text "A","B" (each in quotes, joined by a comma) goes
		/// into the localized caption. An empty list gives an empty string.
		/// </summary>
		void RefreshSharedParentCaption()
		{
			StringBuilder sb = new StringBuilder();
			bool isFirst = true;

			foreach (var parent in parentFoldersToShare)
			{
				if (!isFirst)
				{
					sb.Append(",");
				}

				sb.Append("\"" + parent.Name + "\"");

				isFirst = false;
			}

			view.ShareParentFolderRadioButton.SetCaption(string.Format(UserText.ClashDetection_ShareSetsHelper_ShareParentFolders, sb));
		}

		void RefreshRadioButtonInteractable()
		{
			var isParentShareableFolderExist = parentFoldersToShare.Count > 0;
			var folders = new List<MarkerSearchSet>();
			SSet.DataBridge.LoadSearchSets(folders);
			// Enables the move-to-existing option when any shared folder is loaded.
			var isSharedCDFolderExist = folders.Find(s => s.Role == MarkerSearchSet.NodeRole.Folder && s.share == MarkerSearchSet.ShareEnum.Everyone) != null;

			view.ShareParentFolderRadioButton.SetInteractable(isParentShareableFolderExist);
			view.MoveToExistShareFolderRadioButton.SetInteractable(isSharedCDFolderExist);
		}

		void RadioGroupValueChangedHandler(int value)
		{
			// Converts the button index to eState; for example, index 2 gives MoveToExistFolder.
			var newState = EnumUtil.FromInt<eState>(value, eState.CreateNewFolder);
			SetCurrentState(newState);
		}

		void SetCurrentState(eState state)
		{
			currentState = state;
			view.SelectExistFolderButton.interactable = (state == eState.MoveToExistFolder);
			view.NewFolderNameInputFolder.interactable = (state == eState.CreateNewFolder);

			RefreshOkButton();
		}

		void BuildSelectionFolderDropdown()
		{
			var options = new List<DropdownOptions>();
			var folders = new List<MarkerSearchSet>();
			SSet.DataBridge.LoadSearchSets(folders);

			foreach (var folder in folders)
			{
				// Only root-level folders shared with Everyone are offered, which matches the
				// check in MoveToExistFolder.
				if (folder.Role == MarkerSearchSet.NodeRole.Folder && folder.ParentGUID == Guid.Empty && folder.share == MarkerSearchSet.ShareEnum.Everyone)
				{					
					// Each option's action captures its own folder.
					MarkerSearchSet currentFolder = folder;
					options.Add(new DropdownOptions(currentFolder.Name, null, null, () => SelectFolder(currentFolder)));
				}
			}

			view.SelectionFolderDropdown.SetOptions(options);
		}

		void SelectFolder(MarkerSearchSet folder)
		{
			// A null folder only resets the label and leaves selectedFolder as it is; Open clears
			// that field itself.
			if(folder == null)
			{
				view.SelectedFolderName.text = UserText.MCP_Select;
			}
			else
			{
				view.SelectedFolderName.text = folder.Name;
				selectedFolder = folder;
			}

			RefreshOkButton();
		}
		
		/// <summary>
		/// The first two options can always be confirmed. Moving to an existing folder needs a
		/// picked folder, and creating a folder needs a name that is not blank, so "  " keeps OK
		/// disabled.
		/// </summary>
		void RefreshOkButton()
		{
			var isInteractable = true;
			if(currentState == eState.MoveToExistFolder)
			{
				isInteractable = (selectedFolder != null);
			}
			else if(currentState == eState.CreateNewFolder)
			{
				isInteractable = !string.IsNullOrWhiteSpace(view.NewFolderNameInputFolder.text);
			}

			view.ButtonOk.interactable = isInteractable;
		}

		protected override void OnCloseWithCancelHandler()
		{
			// The callback is cleared before it is invoked. If the callback opens the popup again,
			// its new callback is kept and not wiped out.
			var temp = callback;
			callback = null;

			temp?.Invoke(false);

			SetIsActive(false);
			OnClosed();
		}

		protected override void OnCloseWithOkHandler()
		{
			// The operation runs before the callback, so the caller receives its real result.
			var isCompleted = TryRunSelectedOperation();

			var temp = callback;
			callback = null;

			temp?.Invoke(isCompleted);

			SetIsActive(false);
			OnClosed();
		}

		void OnClosed()
		{
			parentFoldersToShare.Clear();
			selectedFolder = null;
		}

		bool TryRunSelectedOperation()
		{
			switch (currentState)
			{
				case eState.MoveToCDFolder:
					return TryMoveToCDFolder();
				case eState.ShareParentFolders:
					return ShareParentFolders();
				case eState.MoveToExistFolder:
					return MoveToExistFolder();
				case eState.CreateNewFolder:
					return CreateNewFolder();
			}

			return true;
		}

		/// <summary>
		/// Finds or creates the root-level folder with CDFolderName. If that folder is not shared,
		/// it and all its descendants are shared first. The selected sets are then moved into it
		/// and shared, and every change is saved in a single update.
		/// </summary>
		bool TryMoveToCDFolder()
		{
			var cdFolder = GetFolder(CDFolderName);
			if (cdFolder == null)
			{
				var result = vim.Marker.api.SearchSets.Add(new List<MarkerSearchSet>() { new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, CDFolderName) });
				if (!result.IsOk)
				{
					Debug.LogError("Can't create CD folder. Error: " + result);
					return false;
				}

				// The folder is looked up again after Add. If it still cannot be found, the check
				// below fails the operation.
				cdFolder = GetFolder(CDFolderName);
			}

			if (cdFolder == null)
			{
				Debug.LogError("Can't get or create CD folder.");
				return false;
			}

			var affectedSets = new List<MarkerSearchSet>();

			if (cdFolder.share != MarkerSearchSet.ShareEnum.Everyone)
			{
				foreach (var set in GetSelfAndChildren(cdFolder))
				{					
					set.share = MarkerSearchSet.ShareEnum.Everyone;
					affectedSets.Add(set);
				}
			}

			foreach (var set in selectedSets)
			{
				set.ParentGUID = cdFolder.GUID;
				set.share = MarkerSearchSet.ShareEnum.Everyone;

				affectedSets.Add(set);
			}

			var updateResult = SSet.DataBridge.UpdateSearchSets(affectedSets);
			if (!updateResult.IsOk)
			{
				Debug.LogError("Can't update affected sets. Error: " + updateResult);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns the first loaded search set at root level whose name matches exactly, or null.
		/// </summary>
		MarkerSearchSet GetFolder(string name)
		{
			var folders = new List<MarkerSearchSet>();
			SSet.DataBridge.LoadSearchSets(folders);

			foreach (var folder in folders)
			{
				if (folder.Name == name && folder.ParentGUID == Guid.Empty)
				{
					return folder;
				}
			}

			return null;
		}

		bool ShareParentFolders()
		{
			var forSharing = new List<MarkerSearchSet>();

			// Shares each collected top-level folder together with its whole subtree, so nested
			// sets stay visible to everyone.
			foreach(var set in parentFoldersToShare)
			{
				foreach(var parent in GetSelfAndChildren(set))
				{
					parent.share = MarkerSearchSet.ShareEnum.Everyone;
					forSharing.Add(parent);
				}
			}

			var updateResult = SSet.DataBridge.UpdateSearchSets(forSharing);

			if (!updateResult.IsOk)
			{
				Debug.LogError("Can't share parent folders. Error: " + updateResult);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Depth-first walk in pre-order. For a folder A containing folder B (which holds C) and a
		/// set D, the order is A, B, C, D. All sets are loaded once, when the walk starts, and that
		/// list is passed down to each recursive call. Children are searched only when the node is
		/// a folder.
		/// </summary>
		IEnumerable<MarkerSearchSet> GetSelfAndChildren(MarkerSearchSet parent, List<MarkerSearchSet> allSets = null)
		{
			if (allSets == null || allSets.Count == 0)
			{
				allSets = new List<MarkerSearchSet>();
				SSet.DataBridge.LoadSearchSets(allSets);
			}			
			
			yield return parent;

			if(parent.Role == MarkerSearchSet.NodeRole.Folder)
			{
				foreach (var set in allSets)
				{
					if (set.ParentGUID == parent.GUID)
					{
						var results = GetSelfAndChildren(set, allSets);
						foreach (var result in results)
							yield return result;
					}
				}
			}
		}

		/// <summary>
		/// Follows ParentGUID up the tree through loaded sets until it reaches a node with no
		/// parent. For C inside B inside A, it returns A.
		/// </summary>
		MarkerSearchSet GetHighestParentFolder(MarkerSearchSet set)
		{
			if (set.ParentGUID == Guid.Empty)
			{
				return set;
			}

			var parentFolder = Marker.api.SearchSets.GetLoaded(set.ParentGUID);

			return GetHighestParentFolder(parentFolder);
		}

		bool MoveToExistFolder()
		{
			// Repeats the OK-button requirement and also requires the folder to be shared.
			if (selectedFolder == null || selectedFolder.share != MarkerSearchSet.ShareEnum.Everyone)
			{
				Debug.LogError("Trying to move selected search sets to a null or personal folder");
				return false;
			}

			foreach (var set in selectedSets)
			{
				set.ParentGUID = selectedFolder.GUID;
				set.share = MarkerSearchSet.ShareEnum.Everyone;
			}

			var updateResult = SSet.DataBridge.UpdateSearchSets(selectedSets);

			if (!updateResult.IsOk)
			{
				UnityEngine.Debug.LogError("Can't move selected sets to the selected set. Error: " + updateResult);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Runs three separate saves: create the folder, share it, then move the sets into it. If a
		/// later step fails, the method returns false and the earlier steps are not undone.
		/// </summary>
		bool CreateNewFolder()
		{
			var folderName = view.NewFolderNameInputFolder.text;
			if(string.IsNullOrWhiteSpace(folderName))
			{
				Debug.LogError("Trying to create folder with empty name");
				return false;
			}

			// The name typed by the user is passed through Panels3D.Instance.GetSearchSetUniqName
			// before the folder is created.
			folderName = Panels3D.Instance.GetSearchSetUniqName(folderName);
			var folder = new MarkerSearchSet(MarkerSearchSet.NodeRole.Folder, folderName);

			var result = vim.Marker.api.SearchSets.Add(new List<MarkerSearchSet>() { folder });
			if (!result.IsOk)
			{
				Debug.LogError("Can't create folder. Error: " + result);
				return false;
			}

			// The share setting is applied with a separate update after Add; the folder's GUID is
			// then used as the new parent.
			folder.share = MarkerSearchSet.ShareEnum.Everyone;

			result = SSet.DataBridge.UpdateSearchSets(new List<MarkerSearchSet>() { folder });
			if (!result.IsOk)
			{
				UnityEngine.Debug.LogError("Can't share folder. Error: " + result);
				return false;
			}

			foreach(var set in selectedSets)
			{
				set.ParentGUID = folder.GUID;
				set.share = MarkerSearchSet.ShareEnum.Everyone;
			}

			result = SSet.DataBridge.UpdateSearchSets(selectedSets);
			if (!result.IsOk)
			{
				UnityEngine.Debug.LogError("Can't move selected sets to folder. Error: " + result);
				return false;
			}
			
			return true;
		}
	}
}

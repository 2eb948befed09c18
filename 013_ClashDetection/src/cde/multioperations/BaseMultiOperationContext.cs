/*
 * Base for multi-select file operations. It owns the set of selected items, while subclasses
 * decide which items may be selected, what the toolbar shows and what happens on commit. Callers
 * toggle items through SetItemSelection and read the state back. Then they call Commit, which runs
 * the subclass ApplyChanges on the current set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace cde.multioperations
{
    /// <summary>
    /// Defines available actions and contains data common for more than one action
    /// </summary>
    public abstract class BaseMultiOperationContext
	{
		protected HashSet<BaseMultiOperationItem> selectedItems;

		public abstract bool IsItemSelectable(BaseMultiOperationItem item);

		public abstract bool IsItemInteractable(BaseMultiOperationItem item);

		public abstract SuperTopToolbar.Connection SuperTopToolbarConnection { get; }

		public abstract bool IsAffectCDEItemFlags { get; }

		protected BaseMultiOperationContext()
		{
			selectedItems = new HashSet<BaseMultiOperationItem>();
		}

		/// <summary>
		/// Deselecting is always allowed and reports a change only if the item was present.
		/// Selecting needs IsItemSelectable and reports true even when the item was already in the
		/// set.
		/// </summary>
		public virtual bool SetItemSelection(BaseMultiOperationItem item, bool needsToBeSelected)
		{
			bool selectionChanged = false;
			if (!needsToBeSelected)
			{
				if (selectedItems.Remove(item))
				{
					selectionChanged = true;
				}
			}
			else if(IsItemSelectable(item) && needsToBeSelected)
            {
				selectedItems.Add(item);
				selectionChanged = true;
			}
			return selectionChanged;
		}

		public virtual bool IsItemSelected(BaseMultiOperationItem item)
		{
			return selectedItems.Contains(item);
		}

		public virtual bool CheckSelectionIsEmpty()
        {
            return !selectedItems.Any();
        }

		public virtual string GetCurrentSelectionText()
		{
			// Fills the localized format with the number of selected items, for example 3 for
			// three chosen files.
			return string.Format(aux.UserText.XSelectedFormat, selectedItems.Count);
		}

		protected abstract void ApplyChanges();

		public virtual void OnBeforeAbort()
		{
		}

		public void Commit()
        {
            ApplyChanges();
        }

		public abstract MultiOperationType MultiOperationType { get; }
	}
}

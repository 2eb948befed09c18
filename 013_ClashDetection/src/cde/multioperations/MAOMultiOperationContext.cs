/*
 * Context of the offline multi-operation. Items already kept offline count as selected unless the
 * user unchecks them, which puts them in toRemove; other items use the base selection. Applying
 * passes both sets to MAOStateChanger in one go.
 */
using System.Collections.Generic;
using System.Linq;
using aux;

namespace cde.multioperations
{
	/// <summary>
	///     Context of the "available offline" operation: items already kept offline start selected;
	///     applying makes the newly selected ones available offline and removes the unselected ones.
	/// </summary>
	public class MAOMultiOperationContext : BaseMultiOperationContext
	{
		/// <summary>
		/// Items already kept offline that the user has unchecked.
		/// </summary>
		private readonly HashSet<BaseMultiOperationItem> toRemove = new HashSet<BaseMultiOperationItem>();

		public override SuperTopToolbar.Connection SuperTopToolbarConnection { get; }

		public override bool IsAffectCDEItemFlags => true;

		public MAOMultiOperationContext()
		{
			SuperTopToolbarConnection = new SuperTopToolbar.Connection(() => UserText.MAOCDEMultiOpDescription);
		}

		public override bool IsItemSelectable(BaseMultiOperationItem item) => true;

		public override bool IsItemInteractable(BaseMultiOperationItem item) => true;

		public override bool SetItemSelection(BaseMultiOperationItem item, bool needsToBeSelected)
		{
			if (item.IsMAO)
			{
				// Selecting such an item takes it out of toRemove, and unselecting adds it. The
				// result is true only if the set changed, so unselecting the same item twice
				// returns false the second time.
				bool changed = needsToBeSelected ? toRemove.Remove(item) : toRemove.Add(item);
				return changed;
			}
			return base.SetItemSelection(item, needsToBeSelected);
		}

		public override bool IsItemSelected(BaseMultiOperationItem item)
		{
			return item.IsMAO ? !toRemove.Contains(item) : base.IsItemSelected(item);
		}

		public override bool CheckSelectionIsEmpty()
		{
			// The selection is empty only when nothing new is selected and nothing is marked for
			// removal.
			return base.CheckSelectionIsEmpty() && !toRemove.Any();
		}

		protected override void ApplyChanges()
		{
			// false marks this as a batch, not a change of one item from its own toggle.
			new MAOStateChanger(selectedItems, toRemove, false).Apply();
		}

		public override MultiOperationType MultiOperationType
		{
			get { return MultiOperationType.MAO; }
		}
	}
}

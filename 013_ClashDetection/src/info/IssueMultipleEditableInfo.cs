/*
 * Base for fields edited across several selected issues at once. It ties together an IssuesHolder,
 * the marker field it watches and an access checker. The holder's update event and changes to the
 * watched field both trigger a redraw. HasDataForController is false for an empty selection, and
 * ApplyTo routes to the subclass's InnerApply. The shorter constructor builds an
 * IssueMultipleInfoAccessChecker from the operation and the global change-enabled flag.
 */
using System.Collections.Generic;
using vim;

namespace info
{
	public abstract class IssueMultipleEditableInfo<DATA, EDIT_DATA, EDITED_DATA> : CommonMultiEditableInfo<DATA, EDIT_DATA, EDITED_DATA, IIssueFieldAccesChecker>,
		IRespondToIssueFieldChange, IIssueMultipleInfoField
	{
		protected IssuesHolder issues;
		protected bool isInherited = false;
		/// <summary>
		/// Filters change notifications, so only changes to this field on a held issue cause a
		/// redraw.
		/// </summary>
		private vim.Marker.Field field;
		/// <summary>
		/// False here and never set in this class; subclasses pass it on to the MarkersHelper
		/// setters.
		/// </summary>
		protected bool applyImmediately = false;

		#region CommonEditableInfo

		public abstract bool HasChanges ();

		#endregion

		#region GenericInfoController implementation

		protected IssueMultipleEditableInfo (IssuesHolder issues, vim.Marker.Field field, vim.Marker.OP operation)
			: this (issues, field, new IssueMultipleInfoAccessChecker (issues, GlobalObservers.isChangeOperationsEnabled, operation))
		{
		}

		protected IssueMultipleEditableInfo (IssuesHolder issues, vim.Marker.Field field, IIssueFieldAccesChecker accessChecker)
			: base (accessChecker)
		{
			this.issues = issues;
			this.field = field;
			issues.OnListUpdated += Issues_OnListUpdated;
			Init ();
		}

		void Issues_OnListUpdated ()
		{
			RefreshViewData (true);
		}

		#region Overrides of GenericBaseInfo<IssueInfoData<MarkerInfoPriority.RefreshData,MarkerInfoGuiElements.PriorityFieldController>>

		protected override bool HasDataForController ()
		{
			return issues.list.Count != 0;
		}

		#endregion

		#endregion

		#region IRespondToMarkerChanges implementation

		void IRespondToIssueFieldChange.HandleFieldChanged (List<Markers2.IssueChange> changes)
		{
			if (MarkersHelper.HasChange(changes, issues.list, field))
				RefreshViewData (true);
		}

		#endregion

		#region implemented abstract members of IssueMultipleInfoWithEditBase
		
		protected override bool ShowSelectionBackground ()
		{
			return HasChanges();
		}
		#endregion

		#region IIssueInfoChangableField implementation

		protected abstract void InnerApply (MarkerComponent issue);

		public void ApplyTo (MarkerComponent issue)
		{
			InnerApply (issue);
		}

		/// <summary>
		/// Checks one issue at a time, so a caller can apply to the issues this checker allows and
		/// skip the ones it denies.
		/// </summary>
		public virtual bool CanApplyChangesTo (MarkerComponent issue)
		{
			return accessChecker.HasAccess(issue);
		}

		#endregion
	}
}

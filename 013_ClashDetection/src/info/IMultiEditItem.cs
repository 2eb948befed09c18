using System;

namespace info {
	/// <summary>
	/// An info field in multi-issue editing that applies one change across many issues.
	/// </summary>
	public interface IIssueMultipleInfoField : ICommonInfoField{
		/// <summary>
		/// Setups order of applying fields
		/// </summary>
		int applyOrder { get; }
		/// <summary>
		/// Only fields that report changes need to be applied.
		/// </summary>
		bool HasChanges();

		/// <summary>
		/// Checks if this info field can apply its change to target issue.
		/// For example issues with cdeLinks or roles to who we can set assighnee
		/// </summary>
		bool CanApplyChangesTo(MarkerComponent issue);
		/// <summary>
		/// Call this only for issues where CanApplyChangesTo returned true.
		/// </summary>
		void ApplyTo(MarkerComponent issue);
	}

	/// <summary>
	/// Edit session over several issues. TryApply raises OnApplied once the changes have gone
	/// through.
	/// </summary>
	public interface IMultiEditItem {
		void TryApply();
		void View(MarkerInfoGuiElements ge);
		void RefreshFieldsAccessibility();
		event Action OnApplied;
	}
}

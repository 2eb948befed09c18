namespace info {
	/// <summary>
	/// Interface for objects which know how to judge if info field access state should be changed for issue.
	/// For instance, should it be editable or not?
	/// </summary>
	public interface IAccessChecker {
		/// <returns>TRUE = field should be accessible for editing</returns>
		bool HasAccess();
	}

	/// <summary>
	/// Per-issue variant of the access check, for fields whose editability depends on the selected
	/// issue.
	/// </summary>
	public interface IIssueFieldAccesChecker : IAccessChecker {
		/// <summary>
		/// True means this field may be edited for the given issue.
		/// </summary>
		bool HasAccess(MarkerComponent issue);
	}
}

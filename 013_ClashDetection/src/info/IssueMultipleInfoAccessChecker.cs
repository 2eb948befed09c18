/*
 * Decides whether a multi-issue field may be edited. The base combines a project-level boolean
 * with a per-issue check that subclasses supply. HasAccess without arguments needs project access
 * and at least one issue passing; the per-issue overload needs project access and that issue
 * passing. IssueMultipleInfoAccessChecker tests a given marker operation plus the integration
 * rules, while IssueIAmWatcherMultipleInfoAccessChecker tests the watcher operation.
 */
using RTL;
using vim;

namespace info
{
	public abstract class IssueMultipleInfoAccessCheckerBase : IAccessChecker
	{
		public abstract bool HasAccess ();

		protected abstract bool HasFieldAccess (MarkerComponent issue);

		protected IssuesHolder issues;
		/// <summary>
		/// Read on each call, so a change to the underlying flag takes effect without rebuilding
		/// the checker.
		/// </summary>
		IHasValue<bool> projectChangable;

		public IssueMultipleInfoAccessCheckerBase (IssuesHolder issues, IHasValue<bool> projectChangable)
		{
			this.issues = issues;
			this.projectChangable = projectChangable;
		}

		protected bool HasProjectAccess ()
		{
			return projectChangable.Value;
		}

		protected bool HasFieldAccessForAtLeastOneIssue ()
		{
			// False for an empty list, since Exists then finds no match.
			return issues.list.Exists(issue => HasFieldAccess(issue));
		}
	}

	// for all markers global access
	public class IssueMultipleInfoAccessChecker : IssueMultipleInfoAccessCheckerBase, IIssueFieldAccesChecker
	{
		vim.Marker.OP operation;

		public IssueMultipleInfoAccessChecker (IssuesHolder issues, IHasValue<bool> projectChangable, vim.Marker.OP operation)
			: base (issues, projectChangable)
		{
			this.operation = operation;
		}

		/// <summary>
		/// Integration rules restrict only markers that belong to the integration while it is
		/// active; every other marker passes this step.
		/// </summary>
		bool IsAccessAllowedByProcore (MarkerComponent issue)
		{
			if (!ProcoreHelper.IsRFIIntegrationActive)
				return true;
			if (!ProcoreHelper.IsProcore(issue.data))
				return true;
			return ProcoreHelper.IsMarkerEditOperationAllowedForProcore(operation);
		}

		protected override bool HasFieldAccess (MarkerComponent issue)
		{
			// Both checks must pass. For example, an operation that is enabled on the marker but
			// disallowed by the integration denies access.
			return MarkersHelper.IsEnabled (operation, issue.data) && IsAccessAllowedByProcore(issue);
		}

		public override bool HasAccess ()
		{
			return HasProjectAccess () && HasFieldAccessForAtLeastOneIssue ();
		}

		public bool HasAccess (MarkerComponent issue)
		{
			return HasProjectAccess () && HasFieldAccess(issue);
		}
	}

	public class IssueIAmWatcherMultipleInfoAccessChecker : IssueMultipleInfoAccessCheckerBase, IIssueFieldAccesChecker
	{
		public IssueIAmWatcherMultipleInfoAccessChecker (IssuesHolder issues, IHasValue<bool> projectChangable)
			: base (issues, projectChangable)
		{
		}

		public override bool HasAccess ()
		{
			return HasProjectAccess () && HasFieldAccessForAtLeastOneIssue ();
		}

		protected override bool HasFieldAccess (MarkerComponent issue)
		{
			return MarkersHelper.IsEnabled (vim.Marker.OP.EditIAmWathcher, issue.data) ||
			MarkersHelper.IsEnabled (vim.Marker.OP.EditIAmWathcher, issue.data);
		}

		bool IIssueFieldAccesChecker.HasAccess (MarkerComponent issue)
		{
			return HasProjectAccess () && HasFieldAccess(issue);
		}
	}
}

/*
 * Holds the counters for one clash test: clashes and groups by state, issues split by the status
 * of their linked marker, and a ResultState Guid. A caller clears the issue counters with
 * IssueReset, then calls IssueUpdateStep once for each clash or group to tally it. The clash
 * counters and the issue counters can each be reset, or copied from another instance, on their
 * own. Equality and hashing cover all fourteen counters and ResultState, so two stats are equal
 * only when every value matches.
 */
using System;
using System.Diagnostics;



namespace Evvirel.Clashes
{
	public partial struct SClashesTestStat
	{
		/// <summary>
		/// Each backing field is hidden from the debugger, so the debugger shows only the matching
		/// public property.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int clashesNew;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int clashesClashing;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int clashesResolved;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int groupsNew;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int groupsClashing;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int groupsResolved;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int groupsReviewed;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int issue;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int notIssue;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int issueOpen;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int issueInprogress;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int issueSolved;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int issueClosed;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private int issueDeleted;
		/// <summary>
		/// ResultState is a plain public field that takes part in Equals and GetHashCode, but no
		/// Reset or Set method clears or copies it.
		/// </summary>
		public System.Guid ResultState;
		public int ClashesNew {
			get{return clashesNew;}
			set{clashesNew = value;}
		}
		public int ClashesClashing {
			get{return clashesClashing;}
			set{clashesClashing = value;}
		}
		public int ClashesResolved {
			get{return clashesResolved;}
			set{clashesResolved = value;}
		}
		public int GroupsNew {
			get{return groupsNew;}
			set{groupsNew = value;}
		}
		public int GroupsClashing {
			get{return groupsClashing;}
			set{groupsClashing = value;}
		}
		public int GroupsResolved {
			get{return groupsResolved;}
			set{groupsResolved = value;}
		}
		public int GroupsReviewed {
			get{return groupsReviewed;}
			set{groupsReviewed = value;}
		}
		public int Issue {
			get{return issue;}
			set{issue = value;}
		}
		public int NotIssue {
			get{return notIssue;}
			set{notIssue = value;}
		}
		public int IssueOpen {
			get{return issueOpen;}
			set{issueOpen = value;}
		}
		public int IssueInprogress {
			get{return issueInprogress;}
			set{issueInprogress = value;}
		}
		public int IssueSolved {
			get{return issueSolved;}
			set{issueSolved = value;}
		}
		public int IssueClosed {
			get{return issueClosed;}
			set{issueClosed = value;}
		}
		public int IssueDeleted {
			get{return issueDeleted;}
			set{issueDeleted = value;}
		}
		public void IssueReset(){
			Issue = 0;
			NotIssue = 0;
			IssueOpen = 0;
			IssueInprogress = 0;
			IssueSolved = 0;
			IssueClosed = 0;
			IssueDeleted = 0;
		}
		/// <summary>
		/// Counts one clash. A clash that has a GroupGUID adds to no counter here, so only
		/// ungrouped clashes are counted. Example: an ungrouped clash whose loaded marker is Solved
		/// raises Issue and IssueSolved by one each.
		/// </summary>
		public void IssueUpdateStep(ref SClash clash){
			// The else below pairs with the inner if, so the whole body runs only when GroupGUID
			// is empty.
			if(clash.GroupGUID == System.Guid.Empty)
				if(clash.SingleIssueGUID == System.Guid.Empty)
					NotIssue++;
				else{
					Issue++;
					// GetLoaded returning null is counted as IssueDeleted. A marker whose status
					// matches none of the four cases adds to Issue alone.
					vim.Marker marker = vim.Marker.api.GetLoaded(clash.SingleIssueGUID);
					if(marker != null){
						switch(marker.Status){
							case vim.Marker.StatusEnum.Open:
								IssueOpen++;
								break;
							case vim.Marker.StatusEnum.InProgress:
								IssueInprogress++;
								break;
							case vim.Marker.StatusEnum.Solved:
								IssueSolved++;
								break;
							case vim.Marker.StatusEnum.Closed:
								IssueClosed++;
								break;
						}
					}else
						IssueDeleted++;
				}
		}
		/// <summary>
		/// Uses the same tally as the clash overload, keyed on the group's IssueGUID. It has no
		/// grouping filter, so every group passed in is counted.
		/// </summary>
		public void IssueUpdateStep(ref SGroup group){
			if(group.IssueGUID == System.Guid.Empty)
				NotIssue++;
			else{
				Issue++;
				vim.Marker marker = vim.Marker.api.GetLoaded(group.IssueGUID);
				if(marker != null){
					switch(marker.Status){
						case vim.Marker.StatusEnum.Open:
							IssueOpen++;
							break;
						case vim.Marker.StatusEnum.InProgress:
							IssueInprogress++;
							break;
						case vim.Marker.StatusEnum.Solved:
							IssueSolved++;
							break;
						case vim.Marker.StatusEnum.Closed:
							IssueClosed++;
							break;
					}
				}else
					IssueDeleted++;
			}
		}
		/// <summary>
		/// Copies only the seven issue counters. The clash and group counters and ResultState keep
		/// their current values.
		/// </summary>
		public void SetIssues(SClashesTestStat from){
			Issue = from.Issue;
			NotIssue = from.NotIssue;
			IssueOpen = from.IssueOpen;
			IssueInprogress = from.IssueInprogress;
			IssueSolved = from.IssueSolved;
			IssueClosed = from.IssueClosed;
			IssueDeleted = from.IssueDeleted;
		}
		/// <summary>
		/// Clears only the clash and group counters, leaving the issue counters and ResultState
		/// unchanged.
		/// </summary>
		public void ClashesReset(){
			ClashesNew = 0;
			ClashesClashing = 0;
			ClashesResolved = 0;			
			GroupsNew = 0;
			GroupsClashing = 0;
			GroupsResolved = 0;	
			GroupsReviewed = 0;
		}
		public void SetClashes(SClashesTestStat from){
			ClashesNew = from.ClashesNew;
			ClashesClashing = from.ClashesClashing;
			ClashesResolved = from.ClashesResolved;			
			GroupsNew = from.GroupsNew;
			GroupsClashing = from.GroupsClashing;
			GroupsResolved = from.GroupsResolved;
			GroupsReviewed = from.GroupsReviewed;
		}
		/// <summary>
		/// Returns false for null or for any other type; otherwise it unboxes and compares field by
		/// field.
		/// </summary>
		public override bool Equals(object obj){
			return (obj is SClashesTestStat)? Equals((SClashesTestStat)obj) : false;
		}
		public bool Equals(SClashesTestStat s2){
			return this.ClashesNew == s2.ClashesNew &&
				this.ClashesClashing == s2.ClashesClashing &&
				this.ClashesResolved == s2.ClashesResolved &&
				this.GroupsNew == s2.GroupsNew &&
				this.GroupsClashing == s2.GroupsClashing &&
				this.GroupsResolved == s2.GroupsResolved &&
				this.GroupsReviewed == s2.GroupsReviewed &&
				this.Issue == s2.Issue &&
				this.NotIssue == s2.NotIssue &&
				this.IssueOpen == s2.IssueOpen &&
				this.IssueInprogress == s2.IssueInprogress &&
				this.IssueSolved == s2.IssueSolved &&
				this.IssueClosed == s2.IssueClosed &&
				this.IssueDeleted == s2.IssueDeleted &&
				this.ResultState == s2.ResultState;
		}
		/// <summary>
		/// Starts from ResultState's hash. For each counter in a fixed order, it multiplies by the
		/// constant and then XORs the counter, because * binds tighter than ^. The unchecked block
		/// lets the products wrap on overflow instead of throwing. Example: if ResultState hashes
		/// to 0 and ClashesNew is 2, the first step gives 0 * k ^ 2 = 2.
		/// </summary>
		public override int GetHashCode(){
			int hash = this.ResultState.GetHashCode ();
			unchecked {
				hash = hash * 0x1000193 ^ this.ClashesNew;
				hash = hash * 0x1000193 ^ this.ClashesClashing;
				hash = hash * 0x1000193 ^ this.ClashesResolved;
				hash = hash * 0x1000193 ^ this.GroupsNew;
				hash = hash * 0x1000193 ^ this.GroupsClashing;
				hash = hash * 0x1000193 ^ this.GroupsResolved;
				hash = hash * 0x1000193 ^ this.GroupsReviewed;
				hash = hash * 0x1000193 ^ this.Issue;
				hash = hash * 0x1000193 ^ this.NotIssue;
				hash = hash * 0x1000193 ^ this.IssueOpen;
				hash = hash * 0x1000193 ^ this.IssueInprogress;
				hash = hash * 0x1000193 ^ this.IssueSolved;
				hash = hash * 0x1000193 ^ this.IssueClosed;
				hash = hash * 0x1000193 ^ this.IssueDeleted;
			}
			return hash;
		}
		/// <summary>
		/// SClashesTestStat is a struct, so neither operand can be null and the operator can
		/// delegate straight to Equals.
		/// </summary>
		public static bool operator ==(SClashesTestStat s1, SClashesTestStat s2){
			return s1.Equals (s2);
		}
		public static bool operator !=(SClashesTestStat s1, SClashesTestStat s2){
			return !(s1 == s2);
		}
		
	}
}

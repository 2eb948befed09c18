/*
 * Filters markers to a chosen set of issue GUIDs. While the set is empty, every marker passes;
 * otherwise only markers whose GUID is in the set pass.
 */
using System;
using vim;
using System.Collections.Generic;
using aux;
using System.Linq;

namespace issue.filter.custom
{
	using Marker = vim.Marker;
	public class SpecificIssuesCustomCoreFilter : ICoreFilter
	{
		public HashSet<Guid> Guids { get; private set; }

		#region INIT

		public SpecificIssuesCustomCoreFilter()
		{
			Guids = new HashSet<Guid>();
		}

		#endregion
		#region GETTERS AND SETTERS

		/// <summary>
		/// Returns the helper's result. The Guids instance is assigned only in the constructor and
		/// never replaced here.
		/// </summary>
		public bool SetIssueGuids(HashSet<Guid> guids)
		{
			return TypeHelper.ReplaceHashSetInPlace(Guids, guids);
		} 

		#endregion 
		#region ICoreFilter

		public bool MatchFilter(Marker marker)
		{
			if (!IsActive)
			{
				return true;
			}
			else
			{
				return Guids.Contains(marker.GUID);
			}
		}

		public bool IsActive { 
			get { return (Guids != null) && Guids.Any(); }
		} 

		#endregion 
	}
}

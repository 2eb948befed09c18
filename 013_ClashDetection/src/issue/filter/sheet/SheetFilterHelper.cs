/*
 * Tests a marker against a set of sheets in the two sheet modes. CreatedOn matches when the marker
 * was created on a sheet whose UUID is in the set. SeenOn matches when any sheet's cached marker
 * list from Markers2 holds a marker with the same GUID.
 */
using System;
using System.Collections.Generic;
using static ralveto.Project;

namespace issue.filter.sheet
{
	public static class SheetFilterHelper
	{
		private static Markers2 markers2 => aux.Singleton<Markers2>.Instance;

		public static bool IsMatchCreatedOnFilter(vim.Marker data, IEnumerable<Sheet> selectedSheets)
		{
			if (MarkersHelper.IsMarkerCreatedOnSheet(data))
			{
				return Exists(selectedSheets, (Sheet sheet) => sheet.UUID == data.sheet.UUID);
			}
			return false;
		}

		public static bool IsMatchSeenOnFilter(vim.Marker data, IEnumerable<Sheet> selectedSheets)
		{
			return Exists(selectedSheets, (Sheet sheet) => markers2.GetSheetMarkers(sheet).Exists((IssueSheetCache.MarkerCreateData m) => m.marker.data.GUID == data.GUID));
		}

		/// <summary>
		/// Stops at the first sheet that satisfies the condition; an empty sequence gives false.
		/// </summary>
		private static bool Exists<T>(IEnumerable<T> sheets, Predicate<T> condition)
		{
			foreach (T sheet in sheets)
			{
				if (condition(sheet))
				{
					return true;
				}
			}
			return false;
		}
	}
}

/*
 * Draws issue stamp markups and maps each drawn shape back to the MarkerComponent it came from.
 * Show builds editable shapes from every issue's raw markups inside a deferred action passed to
 * the base Refresh, and records each shape's issue in shape2issue. Removal, selection and mouse
 * hit testing all resolve issues through that map. Only one shape shows its selection at a time,
 * tracked in selectedMarkup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace markup
{
	public class StampsMarkupShapeDrawer5 : MarkupsShapeDrawer5WithUI<ISelectableMarkup>
	{
		/// <summary>
		/// Keys are shapes. Several shapes can map to the same issue.
		/// </summary>
		Dictionary<ISelectableMarkup, MarkerComponent> shape2issue = new Dictionary<ISelectableMarkup, MarkerComponent>();

		public void Show(List<IssueAndMarkups> issueAndMarkups, IVectorTexureView vectorView, Rect rect, float widthPoints)
		{
			this.widthPoints = widthPoints;
			System.Action action = () =>
			{
				// A null list is treated as empty, so the base refresh still runs and shows no
				// markups.
				if (issueAndMarkups == null)
					issueAndMarkups = new List<IssueAndMarkups>();
				foreach (var im in issueAndMarkups)
				{
					foreach (var raw in im.rawMarkups)
					{
						// Raw markups that yield no editable shape are skipped.
						var shape = raw.GetEditableMarkup(GetAuxData());
						if (shape == null)
							continue;

						shape.ChangeImageSize(rect.size);
						// The cast throws InvalidCastException if the shape does not implement
						// ISelectableMarkup.
						shape2issue[(ISelectableMarkup)shape] = im.marker;
						AddMarkup(shape);
					}
				}

			};
			Refresh(action, vectorView, rect);
		}

		private void LateUpdate()
		{
			if (!Visible)
				return;
			InnerMarkupsDrawer<ISelectableMarkup>.DrawSelection(markups);
		}

		/// <summary>
		/// remove all markup(s) with specified issue
		/// </summary>
		public bool RemoveIssueMarkup(MarkerComponent issue)
		{
			bool removed = false;
			if (issue != null)
			{
				// Matching keys are collected first, because removing entries while enumerating
				// Keys would throw.
				var keysToRemove = new List<ISelectableMarkup>();
				foreach (var shape in shape2issue.Keys)
				{
					if (shape2issue[shape] == issue)
					{
						keysToRemove.Add(shape);
					}
				}

				foreach (var key in keysToRemove)
				{
					Debug.LogError("remove filtered markup");
					removed = true;
					// The selection is cleared before removal so that selectedMarkup never refers
					// to a removed shape.
					if (selectedMarkup == key)
					{
						ChangeSelectedMarkup(null);
					}
					shape2issue.Remove(key);
					RemoveMarkup(key);
				}
			}
			return removed;
		}

		/// <summary>
		/// select markup with specified issue
		/// </summary>
		public bool SelectMarkup(MarkerComponent issue)
		{
			if (issue != null)
			{
				foreach (var shape in shape2issue.Keys)
				{
					if (shape2issue[shape].data.GUID == issue.data.GUID)//issue can change while editing, so compare by GUID, not reference
					{
						ChangeSelectedMarkup(shape);
						return true;
					}
				}
			}
			// A null issue or no match clears the selection.
			ChangeSelectedMarkup(null);
			return false;
		}

		ISelectableMarkup selectedMarkup;
		private void ChangeSelectedMarkup(ISelectableMarkup markup, bool select = true)
		{
			// Re-selecting the current markup does nothing. Passing select false stores the markup
			// without showing its selection.
			if (selectedMarkup == markup)
				return;

			if (selectedMarkup != null)
				selectedMarkup.ShowSelection = false;
			selectedMarkup = markup;
			if (selectedMarkup != null)
				selectedMarkup.ShowSelection = select;
		}

		public MarkerComponent IsMouseOverIssueMarkup(Vector2 mouse)
		{
			var shape = IsMouseOverMarkup(mouse);
			MarkerComponent issue;
			if (shape != null && shape2issue.TryGetValue(shape, out issue))
				return issue;
			return null;
		}

		public override void Clear()
		{
			base.Clear();
			// The issue map is cleared together with the base markups so no stale shape keys
			// remain.
			shape2issue.Clear();
		}
	}
}

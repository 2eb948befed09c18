/*
 * Owns one revision row made of a main view with the name and an add view with the other columns,
 * and chooses how to fill the add view from the revision's state. The constructor keeps both
 * prefabs and builds the searchable captions in advance. Create spawns both views, links their
 * button state controllers, fills them and subscribes to clicks; Release undoes these steps.
 * RefreshView checks IsLocalChanges before IsArchived, so a revision marked as both is drawn as
 * local changes. Calls made while the views are missing return early and keep only the stored
 * selection for the next Create.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using ui6;

using SelInspector;

using static Evvirel.Clashes.ClashesAPI;
using ClashDetection.ClashTestRevision;

namespace ClashDetection.MultiClashTestRevision
{
	using RevisionData = ClashTestRevision.RevisionData;

	public class MultiRevisionPresenter : IDrawableCustomHeight
	{
		public struct Context
		{
			public List<HeaderPresenter> Headers;

			public Transform AddViewParent;
		}

		public event Action OnClicked;

		public RevisionData Data;

		private MultiRevisionMainView mainViewPrefab;

		private MultiRevisionAddView addViewPrefab;

		private MultiRevisionMainView mainView;
		private MultiRevisionAddView addView;

		/// <summary>
		/// Created once for each presenter and reused across Create and Release; Release clears its
		/// links.
		/// </summary>
		private ButtonStatesAggregator buttonStateAggregator;

		private Context context;

		public bool IsViewExist
		{
			get
			{
				return mainView != null && addView != null;
			}
		}

		public bool isFiltered
		{
			get; set;
		}

		public float height
		{
			get
			{
				return 32;
			}
		}

		public bool IsSelected { get; private set; }

		public string Name
		{
			get
			{
				return Data.Name;
			}
		}

		public string NumberCaption { get; private set; }

		public string DateCaption { get; private set; }
		public string TimeCaption { get; private set; }

		public string Author { get; private set; }

		/// <summary>
		/// Copied from Data at construction so SearchComponent can also match archived rows by the
		/// archived label.
		/// </summary>
		public bool IsArchived { get; private set; }
		public bool IsLocalChanges { get; private set; }

		public MultiRevisionPresenter(RevisionData data, MultiRevisionMainView mainPrefab, MultiRevisionAddView addPrefab, Context context)
		{
			Data = data;
			this.context = context;

			mainViewPrefab = mainPrefab;
			addViewPrefab = addPrefab;

			buttonStateAggregator = new ButtonStatesAggregator(false);

			NumberCaption = data.Number.ToString();
			DateCaption = Markers2.GetDateStringNoLocalConvert(Data.LocalDateTime, true, false);
			TimeCaption = Markers2.GetTimeStringNoLocalConvert(Data.LocalDateTime);
			Author = data.Author;
			IsArchived = data.IsArchived;
			IsLocalChanges = data.IsLocalChanges;
		}

		public void SetIsSelected(bool value)
		{
			IsSelected = value;
			if (!IsViewExist) return;

			mainView.SetIsSelected(value);
			addView.SetIsSelected(value);
		}

		public void Create(Transform parent)
		{
			if (!IsViewExist)
			{
				mainView = mainViewPrefab.Spawn(parent);
				addView = addViewPrefab.Spawn(context.AddViewParent);

				// Links the two views' controllers before filling them, so both halves of the row
				// share button state.
				buttonStateAggregator.LinkControllers(new ButtonStateController[] { mainView.GetButtonStateController(), addView.GetButtonStateController() });

				RefreshView();
				SubscribeToEvents();
			}
		}

		public void Release()
		{
			if (IsViewExist)
			{
				UnsubscribeFromEvents();

				mainView.Recycle(true);
				mainView = null;

				addView.Recycle(true);
				addView = null;

				// Cleared last, which drops its links to the controllers of the recycled views.
				buttonStateAggregator.Clear();
			}
		}

		private void RefreshView()
		{
			if (Data.IsLocalChanges)
			{
				RefreshViewAsLocalChanges();
				return;
			}

			if (Data.IsArchived)
			{
				RefreshViewAsArchived();
				return;
			}

			RefreshViewAsNormal();
		}

		private void RefreshViewAsLocalChanges()
		{
			if (!IsViewExist) return;

			mainView.SetCaption(Data.Name);
			mainView.SetIsSelected(IsSelected);

			addView.SetIsSelected(IsSelected);
			// In this state the number and date captions are not set; SetAsLocalChanges is called
			// in their place.
			addView.SetAsLocalChanges();
			addView.SetAuthorCaption(Data.Author);
			addView.SetTotalClashesCaption(Data.TotalClashes.ToString());
			// Shows the group count and then the clashing count. For example, 7 groups with 2
			// clashing give "7/2".
			addView.SetClashGroupsCaption(string.Format("{0}/{1}", Data.ClashGroups, Data.Clashing));
			addView.SetIssuesCaption(Data.Issues.ToString());
			addView.SetIsSelected(IsSelected);
			// Passes IsArchived here too, so a revision that is both local and archived is shown
			// as passive.
			addView.SetIsPassive(Data.IsArchived);

			RefreshColumnsSizeAndPosition();
		}

		private void RefreshViewAsNormal()
		{
			if (!IsViewExist) return;

			mainView.SetCaption(Name);
			mainView.SetIsSelected(IsSelected);

			addView.SetNumberCaption(Data.Number.ToString());
			addView.SetDayTimeCaption(DateCaption, TimeCaption);
			addView.SetAuthorCaption(Data.Author);
			addView.SetTotalClashesCaption(Data.TotalClashes.ToString());
			addView.SetClashGroupsCaption(string.Format("{0}/{1}", Data.ClashGroups, Data.Clashing));
			addView.SetIssuesCaption(Data.Issues.ToString());
			addView.SetIsSelected(IsSelected);
			addView.SetIsPassive(Data.IsArchived);

			RefreshColumnsSizeAndPosition();
		}

		private void RefreshViewAsArchived()
		{
			if (!IsViewExist) return;

			mainView.SetCaption(Name);
			mainView.SetIsSelected(IsSelected);

			addView.SetNumberCaption(Data.Number.ToString());
			addView.SetDayTimeCaption(DateCaption, TimeCaption);
			addView.SetAuthorCaption(Data.Author);
			// Archived revisions keep their number, date and author but show empty clash, group
			// and issue cells.
			addView.SetTotalClashesCaption(string.Empty);
			addView.SetClashGroupsCaption(string.Empty);
			addView.SetIssuesCaption(string.Empty);
			addView.SetIsSelected(IsSelected);
			addView.SetIsPassive(Data.IsArchived);

			RefreshColumnsSizeAndPosition();
		}

		public void RefreshColumnsSizeAndPosition()
		{
			if (!IsViewExist) return;

			addView.RefreshSizeAndPositions(context.Headers);
		}

		private void SubscribeToEvents()
		{
			if (!IsViewExist) return;

			mainView.OnClicked += ClickHandler;
			addView.OnClicked += ClickHandler;
		}

		/// <summary>
		/// Has no IsViewExist check of its own; it is only called from Release after that check has
		/// passed.
		/// </summary>
		private void UnsubscribeFromEvents()
		{
			mainView.OnClicked -= ClickHandler;
			addView.OnClicked -= ClickHandler;
		}

		private void ClickHandler()
		{
			OnClicked?.Invoke();
		}

		public void SetPosition(float x, float y)
		{
			if (!IsViewExist) return;

			// y is negated, so a y of 96 becomes an anchored y of -96 and rows with larger y sit
			// lower.
			mainView.SetPosition(x, -y);
			addView.SetPosition(x, -y);
		}
	}
}

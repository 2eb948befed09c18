/*
 * Owns one archived-test row made of two views: a main view with the name and an add view with the
 * other columns, each spawned under its own parent. The constructor builds every text caption once
 * from ArchivedTestData, so the captions exist and can be searched before any view is created.
 * Create spawns both views, fills them and subscribes to them; Release unsubscribes and recycles
 * them. Other view calls return early while either view is missing, so a selection set without
 * views is stored and applied on the next Create. Clicks from both views come out as OnClicked,
 * and the toggle comes out as OnToggleClicked.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using ui6;

using SelInspector;

using ClashDetection.ClashTestRevision;

namespace ClashDetection.ArchivedTestsScreen
{
	using static Evvirel.Clashes.ClashesAPI;

	public class ArchivedTestPresenter : IDrawableCustomHeight
	{
		/// <summary>
		/// Setup passed in by the owner: the two prefabs, the parent for add views, and the header
		/// list used to lay out the columns.
		/// </summary>
		public struct Context
		{
			public ArchivedTestAddView AddViewPrefab;
			public ArchivedTestMainView MainViewPrefab;

			public Transform AddViewParent;

			public List<HeaderPresenter> Headers;
		}


		public event Action OnToggleClicked;
		public event Action OnClicked;

		public ArchivedTestData Data;

		private ArchivedTestMainView mainView;
		private ArchivedTestAddView addView;

		private ArchivedTestPresenter.Context context;

		public bool IsViewExist
		{
			get
			{
				// True only while both views are spawned. Create and Release set and clear them
				// together.
				return mainView != null && addView != null;
			}
		}

		/// <summary>
		/// SearchComponent sets this to true when the row fails the current search.
		/// </summary>
		public bool isFiltered
		{
			get; set;
		}

		public float height
		{
			get
			{
				return 32f;
			}
		}

		public bool IsSelected { get; private set; }

		public string NumberCaption { get; private set; }

		public string DeletedAtDateCaption { get; private set; }
		public string DeletedAtTimeCaption { get; private set; }
		public string DeletedByCaption { get; private set; }

		public string CreatedAtDateCaption { get; private set; }
		public string CreatedAtTimeCaption { get; private set; }
		public string CreatedByCaption { get; private set; }


		/// <summary>
		/// Links the two views' button state controllers after Create so both halves of the row
		/// share button state. Its links are cleared on Release.
		/// </summary>
		private ButtonStatesAggregator buttonsStateAggregator = new ButtonStatesAggregator(false);

		public ArchivedTestPresenter(ArchivedTestData data, ArchivedTestPresenter.Context context)
		{
			this.context = context;
			Data = data;

			NumberCaption = data.Number.ToString();
			DeletedAtDateCaption = Markers2.GetDateStringNoLocalConvert(Data.DeletedAt, true, false);
			DeletedAtTimeCaption = Markers2.GetTimeStringNoLocalConvert(Data.DeletedAt);
			DeletedByCaption = MarkersHelper.GetUserName(Data.DeletedBy);
			CreatedAtDateCaption = Markers2.GetDateStringNoLocalConvert(Data.CreatedAt, true, false);
			CreatedAtTimeCaption = Markers2.GetTimeStringNoLocalConvert(Data.CreatedAt);
			CreatedByCaption = MarkersHelper.GetUserName(Data.CreatedBy);
		}

		public void SetIsSelected(bool value)
		{
			IsSelected = value;
			if (!IsViewExist) return;

			mainView.SetIsSelected(value);
			addView.SetIsSelected(value);
		}

		public void RefreshColumnsSizeAndPosition()
		{
			if(!IsViewExist) return;

			addView.RefreshSizeAndPositions(context.Headers);
		}

		public void Create(Transform parent)
		{
			// Does nothing if the views already exist, so repeated calls never spawn a second
			// pair.
			if (!IsViewExist)
			{
				// The main view goes under the caller's parent and the add view under
				// AddViewParent, so the two halves of a row sit in different containers.
				mainView = context.MainViewPrefab.Spawn(parent);
				addView = context.AddViewPrefab.Spawn(context.AddViewParent);

				RefreshView();
				SubscribeToEvents();
			}
		}

		public void Release()
		{
			if (IsViewExist)
			{
				// Unsubscribes before the fields are cleared, while the references needed for -=
				// are still set.
				UnsubscribeFromEvents();

				mainView.Recycle(true);
				mainView = null;

				addView.Recycle(true);
				addView = null;
			}
		}

		private void RefreshView()
		{
			if (IsViewExist)
			{
				mainView.SetIsSelected(IsSelected);
				mainView.Refresh(Data.Name);

				addView.SetIsSelected(IsSelected);
				addView.SetNumberCaption(NumberCaption);
				addView.SetDeletedAtCaption(DeletedAtDateCaption, DeletedAtTimeCaption);
				addView.SetDeletedByCaption(DeletedByCaption);
				addView.SetCreatedAtCaption(CreatedAtDateCaption, CreatedAtTimeCaption);
				addView.SetCreatedByCaption(CreatedByCaption);
				addView.SetToltalClashesCaption(Data.TotalClashes.ToString());
				// Shows total groups and then clashing groups. For example, 12 total and 4
				// clashing give "12/4".
				addView.SetClashGroupsCaption(string.Format("{0}/{1}", Data.ClashGroupsTotal, Data.ClashGroupsClashing));
				addView.SetIssuesCaption(Data.Issues.ToString());

				RefreshColumnsSizeAndPosition();
			}
		}

		private void SubscribeToEvents()
		{
			if (IsViewExist)
			{
				buttonsStateAggregator.LinkControllers(new ButtonStateController[] { mainView.GetButtonController(), addView.GetButtonStateController() });

				mainView.OnClicked += ClickHandler;
				mainView.OnToggleClicked += ToggleClickHandler;
				addView.OnClicked += ClickHandler;
			}
		}

		private void UnsubscribeFromEvents()
		{
			if (IsViewExist)
			{
				buttonsStateAggregator.Clear();

				mainView.OnClicked -= ClickHandler;
				mainView.OnToggleClicked -= ToggleClickHandler;
				addView.OnClicked -= ClickHandler;
			}
		}

		private void ClickHandler()
		{
			OnClicked?.Invoke();
		}

		private void ToggleClickHandler()
		{
			OnToggleClicked?.Invoke();
		}

		public void SetPosition(float x, float y)
		{
			if (!IsViewExist) return;

			// y is negated, so a caller's offset of 64 becomes an anchored y of -64. Both views
			// get the same position.
			mainView.SetPosition(x, -y);
			addView.SetPosition(x, -y);
		}
	}
}

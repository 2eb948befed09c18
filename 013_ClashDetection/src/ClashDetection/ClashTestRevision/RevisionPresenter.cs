/*
 * Data and presenter for one revision row. RevisionData is a snapshot of a clash test's revision,
 * taken either from a stored revision or as a local-changes entry built from the current test.
 * RevisionPresenter turns that snapshot into captions and drives two spawned views: a main view
 * under a given parent and an add view under context.AddViewParent. The views exist only between
 * Create and Release, so each method that touches them checks IsViewExist first. Clicks from
 * either view are merged into one OnClicked.
 */
using System;
using ui6;
using Object = UnityEngine.Object;
using SelInspector;

namespace ClashDetection.ClashTestRevision
{
    /// <summary>
    /// Value type: assigning it copies the fields, but Revision still refers to the same test
    /// object.
    /// </summary>
    public struct RevisionData
    {
        public int Number;
        public DateTime LocalDateTime;
        public string Author;
        public int TotalClashes;
        public int ClashGroups;
        /// <summary>
        /// Clash groups still clashing. It is shown after ClashGroups in the form
        /// 'groups/clashing'.
        /// </summary>
        public int Clashing;
        public int Issues;
        public bool IsArchived;
        public bool IsLocalChanges;
        public string Name;
        public string StampSync;

        public Evvirel.Clashes.ClashesAPI.IClashesTest Revision;
        public Guid TestGUID;
        
        public RevisionData(Evvirel.Clashes.ClashesAPI.IClashesTest test, string stampSync)
        {
            Number = test.Revision.Number;
            // Converted to local time here. The presenter then formats it with the NoLocalConvert
            // helpers.
            LocalDateTime = test.Revision.Created.ToLocalTime();
            Author = MarkersHelper.GetUserName(test.Revision.Autor);
            // Totals count both clashing and resolved entries, so 12 clashing plus 3 resolved
            // gives 15.
            TotalClashes = test.Revision.Stat.ClashesClashing + test.Revision.Stat.ClashesResolved;
            ClashGroups = test.Revision.Stat.GroupsClashing + test.Revision.Stat.GroupsResolved;
            Clashing = test.Revision.Stat.GroupsClashing;
            Issues = test.Revision.Stat.Issue;
            IsArchived = test.Revision.IsRemoved;
            Revision = test;
            Name = test.Name;
            StampSync = stampSync;
            // Only CreateLocalChanges sets this flag to true.
            IsLocalChanges = false;
            TestGUID = test.GUID;
        }

        /// <summary>
        /// Builds an entry for the current, unsaved state. Statistics come from the test's current
        /// revision, the name and author from the arguments, and Number, LocalDateTime, IsArchived,
        /// Revision and StampSync keep their default values.
        /// </summary>
        public static RevisionData CreateLocalChanges(string testName, Evvirel.Clashes.ClashesAPI.IClashesTest test, string currentUser)
        {
            return new RevisionData
            {
                IsLocalChanges = true,
                TotalClashes = test.Revision.Stat.ClashesClashing + test.Revision.Stat.ClashesResolved,
                ClashGroups = test.Revision.Stat.GroupsClashing + test.Revision.Stat.GroupsResolved,
                Clashing = test.Revision.Stat.GroupsClashing,
                Issues = test.Revision.Stat.Issue,
                Name = testName,
                Author = currentUser,
                TestGUID = test.GUID
            };
        }
    }
    
    public class RevisionPresenter : IDrawableCustomHeight
    {
        public event Action OnClicked;

        /// <summary>
        /// The captions are computed from this field once, in the constructor. Assigning a new Data
        /// later does not change NumberCaption, DateCaption, TimeCaption, AuthorCaption, IsArchived
        /// or IsLocalChanges.
        /// </summary>
        public RevisionData Data;

        private RevisionMainView mainView;
        private RevisionAddView addView;
        
        /// <summary>
        /// Both views are created and released together, so this is true only between Create and
        /// Release.
        /// </summary>
        public bool IsViewExist => mainView != null && addView != null;
        public bool IsSelected { get; private set; }
        
        /// <summary>
        /// SearchComponent sets this to true when the row fails the current search.
        /// </summary>
        public bool isFiltered { get; set; }
        /// <summary>
        /// Fixed row height of 32, reported through IDrawableCustomHeight.
        /// </summary>
        public float height => 32;
        
        // main view parameters
        private RevisionMainView mainViewPrefab;
        public string NumberCaption { get; private set; }
        
        // add view parameters
        private RevisionAddView addViewPrefab;
        public string DateCaption { get; private set; }
        public string TimeCaption { get; private set; }
        public string AuthorCaption { get; private set; }
        
        public bool IsArchived { get; private set; }
        public bool IsLocalChanges { get; private set; }
        
        private ButtonStatesAggregator buttonStateAggregator;

        private Context context;
        
        public RevisionPresenter(RevisionData data, RevisionMainView mainPrefab, RevisionAddView addPrefab, Context context)
        {
            this.Data = data;
            this.context = context;
            mainViewPrefab = mainPrefab;
            addViewPrefab = addPrefab;
            buttonStateAggregator = new ButtonStatesAggregator();

            NumberCaption = data.Number.ToString();
            // For local-changes data, LocalDateTime is the default DateTime. These captions are
            // still computed, but RefreshViewAsLocalChanges does not display them.
            DateCaption = Markers2.GetDateStringNoLocalConvert(Data.LocalDateTime);
            TimeCaption = Markers2.GetTimeStringNoLocalConvert(Data.LocalDateTime);
            AuthorCaption = MarkersHelper.GetUserName(data.Author);
            IsArchived = data.IsArchived;
            IsLocalChanges = data.IsLocalChanges;
        }

        public void SetIsSelected(bool value)
        {
            // The value is stored even without views, and Create applies it through RefreshView.
            IsSelected = value;
            if (IsViewExist)
            {
                mainView.SetIsSelected(value);
                addView.SetIsSelected(value);
            }
        }

        public void Create(UnityEngine.Transform parent)
        {
            // A second Create while the views exist does nothing.
            if (IsViewExist == false)
            {
                mainView = mainViewPrefab.Spawn(parent);
                // The add view goes under the context's parent rather than the given one, so the
                // two halves of a row can sit in different containers.
                addView = addViewPrefab.Spawn(context.AddViewParent);
                // The two views' button state controllers stay linked for as long as the views
                // live. Release clears the link.
                buttonStateAggregator.LinkControllers(mainView.GetButtonStateController(), addView.GetButtonStateController());

                // The views are filled before the click handlers are attached.
                RefreshView();
                SubscribeToEvents();
            }
        }

        public void Release()
        {
            if (IsViewExist)
            {
                // Unsubscribes before recycling, so a view that is spawned again later cannot
                // raise this presenter's OnClicked.
                UnsubscribeFromEvents();
                mainView.Recycle();
                mainView = null;
                addView.Recycle();
                addView = null;
                buttonStateAggregator.Clear();
            }
        }

        private void RefreshView()
        {
            // Local changes take priority over archived: an entry with both flags set is drawn as
            // local changes.
            if (Data.IsLocalChanges)
            {
                RefreshViewAsLocalChanges();
            }
            else if (Data.IsArchived)
            {
                RefreshViewAsArchived();
            }
            else
            {
                RefreshViewAsNormal();
            }
        }

        private void RefreshViewAsLocalChanges()
        {
            if (IsViewExist)
            {
                // A null caption makes the main view show its horizontal line instead of a number.
                mainView.SetCaption(null);
                mainView.SetIsSelected(IsSelected);
                mainView.SetIsPassive(Data.IsArchived);

                addView.SetIsSelected(IsSelected);
                // The date/time cell shows the local-changes caption, and the author cell is
                // cleared on the next line.
                addView.SetAsLocalChanges();
                addView.SetAuthorCaption(string.Empty);
                addView.SetTotalClashesCaption(Data.TotalClashes.ToString());
                // Shown as 'groups/clashing': 7 groups with 4 still clashing gives '7/4'.
                addView.SetClashGroupsCaption(string.Format("{0}/{1}", Data.ClashGroups, Data.Clashing));
                addView.SetIssuesCaption(Data.Issues.ToString());
                addView.SetIsSelected(IsSelected);
                addView.SetIsPassive(Data.IsArchived);
                RefreshColumnsSizeAndPosition();
            }
        }
        
        private void RefreshViewAsNormal()
        {
            if (IsViewExist)
            {
                mainView.SetCaption(NumberCaption);
                mainView.SetIsSelected(IsSelected);
                mainView.SetIsPassive(Data.IsArchived);

                addView.SetDayTimeCaption(DateCaption, TimeCaption);
                addView.SetAuthorCaption(AuthorCaption);
                addView.SetTotalClashesCaption(Data.TotalClashes.ToString());
                addView.SetClashGroupsCaption(string.Format("{0}/{1}", Data.ClashGroups, Data.Clashing));
                addView.SetIssuesCaption(Data.Issues.ToString());
                addView.SetIsSelected(IsSelected);
                addView.SetIsPassive(Data.IsArchived);
                RefreshColumnsSizeAndPosition();
            }
        }
        
        private void RefreshViewAsArchived()
        {
            if (IsViewExist)
            {
                // Archived rows keep the number, date and author, but their statistics cells are
                // blanked below.
                mainView.SetCaption(NumberCaption);
                mainView.SetIsSelected(IsSelected);
                // For archived data this turns on the passive look, which shows Disabled unless
                // the row is selected.
                mainView.SetIsPassive(Data.IsArchived);
        
                addView.SetDayTimeCaption(DateCaption, TimeCaption);
                addView.SetAuthorCaption(AuthorCaption);
                addView.SetTotalClashesCaption(string.Empty);
                addView.SetClashGroupsCaption(string.Empty);
                addView.SetIssuesCaption(string.Empty);
                addView.SetIsSelected(IsSelected);
                addView.SetIsPassive(Data.IsArchived);
                RefreshColumnsSizeAndPosition();
            }
        }

        /// <summary>
        /// Each refresh calls this, and callers can also use it directly. Column order and widths
        /// come from context.Headers.
        /// </summary>
        public void RefreshColumnsSizeAndPosition()
        {
            if (IsViewExist)
            {
                addView.RefreshSizeAndPositions(context.Headers);
            }
        }

        private void SubscribeToEvents()
        {
            if (IsViewExist)
            {
                mainView.OnClicked += ClickHandler;
                addView.OnClicked += ClickHandler;
            }
        }

        private void UnsubscribeFromEvents()
        {
            // There is no IsViewExist check here. Release is the only caller, and it calls this
            // only while the views exist.
            mainView.OnClicked -= ClickHandler;
            addView.OnClicked -= ClickHandler;
        }

        private void ClickHandler()
        {
            OnClicked?.Invoke();
        }

        public void SetPosition(float x, float y)
        {
            if (IsViewExist)
            {
                // y is negated because callers pass a downward offset while anchoredPosition grows
                // upward. For example, y = 64 puts the row at -64, two 32-unit rows down.
                mainView.SetPosition(x, -y);
                addView.SetPosition(x, -y);
            }
        }
    }
}

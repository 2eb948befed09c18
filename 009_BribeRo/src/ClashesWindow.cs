/*
 * Fetches clash groups from a host client and shows them as one flat list: row 0 aggregates
 * everything, then each test row is followed by its clash rows. Init stores the client, options,
 * presets and a one-shot answer callback, then tclashes_Refresh_Click gets a preview,
 * tclashes_make builds the rows and tclashes_merge links them to loaded markers by clash guid or
 * by item similarity. tclashesFilterUpdate, tclashesCheckUpdate and tclashesStatusUpdate recompute
 * the filtered, checked and status aggregates over that row order. tclashes_Export_Click fetches
 * full data, creates, updates or closes markers through status maps, sends changes back and
 * answers true; closing answers false.
 */
using vim;
using ralveto;
using static ralveto.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using Log = amazon.lib.Log;
using Statistic = amazon.lib.Statistic;
using NaturalOrderComparer = aux.NaturalOrderComparer;

namespace BribeRo
{
    /// <summary>
    /// Interaction logic for ClashesWindow.xaml
    /// </summary>
    public partial class ClashesWindow : Window
    {
        /// <summary>
        /// Ignore flags are raised before InitializeComponent because XAML assigns initial
        /// selections, checks and slider values, which fire handlers that write into
        /// syncClashesOptions while it is still null. The matching and preview flags drop right
        /// after; the slider flag stays up until Init has loaded the stored scale. The options and
        /// presets created here are defaults that Init replaces with the caller's objects.
        /// </summary>
        public ClashesWindow()
        {
            Tclashes_box_slider_ignore = true;
            tclashes_matching_ignore = true;
            tclashes_update_preview_ignore = true;

            InitializeComponent();

            tclashes_matching_ignore = false;
            tclashes_update_preview_ignore = false;
            App.SetWindowIco(this);
            Closing += OnWindowClosing;
            // Subscribing and then calling the handler once fills markersTeam before any row or
            // assignee list is built; OnClosed removes the subscription again.
            vim.Marker.api.OnTeamChanged += OnTeamChanged;
            OnTeamChanged();
            syncClashesOptions = new vim.SyncClashesOptions();
            syncClashesOptions.SetDefault(true);
            syncClashesPresets = new SyncClashesPresets();
            syncClashesPresets.SetDefault();
            // KeyAsGuid is set to the inverse of MatchTestsByGUIDorName here, in Init and in the
            // tests-matching handler, so the preset collection stays in step with the
            // test-matching option.
            syncClashesPresets.KeyAsGuid = !syncClashesOptions.MatchTestsByGUIDorName;
        }

        /// <summary>
        /// Callback run from OnClosed. While it is null, OnWindowClosing cancels any close that was
        /// not started through close(); Init attaches tclashes_WindowClosed, which lets the user
        /// close the window and reports false to the caller.
        /// </summary>
        public Action OnWindowClosed = null;

        bool forceClose = false;
        /// <summary>
        /// Closes the window from code: forceClose makes OnWindowClosing let the close through even
        /// when no OnWindowClosed handler is attached.
        /// </summary>
        public void close()
        {
            forceClose = true;
            Close();
        }
        /// <summary>
        /// Cancels only when both conditions hold, no forced close and no handler to notify; once a
        /// handler exists the window closes and OnClosed informs it.
        /// </summary>
        void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (!forceClose && OnWindowClosed == null)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Clearing App.THIS.clashesWindow first is what makes pending async callbacks (preview,
        /// get and update) return early, since each one compares that field with this window. The
        /// handler call and the team-change unsubscription are skipped when App.THIS is null.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (App.THIS != null)
            {
                App.THIS.clashesWindow = null;

                if (OnWindowClosed != null)
                {
                    OnWindowClosed();
                }

                vim.Marker.api.OnTeamChanged -= OnTeamChanged;
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Brings the window forward after first render. For two host ids Topmost is set from
        /// Debug.Topmost before focusing; in every case it is cleared afterwards so the window is
        /// not left above other windows.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Activate();
            if (HostApp.id == HostApp.Id.BIM360 || HostApp.id == HostApp.Id.Worksharing)
            {
                Topmost = Debug.Topmost;
            }
            this.Focus();
            Topmost = false;
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Team members used to resolve emails, names and avatars. OnTeamChanged fills it through
        /// an out parameter, so the list object itself can be replaced, not just refilled.
        /// </summary>
        public List<ralveto.Project.TeamUser> markersTeam = new List<ralveto.Project.TeamUser>();
        /// <summary>
        /// Synthesised entry for the signed-in user, used when that user is not in markersTeam.
        /// markersTeamUser builds it on demand and rebuilds it when its email no longer matches.
        /// </summary>
        ralveto.Project.TeamUser markersLocalTeamUser = null;

        /// <summary>
        /// Resolves an email to a team user: first a match in markersTeam through
        /// UserInfo.IsUserEmailSame, then, if the email belongs to the current user, a cached entry
        /// built from UserInfo.CurrentUser. Returns null for empty input and for any other unknown
        /// email. Many callers treat a non-null result as permission to use the email as assignee
        /// or watcher.
        /// </summary>
        private ralveto.Project.TeamUser markersTeamUser(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }
            foreach (ralveto.Project.TeamUser mt in markersTeam)
            {
                if (UserInfo.IsUserEmailSame(email, mt.EMail))
                {
                    return mt;
                }
            }
            if (UserInfo.IsUserEmailSameAsCurrent(email))
            {
                if (markersLocalTeamUser != null)
                {
                    if (UserInfo.IsUserEmailSame(email, markersLocalTeamUser.EMail))
                    {
                        return markersLocalTeamUser;
                    }
                    // The cached entry was built for a different email than the current user's, so
                    // it is dropped and rebuilt below.
                    markersLocalTeamUser = null;
                }

                if (markersLocalTeamUser == null)
                {
                    SProjectTeamUser userInfo = new SProjectTeamUser();
                    UserInfo userInfoRP = UserInfo.CurrentUser;
                    userInfo.avatar = userInfoRP.AvatarUrl;
                    userInfo.firstname = userInfoRP.FirstName;
                    userInfo.lastname = userInfoRP.LastName;
                    userInfo.email = userInfoRP.EMail;
                    // Falls back to -1 when UserId is not an integer: "42" gives 42, "abc" leaves
                    // -1.
                    userInfo.id = -1;
                    int id;
                    if (int.TryParse(userInfoRP.UserId, out id))
                    {
                        userInfo.id = id;
                    }
                    markersLocalTeamUser = new ralveto.Project.TeamUser(userInfo);
                }
                return markersLocalTeamUser;
            }
            return null;
        }

        /// <summary>
        /// Display name for an email: the team user's FullName when present and not blank,
        /// otherwise the email itself, so an unknown address still shows something readable.
        /// </summary>
        public string markersTeamFullName(string email)
        {
            ralveto.Project.TeamUser tu = markersTeamUser(email);
            if (tu != null && !string.IsNullOrWhiteSpace(tu.FullName))
            {
                return tu.FullName;
            }
            return email;
        }

        /// <summary>
        /// Avatar URL for an email, or an empty string when no team user resolves.
        /// </summary>
        public string markersTeamAvatarUrl(string email)
        {
            ralveto.Project.TeamUser tu = markersTeamUser(email);
            if (tu != null)
            {
                return tu.AvatarUrl;
            }
            return "";
        }
        /// <summary>
        /// Reverse lookup by full name, compared case-insensitively with the invariant culture.
        /// After the team list it tries the current user's entry from markersTeamUser.
        /// tclashes_make_markers uses it when an assigned value from the clash data is not a known
        /// email.
        /// </summary>
        public ralveto.Project.TeamUser markersTeamUserByFullName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }
            foreach (ralveto.Project.TeamUser mt in markersTeam)
            {
                if (string.Equals(fullName, mt.FullName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return mt;
                }
            }
            // The current user's entry is the last candidate, so a full name matching the
            // signed-in user resolves even when that user is not on the team.
            ralveto.Project.TeamUser cutt = markersTeamUser(UserInfo.CurrentUserEMail);
            if (string.Equals(fullName, cutt.FullName, StringComparison.InvariantCultureIgnoreCase))
            {
                return cutt;
            }
            return null;
        }
        /// <summary>
        /// Reloads the team when the marker API reports a change. Clear empties the old list object
        /// before GetTeam assigns the new one through out.
        /// </summary>
        private void OnTeamChanged()
        {
            markersTeam.Clear();
            vim.Marker.api.GetTeam(out markersTeam);
        }

        /// <summary>
        /// Tells whether checked rows need work: true when a checked clash row has no linked marker
        /// or its IsRequiredSync flag is set. A list holding only the aggregate row yields false.
        /// Because IsChecked reports true for every linked row, every linked clash with
        /// IsRequiredSync counts here whatever its stored check. tclashesCheckUpdate uses the
        /// result to enable Export.
        /// </summary>
        private bool markersChanged()
        {
            if (uiclashes.Count > 1)
            {
                foreach (UIClash uic in uiclashes)
                {
                    if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
                    {
                        if (uic.IsChecked == true)
                        {
                            if (uic.loadedGUID == Guid.Empty)
                            {
                                return true;
                            }
                            if (uic.IsRequiredSync)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Flat row list bound to lstUIClashes. Index 0 is the aggregate All row; after it each
        /// Test row is followed directly by its Clash rows. Loops throughout start at 1 and treat
        /// the next Test row as the end of a group, so this order must be kept whenever rows are
        /// added or replaced.
        /// </summary>
        public ObservableCollection<UIClash> uiclashes = new ObservableCollection<UIClash>();

        /// <summary>
        /// Closes the filter panel if it is open, resets every filter and empties the rows.
        /// </summary>
        void tclashes_reset()
        {
            if (tclashes_Filter.IsSelected)
            {
                tclashes_Filter_Click(null, null);
            }
            tclashes_filters_reset();
            uiclashes.Clear();
        }
        /// <summary>
        /// Project lifecycle hooks: enable or disable the toolbar and drop all rows so nothing from
        /// another project remains listed.
        /// </summary>
        private void tclashes_OnProjectAfterLoad()
        {
            tclashes_ButtonEnableAll(true);
            tclashes_reset();
        }
        private void tclashes_OnProjectBeforeClose()
        {
            tclashes_ButtonEnableAll(false);
            tclashes_reset();
        }
        /// <summary>
        /// Re-runs tclashes_VisibilityFilter on the list's default view. The view does not
        /// re-filter when a row's IsVisible changes, so the filter and expand passes end with this
        /// call.
        /// </summary>
        private void tclashes_VisibilityFilterUpdate()
        {
            if (lstUIClashes != null && lstUIClashes.ItemsSource != null)
            {
                ICollectionView view = CollectionViewSource.GetDefaultView(lstUIClashes.ItemsSource);
                if (view != null)
                {
                    view.Refresh();
                }
            }
        }

        /// <summary>
        /// Filter predicate installed on the default view in tclashes_Refresh_Click: anything that
        /// is not a UIClash is hidden, rows show according to IsVisible.
        /// </summary>
        private bool tclashes_VisibilityFilter(object item)
        {
            UIClash uic = item as UIClash;
            if (uic == null)
            {
                return false;
            }
            return uic.IsVisible;
        }

        /// <summary>
        /// Recomputes which rows pass the filters and which are shown, in two passes over the flat
        /// list. The first sets IsFiltered: test rows by a case-insensitive substring match of the
        /// text box on their name, clash rows by the imported choice, the status filter and the
        /// property filter, counting a clash on its test and on the All row only when both pass.
        /// The second hides tests with no counted clash and derives IsVisible from expand states.
        /// Check and status aggregates and the view are refreshed afterwards.
        /// </summary>
        void tclashesFilterUpdate()
        {
            // tclashes_Export is still null while InitializeComponent is creating controls, and
            // handlers such as TextChanged may already fire then; nothing is computed until the
            // window is built.
            if (tclashes_Export == null)
            {
                return;
            }

            // No rows: nothing to sync, so Export is disabled and there is no aggregate row to
            // update.
            if (uiclashes.Count == 0)
            {
                tclashes_SyncEnabled = false;
                tclashes_Export.IsEnabled = tclashes_SyncEnabled;
                return;
            }

            UIClash uicAll = uiclashes[0];
            uicAll.clashesFiltered = 0;
            UIClash uicCur_Test = null;

            // Tri-state imported filter: null keeps every clash, true keeps only clashes linked to
            // a marker (non-empty loadedGUID), false keeps only unlinked ones.
            bool? imported = null;
            if (tclashes_filter_imported.IsChecked == true)
            {
                imported = true;
            }
            else if (tclashes_filter_unimported.IsChecked == true)
            {
                imported = false;
            }

            // The text box filters test names only; clash rows are never matched against it.
            string textFilter = tclashes_TextFilter.Text;

            Action<UIClash> clash_filter = (UIClash cur) =>
            {
                bool isFiltered = true;
                if (imported != null)
                {
                    if (imported == true)
                    {
                        isFiltered = cur.loadedGUID != Guid.Empty;
                    }
                    else
                    {
                        isFiltered = cur.loadedGUID == Guid.Empty;
                    }
                }

                // A clash passes when it satisfies the imported choice, UIClashStatusFilter (an
                // empty status list passes all) and the MarkerFilter property lists.
                cur.IsFiltered = isFiltered &&
                    tclashes_status_filter.IsFiltered(cur) &&
                    tclashes_filter.IsClashFiltered(cur.m);

                // Counts only when the owning test also passes the text filter. Example: a test
                // with 5 clashes, 2 passing, whose name matches gets clashesFiltered 2, so its
                // Clashes text shows 2 of 5; if its name does not match the count stays 0 and the
                // second pass hides it. uicCur_Test is the last Test row seen, which relies on the
                // row order.
                if (cur.IsFiltered && uicCur_Test.IsFiltered)
                {
                    uicCur_Test.clashesFiltered++;
                    uicAll.clashesFiltered++;
                }
            };
            // Starts at 1 to skip the All row; a Test row resets its own count and becomes the
            // current test for the clashes that follow it.
            for (int i = 1; i < uiclashes.Count; i++)
            {
                UIClash uic = uiclashes[i];
                if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    uicCur_Test = uic;
                    uic.clashesFiltered = 0;
                    if (!string.IsNullOrEmpty(textFilter) && !string.IsNullOrEmpty(uic.Name))
                    {
                        if (uic.Name.IndexOf(textFilter, StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                            uic.IsFiltered = true;
                        }
                        else
                        {
                            uic.IsFiltered = false;
                        }
                    }
                    else
                    {
                        uic.IsFiltered = true;
                    }
                }
                else
                {
                    clash_filter(uic);
                }
            }

            // A clash is shown only if it passes, its test is shown and that test is expanded.
            Action<UIClash> clash_visibility = (UIClash cur) =>
            {
                cur.IsVisible = cur.IsFiltered && uicCur_Test.IsVisible && uicCur_Test.IsExpanded.Value;
            };
            for (int i = 1; i < uiclashes.Count; i++)
            {
                UIClash uic = uiclashes[i];
                if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    // A test whose clashes were all filtered out is marked unfiltered as well as
                    // hidden, so select-all, check aggregation and status aggregation skip it.
                    if (uic.clashesFiltered == 0)
                    {
                        uic.IsFiltered = false;
                        uic.IsVisible = false;
                    }
                    else
                    {
                        // Test rows appear only while the All row is expanded. clashesFiltered is
                        // a plain field, so the Clashes text needs an explicit notification.
                        uic.IsVisible = uic.IsFiltered && uicAll.IsExpanded.Value;
                        uic.NotifyPropertyChanged("Clashes");
                    }
                    uicCur_Test = uic; // search visibility for clashes inside
                }
                else
                {
                    clash_visibility(uic);
                }
            }

            // Order matters: the aggregate counts are final before the All row's text is
            // refreshed, and the check and status aggregates read the IsFiltered flags set above.
            uicAll.NotifyPropertyChanged("Clashes");
            tclashesCheckUpdate();
            tclashesStatusUpdate();
            tclashes_VisibilityFilterUpdate();
        }

        /// <summary>
        /// True when the row is the focused selection or one of several selected rows; used to
        /// spread a check or expand change across a multi-selection.
        /// </summary>
        private bool tclashes_is_selected(UIClash uic)
        {
            if (lstUIClashes.SelectedItem == uic)
            {
                return true;
            }
            return lstUIClashes.SelectedItems.Contains(uic);
        }

        /// <summary>
        /// Rebuilds the tri-state checks of Test and All rows from the clash rows. Within a group
        /// only filtered, checkable clashes count: their common IsChecked becomes the test's value,
        /// or null when they differ. A group is folded into its test when the next Test row or the
        /// list end is reached, which is why test_check_set runs before the group state is reset
        /// and once more after the loop. Example: test A with one checked and one unchecked clash
        /// gives null, test B with one checked clash gives true, and the All row becomes null.
        /// </summary>
        private void tclashesCheckUpdate()
        {
            if (uiclashes.Count == 0)
            {
                return;
            }

            // Setting IsChecked on Test and All rows below calls tclashes_OnCheckChanged through
            // the setter; this flag keeps the two methods from re-entering each other.
            if (tclashes_OnCheckChanged_processing)
            {
                return;
            }

            tclashes_OnCheckChanged_processing = true;

            UIClash uicAll = uiclashes[0];
            bool? all_check = null;
            bool all_inited = false;
            bool all_import = false;
            bool all_enabled = false;

            UIClash uicCur_Test = null;
            bool? test_check = null;
            bool test_inited = false;
            bool test_import = false;

            // Folds one clash into the current group. The first counted clash initialises
            // test_check and any later differing value turns it into null; test_import records
            // that at least one counted clash is checked.
            Action<UIClash> clash_check = (UIClash cur) =>
            {
                if (cur.IsFiltered && cur.IsCheckedEnabled)
                {
                    if (test_inited)
                    {
                        if (test_check != cur.IsChecked)
                        {
                            test_check = null;
                        }
                    }
                    else
                    {
                        test_check = cur.IsChecked;
                        test_inited = true;
                    }

                    if (cur.IsChecked == true)
                    {
                        test_import = true;
                    }
                }
            };
            // Closes the current group. A test without any counted clash is shown checked but
            // disabled and is left out of the All aggregate. Otherwise it is enabled and its value
            // is merged into all_check the same way clashes merge into a test, while all_import
            // and all_enabled collect whether any group has a checked clash or an enabled test.
            Action<UIClash> test_check_set = (UIClash cur) =>
            {
                if (uicCur_Test != null && uicCur_Test.IsFiltered)
                {
                    if (!test_inited)
                    {
                        test_check = true;
                        uicCur_Test.IsCheckedEnabled = false;
                    }
                    else
                    {
                        uicCur_Test.IsCheckedEnabled = true;

                        if (all_inited)
                        {
                            if (all_check != test_check)
                            {
                                all_check = null;
                            }
                        }
                        else
                        {
                            all_check = test_check;
                            all_inited = true;
                        }
                        if (test_import)
                        {
                            all_import = true;
                        }
                        all_enabled = true;
                    }
                    // Assigning runs the IsChecked setter, whose callback returns early because
                    // the processing flag is set.
                    uicCur_Test.IsChecked = test_check;
                }
            };
            for (int i = 1; i < uiclashes.Count; i++)
            {
                UIClash uic = uiclashes[i];
                if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    test_check_set(uic);
                    uicCur_Test = uic;
                    test_inited = false;
                    test_check = null;
                    test_import = false;
                }
                else
                {
                    clash_check(uic);
                }
            }
            // Flushes the last group, which no following Test row closes.
            test_check_set(null);

            uicAll.IsChecked = all_check;
            uicAll.IsCheckedEnabled = all_enabled;

            // Export is enabled when a filtered checkable clash is checked or markersChanged finds
            // new or linked rows that need syncing.
            tclashes_SyncEnabled = all_import || markersChanged();
            tclashes_Export.IsEnabled = tclashes_SyncEnabled;

            tclashes_OnCheckChanged_processing = false;
        }

        /// <summary>
        /// Re-entrancy guard shared by tclashes_OnCheckChanged and tclashesCheckUpdate, both of
        /// which assign IsChecked on other rows.
        /// </summary>
        bool tclashes_OnCheckChanged_processing = false;

        /// <summary>
        /// Runs from the UIClash.IsChecked setter when a row's stored check changes. Rows not in
        /// uiclashes are ignored, which covers rows of a new list whose checks tclashes_merge sets
        /// before they are added. The new value is applied to the row and its filtered children,
        /// then to every other filtered row of a multi-selection containing this row, and finally
        /// the aggregates are rebuilt.
        /// </summary>
        private void tclashes_OnCheckChanged(UIClash uic)
        {
            if (tclashes_OnCheckChanged_processing)
            {
                return;
            }

            if (uiclashes.IndexOf(uic) < 0)
            {
                return;
            }

            tclashes_OnCheckChanged_processing = true;
            // A mixed (null) value coming from the tri-state checkbox is applied as unchecked.
            bool check = uic.IsChecked == true ? true : false;
            tclashes_OnCheckChanged_process(uic, check);
            if (tclashes_is_selected(uic) && lstUIClashes.SelectedItems.Count > 1)
            {
                foreach (var sel in lstUIClashes.SelectedItems)
                {
                    UIClash _uic = sel as UIClash;
                    if (_uic != uic && _uic.IsFiltered)
                    {
                        tclashes_OnCheckChanged_process(_uic, check);
                    }
                }
            }
            // The guard is released before tclashesCheckUpdate, which sets and clears it itself;
            // leaving it set would make that call return at once.
            tclashes_OnCheckChanged_processing = false;

            tclashesCheckUpdate();
        }

        /// <summary>
        /// Pushes a check value down the hierarchy: the All row passes it to each filtered test, a
        /// test sets itself and passes it to each filtered clash up to the next Test row, and a
        /// clash takes it unless IsDisabledByStatus is set. A linked clash still reads back as
        /// checked, since IsChecked returns true whenever loadedGUID is set.
        /// </summary>
        private void tclashes_OnCheckChanged_process(UIClash uic, bool check)
        {
            if (uic.ItemType == UIClash.ItemTypeEnum.All)
            {
                for (int i = 0; i < uiclashes.Count; i++)
                {
                    UIClash _uic = uiclashes[i];
                    if (_uic.ItemType == UIClash.ItemTypeEnum.Test && _uic.IsFiltered)
                    {
                        tclashes_OnCheckChanged_process(_uic, check);
                    }
                }
                return;
            }
            if (uic.ItemType == UIClash.ItemTypeEnum.Test)
            {
                uic.IsChecked = check;
                for (int i = uiclashes.IndexOf(uic) + 1; i < uiclashes.Count; i++)
                {
                    UIClash _uic = uiclashes[i];
                    if (_uic.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        break;
                    }
                    if (_uic.ItemType == UIClash.ItemTypeEnum.Clash && _uic.IsFiltered)
                    {
                        tclashes_OnCheckChanged_process(_uic, check);
                    }
                }
                return;
            }
            if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
            {
                if (!uic.IsDisabledByStatus)
                {
                    uic.IsChecked = check;
                }
            }
        }

        /// <summary>
        /// Reacts to a row's IsExpanded change from the UIClash setter. For the All row every
        /// filtered test becomes visible or hidden with it and is collapsed; for a test its
        /// filtered clashes follow the new state and, when it is part of a multi-selection, every
        /// other selected filtered test gets the same state. The view is refreshed at the end.
        /// </summary>
        private void tclashes_OnExpandChanged(UIClash uic)
        {
            int id = uiclashes.IndexOf(uic);
            if (id >= 0)
            {
                bool expanded = uic.IsExpanded.Value;
                if (uic.ItemType == UIClash.ItemTypeEnum.All)
                {
                    // Raised while the All row collapses its tests so that the nested calls caused
                    // by setting IsExpanded do not spread across the multi-selection.
                    tclashes_OnExpandChanged_processing = true;
                    for (int i = 0; i < uiclashes.Count; i++)
                    {
                        UIClash _uic = uiclashes[i];
                        if (_uic.ItemType == UIClash.ItemTypeEnum.Test && _uic.IsFiltered)
                        {
                            _uic.IsVisible = expanded;
                            // Collapsing goes through the setter, which calls this method for the
                            // test when its state really changes and so hides its clashes.
                            _uic.IsExpanded = false;
                        }
                    }
                    tclashes_OnExpandChanged_processing = false;
                }
                else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    for (int i = id + 1; i < uiclashes.Count; i++)
                    {
                        UIClash _uic = uiclashes[i];
                        if (_uic.ItemType == UIClash.ItemTypeEnum.Test)
                        {
                            break;
                        }
                        if (_uic.IsFiltered)
                        {
                            _uic.IsVisible = expanded;
                        }
                    }

                    // The flag keeps each selected test's own call from spreading the change
                    // across the selection again.
                    if (tclashes_is_selected(uic) && !tclashes_OnExpandChanged_processing && lstUIClashes.SelectedItems.Count > 1)
                    {
                        tclashes_OnExpandChanged_processing = true;
                        foreach (var sel in lstUIClashes.SelectedItems)
                        {
                            UIClash _uic = sel as UIClash;
                            if (_uic.ItemType == UIClash.ItemTypeEnum.Test && _uic.IsFiltered)
                            {
                                _uic.IsExpanded = expanded;
                            }
                        }
                        tclashes_OnExpandChanged_processing = false;
                    }
                }
                tclashes_VisibilityFilterUpdate();
            }
        }

        /// <summary>
        /// Guard used by tclashes_OnExpandChanged while it sets IsExpanded on other rows.
        /// </summary>
        bool tclashes_OnExpandChanged_processing = false;
        /// <summary>
        /// Whether Export may be enabled; computed by tclashesCheckUpdate and cleared when the list
        /// is empty.
        /// </summary>
        bool tclashes_SyncEnabled = false;
        /// <summary>
        /// Project whose scene description stores mapping changes; set by Init.
        /// </summary>
        ralveto.Project project = null;
        vim.SyncClashesOptions syncClashesOptions;
        /// <summary>
        /// Options of the previous sync, passed to Init. When neither side's status changed, a
        /// difference between its maps and the current maps for the same status pair still counts
        /// as a change, so editing the mapping leads to a resync.
        /// </summary>
        vim.SyncClashesOptions prevSyncClashesOptions;
        SyncClashesPresets syncClashesPresets;
        /// <summary>
        /// One-shot callback to the caller: answered true after Export and false when the window
        /// closes; it is set to null before being invoked so only one answer is ever given.
        /// </summary>
        Action<bool> tclashes_answer;
        DorviLin.AppCadMirrorClient tclashes_appCad;
        /// <summary>
        /// Set while code changes the matching combo boxes so their SelectionChanged handlers
        /// neither write options nor refresh.
        /// </summary>
        bool tclashes_matching_ignore;
        bool tclashes_update_preview_ignore;
        bool tclashes_box_height_as_level_ignore;
        /// <summary>
        /// Guards the slider's ValueChanged handler; raised in the constructor and lowered in Init
        /// before the stored scale is applied.
        /// </summary>
        bool Tclashes_box_slider_ignore;
        /// <summary>
        /// Copy of the preview combo index taken on the UI thread before matching tasks start;
        /// isUpdateSnapshot reads it when running off that thread.
        /// </summary>
        int tclashes_update_preview_index;

        /// <summary>
        /// List-dependent buttons need at least one row and Export also needs tclashes_SyncEnabled;
        /// option controls depend only on the enable argument.
        /// </summary>
        public void tclashes_ButtonEnableAll(bool enable)
        {
            tclashes_search.IsEnabled = enable && uiclashes.Count > 0;
            tclashes_import_xml.IsEnabled = enable && uiclashes.Count > 0;
            tclashes_Export.IsEnabled = tclashes_SyncEnabled && enable && uiclashes.Count > 0;
            tclashes_Filter.IsEnabled = enable && uiclashes.Count > 0;
            tclashes_Mapping.IsEnabled = enable && uiclashes.Count > 0;
            tclashes_box_slider.IsEnabled = enable;
            tclashes_box_height_as_level.IsEnabled = enable;
            tclashes_matching.IsEnabled = enable;
            tclashes_matching_tests.IsEnabled = enable;
            tclashes_update_preview.IsEnabled = enable;
        }

        /// <summary>
        /// True while a side panel opened through tclashes_ed_begin_end is shown;
        /// OnStampAssigneeCheckChanged returns early while it is set.
        /// </summary>
        bool tclashes_edit = false;
        /// <summary>
        /// Shows or hides a side panel: the toolbar is disabled and the list overlaid while it is
        /// open, and the filter page is hidden for the duration if the filter toggle is selected.
        /// </summary>
        private void tclashes_ed_begin_end(FrameworkElement panel, bool begin, EventHandler completedEvent = null)
        {
            tclashes_ButtonEnableAll(!begin);
            AnimationHelper.ShowPanel(panel, begin, completedEvent);
            AnimationHelper.ShowDisable(tclashes_page_list_dis, begin);
            if (tclashes_Filter.IsSelected)
            {
                AnimationHelper.ShowPanel(tclashes_page_filter_clashes, !begin, null);
            }
            tclashes_edit = begin;
        }

        /// <summary>
        /// Adds a row and, for All or Test rows, the rows under it to the set, skipping rows
        /// already present, unfiltered rows and rows not in uiclashes. A test's range ends at the
        /// next Test row.
        /// </summary>
        private void tclashes_add_checked(HashSet<UIClash> set, UIClash uic)
        {
            if (set.Contains(uic))
            {
                return;
            }
            if (!uic.IsFiltered)
            {
                return;
            }
            int id = uiclashes.IndexOf(uic);
            if (id < 0)
            {
                return;
            }
            set.Add(uic);
            if (uic.ItemType == UIClash.ItemTypeEnum.All)
            {
                for (int i = 1; i < uiclashes.Count; i++)
                {
                    UIClash _uic = uiclashes[i];
                    tclashes_add_checked(set, _uic);
                }
                return;
            }
            if (uic.ItemType == UIClash.ItemTypeEnum.Test)
            {
                for (int i = id + 1; i < uiclashes.Count; i++)
                {
                    UIClash _uic = uiclashes[i];
                    if (_uic.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        break;
                    }
                    tclashes_add_checked(set, _uic);
                }
                return;
            }
        }

        /// <summary>
        /// Scores for comparing two sub-clash items: identical item guids give 1, the same pair of
        /// element ids in either order 0.8, one shared element id 0.4. Two groups with the same
        /// non-empty group name gain 0.1 on top of the normalised sum.
        /// </summary>
        private const float fullGuidCorrespondance = 1f;
        private const float correspoindanceByTwoItems = 0.8f;
        private const float correspoindanceByOneItem = 0.4f;
        private const float addForSameGroupNames = 0.1f;

        /// <summary>
        /// A candidate pair of groups is linked only when its score exceeds this value; see the
        /// worked numbers at match_tests.
        /// </summary>
        private const float pairThresholdValue = 0.21f;

        /// <summary>
        /// Limits the GetClashIds log line to its first occurrence.
        /// </summary>
        bool encouteredUnexpectedError = false;

        /// <summary>
        /// Aggregates clash statuses into Test and All rows the same way checks are aggregated: the
        /// common status of filtered clashes, or NUM when they differ (StatusStr shows NUM as the
        /// Multiple text). Example: clashes NEW and NEW give NEW for their test, and a second test
        /// with ACTIVE makes the All row NUM. A group closes when the next Test row or the end is
        /// reached.
        /// </summary>
        private void tclashesStatusUpdate()
        {
            if (uiclashes.Count == 0)
            {
                return;
            }

            UIClash uicAll = uiclashes[0];
            vim.Marker.Clash.NavisworksClashStatus all_status = vim.Marker.Clash.NavisworksClashStatus.NUM;
            bool all_inited = false;

            UIClash uicCur_Test = null;
            vim.Marker.Clash.NavisworksClashStatus test_status = vim.Marker.Clash.NavisworksClashStatus.NUM;
            bool test_inited = false;

            Action<UIClash> clash_status = (UIClash cur) =>
            {
                if (cur.IsFiltered)
                {
                    if (test_inited)
                    {
                        if (test_status != cur.Status)
                        {
                            test_status = vim.Marker.Clash.NavisworksClashStatus.NUM;
                        }
                    }
                    else
                    {
                        test_status = cur.Status;
                        test_inited = true;
                    }
                }
            };
            Action<UIClash> test_status_set = (UIClash cur) =>
            {
                // Unfiltered tests keep their old status and do not affect the All row; a filtered
                // test with no filtered clash gets NUM.
                if (uicCur_Test != null && uicCur_Test.IsFiltered)
                {
                    uicCur_Test.Status = test_status;

                    if (all_inited)
                    {
                        if (all_status != test_status)
                        {
                            all_status = vim.Marker.Clash.NavisworksClashStatus.NUM;
                        }
                    }
                    else
                    {
                        all_status = test_status;
                        all_inited = true;
                    }
                }
            };
            for (int i = 1; i < uiclashes.Count; i++)
            {
                UIClash uic = uiclashes[i];
                if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    test_status_set(uic);
                    uicCur_Test = uic;
                    test_inited = false;
                    test_status = vim.Marker.Clash.NavisworksClashStatus.NUM;
                }
                else
                {
                    clash_status(uic);
                }
            }
            test_status_set(null);

            uicAll.Status = all_status;
        }

        /// <summary>
        /// Count text for a filter button: 3 selected values give "3", none gives an empty string
        /// so no count appears.
        /// </summary>
        private string listCounts2String(List<string> lst)
        {
            int c = lst.Count;
            if (c > 0)
            {
                return string.Format("{0}", c);
            }
            return "";
        }
        /// <summary>
        /// Re-syncs one property filter with freshly counted values after a refresh: selected tags
        /// that no longer occur are dropped, the filter button is hidden when the property has no
        /// values at all, and the count text shows the remaining selections.
        /// </summary>
        private void tclashes_OnClashPropChanged(Marker.ClashProp prop)
        {
            Dictionary<string, int> dict = tclashes_GetClashPropsCounts(prop);
            List<string> lst = tclashes_filter.clash_lists[(int)prop];
            {
                int c = lst.Count;
                for (int i = 0; i < c; i++)
                {
                    string tag = lst[i];
                    if (!dict.ContainsKey(tag))
                    {
                        // Removing in place shifts the next element into index i, so i and the
                        // bound c step back to avoid skipping it.
                        lst.RemoveAt(i);
                        --i;
                        --c;
                    }
                }
            }
            Visibility vis = tclashes_GetClashProps(prop).Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            switch (prop)
            {
                case Marker.ClashProp.Discipline:
                    tclashes_filter_border_clashes_discipline.Visibility = vis;
                    tclashes_filter_clashes_discipline_count.Text = listCounts2String(lst);
                    break;
                case Marker.ClashProp.Category:
                    tclashes_filter_border_clashes_category.Visibility = vis;
                    tclashes_filter_clashes_category_count.Text = listCounts2String(lst);
                    break;
                case Marker.ClashProp.Level:
                    tclashes_filter_border_clashes_level.Visibility = vis;
                    tclashes_filter_clashes_level_count.Text = listCounts2String(lst);
                    break;
                case Marker.ClashProp.SourceFile:
                    tclashes_filter_border_clashes_src.Visibility = vis;
                    tclashes_filter_clashes_src_count.Text = listCounts2String(lst);
                    break;
                case Marker.ClashProp.Test:
                    tclashes_filter_border_clashes_test.Visibility = vis;
                    tclashes_filter_clashes_test_count.Text = listCounts2String(lst);
                    break;
                case Marker.ClashProp.GridLine1:
                    tclashes_filter_border_clashes_gridx.Visibility = vis;
                    tclashes_filter_clashes_gridx_count.Text = listCounts2String(lst);
                    break;
                case Marker.ClashProp.GridLine2:
                    tclashes_filter_border_clashes_gridy.Visibility = vis;
                    tclashes_filter_clashes_gridy_count.Text = listCounts2String(lst);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Per-property data for the seven ClashProp values, indexed by their int: sorted distinct
        /// values and occurrence counts. tclashes_reset_props replaces both arrays before each
        /// rebuild and tclashes_addClash fills them.
        /// </summary>
        List<string>[] tclashes_clashPropsLists = null;
        Dictionary<string, int>[] tclashes_clashPropsCounts = null;
        /// <summary>
        /// Returns the live list for a property, or a fresh empty list for an index outside 0 to 6.
        /// Callers that hand it to a dialog copy it first.
        /// </summary>
        private List<string> tclashes_GetClashProps(Marker.ClashProp prop)
        {
            int pid = (int)prop;
            if (pid < 0 || pid >= 7)
            {
                return new List<string>();
            }
            return tclashes_clashPropsLists[(int)prop];
        }
        private Dictionary<string, int> tclashes_GetClashPropsCounts(Marker.ClashProp prop)
        {
            int pid = (int)prop;
            if (pid < 0 || pid >= 7)
            {
                return new Dictionary<string, int>();
            }
            return tclashes_clashPropsCounts[(int)prop];
        }

        /// <summary>
        /// Counts each of a marker's seven property value lists into tclashes_clashPropsCounts; a
        /// value seen for the first time is appended to the matching list, which is then sorted
        /// once. Example: values ["L2", "L1"] on an empty index give counts 1 and 1 and the list
        /// ["L1", "L2"]. The loop index is cast to Marker.PropEnum here while the filters cast the
        /// same ints to ClashProp.
        /// </summary>
        private void tclashes_addClash(vim.Marker m)
        {
            for (int i = 0; i < 7; i++)
            {
                List<string> lst = m.getPropList((Marker.PropEnum)i);
                if (lst != null)
                {
                    bool sort = false;
                    Dictionary<string, int> dict = tclashes_clashPropsCounts[i];
                    if (lst.Count > 0)
                    {
                        for (int j = 0; j < lst.Count; j++)
                        {
                            string t = lst[j];
                            if (dict.ContainsKey(t))
                            {
                                dict[t]++;
                            }
                            else
                            {
                                dict.Add(t, 1);
                                tclashes_clashPropsLists[i].Add(t);
                                sort = true;
                            }
                        }
                        if (sort)
                        {
                            tclashes_clashPropsLists[i].Sort();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns every filter to its initial state: no selected tags, OR mode on for Test,
        /// SourceFile, Level, GridLine1 and GridLine2 and off for the rest, no status filter and
        /// empty count texts. When the all radio is already checked, setting it again would change
        /// nothing, so the filter pass is run directly; otherwise the radio is switched to all.
        /// </summary>
        private void tclashes_filters_reset()
        {
            if (tclashes_filter == null)
            {
                return;
            }
            tclashes_filter.clashes = MarkerFilter.Clashes.All;
            for (int i = 0; i < 7; i++)
            {
                tclashes_filter.clash_lists[i].Clear();
                tclashes_filter.clash_or[i] = false;
            }

            tclashes_status_filter.statuses.Clear();

            tclashes_filter.clash_or[(int)Marker.ClashProp.Test] = true;
            tclashes_filter.clash_or[(int)Marker.ClashProp.SourceFile] = true;
            tclashes_filter.clash_or[(int)Marker.ClashProp.Level] = true;
            tclashes_filter.clash_or[(int)Marker.ClashProp.GridLine1] = true;
            tclashes_filter.clash_or[(int)Marker.ClashProp.GridLine2] = true;
            tclashes_filter_clashes_status_count.Text = "";
            tclashes_filter_clashes_discipline_count.Text = "";
            tclashes_filter_clashes_category_count.Text = "";
            tclashes_filter_clashes_level_count.Text = "";
            tclashes_filter_clashes_src_count.Text = "";
            tclashes_filter_clashes_test_count.Text = "";
            tclashes_filter_clashes_gridx_count.Text = "";
            tclashes_filter_clashes_gridy_count.Text = "";

            if (tclashes_filter_all.IsChecked == true)
            {
                tclashesFilterUpdate();
            }
            else
            {
                tclashes_filter_all.IsChecked = true;
            }
        }

        private void tclashes_TextFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            tclashesFilterUpdate();
        }

        private void tclashes_TextFilter_remove_Click(object sender, RoutedEventArgs e)
        {
            tclashes_TextFilter.Text = null;
        }

        /// <summary>
        /// Status filter and property filter applied to clash rows in tclashesFilterUpdate; both
        /// are reset by tclashes_filters_reset.
        /// </summary>
        UIClashStatusFilter tclashes_status_filter = new UIClashStatusFilter();
        MarkerFilter tclashes_filter = new MarkerFilter();
        /// <summary>
        /// Shows the tag dialog over the list: the toolbar is disabled, the list overlaid and the
        /// filter page hidden while the dialog is open, all restored when it closes.
        /// </summary>
        private void tclashes_filter_begin_end(FrameworkElement panel, bool begin, EventHandler completedEvent = null)
        {
            tclashes_ButtonEnableAll(!begin);
            AnimationHelper.ShowDisable(tclashes_page_list_dis, begin);
            AnimationHelper.ShowPanel(tclashes_page_filter_clashes, !begin, null);
            AnimationHelper.ShowPanel(panel, begin, completedEvent);
        }

        private void tclashes_filter_imported_Checked(object sender, RoutedEventArgs e)
        {
            tclashesFilterUpdate();
        }

        /// <summary>
        /// Opens the tag dialog for one property with a copy of all values found, so the dialog
        /// cannot alter the source list. lst is the filter's own selection list, handed to the
        /// dialog directly; after an accepted dialog its count text is refreshed, the OR flag
        /// stored and the filter re-run. Nothing opens when the property has no values.
        /// </summary>
        private void tclashes_filter_clashes_prop_OnClick(Marker.ClashProp prop)
        {
            List<string> source_1 = tclashes_GetClashProps(prop);
            if (source_1.Count == 0)
            {
                return;
            }
            List<string> source = new List<string>(source_1);

            // The dialog gets the negated OR flag and returns a cross value that is negated again
            // when stored, so accepting without changes leaves clash_or as it was.
            bool? or = !tclashes_filter.clash_or[(int)prop];

            List<string> lst = tclashes_filter.clash_lists[(int)prop];
            var dlg = tclashes_page_filter_tags;
            dlg.Init(source, lst, or, false, (res, cross) =>
            {
                tclashes_filter_begin_end(dlg, false);
                if (res)
                {
                    switch (prop)
                    {
                        case Marker.ClashProp.Discipline:
                            tclashes_filter_clashes_discipline_count.Text = listCounts2String(lst);
                            break;
                        case Marker.ClashProp.Category:
                            tclashes_filter_clashes_category_count.Text = listCounts2String(lst);
                            break;
                        case Marker.ClashProp.Level:
                            tclashes_filter_clashes_level_count.Text = listCounts2String(lst);
                            break;
                        case Marker.ClashProp.SourceFile:
                            tclashes_filter_clashes_src_count.Text = listCounts2String(lst);
                            break;
                        case Marker.ClashProp.Test:
                            tclashes_filter_clashes_test_count.Text = listCounts2String(lst);
                            break;
                        case Marker.ClashProp.GridLine1:
                            tclashes_filter_clashes_gridx_count.Text = listCounts2String(lst);
                            break;
                        case Marker.ClashProp.GridLine2:
                            tclashes_filter_clashes_gridy_count.Text = listCounts2String(lst);
                            break;
                        default:
                            break;
                    }
                    tclashes_filter.clash_or[(int)prop] = !cross.Value;
                    tclashesFilterUpdate();
                }
            }, true);
            tclashes_filter_begin_end(dlg, true);
        }

        /// <summary>
        /// Status filter dialog. The five selectable statuses are shown by display name and the
        /// current filter is turned into names; after acceptance the filter is rebuilt by testing
        /// the ints 0 to 4, cast to the status enum, against the accepted names, so statuses are
        /// kept as ints. null is passed for the OR choice because the status filter has none.
        /// </summary>
        private void tclashes_filter_clashes_status_Click(object sender, RoutedEventArgs e)
        {
            List<string> source = new List<string>(5);
            source.Add(UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.NEW));
            source.Add(UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.ACTIVE));
            source.Add(UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.REVIEWED));
            source.Add(UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.APPROVED));
            source.Add(UIClash.StatusStr(vim.Marker.Clash.NavisworksClashStatus.RESOLVED));

            List<string> lst = new List<string>();
            foreach (int st in tclashes_status_filter.statuses)
            {
                lst.Add(UIClash.StatusStr((vim.Marker.Clash.NavisworksClashStatus)st));
            }
            var dlg = tclashes_page_filter_tags;
            dlg.Init(source, lst, null, false, (res, cross) =>
            {
                tclashes_filter_begin_end(dlg, false);
                if (res)
                {
                    tclashes_status_filter.statuses.Clear();
                    for (int i = 0; i < 5; i++)
                    {
                        if (lst.Contains(UIClash.StatusStr((vim.Marker.Clash.NavisworksClashStatus)i)))
                        {
                            tclashes_status_filter.statuses.Add(i);
                        }
                    }
                    // The count text shows how many statuses are selected; empty means no status
                    // filter.
                    if (tclashes_status_filter.statuses.Count > 0)
                    {
                        tclashes_filter_clashes_status_count.Text = tclashes_status_filter.statuses.Count.ToString();
                    }
                    else
                    {
                        tclashes_filter_clashes_status_count.Text = "";
                    }
                    tclashesFilterUpdate();
                }
            }, false);
            tclashes_filter_begin_end(dlg, true);
        }

        private void tclashes_filter_clashes_discipline_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.Discipline);
        }
        private void tclashes_filter_clashes_category_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.Category);
        }
        private void tclashes_filter_clashes_level_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.Level);
        }
        private void tclashes_filter_clashes_src_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.SourceFile);
        }
        private void tclashes_filter_clashes_test_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.Test);
        }
        private void tclashes_filter_clashes_gridx_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.GridLine1);
        }
        private void tclashes_filter_clashes_gridy_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filter_clashes_prop_OnClick(Marker.ClashProp.GridLine2);
        }
        private void tclashes_filter_clashes_clear_all_Click(object sender, RoutedEventArgs e)
        {
            tclashes_filters_reset();
        }
        /// <summary>
        /// Toggles the filter panel; it opens only when rows exist but can always be closed.
        /// </summary>
        private void tclashes_Filter_Click(object sender, RoutedEventArgs e)
        {
            if (uiclashes.Count > 0 || tclashes_Filter.IsSelected)
            {
                tclashes_Filter.IsSelected = !tclashes_Filter.IsSelected;
                AnimationHelper.ShowPanel(tclashes_page_filter_clashes, tclashes_Filter.IsSelected, null);
            }
        }

        #region Stamp/Assignee
        /// <summary>
        /// Item sources for the stamp tree and the assignee list, rebuilt each time the panel
        /// opens.
        /// </summary>
        public ObservableCollection<UIStampFolder> stampFolders = new ObservableCollection<UIStampFolder>();
        public ObservableCollection<UIAssignee> assignees = new ObservableCollection<UIAssignee>();

        #region TreeView API
        /// <summary>
        /// Finds the TreeViewItem holding a data item, searching down from a container. Each level
        /// is expanded and has its template applied so child containers exist; with a virtualizing
        /// panel each index is brought into view to force its container to be generated. Branches
        /// that do not contain the item are collapsed again, leaving only the path to it open.
        /// Throws ArgumentNullException on null arguments and returns null when nothing matches.
        /// </summary>
        static TreeViewItem GetTreeViewItem(ItemsControl container, object item)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }
            if (container.DataContext == item)
            {
                return container as TreeViewItem;
            }

            // A collapsed item has no generated child containers, so the container is expanded
            // first.
            if (container is TreeViewItem && !((TreeViewItem)container).IsExpanded)
            {
                container.SetValue(TreeViewItem.IsExpandedProperty, true);
            }

            // Find the container
            container.ApplyTemplate();
            ItemsPresenter itemsPresenter =
                container.Template.FindName("ItemsHost", container) as ItemsPresenter;

            if (itemsPresenter != null)
            {
                itemsPresenter.ApplyTemplate();
            }
            else
            {
                // Templates without an ItemsHost part are searched for an ItemsPresenter in the
                // visual tree, with one layout pass if none exists yet.
                itemsPresenter = FindVisualChild<ItemsPresenter>(container);
                if (itemsPresenter == null)
                {
                    container.UpdateLayout();
                    itemsPresenter = FindVisualChild<ItemsPresenter>(container);
                }
            }
            // The first visual child of the presenter is taken as the items panel.
            Panel panel = (Panel)VisualTreeHelper.GetChild(itemsPresenter, 0);
            UIElementCollection ucol = panel.Children;

            VirtualizingPanel virtualizingPanel = panel as VirtualizingPanel;

            for (int i = 0, count = container.Items.Count; i < count; i++)
            {
                TreeViewItem subContainer;
                if (virtualizingPanel != null)
                {
                    // Bring the item into view so 
                    // that the container will be generated.
                    virtualizingPanel.BringIndexIntoViewPublic(i);

                    subContainer =
                        (TreeViewItem)container.ItemContainerGenerator.
                        ContainerFromIndex(i);
                }
                else
                {
                    subContainer =
                        (TreeViewItem)container.ItemContainerGenerator.
                        ContainerFromIndex(i);

                    // Bring the item into view to maintain the 
                    // same behavior as with a virtualizing panel.
                    subContainer.BringIntoView();
                }

                if (subContainer != null)
                {
                    // Search the next level for the object.
                    TreeViewItem resultContainer = GetTreeViewItem(
                        subContainer, item);
                    if (resultContainer != null)
                    {
                        return resultContainer;
                    }
                    else
                    {
                        // The object is not under this TreeViewItem
                        // so collapse it.
                        subContainer.IsExpanded = false;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first search of the visual tree returning the first descendant of type T; each
        /// child is checked before its own descendants.
        /// </summary>
        static T FindVisualChild<T>(Visual visual) where T : Visual
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(visual); i++)
            {
                Visual child = VisualTreeHelper.GetChild(visual, i) as Visual;
                if (child != null)
                {
                    T correctlyTyped = child as T;
                    if (correctlyTyped != null)
                    {
                        return correctlyTyped;
                    }

                    T descendent = FindVisualChild<T>(child);
                    if (descendent != null)
                    {
                        return descendent;
                    }
                }
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Tree entry for one stamp (node preset). Title is read from the loaded preset on every
        /// access, as "(abbr) title" when an abbreviation exists, the plain title otherwise and
        /// empty when the preset is not loaded.
        /// </summary>
        public class UIStamp : INotifyPropertyChanged
        {
            public Guid presetGuid;
            public string Title
            {
                get
                {
                    MarkerPreset preset = vim.Marker.api.Presets.GetLoaded(presetGuid);
                    if (preset == null)
                    {
                        return string.Empty;
                    }
                    if (string.IsNullOrEmpty(preset.StampAbbr))
                    {
                        return preset.Title;
                    }
                    return "(" + preset.StampAbbr + ") " + preset.Title;
                }
            }

            public bool IsVisible
            {
                get
                {
                    // Reads the filter text through App.THIS.clashesWindow, so this is only
                    // meaningful while this window is open; matching is a case-insensitive
                    // substring test on Title.
                    string filter = App.THIS.clashesWindow.stamp_assignee_filter.Text;
                    if (!string.IsNullOrEmpty(filter) && Title.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) < 0)
                    {
                        return false;
                    }
                    return true;
                }
            }

            private bool isSelected = false;
            public bool IsSelected
            {
                get { return isSelected; }
                set
                {
                    if (isSelected != value)
                    {
                        isSelected = value;
                        NotifyPropertyChanged();
                    }
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Tree folder grouping stamps by parent preset. The Items setter raises a change
        /// notification, which is how re-sorted items reach the tree.
        /// </summary>
        public class UIStampFolder : INotifyPropertyChanged
        {
            public Guid presetGuid;
            public virtual string Title { get; set; }
            private ObservableCollection<UIStamp> items = new ObservableCollection<UIStamp>();
            public ObservableCollection<UIStamp> Items
            {
                get { return items; }
                set
                {
                    items = value;
                    NotifyPropertyChanged();
                }
            }
            /// <summary>
            /// A folder is visible when any of its stamps matches the filter.
            /// </summary>
            public virtual bool IsVisible
            {
                get
                {
                    foreach (UIStamp stamp in items)
                    {
                        if (stamp.IsVisible)
                        {
                            return true;
                        }
                    }
                    return false;
                }
            }
            public virtual bool IsFolder
            {
                get { return true; }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Fixed first tree entry meaning no own stamp; always visible and not a folder. Selecting
        /// it clears the preset in stampItems_SelectedItemChanged.
        /// </summary>
        public class UIStampInherited : UIStampFolder
        {
            public override string Title
            {
                get { return LocResources.Resources.Inherited; }
                set { }
            }
            public override bool IsVisible
            {
                get { return true; }
            }
            public override bool IsFolder
            {
                get { return false; }
            }
        }

        /// <summary>
        /// Variant shown when the panel is opened for the All row; only its title differs.
        /// </summary>
        public class UIStampInheritedAll : UIStampInherited
        {
            public override string Title
            {
                get { return LocResources.Resources.Not_set; }
                set { }
            }
        }

        /// <summary>
        /// Assignee list entry wrapping a team user; Title is the user's full name, or null when no
        /// user is set.
        /// </summary>
        public class UIAssignee : INotifyPropertyChanged
        {
            public ralveto.Project.TeamUser user;
            public virtual string Title
            {
                get
                {
                    return user?.FullName;
                }
            }
            private bool isSelected = false;
            public bool IsSelected
            {
                get { return isSelected; }
                set
                {
                    if (isSelected != value)
                    {
                        isSelected = value;
                        NotifyPropertyChanged();
                    }
                }
            }
            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Fixed first assignee entry whose selection clears the assignee; the All-row variant
        /// below only changes the title.
        /// </summary>
        public class UIAssigneeInherited : UIAssignee
        {
            public override string Title
            {
                get { return LocResources.Resources.Inherited; }
            }
        }
        public class UIAssigneeInheritedAll : UIAssigneeInherited
        {
            public override string Title
            {
                get { return LocResources.Resources.Not_set; }
            }
        }

        /// <summary>
        /// Opens the stamp/assignee panel when a row's toggle is switched on. It builds the
        /// assignee list (inherited entry, then team users in natural order) and the stamp tree
        /// (inherited entry, then folder presets sorted by title with their stamps sorted, and a
        /// No_Category folder last for stamps whose parent is not a loaded folder; empty folders
        /// are left out). It then reads the row's preset, preselects the stored assignee or stamp,
        /// picks the tab and shows the panel.
        /// </summary>
        private void OnStampAssigneeCheckChanged(UIClash uic)
        {
            if (tclashes_edit)
            {
                return;
            }
            // Switching a toggle off also runs this handler; only a switch to on opens the panel.
            if (!uic.IsStampAssigneeChecked.Value)
            {
                return;
            }

            NaturalOrderComparer stringsComparer = new NaturalOrderComparer();

            List<ralveto.Project.TeamUser> users = new List<ralveto.Project.TeamUser>(markersTeam);
            users.Sort((ralveto.Project.TeamUser a, ralveto.Project.TeamUser b) => { return stringsComparer.Compare(a.FullName, b.FullName); });
            assignees.Clear();
            assignees.Add(uic.ItemType == UIClash.ItemTypeEnum.All ? new UIAssigneeInheritedAll() : new UIAssigneeInherited());
            foreach (var u in users)
            {
                assignees.Add(new UIAssignee()
                {
                    user = u,
                });
            }

            stampFolders.Clear();
            List<UIStampFolder> folders = new List<UIStampFolder>();
            Dictionary<Guid, UIStampFolder> foldersMap = new Dictionary<Guid, UIStampFolder>();
            List<vim.MarkerPreset> presets;
            vim.Marker.api.Presets.GetAllLoaded(out presets);
            foreach (var preset in presets)
            {
                // Only folder presets become folders; a second folder with the same guid is
                // ignored.
                if (preset.Role == MarkerPreset.NodeRole.Folder && !foldersMap.ContainsKey(preset.GUID))
                {
                    var f = new UIStampFolder()
                    {
                        presetGuid = preset.GUID,
                        Title = vim.Marker.api.Presets.GetLoaded(preset.GUID)?.Title,
                    };
                    foldersMap.Add(preset.GUID, f);
                    folders.Add(f);
                }
            }
            UIStampFolder other = new UIStampFolder()
            {
                presetGuid = Guid.Empty,
                Title = LocResources.Resources.No_Category,
            };
            foreach (var preset in presets)
            {
                if (preset.Role == MarkerPreset.NodeRole.Node)
                {
                    UIStamp s = new UIStamp()
                    {
                        presetGuid = preset.GUID,
                    };
                    UIStampFolder folder;
                    // Node presets whose parent is not a loaded folder go into the catch-all
                    // folder.
                    if (foldersMap.TryGetValue(preset.ParentGUID, out folder))
                    {
                        folder.Items.Add(s);
                    }
                    else
                    {
                        other.Items.Add(s);
                    }
                }
            }
            // The catch-all folder is appended after sorting so it comes last.
            folders.Sort((UIStampFolder a, UIStampFolder b) => { return stringsComparer.Compare(a.Title, b.Title); });
            if (other.Items.Count > 0)
            {
                folders.Add(other);
            }
            var comp = new Comparison<UIStamp>((UIStamp a, UIStamp b) => { return stringsComparer.Compare(a.Title, b.Title); });
            stampFolders.Add(uic.ItemType == UIClash.ItemTypeEnum.All ? new UIStampInheritedAll() : new UIStampInherited());
            foreach (UIStampFolder f in folders)
            {
                // Items are replaced by a sorted new collection so the setter notifies the tree.
                if (f.Items.Count > 1)
                {
                    var s = new List<UIStamp>(f.Items);
                    s.Sort(comp);
                    f.Items = new ObservableCollection<UIStamp>(s);
                }

                if (f.Items.Count > 0)
                {
                    stampFolders.Add(f);
                }
            }

            // The assignee view gets the text filter; stamp_assignee_close removes it again.
            assigneeItems.ItemsSource = assignees;
            var c1 = CollectionViewSource.GetDefaultView(assigneeItems.ItemsSource) as ListCollectionView;
            c1.Filter = assignee_Filter;
            stampItems.ItemsSource = stampFolders;

            // When the row belongs to a multi-selection, the toggle of every selected Test or All
            // row is switched on too, so the choice made in the panel applies to each of them.
            if (lstUIClashes.SelectedItems.Contains(uic) && lstUIClashes.SelectedItems.Count > 1)
            {
                foreach (var b in lstUIClashes.SelectedItems)
                {
                    UIClash uicSel = b as UIClash;
                    if (uicSel.ItemType != UIClash.ItemTypeEnum.Clash)
                    {
                        uicSel.IsStampAssigneeChecked = true;
                    }
                }
            }

            UIStamp uiStampSelected = null;
            int tabIndex = 0;
            {
                SyncClashesPreset preset = null;
                // The All row edits the default preset, stored under null guid and name; a test
                // uses its own preset and, lacking one, shows the default as the current choice.
                if (uic.ItemType == UIClash.ItemTypeEnum.All)
                {
                    preset = syncClashesPresets.GetPreset(null, null);
                }
                else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    preset = syncClashesPresets.GetPreset(uic.guid, uic.Name);
                    if (preset == null)
                    {
                        preset = syncClashesPresets.GetPreset(null, null);
                    }
                }
                if (preset != null)
                {
                    // A preset holds an assignee or a stamp: an assignee opens tab 1 with that
                    // user selected, a parseable stamp guid opens tab 0 with the stamp selected,
                    // anything else opens tab 0.
                    if (!string.IsNullOrEmpty(preset.assign))
                    {
                        foreach (var a in assignees)
                        {
                            if (a.user?.EMail == preset.assign)
                            {
                                a.IsSelected = true;
                                assigneeItems.ScrollIntoView(a);
                                break;
                            }
                        }
                        tabIndex = 1;
                    }
                    else if (!string.IsNullOrEmpty(preset.preset_guid))
                    {
                        Guid guid;
                        if (Guid.TryParse(preset.preset_guid, out guid))
                        {
                            UIStamp uis = null;
                            foreach (var b in stampFolders)
                            {
                                if (b is UIStampInherited)
                                {
                                    continue;
                                }
                                foreach (var s in b.Items)
                                {
                                    if (s.presetGuid == guid)
                                    {
                                        uis = s;
                                        break;
                                    }
                                }
                                if (uis != null)
                                {
                                    break;
                                }
                            }
                            if (uis != null)
                            {
                                uis.IsSelected = true;
                                uiStampSelected = uis;
                            }
                        }
                        tabIndex = 0;
                    }
                    else
                    {
                        tabIndex = 0;
                    }

                }
                else
                {
                    tabIndex = 0;
                }
                stamp_assignee_tabs.SelectedIndex = tabIndex;
                stamp_assignee_filter.Text = null;
                // After the panel's show animation completes, the tab is set again and the
                // selected stamp is located and scrolled into view; any exception from the tree
                // search is swallowed so it cannot disrupt the panel.
                tclashes_ed_begin_end(tclashes_page_stamp_assignee, true, new EventHandler((object a, EventArgs b) =>
                {
                    stamp_assignee_tabs.SelectedIndex = tabIndex;
                    if (uiStampSelected != null)
                    {
                        try
                        {
                            TreeViewItem tvi = GetTreeViewItem(stampItems, uiStampSelected);
                            tvi?.BringIntoView();
                        }
                        catch
                        {

                        }
                    }
                }));
            }
        }

        /// <summary>
        /// Assignee view filter: inherited entries always stay, other entries stay when the filter
        /// text is empty or found case-insensitively in Title. UIAssigneeInheritedAll derives from
        /// UIAssigneeInherited, so the first type test already covers it.
        /// </summary>
        private bool assignee_Filter(object _item)
        {
            UIAssignee item = _item as UIAssignee;

            if (item == null)
            {
                return false;
            }
            if (_item is UIAssigneeInherited || _item is UIAssigneeInheritedAll)
            {
                return true;
            }
            string filter = stamp_assignee_filter.Text;

            if (!string.IsNullOrEmpty(filter) && item.Title.IndexOf(filter, StringComparison.InvariantCultureIgnoreCase) < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Re-applies the text filter to both lists. While text is entered every real folder is
        /// expanded so matching stamps inside are visible; when a folder's container does not exist
        /// yet, one layout pass is forced before retrying.
        /// </summary>
        private void stamp_assignee_filter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (assigneeItems.ItemsSource != null)
            {
                CollectionViewSource.GetDefaultView(assigneeItems.ItemsSource).Refresh();
            }
            if (stampItems.ItemsSource != null)
            {
                CollectionViewSource.GetDefaultView(stampItems.ItemsSource).Refresh();
                if (!string.IsNullOrEmpty(stamp_assignee_filter.Text))
                {
                    foreach (UIStampFolder folder in stampFolders)
                    {
                        if (folder is UIStampInherited)
                        {
                            continue;
                        }

                        TreeViewItem tvi = stampItems.ItemContainerGenerator.ContainerFromItem(folder) as TreeViewItem;
                        if (tvi == null)
                        {
                            stampItems.UpdateLayout();
                            tvi = stampItems.ItemContainerGenerator.ContainerFromItem(folder) as TreeViewItem;
                        }
                        if (tvi != null)
                        {
                            tvi.IsExpanded = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the filter text and re-applies the filter at once.
        /// </summary>
        private void stamp_assignee_filter_remove_Click(object sender, RoutedEventArgs e)
        {
            stamp_assignee_filter.Text = null;
            stamp_assignee_filter_TextChanged(null, null);
        }

        /// <summary>
        /// Applies the chosen assignee to every row whose stamp/assignee toggle is on, then closes
        /// the panel. For the All row the default preset becomes an assignee-only preset, or is
        /// removed when the inherited entry was picked, and every test refreshes its StampAssignee
        /// text because tests show the default as inherited. For a test, a preset keyed by its guid
        /// and name is stored with the assignee (null for inherited).
        /// </summary>
        private void assigneeItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string assigned;
            if (assigneeItems.SelectedItem is UIAssigneeInherited)
            {
                assigned = null;
            }
            else
            {
                var item = assigneeItems.SelectedItem as UIAssignee;
                if (item == null)
                {
                    return;
                }
                // Non-inherited entries are created with a team user, so user is set here.
                assigned = item.user.EMail;
            }

            foreach (UIClash uic in uiclashes)
            {
                if (uic.IsStampAssigneeChecked == true)
                {
                    if (uic.ItemType == UIClash.ItemTypeEnum.All)
                    {                        
                        if (assigned != null)
                        {
                            syncClashesPresets.SetPreset(new SyncClashesPreset()
                            {
                                assign = assigned,
                            });
                        }
                        else
                        {
                            syncClashesPresets.SetPreset(null);
                        }
                        uic.NotifyPropertyChanged("StampAssignee");
                        foreach (UIClash uic1 in uiclashes)
                        {
                            if (uic1.ItemType == UIClash.ItemTypeEnum.Test)
                            {
                                uic1.NotifyPropertyChanged("StampAssignee");
                            }
                        }
                    }
                    else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        SyncClashesPreset preset = new SyncClashesPreset()
                        {
                            test_guid = uic.guid,
                            test_name = uic.Name,
                            assign = assigned,
                        };
                        syncClashesPresets.SetPreset(preset);
                        uic.NotifyPropertyChanged("StampAssignee");
                    }
                }
            }
            stamp_assignee_close();
        }

        /// <summary>
        /// Stamp counterpart of assigneeItems_SelectionChanged: a selected stamp stores its preset
        /// guid as text, the inherited entry stores null, with the same handling of All and Test
        /// rows. A selected folder is neither stamp nor inherited entry and returns without change.
        /// </summary>
        private void stampItems_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            string preset_guid;
            if (stampItems.SelectedItem is UIStampInherited)
            {
                preset_guid = null;
            }
            else
            {
                var item = stampItems.SelectedItem as UIStamp;
                if (item == null)
                {
                    return;
                }
                preset_guid = item.presetGuid.ToString();
            }

            foreach (UIClash uic in uiclashes)
            {
                if (uic.IsStampAssigneeChecked == true)
                {
                    if (uic.ItemType == UIClash.ItemTypeEnum.All)
                    {
                        if (preset_guid != null)
                        {
                            syncClashesPresets.SetPreset(new SyncClashesPreset()
                            {
                                preset_guid = preset_guid,
                            });
                        }
                        else
                        {
                            syncClashesPresets.SetPreset(null);
                        }
                        uic.NotifyPropertyChanged("StampAssignee");
                        foreach (UIClash uic1 in uiclashes)
                        {
                            if (uic1.ItemType == UIClash.ItemTypeEnum.Test)
                            {
                                uic1.NotifyPropertyChanged("StampAssignee");
                            }
                        }
                    }
                    else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                    {
                        SyncClashesPreset preset = new SyncClashesPreset()
                        {
                            test_guid = uic.guid,
                            test_name = uic.Name,
                            preset_guid = preset_guid
                        };
                        syncClashesPresets.SetPreset(preset);
                        uic.NotifyPropertyChanged("StampAssignee");
                    }
                }
            }
            stamp_assignee_close();
        }

        private void stamp_assignee_cancel_Click(object sender, RoutedEventArgs e)
        {
            stamp_assignee_close();
        }

        /// <summary>
        /// Closes the panel: the filter is removed from the assignee view before its source is
        /// unbound, every row's toggle is cleared (the resulting handler calls return early for a
        /// false value), and the toolbar is re-enabled.
        /// </summary>
        private void stamp_assignee_close()
        {
            (CollectionViewSource.GetDefaultView(assigneeItems.ItemsSource) as ListCollectionView).Filter = null;
            assigneeItems.ItemsSource = null;
            stampItems.ItemsSource = null;
            foreach (UIClash uic in uiclashes)
            {
                uic.IsStampAssigneeChecked = false;
            }
            tclashes_ed_begin_end(tclashes_page_stamp_assignee, false);
        }
        #endregion

        #region Mapping/Tolerances
        /// <summary>
        /// Opens the mapping dialog on the live options and, when they changed, persists them in
        /// the scene description and refreshes. With a stored description the options are rebuilt
        /// from defaults, the stored advanced part and the current non-advanced part; a result
        /// equal to the defaults is stored as null, and the description is written only when it
        /// differs from what is stored. Without one, a new description is written only when the
        /// options differ from the defaults. The refresh recomputes links and sync flags under the
        /// new mapping.
        /// </summary>
        private void tclashes_Mapping_Click(object sender, RoutedEventArgs e)
        {
            if (uiclashes.Count > 0)
            {
                vim.SyncClashesOptions all = new vim.SyncClashesOptions();
                // Snapshot taken before the dialog; the comparison afterwards detects changes
                // because the dialog is given syncClashesOptions itself.
                all.Set(syncClashesOptions, false);
                var mapping = new SyncClashesOptions(syncClashesOptions);
                mapping.ShowDialog();
                if (!vim.SyncClashesOptions.IsEquals(all, syncClashesOptions, false))
                {
                    ralveto.Project.SceneDesc sd = project.Prj4_GetSceneDesc(null);
                    {
                        vim.SyncClashesOptions default_all = new vim.SyncClashesOptions();
                        default_all.SetDefault(true);

                        if (sd != null)
                        {
                            vim.SyncClashesOptions scene_all = new vim.SyncClashesOptions();
                            scene_all.SetDefault(true);
                            if (sd.Data.sync_clashes_options != null)
                            {
                                scene_all.SetAndvaced(sd.Data.sync_clashes_options);
                            }
                            scene_all.Set(syncClashesOptions, false);

                            if (vim.SyncClashesOptions.IsEquals(scene_all, default_all, true))
                            {
                                scene_all = null;
                            }
                            if (!vim.SyncClashesOptions.IsEquals(sd.Data.sync_clashes_options, scene_all, true))
                            {
                                sd.Data.sync_clashes_options = scene_all;
                                project.Prj4_UpdateSceneDesc(sd.Data, null);
                            }
                        }
                        else
                        {
                            vim.SyncClashesOptions scene_all = new vim.SyncClashesOptions();
                            scene_all.Set(syncClashesOptions, false);
                            scene_all.SetDefaultAdvanced();
                            if (!vim.SyncClashesOptions.IsEquals(scene_all, default_all, true))
                            {
                                SceneDescContent sdc = new SceneDescContent();
                                sdc.apply_project_location = true;
                                sdc.sync_clashes_options = scene_all;
                                project.Prj4_UpdateSceneDesc(sdc, null);
                            }
                        }
                    }
                    tclashes_Refresh_Click(null, null);
                }
            }
        }
        #endregion

        #region Operations
        /// <summary>
        /// Fresh value lists and counters for the seven properties; must run before tclashes_make
        /// so the counts describe only the new data.
        /// </summary>
        private void tclashes_reset_props()
        {
            tclashes_clashPropsLists = new List<string>[7];
            tclashes_clashPropsCounts = new Dictionary<string, int>[7];
            for (int i = 0; i < 7; i++)
            {
                tclashes_clashPropsLists[i] = new List<string>();
                tclashes_clashPropsCounts[i] = new Dictionary<string, int>();
            }
        }
        /// <summary>
        /// Finishes a refresh: each property filter is re-synced with the new counts, then the
        /// filter pass sets visibility and aggregates.
        /// </summary>
        private void tclashes_end_Refresh()
        {
            for (int i = 0; i < 7; i++)
            {
                tclashes_OnClashPropChanged((Marker.ClashProp)i);
            }
            tclashesFilterUpdate();
        }
        /// <summary>
        /// Turns raw SMarkers into Marker objects, keeping only entries with both a clash guid and
        /// a test guid. Camera, snapshot, selections, section cuts, sheet and clash are copied, the
        /// current user becomes reporter, and the SMarker stays in m.data for later status and
        /// comment reads. The assigned value is resolved as an email first and as a full name
        /// second and stored as the team user's email; unresolved values leave Assigned null.
        /// </summary>
        private List<vim.Marker> tclashes_make_markers(List<vim.SMarker> smarkers)
        {
            List<vim.Marker> markers = new List<vim.Marker>();
            foreach (vim.SMarker marker in smarkers)
            {
                if (marker.clash != null && !string.IsNullOrEmpty(marker.clash.guid) && !string.IsNullOrEmpty(marker.clash.test_guid))
                {
                    marker.reporter = UserInfo.CurrentUserEMail;

                    vim.Marker.CameraTransform _CT = null;
                    if (marker.camera != null)
                    {
                        _CT = new Marker.CameraTransform(true, new vim.MarkerAPI.BindTransform(true), marker.camera);
                    }
                    Marker.Snapshot _SS = null;
                    if (marker.snapshot != null)
                    {
                        _SS = new Marker.Snapshot(marker.snapshot);
                    }
                    List<Marker.Selection> _S = null;
                    if (marker.selections != null)
                    {
                        _S = new List<Marker.Selection>();
                        foreach (vim.SMarker.Selection selection in marker.selections)
                        {
                            _S.Add(new Marker.Selection(selection));
                        }
                    }
                    List<Marker.Plane> _P = null;
                    if (marker.sectioncuts != null)
                    {
                        _P = new List<Marker.Plane>();
                        foreach (vim.SMarker.Plane sectioncut in marker.sectioncuts)
                        {
                            _P.Add(new Marker.Plane(true, new vim.MarkerAPI.BindTransform(true), sectioncut));
                        }
                    }
                    Marker.Sheet _SH = null;
                    if (marker.sheet != null)
                    {
                        _SH = new Marker.Sheet(true, new vim.MarkerAPI.BindTransform(true), marker.sheet);
                    }
                    Marker.Clash _C = null;
                    if (marker.clash != null)
                    {
                        _C = new Marker.Clash(marker.clash);
                    }
                    Marker m = new vim.Marker(new Marker.NewArgs()
                    {
                        GUID = marker.GUID,
                        reporter = marker.reporter,
                        camera = _CT,
                        snapshot = _SS,
                        sectioncuts = _P,
                        sheet = _SH,
                        clash = _C,
                    });
                    m.Selections = _S;
                    m.Title = marker.title;
                    m.StatusExtend = new Marker.StatusExt((Marker.StatusEnum)marker.status, true);
                    m.Priority = (Marker.PriorityEnum)marker.priority;
                    if (marker.tags != null && marker.tags.Count > 0)
                    {
                        m.Tags = marker.tags;
                    }
                    m.Assigned = null;
                    if (!string.IsNullOrEmpty(marker.assigned))
                    {
                        var tu = markersTeamUser(marker.assigned);
                        if (tu == null)
                        {
                            tu = markersTeamUserByFullName(marker.assigned);
                            if (tu != null)
                            {
                                m.Assigned = tu.EMail;
                            }
                        }
                        else
                        {
                            m.Assigned = tu.EMail;
                        }
                    }
                    m.data = marker;
                    markers.Add(m);
                }
            }
            return markers;
        }
        /// <summary>
        /// Builds a fresh flat row list from raw markers: groups markers by test guid (the first
        /// marker's Test text names the group), sorts tests by name, and emits the All row, then
        /// for each test its Test row and its sorted clash rows, counting property values for the
        /// filters on the way. The local list shadows the uiclashes field, which only the caller
        /// replaces. An empty result means no usable marker.
        /// </summary>
        private List<UIClash> tclashes_make(List<vim.SMarker> smarkers)
        {
            List<UIClash> uiclashes = new List<UIClash>();

            List<vim.Marker> markers = tclashes_make_markers(smarkers);

            if (markers.Count == 0)
            {
                return uiclashes;
            }

            Dictionary<string, ClashTest> map_tests = new Dictionary<string, ClashTest>();
            Dictionary<string, List<vim.Marker>> map_marks = new Dictionary<string, List<vim.Marker>>();
            foreach (vim.Marker mrk in markers)
            {
                string testKey = mrk.clash.test_guid;
                if (!string.IsNullOrEmpty(testKey))
                {
                    if (!map_tests.ContainsKey(testKey))
                    {
                        map_tests.Add(testKey, new ClashTest()
                        {
                            name = mrk.clash.Test,
                            guid = testKey,
                        });
                    }
                    if (map_marks.ContainsKey(testKey))
                    {
                        map_marks[testKey].Add(mrk);
                    }
                    else
                    {
                        List<Marker> marks = new List<Marker>();
                        marks.Add(mrk);
                        map_marks.Add(testKey, marks);
                    }
                }
            }

            List<ClashTest> tests = new List<ClashTest>();
            foreach (KeyValuePair<string, ClashTest> kp in map_tests)
            {
                tests.Add(kp.Value);
            }
            // String.Compare without options is culture-sensitive, so test order follows the
            // current culture's rules.
            tests.Sort(new Comparison<ClashTest>((ClashTest x, ClashTest y) => { return String.Compare(x.name, y.name); }));
            // The All row starts collapsed and visible; tclashes_merge later copies the previous
            // expand state or expands it on the first load.
            uiclashes.Add(new UIClash()
            {
                ItemType = UIClash.ItemTypeEnum.All,
                IsFiltered = true,
                IsChecked = false,
                IsExpanded = false,
                IsVisible = true,
                IsStampAssigneeChecked = false,
                Name = LocResources.Resources.All_Tests,
            });

            int all_clashesCount = 0;
            List<UIClash> lstCur;
            lstCur = new List<UIClash>();
            foreach (ClashTest test in tests)
            {
                ClashTest testcur = test;
                List<Marker> marks = map_marks[test.guid];
                if (marks.Count == 0)
                {
                    continue;
                }

                uiclashes.Add(new UIClash()
                {
                    ItemType = UIClash.ItemTypeEnum.Test,
                    IsFiltered = true,
                    IsChecked = false,
                    IsExpanded = false,
                    IsVisible = false,
                    IsStampAssigneeChecked = false,
                    Name = testcur.name,
                    guid = testcur.guid,
                    clashesAll = marks.Count,
                });
                all_clashesCount += marks.Count;

                foreach (Marker mrk in marks)
                {
                    tclashes_addClash(mrk);

                    UIClash clas = new UIClash()
                    {
                        ItemType = UIClash.ItemTypeEnum.Clash,
                        IsFiltered = true,
                        IsChecked = false,
                        IsVisible = false,
                        IsStampAssigneeChecked = false,
                        Name = mrk.clash.Name,
                        guid = mrk.clash.guid,

                        m = mrk,
                        Status = (vim.Marker.Clash.NavisworksClashStatus)((mrk.data as vim.SMarker).clash.navisworks_status),
                    };
                    lstCur.Add(clas);
                }

                lstCur.Sort(new Comparison<UIClash>((UIClash x, UIClash y) =>
                {
                    // Names starting with Clash, in any case, followed by an integer are ordered
                    // by that number: Clash2 comes before Clash10, which plain text comparison
                    // would reverse. int.TryParse accepts leading white space, so "Clash 3" parses
                    // to 3. Other names fall back to String.Compare.
                    if (!string.IsNullOrEmpty(x.Name) && !string.IsNullOrEmpty(y.Name) && x.Name.StartsWith("Clash", StringComparison.InvariantCultureIgnoreCase) && y.Name.StartsWith("Clash", StringComparison.InvariantCultureIgnoreCase))
                    {
                        int id0, id1;
                        int len = "Clash".Length;
                        if (int.TryParse(x.Name.Substring(len), out id0) && int.TryParse(y.Name.Substring(len), out id1))
                        {
                            return id0 - id1;
                        }
                    }
                    return String.Compare(x.Name, y.Name);
                }));
                foreach (UIClash uic in lstCur)
                {
                    uiclashes.Add(uic);
                }
                lstCur.Clear();
            }
            // The All row's total is the sum of the group sizes, e.g. tests with 4, 2 and 7
            // clashes give 13.
            uiclashes[0].clashesAll = all_clashesCount;
            return uiclashes;
        }

        /// <summary>
        /// Links a freshly built row list to loaded markers and decides which rows need syncing.
        /// Loaded markers are indexed by clash guid with their data field cleared; data then marks
        /// a marker as taken by pointing at its row. Links and checks are first carried over from
        /// the previous rows, remaining clashes are linked by equal clash guid and, when group
        /// matching is selected, unlinked clashes are paired with unlinked markers of the same test
        /// by item similarity. Unlinked clashes whose status maps to Ignore are disabled.
        /// </summary>
        private void tclashes_merge(List<ClashTest> tests, List<UIClash> new_uiclashes)
        {
            // set as all markers
            Dictionary<string, vim.Marker> all = new Dictionary<string, vim.Marker>();
            List<vim.Marker> all_markers;
            vim.Marker.api.GetAllLoaded(out all_markers);
            foreach (vim.Marker am in all_markers)
            {
                // Resetting data is required: it is the taken mark used by the linking passes
                // below.
                am.data = null;
                if (am.clash != null && !string.IsNullOrEmpty(am.clash.guid))
                {
                    if (!all.ContainsKey(am.clash.guid))
                    {
                        all.Add(am.clash.guid, am);
                    }
                }
            }

            // set as previous uiclashes
            Dictionary<string, UIClash> old_clashes = new Dictionary<string, UIClash>();
            Dictionary<string, UIClash> old_tests = new Dictionary<string, UIClash>();
            foreach (UIClash uic in uiclashes)
            {
                if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    if (!old_clashes.ContainsKey(uic.m.clash.guid))
                    {
                        old_clashes.Add(uic.m.clash.guid, uic);
                    }
                    continue;
                }
                if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    if (!old_tests.ContainsKey(uic.guid))
                    {
                        old_tests.Add(uic.guid, uic);
                    }
                    continue;
                }
            }

            int allMarkersCount = all_markers.Count;
            var newCount = new_uiclashes.Count;

            // Sets IsRequiredSync for a linked row: true when the clash data differs from the
            // marker's copy, else when translating the statuses would change either side, else
            // according to the snapshot policy. A NUM clash status skips the status check.
            void clash_sync(UIClash new_uiclash, vim.Marker pair)
            {
                new_uiclash.IsRequiredSync = !vim.Marker.Clash.IsEquals(new_uiclash.m.clash, pair.clash, true);
                if (!new_uiclash.IsRequiredSync)
                {
                    Marker.Clash clash = new_uiclash.m.clash;
                    vim.SyncClashesOptions.StatusNEnum nStat = statusN2NEnum((Marker.Clash.NavisworksClashStatus)(clash.navisworks_status));
                    if (nStat != vim.SyncClashesOptions.StatusNEnum.NUM)
                    {
                        bool isNChanged = pair.clash.navisworks_status != clash.navisworks_status;
                        bool isRChanged = pair.IsFieldChangedAfterSyncClashes(Marker.Field.Status);
                        var rStatus = statusR2REnum(pair.Status);

                        // Neither side changed since the last sync, yet the mapping may have: if
                        // the previous options map this status pair differently from the current
                        // ones, that counts as a change on the respective side.
                        if (prevSyncClashesOptions != null && !isNChanged && !isRChanged)
                        {
                            isNChanged = prevSyncClashesOptions.GetN2R(rStatus, nStat) != syncClashesOptions.GetN2R(rStatus, nStat);
                            isRChanged = prevSyncClashesOptions.GetR2N(rStatus, nStat) != syncClashesOptions.GetR2N(rStatus, nStat);
                        }

                        var _nStat = nStat;
                        var _rStatus = rStatus;
                        translateStatus(isRChanged, isNChanged, ref _rStatus, ref _nStat);
                        // && binds tighter than ||: a sync is needed when a non-Ignore marker
                        // status differs from the current one, or a non-NUM clash status differs
                        // from the current one.
                        if (_rStatus != vim.SyncClashesOptions.StatusREnum.Ignore && _rStatus != rStatus || _nStat != vim.SyncClashesOptions.StatusNEnum.NUM && _nStat != nStat)
                        {
                            new_uiclash.IsRequiredSync = true;
                        }
                    }
                }
                if (!new_uiclash.IsRequiredSync)
                {
                    new_uiclash.IsRequiredSync = isUpdateSnapshot(pair, false);
                }
            }

            // Links a row to a marker: the row remembers the marker guid, the marker's data points
            // at the row so later passes skip it, and the sync flag is computed.
            void clash_link(UIClash new_uiclash, vim.Marker pair)
            {
                new_uiclash.loadedGUID = pair.GUID;
                pair.data = new_uiclash;
                clash_sync(new_uiclash, pair);
            }

            // relink clashes with the previous list
            for (int i = 1; i < newCount; i++)
            {
                UIClash new_uiclash = new_uiclashes[i];
                if (new_uiclash.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    var new_clash = new_uiclash.m.clash;
                    {
                        UIClash oldByGuid = null;
                        // A clash that was listed before keeps its link and check. If the linked
                        // marker is still loaded it is claimed, and the row needs sync when the
                        // assignees differ; otherwise clash_sync decides.
                        if (old_clashes.TryGetValue(new_clash.guid, out oldByGuid))
                        {
                            new_uiclash.loadedGUID = oldByGuid.loadedGUID;
                            new_uiclash.IsChecked = oldByGuid.IsChecked;
                            if (new_uiclash.loadedGUID != Guid.Empty)
                            {
                                Marker ploded = vim.Marker.api.GetLoaded(new_uiclash.loadedGUID);
                                if (ploded != null)
                                {
                                    ploded.data = new_uiclash;
                                    new_uiclash.IsRequiredSync = !string.Equals(new_uiclash.m.Assigned, ploded.Assigned);
                                    if (!new_uiclash.IsRequiredSync)
                                    {
                                        clash_sync(new_uiclash, ploded);
                                    }
                                    continue;
                                }
                            }
                        }
                    }
                    continue;
                }
                if (new_uiclash.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    UIClash oldByGuid = null;
                    if (old_tests.TryGetValue(new_uiclash.guid, out oldByGuid))
                    {
                        new_uiclash.IsExpanded = oldByGuid.IsExpanded;
                        new_uiclash.IsChecked = oldByGuid.IsChecked;
                    }
                    continue;
                }
            }

            // link clashes to loaded markers by clash guid
            for (int i = 1; i < newCount; i++)
            {
                UIClash new_uiclash = new_uiclashes[i];
                if (new_uiclash.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    vim.Marker.Clash new_clash = new_uiclash.m.clash;
                    vim.Marker pair;
                    // A marker already claimed by a row is not linked a second time.
                    if (all.TryGetValue(new_clash.guid, out pair))
                    {
                        if (pair.data == null)
                        {
                            clash_link(new_uiclash, pair);
                        }
                    }
                    continue;
                }
            }

            if (tclashes_matching.SelectedIndex == 0) // By test to same tests
            {
                // Candidate old tests for each new test, built from unlinked markers that have
                // clash items: keyed by test guid (one guid per entry) and by test name (every old
                // test guid seen under that name).
                Dictionary<string, MatchTests> __MAP_MT_URL = new Dictionary<string, MatchTests>();
                Dictionary<string, MatchTests> __MAP_MT_NAME = new Dictionary<string, MatchTests>();
                for (int i = 0; i < all_markers.Count; i++)
                {
                    Marker apm = all_markers[i];
                    if (apm.clash != null && apm.data == null && apm.clash.Items.Count > 0)
                    {
                        if (!__MAP_MT_URL.ContainsKey(apm.clash.test_guid))
                        {                            
                            MatchTests mt = new MatchTests();
                            mt.old.Add(apm.clash.test_guid);
                            __MAP_MT_URL.Add(apm.clash.test_guid, mt);
                        }
                        MatchTests __MT;
                        if (__MAP_MT_NAME.TryGetValue(apm.clash.Test, out __MT))
                        {
                            __MT.old.Add(apm.clash.test_guid);
                        }
                        else
                        {
                            MatchTests mt = new MatchTests();
                            mt.old.Add(apm.clash.test_guid);
                            __MAP_MT_NAME.Add(apm.clash.Test, mt);
                        }
                    }
                }
                List<MatchTests> lstTests2Match = new List<MatchTests>(tests.Count);
                // Name matching applies only when the test-matching combo is at index 1; a guid
                // match is tried first.
                bool matchByNames = tclashes_matching_tests.SelectedIndex == 1;
                foreach (ClashTest test in tests)
                {
                    MatchTests __MT;
                    if (__MAP_MT_URL.TryGetValue(test.guid, out __MT))
                    {
                        __MT.new_test = test;
                        lstTests2Match.Add(__MT);
                    }
                    else if (matchByNames && __MAP_MT_NAME.TryGetValue(test.name, out __MT))
                    {
                        __MT.new_test = test;
                        lstTests2Match.Add(__MT);
                    }
                }

                // Pairs unlinked clash rows of one new test with unlinked markers of its candidate
                // old tests. A score matrix is built with the smaller side as rows (mix records a
                // swap), GetMaxIndexes assigns rows to columns greedily by score, and each pair
                // scoring above pairThresholdValue is linked. Example: a 2-item group against a
                // 4-item group with one identical item guid scores 1/(2+√2) ≈ 0.29 and is linked;
                // with only one shared element id it scores ≈ 0.12, or ≈ 0.22 when the group names
                // match.
                void match_tests(MatchTests tt)
                {
                    int __pairs = 0;
                    int __rejected = 0;

                    List<int> nmarkers = new List<int>(), omarkers = new List<int>();
                    for (int j = 1; j < newCount; j++)
                    {
                        UIClash new_uiclash = new_uiclashes[j];
                        if (new_uiclash.ItemType == UIClash.ItemTypeEnum.Clash)
                        {
                            vim.Marker.Clash new_clash = new_uiclash.m.clash;
                            if(string.Equals(new_clash.test_guid, tt.new_test.guid) && new_uiclash.loadedGUID == Guid.Empty && new_clash.Items.Count > 0)
                            {
                                nmarkers.Add(j);
                            }
                        }
                    }
                    for (int j = 0; j < allMarkersCount; j++)
                    {
                        Marker apm = all_markers[j];
                        if (apm.clash != null && apm.data == null && tt.old.Contains(apm.clash.test_guid) && apm.clash.Items.Count > 0)
                        {
                            omarkers.Add(j);
                        }
                    }
                    if (nmarkers.Count > 0 && omarkers.Count > 0)
                    {
                        List<int> mixL = nmarkers;
                        List<int> mixH = omarkers;
                        bool mix = false;
                        // Rows must be the smaller side. Example: 3 new and 5 old markers give a
                        // 3×5 matrix with new rows; 6 new and 2 old give 2×6 with old rows and mix
                        // set.
                        if (mixL.Count > mixH.Count)
                        {
                            var _ = mixH;
                            mixH = mixL;
                            mixL = _;
                            mix = true;
                        }
                        bool[] hasPair = new bool[omarkers.Count];
                        float[,] GL4HxGLn = new float[mixL.Count, mixH.Count];
                        for (int j = 0; j < nmarkers.Count; j++)
                        {
                            vim.Marker new_Marker = new_uiclashes[nmarkers[j]].m;
                            vim.Marker.Clash new_clash = new_Marker.clash;
                            for (int k = 0; k < omarkers.Count; k++)
                            {
                                // An old marker already found to share more than half of its items
                                // with an earlier new marker is not scored again.
                                if (hasPair[k])
                                {
                                    continue;
                                }
                                bool moreThenHalfClahesAreTheSame;
                                Marker aMarker = all_markers[omarkers[k]];
                                var val = GetGroupsRelationValue(new_Marker, aMarker, out moreThenHalfClahesAreTheSame);
                                if (!mix)
                                {
                                    GL4HxGLn[j, k] = val;
                                }
                                else
                                {
                                    GL4HxGLn[k, j] = val;
                                }
                                // A strong match ends the scan for this new marker and reserves
                                // the old one against later new markers; the pair itself still
                                // competes in the matrix.
                                if (moreThenHalfClahesAreTheSame)
                                {
                                    hasPair[k] = true;
                                    break;
                                }
                            }
                        }
                        Log.Write("correspondence matrix for test " + tt.new_test.name + " " + mixL.Count + "x" + mixH.Count + ", swapped: " + mix);
                        float minValue = 0f;
                        // minValue 0 means zero cells are never assigned; the iterator is lazy, so
                        // each pair is linked as soon as it is produced.
                        foreach (var valij in GetMaxIndexes(GL4HxGLn, minValue))
                        {
                            float val = valij.value;
                            // Matrix indexes are mapped back to row and marker positions, undoing
                            // the swap.
                            UIClash new_uiclash = new_uiclashes[nmarkers[mix ? valij.bIndex : valij.aIndex]];
                            vim.Marker aMarker = all_markers[omarkers[mix ? valij.aIndex : valij.bIndex]];
                            if (val > pairThresholdValue)
                            {
                                ++__pairs;
                                clash_link(new_uiclash, aMarker);
                            }
                            else
                            {
                                ++__rejected;
                            }
                        }
                        Log.Write("pairs for test " + tt.new_test.name + " found: " + __pairs + " rejected: " + __rejected);
                    }
                }
                if (lstTests2Match.Count > 0)
                {
                    // Captured on the UI thread: the tasks reach isUpdateSnapshot, which cannot
                    // read the combo box from another thread and uses this copy instead.
                    tclashes_update_preview_index = tclashes_update_preview.SelectedIndex;
                    // One task per new test, waited for synchronously, so the UI thread stays
                    // blocked until all matching has finished.
                    var actions = new Task[lstTests2Match.Count];
                    for (int i = 0; i < lstTests2Match.Count; i++)
                    {
                        actions[i] = Task.Factory.StartNew((object oTT) => match_tests(oTT as MatchTests), lstTests2Match[i]);
                    }
                    Task.WaitAll(actions);
                }
            }            

            // add not linked
            for (int i = 1; i < newCount; i++)
            {
                UIClash new_uiclash = new_uiclashes[i];
                if (new_uiclash.ItemType == UIClash.ItemTypeEnum.Clash && new_uiclash.loadedGUID == Guid.Empty)
                {
                    // An unlinked clash can be imported only if its status, treated as a
                    // clash-side change against an Ignore marker status, maps to a real marker
                    // status; NUM statuses and Ignore results disable the row and clear its check.
                    bool isDisabled = true;
                    vim.Marker.Clash new_clash = new_uiclash.m.clash;
                    {
                        vim.SyncClashesOptions.StatusNEnum nStat = statusN2NEnum((Marker.Clash.NavisworksClashStatus)(new_clash.navisworks_status));
                        if (nStat != vim.SyncClashesOptions.StatusNEnum.NUM)
                        {
                            vim.SyncClashesOptions.StatusREnum rStat = vim.SyncClashesOptions.StatusREnum.Ignore;
                            translateStatus(false, true, ref rStat, ref nStat);
                            if (rStat != vim.SyncClashesOptions.StatusREnum.Ignore)
                            {
                                isDisabled = false;
                            }
                        }
                    }
                    if (isDisabled)
                    {
                        new_uiclash.IsDisabledByStatus = true;
                        new_uiclash.IsChecked = false;
                    }
                }
            }
            // The All row keeps its previous expand state; on the first load it starts expanded.
            if (uiclashes.Count > 0)
            {
                new_uiclashes[0].IsExpanded = uiclashes[0].IsExpanded;
            }
            else
            {
                new_uiclashes[0].IsExpanded = true;
            }
        }

        /// <summary>
        /// Similarity of two clash groups from their items. a becomes the side with fewer items;
        /// each a item is scored against b items until an identical guid is found, the best
        /// one-to-one assignment is summed, and the sum is divided by min(countA, countB) +
        /// √|countB − countA| to penalise size differences. A shared non-empty group name adds 0.1.
        /// Example: two 2-item groups with one identical guid and one pair matching by both ids
        /// give (1 + 0.8)/2 = 0.9.
        /// </summary>
        private float GetGroupsRelationValue(vim.Marker aMrk, vim.Marker bMrk, out bool moreThenHalfClahesAreTheSame)
        {
            int matchCount = 0;

            if (aMrk.clash.Items.Count > bMrk.clash.Items.Count)
            {
                var _ = bMrk;
                bMrk = aMrk;
                aMrk = _;
            }
            var aClash = aMrk.clash;
            var bClash = bMrk.clash;
            var aItems = aClash.Items;
            var bItems = bClash.Items;
            float[,] AxB = new float[aItems.Count, bItems.Count];
            for (int i = 0; i < aItems.Count; i++)
            {
                for (int j = 0; j < bItems.Count; j++)
                {
                    float match = GetSubClashRelationValue(aMrk, i, bMrk, j);
                    AxB[i, j] = match;
                    if (match == fullGuidCorrespondance)
                    {
                        // The rest of this row stays 0: once an item has an identical partner, no
                        // weaker partner is considered for it.
                        matchCount++;
                        break;
                    }
                }
            }
            float sum = 0;
            foreach (var valij in GetMaxIndexes(AxB, 0, fullGuidCorrespondance))
            {
                sum += valij.value;
            }
            if (sum != 0)
            {
                sum /= Math.Min(aClash.Items.Count, bClash.Items.Count) + (float)Math.Sqrt(Math.Abs(bClash.Items.Count - aClash.Items.Count));
            }
            if (!string.IsNullOrEmpty(aClash.Group) && string.Equals(aClash.Group, bClash.Group))
            {
                sum += addForSameGroupNames;
            }

            var itemsMax = Math.Max(aClash.Items.Count, bClash.Items.Count);
            // Integer division: with 3 items 2 identical guids are needed (2 > 1), with 4 items 3
            // are needed (2 > 2 is false).
            moreThenHalfClahesAreTheSame = matchCount > itemsMax / 2;
            return sum;
        }

        /// <summary>
        /// Scores item aIndx of one group against item bIndx of another: 1 for the same non-empty
        /// item guid, otherwise by the two element ids of each item, 0.8 when both match in either
        /// order, 0.4 when any one matches, 0 when ids are missing or differ.
        /// </summary>
        private float GetSubClashRelationValue(vim.Marker aMrk, int aIndx, vim.Marker bMrk, int bIndx)
        {
            var aItem = aMrk.clash.Items[aIndx];
            var bItem = bMrk.clash.Items[bIndx];

            if (!string.IsNullOrEmpty(aItem.Guid) && !string.IsNullOrEmpty(bItem.Guid) && aItem.Guid == bItem.Guid)
            {
                return fullGuidCorrespondance;
            }

            GetClashIds(aMrk, aIndx, out string aId0, out string aId1);
            GetClashIds(bMrk, bIndx, out string bId0, out string bId1);

            if (aId0 != null && bId0 != null)
            {
                // && binds tighter than ||, so this reads as a straight match or a crossed match
                // of both ids.
                if (aId0 == bId0 && aId1 == bId1 || aId0 == bId1 && aId1 == bId0)
                {
                    return correspoindanceByTwoItems;
                }
                if (aId0 == bId0 || aId0 == bId1 || aId1 == bId0 || aId1 == bId1)
                {
                    return correspoindanceByOneItem;
                }
            }
            return 0;
        }

        /// <summary>
        /// Element ids of one sub-clash. Markers at or above the version tested here carry them on
        /// the item; older ones store two selections per item, so item 1 reads selections 2 and 3.
        /// When those selections are missing both ids are null and a single log line is written.
        /// </summary>
        private void GetClashIds(vim.Marker aMrk, int aIndx, out string id0, out string id1)
        {
            if (aMrk.clash.version >= Marker.Clash.Version.BimTrack)
            {
                var item = aMrk.clash.Items[aIndx];
                id0 = item.AuthoringToolId0;
                id1 = item.AuthoringToolId1;
            }
            else
            {
                int selIndx = aIndx * 2;
                if (aMrk.Selections != null && selIndx + 1 < aMrk.Selections.Count)
                {
                    id0 = aMrk.Selections[selIndx].AuthoringToolId;
                    id1 = aMrk.Selections[selIndx + 1].AuthoringToolId;
                }
                else
                {
                    if (!encouteredUnexpectedError)
                    {
                        encouteredUnexpectedError = true;
                        Log.Write("Exception GetClashIds: Selections is wrong, setting ids to null");
                    }
                    id0 = null;
                    id1 = null;
                }
            }
        }

        /// <summary>
        /// Greedy one-to-one assignment over a score matrix, yielded lazily. Each row first picks
        /// its best free column scoring above minValue, the scan stopping at a value of at least
        /// cutOutValue. The largest pick is yielded and its column reserved; when the largest
        /// pick's column is already taken, every row whose pick was taken looks again, rows without
        /// a free column are dropped, and the list is resorted. Example: rows [0.8, 0.4] and [0.9,
        /// 0] both pick column 0; 0.9 wins, then row 0 moves to column 1 and yields 0.4.
        /// </summary>
        private IEnumerable<ValueWithIndex> GetMaxIndexes(float[,] AxB, float minValue = 0, float cutOutValue = Single.MaxValue)
        {
            List<ValueWithIndex> maxValues = new List<ValueWithIndex>(AxB.GetLength(0));
            bool[] bHasPair = new bool[AxB.GetLength(1)];

            Func<int, int> GetIndexOfMaxValueInRow = new Func<int, int>((aIndx) =>
            {
                int indx = -1;
                var val = minValue;
                var bCount = AxB.GetLength(1);
                for (int bIndx = 0; bIndx < bCount; bIndx++)
                {
                    if (bHasPair[bIndx])
                    {
                        continue;
                    }
                    var v = AxB[aIndx, bIndx];
                    // Strict comparison: with equal scores the leftmost column wins, and values
                    // equal to minValue are never picked.
                    if (v > val)
                    {
                        val = v;
                        indx = bIndx;
                    }
                    // Stops scanning the row once a value reaches the cut-out; with cutOutValue 1
                    // an identical-guid cell is taken without looking further.
                    if (v >= cutOutValue)
                    {
                        break;
                    }
                }
                return indx;
            });
            var aCount = AxB.GetLength(0);
            for (int aIndx = 0; aIndx < aCount; aIndx++)
            {
                int max_b_row_ind = GetIndexOfMaxValueInRow(aIndx);
                if (max_b_row_ind >= 0)
                {
                    maxValues.Add(new ValueWithIndex(AxB[aIndx, max_b_row_ind], aIndx, max_b_row_ind));
                }
            }
            Comparison<ValueWithIndex> comparer = new Comparison<ValueWithIndex>((ValueWithIndex x, ValueWithIndex y) => { return x.value.CompareTo(y.value); });
            maxValues.Sort(comparer);
            float correspondance = 0;
            while (maxValues.Count > 0)
            {
                var bothAndValueIndxInMaxValues = maxValues.Count - 1;
                var bothAndValue = maxValues[bothAndValueIndxInMaxValues];
                if (bHasPair[bothAndValue.bIndex])
                {
                    for (int indx = maxValues.Count - 1; indx >= 0; indx--)
                    {
                        var other = maxValues[indx];
                        if (bHasPair[other.bIndex])
                        {
                            // ValueWithIndex is a class, so the entry is updated in place inside
                            // the list.
                            other.bIndex = GetIndexOfMaxValueInRow(other.aIndex);
                            if (other.bIndex >= 0)
                            {
                                other.value = AxB[other.aIndex, other.bIndex];
                            }
                            else
                            {
                                maxValues.RemoveAt(indx);
                            }
                        }
                    }
                    maxValues.Sort(comparer);
                    continue;
                }
                correspondance += bothAndValue.value;
                bHasPair[bothAndValue.bIndex] = true;
                maxValues.RemoveAt(bothAndValueIndxInMaxValues);
                yield return bothAndValue;
            }
        }

        /// <summary>
        /// Disables the toolbar and overlays the list and filter page while an async operation
        /// runs, and undoes it afterwards.
        /// </summary>
        private void tclashes_get_begin_end(bool begin, EventHandler completedEvent = null)
        {
            tclashes_ButtonEnableAll(!begin);
            AnimationHelper.ShowDisable(tclashes_page_list_dis, begin);
            AnimationHelper.ShowDisable(tclashess_page_filter_clashes_dis, begin);
        }

        /// <summary>
        /// Requests a clash preview from the host client and rebuilds the list in the callback. The
        /// callback does nothing when this window is no longer App.THIS.clashesWindow, which
        /// OnClosed clears. On success the property counters are reset, rows are built and merged
        /// with the current ones, and the list is swapped in with the visibility filter reattached.
        /// Controls are re-enabled whether or not the request succeeded.
        /// </summary>
        private void tclashes_Refresh_Click(object sender, RoutedEventArgs e)
        {
            Statistic.AddStat(Statistic.ActionType.clash_sync);
            tclashes_get_begin_end(true);
            App.ShareGUI.OpClashesGetPreview(tclashes_appCad, (bool res, List<ClashTest> testTolerance, List<SMarker> smarkers) =>
            {
                if (App.THIS.clashesWindow != this)
                {
                    return;
                }
                if (res)
                {
                    tclashes_reset_props();
                    if (smarkers.Count > 0)
                    {
                        // tclashes_make returns an empty list when no marker carries both a clash
                        // and a test guid; merging needs at least the All row.
                        List<UIClash> newUIClashes = tclashes_make(smarkers);
                        if (newUIClashes.Count > 0)
                        {
                            tclashes_merge(testTolerance, newUIClashes);
                        }

                        // The source is detached while uiclashes is refilled so the list does not
                        // react to each add; it is reattached after tclashes_end_Refresh.
                        lstUIClashes.ItemsSource = null;
                        uiclashes.Clear();
                        foreach (UIClash uic in newUIClashes)
                        {
                            uiclashes.Add(uic);
                        }
                    }
                    else
                    {
                        uiclashes.Clear();
                    }
                    tclashes_end_Refresh();
                    lstUIClashes.ItemsSource = uiclashes;
                    // The visibility predicate is set on the collection's default view each time
                    // the list is reattached.
                    CollectionViewSource.GetDefaultView(lstUIClashes.ItemsSource).Filter = tclashes_VisibilityFilter;
                }
                tclashes_get_begin_end(false);
            });
        }

        /// <summary>
        /// Loads the snapshot files a marker refers to into memory: each file is read into both the
        /// out array and a MemoryStream on the snapshot, then deleted. Empty files, an original
        /// above 64 MiB (67,108,864 bytes), read errors or a missing path clear the snapshot;
        /// otherwise Links is reset so the deleted paths are not used again. Callers test
        /// m.snapshot afterwards to choose between adding with or without a markup.
        /// </summary>
        private void tclashes_prepareSnapshot(vim.Marker m, out byte[] data_small, out byte[] data_original)
        {
            data_small = null;
            data_original = null;
            bool deleteSnapshot = false;
            if (m.snapshot != null)
            {
                string path;
                path = m.snapshot.Links.Small;
                if (!string.IsNullOrEmpty(path))
                {
                    try
                    {
                        byte[] data = System.IO.File.ReadAllBytes(path);
                        data_small = data;
                        m.snapshot.Data_small = new System.IO.MemoryStream(data);
                        System.IO.File.Delete(path);
                        if (data.Length == 0)
                        {
                            Log.Write("tclashes_prepareSnapshot small: {0} Lenght == 0", path);
                            deleteSnapshot = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("tclashes_prepareSnapshot small: {0} Exception: {1}", path, e.ToString());
                        deleteSnapshot = true;
                    }
                }
                else
                {
                    Log.Write("tclashes_prepareSnapshot small: path == null");
                }
                path = m.snapshot.Links.Original;
                if (!string.IsNullOrEmpty(path))
                {
                    try
                    {
                        byte[] data = System.IO.File.ReadAllBytes(path);
                        data_original = data;
                        m.snapshot.Data_original = new System.IO.MemoryStream(data);
                        System.IO.File.Delete(path);
                        if (data.Length == 0)
                        {
                            Log.Write("tclashes_prepareSnapshot origin: {0} Lenght == 0", path);
                            deleteSnapshot = true;
                        }
                        if (data.Length > 64 * 1024 * 1024)
                        {
                            Log.Write("tclashes_prepareSnapshot origin: {0} Lenght {1} > {2}", path, data.Length, 64 * 1024 * 1024);
                            deleteSnapshot = true;
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write("tclashes_prepareSnapshot origin: {0} Exception: {1}", path, e.ToString());
                        deleteSnapshot = true;
                    }
                }
                else
                {
                    Log.Write("tclashes_prepareSnapshot origin: path == null");
                }
                if (deleteSnapshot || data_small == null || data_original == null)
                {
                    m.setSnapshot(null, DateTime.MinValue);
                }
                else
                {
                    m.snapshot.Links = new Marker.Snapshot.LinksStruct();
                }
            }
        }
        /// <summary>
        /// Deletes the snapshot files a marker refers to, ignoring errors, then clears the
        /// snapshot; used when fetched screenshots are not going to be applied.
        /// </summary>
        private void tclashes_deleteSnapshotFiles(vim.Marker m)
        {
            if (m.snapshot != null)
            {
                string path;
                path = m.snapshot.Links.Small;
                if (!string.IsNullOrEmpty(path))
                {
                    try
                    {
                        System.IO.File.Delete(path);
                    }
                    catch { }
                }
                path = m.snapshot.Links.Original;
                if (!string.IsNullOrEmpty(path))
                {
                    try
                    {
                        System.IO.File.Delete(path);
                    }
                    catch { }
                }
                m.setSnapshot(null, DateTime.MinValue);
            }
        }

        /// <summary>
        /// Collects the before and after state of one clash sync (statuses on both sides,
        /// assignees, screenshot, name) and formats it into log lines. Callers that declare it
        /// without new must assign every field before calling a method, as C# requires for struct
        /// locals.
        /// </summary>
        private struct LogSync
        {
            /// <summary>
            /// Log text for a StatusREnum value, using the same correspondence as statusR2REnum:
            /// VeryHigh is written as in progress and High as solved.
            /// </summary>
            public static string Upper(vim.SyncClashesOptions.StatusREnum st)
            {
                switch (st)
                {
                    case vim.SyncClashesOptions.StatusREnum.Open:
                        return "OPEN";
                    case vim.SyncClashesOptions.StatusREnum.VeryHigh:
                        return "IN PROGRESS";
                    case vim.SyncClashesOptions.StatusREnum.High:
                        return "SOLVED";
                    case vim.SyncClashesOptions.StatusREnum.Ignore:
                        return "IGNORE";
                    case vim.SyncClashesOptions.StatusREnum.Closed:
                        return "CLOSED";
                    case vim.SyncClashesOptions.StatusREnum.Num:
                        return "NUM";
                    default:
                        return "UNKNOWN";
                }
            }

            public bool rStatusChanged;
            public vim.SyncClashesOptions.StatusREnum rStatusPrev, rStatusNew;
            public bool nStatusChanged;
            public vim.SyncClashesOptions.StatusNEnum nStatusPrev, nStatusNew;
            public bool rAssChanged;
            public string rAssPrev, rAssNew;
            public bool nAssChanged;
            public string nAssPrev, nAssNew;
            public bool updateScreenshot;
            public string oldName, newName;

            /// <summary>
            /// Marker id 0 is logged as ID-LOCAL, others as ID- followed by the number.
            /// </summary>
            private string id(Marker m)
            {
                if (m.Id == 0)
                {
                    return "ID-LOCAL";
                }
                return "ID-" + m.Id.ToString();
            }

            /// <summary>
            /// Summary of what changed on the clash side, from the two flags.
            /// </summary>
            private string nChanged()
            {
                if (nStatusChanged)
                {
                    if (nAssChanged)
                    {
                        return "status, assignee changed";
                    }
                    return "status changed";
                }
                else if (nAssChanged)
                {
                    return "assignee changed";
                }
                return "not changed";
            }
            private string rChanged()
            {
                if (rStatusChanged)
                {
                    if (rAssChanged)
                    {
                        return "status, assignee changed";
                    }
                    return "status changed";
                }
                else if (rAssChanged)
                {
                    return "assignee changed";
                }
                return "not changed";
            }

            /// <summary>
            /// Describes which side's status the sync changes by comparing previous and new values;
            /// no change on either side is reported as satisfying the mapping.
            /// </summary>
            private string statusDecision()
            {
                if (rStatusPrev != rStatusNew)
                {
                    if (nStatusPrev != nStatusNew)
                    {
                        return string.Format("Evvirel -> {0}, Navisworks -> {1}", Upper(rStatusNew), nStatusNew);
                    }
                    else
                    {
                        return "Evvirel -> " + Upper(rStatusNew);
                    }
                }
                else if (nStatusPrev != nStatusNew)
                {
                    return string.Format("Navisworks -> {0}", nStatusNew);
                }
                return "not changed (satisfy mapping)";
            }

            /// <summary>
            /// Same comparison for assignees on both sides.
            /// </summary>
            private string assDecision()
            {
                if (rAssPrev != rAssNew)
                {
                    if (nAssPrev != nAssNew)
                    {
                        return "Evvirel -> " + rAssNew + ", Navisworks -> " + nAssNew;
                    }
                    else
                    {
                        return "Evvirel -> " + rAssNew;
                    }
                }
                else if (nAssPrev != nAssNew)
                {
                    return "Navisworks -> " + nAssNew;
                }
                return "not changed";
            }

            private string nameDecision()
            {
                if (string.Equals(oldName, newName))
                {
                    return "not changed";
                }
                return oldName + " -> " + newName;
            }

            public void LogIgnoreStausWrite(string step, Marker m)
            {
                Log.Write("{0} '{1}: {2}': {3}", step, m.clash.Test, m.clash.Name, m.clash.navisworks_status);
            }
            /// <summary>
            /// Line for a new clash skipped because its status maps to Ignore.
            /// </summary>
            public void LogNewIgnoreWrite(string step, Marker m)
            {
                Log.Write("{0} '{1}: {2}': {3}", step, m.clash.Test, m.clash.Name, nStatusPrev);
            }

            /// <summary>
            /// Line for a newly created marker, with the chosen status and assignees.
            /// </summary>
            public void LogNewWrite(string step, Marker m)
            {
                Log.Write(string.Format("{0} '{1}: {2}': {3} [{4}] <-> (new issue) '{5}' | ",
                    step, m.clash.Test, m.clash.Name, nStatusPrev, nAssPrev, m.Title) +
                    "status: Evvirel -> " + Upper(rStatusNew) +
                    ",  assignee: Evvirel -> " + rAssNew + ", Navisworks -> " + nAssNew +
                    ", screenshot: " + (updateScreenshot ? "new" : "none"));
            }

            /// <summary>
            /// Full line for a linked clash: clash side, marker side, then the status, assignee,
            /// screenshot and name decisions.
            /// </summary>
            public void LogWrite(string step, Marker m)
            {
                Log.Write(string.Format("{0} '{1}: {2}': {3} [{4}] ({5}) <-> ",
                    step, m.clash.Test, m.clash.Name, nStatusPrev, nAssPrev, nChanged()) +
                    id(m) + " '" + m.Title + "': " + Upper(rStatusPrev) + " [" + rAssPrev + "] (" + rChanged() + ") | " +
                    "status: " + statusDecision()
                    + ",  assignee: " + assDecision()
                    + ", screenshot: " + (updateScreenshot ? "updated" : "not updated")
                    + ", name: " + nameDecision());
            }
            /// <summary>
            /// Line for a marker closed because its clash is no longer reported.
            /// </summary>
            public void LogCloseWrite(string step, Marker m)
            {
                Log.Write(step + " (not found) <-> " +
                    id(m) + " '" + m.clash.Test + ": " + m.Title + "': " + Upper(rStatusPrev) + " [" + rAssPrev + "] (" + rChanged() + ") | " +
                    "status: " + statusDecision()
                    + ",  assignee: " + assDecision()
                    + ", screenshot: " + (updateScreenshot ? "updated" : "not updated")
                    + ", name: " + nameDecision());
            }
            /// <summary>
            /// Short line for a marker that only took returned clash data in the second round.
            /// </summary>
            public void LogUpdateWrite(string step, Marker m)
            {
                Log.Write(string.Format("{0} '{1}: {2}': {3} [{4}] <-> ",
                    step, m.clash.Test, m.clash.Name, nStatusPrev, nAssPrev) +
                    id(m) + " '" + m.Title + "': " + Upper(rStatusPrev) + " [" + rAssPrev + "]");
            }
        }

        /// <summary>
        /// Ignore is logged as a dash placeholder, other values through LogSync.Upper.
        /// </summary>
        internal static string StatusRLogName(vim.SyncClashesOptions.StatusREnum r)
        {
            if (r == vim.SyncClashesOptions.StatusREnum.Ignore)
            {
                return "------";
            }
            return LogSync.Upper(r);
        }

        /// <summary>
        /// N2R result for one status pair as log text.
        /// </summary>
        private static string N2RLogName(vim.SyncClashesOptions.StatusREnum r, vim.SyncClashesOptions.StatusNEnum n, ref SyncOptionsWrapper wrapper)
        {
            return StatusRLogName(wrapper.o.GetN2R(r, n));
        }

        /// <summary>
        /// R2N result for one status pair as log text; NUM is logged as a dash placeholder.
        /// </summary>
        private static string R2NLogName(vim.SyncClashesOptions.StatusREnum r, vim.SyncClashesOptions.StatusNEnum n, ref SyncOptionsWrapper wrapper)
        {
            vim.SyncClashesOptions.StatusNEnum nr = wrapper.o.GetR2N(r, n);
            if (nr == vim.SyncClashesOptions.StatusNEnum.NUM)
            {
                return "------";
            }
            return nr.ToString().ToUpper();
        }

        /// <summary>
        /// Writes two lines for one marker status: the N2R and the R2N results for each of the five
        /// clash statuses.
        /// </summary>
        private static void LogStatusMaps(vim.SyncClashesOptions.StatusREnum R, ref SyncOptionsWrapper wrapper)
        {
            Log.Write(string.Format("  {0} N2R {1}({2}) {3}({4}) {5}({6}) {7}({8}) {9}({10})", StatusRLogName(R),
                vim.SyncClashesOptions.StatusNEnum.New, N2RLogName(R, vim.SyncClashesOptions.StatusNEnum.New, ref wrapper),
                vim.SyncClashesOptions.StatusNEnum.Active, N2RLogName(R, vim.SyncClashesOptions.StatusNEnum.Active, ref wrapper),
                vim.SyncClashesOptions.StatusNEnum.Reviewed, N2RLogName(R, vim.SyncClashesOptions.StatusNEnum.Reviewed, ref wrapper),
                vim.SyncClashesOptions.StatusNEnum.Approved, N2RLogName(R, vim.SyncClashesOptions.StatusNEnum.Approved, ref wrapper),
                vim.SyncClashesOptions.StatusNEnum.Resolved, N2RLogName(R, vim.SyncClashesOptions.StatusNEnum.Resolved, ref wrapper)
                ));
            Log.Write(string.Format("  {0} R2N {1}({2}) {3}({4}) {5}({6}) {7}({8}) {9}({10})", StatusRLogName(R),
                vim.SyncClashesOptions.StatusNEnum.New, R2NLogName(R, vim.SyncClashesOptions.StatusNEnum.New, ref wrapper),
                vim.SyncClashesOptions.StatusNEnum.Active, R2NLogName(R, vim.SyncClashesOptions.StatusNEnum.Active, ref wrapper),
                vim.SyncClashesOptions.StatusNEnum.Reviewed, R2NLogName(R, vim.SyncClashesOptions.StatusNEnum.Reviewed, ref wrapper),
                vim.SyncClashesOptions.StatusNEnum.Approved, R2NLogName(R, vim.SyncClashesOptions.StatusNEnum.Approved, ref wrapper),
                vim.SyncClashesOptions.StatusNEnum.Resolved, R2NLogName(R, vim.SyncClashesOptions.StatusNEnum.Resolved, ref wrapper)
                ));
        }
        /// <summary>
        /// Logs both maps for the five marker statuses, Ignore included.
        /// </summary>
        private void ToLog(vim.SyncClashesOptions o)
        {
            SyncOptionsWrapper wrapper;
            wrapper.o = o;
            Log.Write("Sync Options");
            LogStatusMaps(vim.SyncClashesOptions.StatusREnum.Ignore, ref wrapper);
            LogStatusMaps(vim.SyncClashesOptions.StatusREnum.Open, ref wrapper);
            LogStatusMaps(vim.SyncClashesOptions.StatusREnum.VeryHigh, ref wrapper);
            LogStatusMaps(vim.SyncClashesOptions.StatusREnum.High, ref wrapper);
            LogStatusMaps(vim.SyncClashesOptions.StatusREnum.Closed, ref wrapper);
        }
        /// <summary>
        /// Holds the options so the log helpers can receive them by ref.
        /// </summary>
        private struct SyncOptionsWrapper
        {
            public vim.SyncClashesOptions o;
        }

        /// <summary>
        /// Maps the five clash statuses to StatusNEnum; any other value, NUM included, becomes NUM,
        /// which callers treat as not syncable.
        /// </summary>
        private vim.SyncClashesOptions.StatusNEnum statusN2NEnum(Marker.Clash.NavisworksClashStatus navis)
        {
            vim.SyncClashesOptions.StatusNEnum nstatus = vim.SyncClashesOptions.StatusNEnum.NUM;
            switch (navis)
            {
                case Marker.Clash.NavisworksClashStatus.NEW:
                    nstatus = vim.SyncClashesOptions.StatusNEnum.New;
                    break;
                case Marker.Clash.NavisworksClashStatus.ACTIVE:
                    nstatus = vim.SyncClashesOptions.StatusNEnum.Active;
                    break;
                case Marker.Clash.NavisworksClashStatus.REVIEWED:
                    nstatus = vim.SyncClashesOptions.StatusNEnum.Reviewed;
                    break;
                case Marker.Clash.NavisworksClashStatus.APPROVED:
                    nstatus = vim.SyncClashesOptions.StatusNEnum.Approved;
                    break;
                case Marker.Clash.NavisworksClashStatus.RESOLVED:
                    nstatus = vim.SyncClashesOptions.StatusNEnum.Resolved;
                    break;
            }
            return nstatus;
        }
        /// <summary>
        /// Reverse of statusN2NEnum; a value without a case, such as NUM, becomes NEW.
        /// </summary>
        private Marker.Clash.NavisworksClashStatus statusNEnum2N(vim.SyncClashesOptions.StatusNEnum nenum)
        {
            Marker.Clash.NavisworksClashStatus nstatus = Marker.Clash.NavisworksClashStatus.NEW;
            switch (nenum)
            {
                case vim.SyncClashesOptions.StatusNEnum.New:
                    nstatus = Marker.Clash.NavisworksClashStatus.NEW;
                    break;
                case vim.SyncClashesOptions.StatusNEnum.Active:
                    nstatus = Marker.Clash.NavisworksClashStatus.ACTIVE;
                    break;
                case vim.SyncClashesOptions.StatusNEnum.Approved:
                    nstatus = Marker.Clash.NavisworksClashStatus.APPROVED;
                    break;
                case vim.SyncClashesOptions.StatusNEnum.Resolved:
                    nstatus = Marker.Clash.NavisworksClashStatus.RESOLVED;
                    break;
                case vim.SyncClashesOptions.StatusNEnum.Reviewed:
                    nstatus = Marker.Clash.NavisworksClashStatus.REVIEWED;
                    break;
            }
            return nstatus;
        }

        /// <summary>
        /// Maps the four marker statuses to StatusREnum; anything else becomes Ignore, which the
        /// sync code treats as no marker change.
        /// </summary>
        private vim.SyncClashesOptions.StatusREnum statusR2REnum(Marker.StatusEnum evvirel)
        {
            vim.SyncClashesOptions.StatusREnum rstatus = vim.SyncClashesOptions.StatusREnum.Ignore;
            switch (evvirel)
            {
                case Marker.StatusEnum.Open:
                    rstatus = vim.SyncClashesOptions.StatusREnum.Open;
                    break;
                case Marker.StatusEnum.InProgress:
                    rstatus = vim.SyncClashesOptions.StatusREnum.VeryHigh;
                    break;
                case Marker.StatusEnum.Solved:
                    rstatus = vim.SyncClashesOptions.StatusREnum.High;
                    break;
                case Marker.StatusEnum.Closed:
                    rstatus = vim.SyncClashesOptions.StatusREnum.Closed;
                    break;
            }
            return rstatus;
        }

        /// <summary>
        /// Reverse of statusR2REnum; Ignore and other unmatched values become Open.
        /// </summary>
        private Marker.StatusEnum statusREnum2R(vim.SyncClashesOptions.StatusREnum statusR)
        {
            Marker.StatusEnum rstatus = Marker.StatusEnum.Open;
            switch (statusR)
            {
                case vim.SyncClashesOptions.StatusREnum.Open:
                    rstatus = Marker.StatusEnum.Open;
                    break;
                case vim.SyncClashesOptions.StatusREnum.VeryHigh:
                    rstatus = Marker.StatusEnum.InProgress;
                    break;
                case vim.SyncClashesOptions.StatusREnum.High:
                    rstatus = Marker.StatusEnum.Solved;
                    break;
                case vim.SyncClashesOptions.StatusREnum.Closed:
                    rstatus = Marker.StatusEnum.Closed;
                    break;
            }
            return rstatus;
        }

        /// <summary>
        /// Two-way comment merge by exact text. addR receives clash-side comments whose text no
        /// marker text comment has; addN receives marker text comments, converted with create,
        /// whose text no clash-side comment has. Non-text marker comments are ignored and each list
        /// stays null when empty. Example: clash side [a, b] and marker [b, c] give addR [a] and
        /// addN [c].
        /// </summary>
        private void commentsMerge(List<SMarker.Comment> cN, List<Marker.Comment> cR, out List<SMarker.Comment> addN, out List<SMarker.Comment> addR)
        {
            addN = null;
            addR = null;
            Dictionary<string, SMarker.Comment> dsc = new Dictionary<string, SMarker.Comment>();
            Dictionary<string, Marker.TextComment> dmc = new Dictionary<string, Marker.TextComment>();

            if (cN != null)
            {
                // Only the first comment per text is indexed; the lookups below only test
                // presence.
                foreach (SMarker.Comment c in cN)
                {
                    if (!dsc.ContainsKey(c.text))
                    {
                        dsc.Add(c.text, c);
                    }
                }
            }

            if (cR != null)
            {
                foreach (Marker.Comment c in cR)
                {
                    var tc = c as Marker.TextComment;
                    if (tc != null)
                    {
                        if (!dmc.ContainsKey(tc.Text))
                        {
                            dmc.Add(tc.Text, tc);
                        }
                    }
                }
            }

            if (cN != null)
            {
                foreach (SMarker.Comment c in cN)
                {
                    if (!dmc.ContainsKey(c.text))
                    {
                        if (addR == null)
                        {
                            addR = new List<SMarker.Comment>();
                        }
                        addR.Add(c);
                    }
                }
            }

            if (cR != null)
            {
                foreach (Marker.Comment c in cR)
                {
                    var tc = c as Marker.TextComment;
                    if (tc != null)
                    {
                        if (!dsc.ContainsKey(tc.Text))
                        {
                            if (addN == null)
                            {
                                addN = new List<SMarker.Comment>();
                            }
                            addN.Add(tc.create());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Snapshot policy from the preview combo: 1 defers to
        /// loaded.IsTryAddMarkupForUpdateClashes, 2 returns true, 3 returns false, while 0 and
        /// unknown indexes defer to that check only when sync is true and return false otherwise.
        /// Off the UI thread CheckAccess is false, so the index cached before matching is used.
        /// </summary>
        private bool isUpdateSnapshot(Marker loaded, bool sync)
        {
            switch (CheckAccess() ? tclashes_update_preview.SelectedIndex : tclashes_update_preview_index)
            {
                case 0: // If clash changed
                    break;
                case 1: // All except manual updated previews
                    return loaded.IsTryAddMarkupForUpdateClashes();
                case 2: // All
                    return true;
                case 3: // No
                    return false;
                default:
                    break;
            }
            if (sync)
            {
                return loaded.IsTryAddMarkupForUpdateClashes();
            }
            return false;
        }

        /// <summary>
        /// Deadline from a preset's offset, based on the current UTC date at 12:00 local: months
        /// count from the first of the current month, weeks from the day found by moving back
        /// DayOfWeek − 1 days, days from today. Example: 2 weeks on a Wednesday give the Monday two
        /// weeks after this week's Monday at 12:00, converted to UTC. With DayOfWeek 0 the start
        /// moves forward one day.
        /// </summary>
        private DateTime getPresetDeadline(MarkerPreset mpreset)
        {
            SDateOffset doffset = mpreset.DeadlineOffset;
            DateTime dt = DateTime.UtcNow;
            int t_hours = 12;
            int t_minutes = 0;
            int t_seconds = 0;
            switch (doffset.units)
            {
                case (int)SDateOffset.Units.Months:
                    int t_day = 1;
                    DateTime dt_month = new DateTime(dt.Year, dt.Month, t_day, t_hours, t_minutes, t_seconds, DateTimeKind.Local);
                    dt = dt_month.AddMonths((int)doffset.value).ToUniversalTime();
                    break;
                case (int)SDateOffset.Units.Weeks:
                    DateTime dt_start = dt.AddDays(1 - (int)dt.DayOfWeek);
                    dt_start = new DateTime(dt_start.Year, dt_start.Month, dt_start.Day, t_hours, t_minutes, t_seconds, DateTimeKind.Local);
                    dt = dt_start.AddDays(7 * (int)doffset.value).ToUniversalTime();
                    break;
                default:
                    dt = new DateTime(dt.Year, dt.Month, dt.Day, t_hours, t_minutes, t_seconds, DateTimeKind.Local);
                    dt = dt.AddDays((int)doffset.value).ToUniversalTime();
                    break;
            }
            return dt;
        }

        /// <summary>
        /// Fills a new marker from the test's sync preset, or the default preset when the test has
        /// none. An assignee preset sets Assigned when the marker has none and the email resolves
        /// to a team user. A stamp preset, read together with its parent category, supplies the
        /// assignee (when Assigned is empty), priority, deadline and visibility from the preset or
        /// else the category, and unions watchers (team users only) and tags from both. Finally an
        /// empty Assigned becomes the current user, who is added to Watchers.
        /// </summary>
        private void applyStampAssignee(Marker m)
        {
            bool isEmptyAssigned = string.IsNullOrEmpty(m.Assigned);
            SyncClashesPreset spreset = syncClashesPresets.GetPreset(m.clash.test_guid, m.clash.Test);
            if (spreset == null)
            {
                spreset = syncClashesPresets.GetPreset(null, null);
            }

            if (spreset != null)
            {
                if (!string.IsNullOrEmpty(spreset.assign))
                {
                    if (isEmptyAssigned)
                    {
                        ralveto.Project.TeamUser tu = markersTeamUser(spreset.assign);
                        if (tu != null)
                        {
                            m.Assigned = spreset.assign;
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(spreset.preset_guid))
                {
                    Guid preset_guid;
                    if (Guid.TryParse(spreset.preset_guid, out preset_guid))
                    {
                        MarkerPreset mpreset = vim.Marker.api.Presets.GetLoaded(preset_guid);
                        if (mpreset != null)
                        {
                            MarkerPreset mcategory = vim.Marker.api.Presets.GetLoaded(mpreset.ParentGUID);

                            if (isEmptyAssigned)
                            {
                                // The preset's assignee applies only when it has the Reporter
                                // field and the email resolves to a team user; otherwise the
                                // category is tried.
                                if(mpreset.IsExist(Marker.Field.Reporter))
                                {
                                    if (markersTeamUser(mpreset.Assigned) != null)
                                    {
                                        m.Assigned = mpreset.Assigned;
                                    }
                                }
                                else if (mcategory?.IsExist(Marker.Field.Reporter) == true)
                                {
                                    if (markersTeamUser(mcategory.Assigned) != null)
                                    {
                                        m.Assigned = mcategory.Assigned;
                                    }
                                }
                            }
                            if (mpreset.IsExist(Marker.Field.Priority))
                            {
                                m.Priority = mpreset.Priority;
                            }
                            else if(mcategory?.IsExist(Marker.Field.Priority) == true)
                            {
                                m.Priority = mcategory.Priority;
                            }
                            if (mpreset.IsExist(Marker.Field.Deadline) && mpreset.DeadlineOffset != null)
                            {
                                m.Deadline = getPresetDeadline(mpreset);
                            }
                            else if(mcategory?.IsExist(Marker.Field.Deadline) == true)
                            {
                                if (mcategory?.DeadlineOffset != null)
                                {
                                    m.Deadline = getPresetDeadline(mcategory);
                                }
                            }
                            if (mpreset.IsExist(Marker.Field.Visibility))
                            {
                                m.Visibility = mpreset.Visibility;
                            }
                            else if(mcategory?.IsExist(Marker.Field.Visibility) == true)
                            {
                                m.Visibility = mcategory.Visibility;
                            }
                            // Watchers from the preset come first, then from the category;
                            // duplicates and emails without a team user are skipped.
                            List<string> watchers = new List<string>();
                            HashSet<string> emails = new HashSet<string>();
                            if (mpreset.IsExist(Marker.Field.Watchers))
                            {
                                if (mpreset.Watchers != null)
                                {
                                    foreach (string email in mpreset.Watchers)
                                    {
                                        if (!emails.Contains(email))
                                        {
                                            if (markersTeamUser(email) != null)
                                            {
                                                watchers.Add(email);
                                                emails.Add(email);
                                            }
                                        }
                                    }
                                }
                            }
                            if (mcategory?.IsExist(Marker.Field.Watchers) == true)
                            {
                                if (mcategory?.Watchers != null)
                                {
                                    foreach (string email in mcategory.Watchers)
                                    {
                                        if (!emails.Contains(email))
                                        {
                                            if (markersTeamUser(email) != null)
                                            {
                                                watchers.Add(email);
                                                emails.Add(email);
                                            }
                                        }
                                    }
                                }
                            }
                            if (watchers.Count > 0)
                            {
                                m.Watchers = new List<string>(watchers);
                            }

                            // The same two collections are cleared and reused to build the tag
                            // union, preset tags first.
                            watchers.Clear();
                            emails.Clear();
                            if (mpreset.IsExist(Marker.Field.Tags) && mpreset.Tags != null)
                            {
                                foreach (string tag in mpreset.Tags)
                                {
                                    if (!emails.Contains(tag))
                                    {
                                        watchers.Add(tag);
                                        emails.Add(tag);
                                    }
                                }
                            }
                            if (mcategory?.IsExist(Marker.Field.Tags) == true)
                            {
                                if (mcategory?.Tags != null)
                                {
                                    foreach (string tag in mcategory.Tags)
                                    {
                                        if (!emails.Contains(tag))
                                        {
                                            watchers.Add(tag);
                                            emails.Add(tag);
                                        }
                                    }
                                }
                            }
                            if (watchers.Count > 0)
                            {
                                m.Tags = new List<string>(watchers);
                            }
                        }
                    }
                }
            }
            // After this point the marker has an assignee and that assignee is among its watchers.
            if (string.IsNullOrEmpty(m.Assigned))
            {
                m.Assigned = UserInfo.CurrentUserEMail;
            }
            if (m.Watchers == null)
            {
                m.Watchers = new List<string>() { m.Assigned };
            }
            else
            {
                if (!m.Watchers.Contains(m.Assigned))
                {
                    m.Watchers.Add(m.Assigned);
                }
            }
        }

        /// <summary>
        /// Runs the sync for the checked rows. The first pass decides per checked clash whether
        /// anything must be fetched: new clashes whose status maps to a marker status, and linked
        /// ones whose clash data, status mapping, assignee, comments or snapshot policy call for an
        /// update. Those are requested from the host client; the callback creates or updates
        /// markers, closes markers whose clashes vanished from processed tests, and sends assignee,
        /// status and comment changes back, optionally re-running tests, before answering true.
        /// </summary>
        private void tclashes_Export_Click(object sender, RoutedEventArgs e)
        {
            Log.Write("Import markups for clash groups from XML: " + (tclashes_import_xml.IsChecked == true ? "True" : "False"));
            Log.Write("Match groups by: " + (tclashes_matching.SelectedIndex == 0 ? "subclashes within same test" : "GUID only"));
            Log.Write("Match tests by: " + (tclashes_matching_tests.SelectedIndex == 0 ? "GUID only" : "GUID or name (iConstruct Clash)"));
            {
                string res = "";
                switch (tclashes_update_preview.SelectedIndex)
                {
                    case 0:
                        res = "If clash changed";
                        break;
                    case 1:
                        res = "All except manual";
                        break;
                    case 2:
                        res = "All";
                        break;
                    case 3:
                        res = "No";
                        break;
                    default:
                        res = "If clash changed";
                        break;
                }
                Log.Write("Update clash screenshots: " + res);

            }
            Log.Write("Close issues missing in Navisworks: " + (syncClashesOptions.not_close_missing ? "False" : "True"));
            Log.Write("Validate geometric conditions after sync: " + (syncClashesOptions.test_repeat ? "True" : "False"));
            ToLog(syncClashesOptions);

            List<SMarker> smarkers = new List<SMarker>();
            Dictionary<string, UIClash> _clashesMap = new Dictionary<string, UIClash>();
            Dictionary<string, string> processTestsMap = new Dictionary<string, string>();
            // Every clash guid in the list, checked or not; loaded markers outside this set count
            // as missing when closing.
            HashSet<string> processClashesHashSet = new HashSet<string>();

            foreach (UIClash uic in uiclashes)
            {
                if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
                {
                    if (!processClashesHashSet.Contains(uic.guid))
                    {
                        processClashesHashSet.Add(uic.guid);
                    }
                    if (uic.IsChecked == true)
                    {
                        // Tests of checked clashes are processed; test rows add themselves below
                        // unless unchecked.
                        if (!processTestsMap.ContainsKey(uic.m.clash.test_guid))
                        {
                            processTestsMap.Add(uic.m.clash.test_guid, uic.m.clash.Test);
                        }
                        vim.SyncClashesOptions.StatusNEnum nStat = statusN2NEnum((Marker.Clash.NavisworksClashStatus)(uic.m.clash.navisworks_status));
                        if (nStat == vim.SyncClashesOptions.StatusNEnum.NUM)
                        {
                            LogSync lsn = new LogSync();
                            lsn.LogIgnoreStausWrite("SyncIgnoreStatus0", uic.m);
                        }
                        else
                        {
                            bool isU = false;
                            bool isRChanged = false;
                            // A new clash needs a fetch only if its status maps to a non-Ignore
                            // marker status; it is then fetched with a snapshot.
                            if (uic.loadedGUID == Guid.Empty)
                            {
                                vim.SyncClashesOptions.StatusREnum rStat = vim.SyncClashesOptions.StatusREnum.Ignore;
                                translateStatus(false, true, ref rStat, ref nStat);
                                if (rStat != vim.SyncClashesOptions.StatusREnum.Ignore)
                                {
                                    isRChanged = true;
                                    isU = true;
                                }
                                else
                                {
                                    LogSync lsn = new LogSync();
                                    lsn.nStatusPrev = nStat;
                                    lsn.LogNewIgnoreWrite("SyncNewIgnore0", uic.m);
                                }
                            }
                            else
                            {
                                var loaded = vim.Marker.api.GetLoaded(uic.loadedGUID);
                                if (loaded != null)
                                {
                                    // Same decision chain as clash_sync in tclashes_merge,
                                    // extended with the assignee and comment checks below.
                                    isRChanged = !Marker.Clash.IsEquals(uic.m.clash, loaded.clash, true);
                                    LogSync ls = new LogSync();
                                    if (!isRChanged)
                                    {
                                        bool isNChanged = loaded.clash.navisworks_status != uic.m.clash.navisworks_status;
                                        bool isRStatusChanged = loaded.IsFieldChangedAfterSyncClashes(Marker.Field.Status);
                                        var rStatus = statusR2REnum(loaded.Status);
                                        if (prevSyncClashesOptions != null && !isNChanged && !isRStatusChanged)
                                        {
                                            isNChanged = prevSyncClashesOptions.GetN2R(rStatus, nStat) != syncClashesOptions.GetN2R(rStatus, nStat);
                                            isRStatusChanged = prevSyncClashesOptions.GetR2N(rStatus, nStat) != syncClashesOptions.GetR2N(rStatus, nStat);
                                        }
                                        var _nStat = nStat;
                                        var _rStatus = rStatus;
                                        translateStatus(isRStatusChanged, isNChanged, ref _rStatus, ref _nStat);
                                        if (_rStatus != vim.SyncClashesOptions.StatusREnum.Ignore && _rStatus != rStatus || _nStat != vim.SyncClashesOptions.StatusNEnum.NUM && _nStat != nStat)
                                        {
                                            isRChanged = true;
                                        }
                                        else
                                        {
                                            ls.nStatusChanged = isNChanged;
                                            ls.nStatusPrev = nStat;
                                            ls.nStatusNew = _nStat;
                                            ls.rStatusChanged = isRStatusChanged;
                                            ls.rStatusPrev = rStatus;
                                            ls.rStatusNew = _rStatus;
                                        }
                                    }

                                    if (!isRChanged)
                                    {
                                        // The clash-side assignee is compared only when it is
                                        // non-blank, so an empty value there does not count as a
                                        // change.
                                        ls.nAssPrev = ls.nAssNew = ls.rAssPrev = ls.rAssNew = loaded.Assigned;
                                        if (!string.IsNullOrWhiteSpace(uic.m.clash.assigned) && !string.Equals(loaded.Assigned, uic.m.clash.assigned))
                                        {
                                            isRChanged = true;
                                        }
                                    }

                                    if (!isRChanged)
                                    {
                                        // Comments missing on either side also require an update.
                                        commentsMerge((uic.m.data as SMarker).comments, loaded.Comments, out List<SMarker.Comment> addN, out List<SMarker.Comment> addR);
                                        if (addN != null || addR != null)
                                        {
                                            isRChanged = true;
                                        }
                                    }

                                    // The snapshot policy decides whether a new screenshot is
                                    // fetched; a requested snapshot alone is enough to include the
                                    // clash.
                                    isU = isUpdateSnapshot(loaded, isRChanged);
                                    if (!isRChanged & isU)
                                    {
                                        isRChanged = true;
                                    }
                                    if (!isRChanged)
                                    {
                                        ls.LogWrite("SyncIgnore0", loaded);
                                    }
                                }
                            }

                            if (isRChanged)
                            {
                                if (!_clashesMap.ContainsKey(uic.m.clash.guid))
                                {
                                    smarkers.Add(new SMarker()
                                    {
                                        clash = new SMarker.Clash()
                                        {
                                            guid = uic.m.clash.guid,
                                        },
                                        snapshot = isU ? new SMarker.Snapshot() : null,
                                    });
                                    // The map keyed by clash guid lets the callback find the row
                                    // of each returned clash and keeps a guid from being requested
                                    // twice.
                                    _clashesMap.Add(uic.m.clash.guid, uic);
                                }
                            }
                        }
                    }
                }
                else if (uic.ItemType == UIClash.ItemTypeEnum.Test)
                {
                    // Tests that are checked or mixed (null) are processed; only fully unchecked
                    // tests are left out.
                    if (uic.IsChecked != false)
                    {
                        if (!processTestsMap.ContainsKey(uic.guid))
                        {
                            processTestsMap.Add(uic.guid, uic.Name);
                        }
                    }
                }
            }

            Statistic.AddStat(Statistic.ActionType.clash_import);
            // Answers true at most once and removes the close handler first, so a later close does
            // not also answer false.
            Action answer = () =>
            {
                if (tclashes_answer != null)
                {
                    OnWindowClosed -= new Action(tclashes_WindowClosed);
                    Action<bool> ans = tclashes_answer; tclashes_answer = null;
                    ans(true);
                }
            };
            // Nothing needs fetching: controls stay disabled and the caller is answered at once.
            if (smarkers.Count == 0)
            {
                tclashes_get_begin_end(true);
                answer();
                return;
            }
            foreach (KeyValuePair<string, string> testKV in processTestsMap)
            {
                Log.Write("SyncFirst Test: '" + testKV.Value + "' guid: " + testKV.Key);
            }
            // Import options sent with the request: markups from XML, box height as level, and the
            // box scale from the slider.
            bool reso = tclashes_import_xml.IsChecked == true;
            bool heig = tclashes_box_height_as_level.IsChecked == true;
            int slid = (int)tclashes_box_slider.Value;
            tclashes_get_begin_end(true);
            // Processes the returned clashes. Each one is matched to its row through _clashesMap
            // and removed from it so it is handled once, and the row's marker is replaced by the
            // fetched one. NUM statuses are skipped, unlinked rows become new markers and linked
            // rows update their marker; closing of missing markers and the update round trip
            // follow.
            App.ShareGUI.OpClashesGet(tclashes_appCad, smarkers, reso, heig, slid, (bool res, List<ClashTest> testTolerance, List<SMarker> r_smarkers) =>
            {
                if (App.THIS.clashesWindow != this)
                {
                    return;
                }
                if (res)
                {
                    if (r_smarkers.Count > 0)
                    {
                        List<UIClash> new_uiclash = tclashes_make(r_smarkers);
                        if (new_uiclash.Count > 0)
                        {
                            List<SMarker> updateMarkers = new List<SMarker>();
                            Dictionary<string, ClashTest> updateTestsDict = new Dictionary<string, ClashTest>();
                            foreach (UIClash uic in new_uiclash)
                            {
                                if (uic.ItemType == UIClash.ItemTypeEnum.Clash)
                                {
                                    UIClash uicn;
                                    if (_clashesMap.TryGetValue(uic.m.clash.guid, out uicn))
                                    {
                                        _clashesMap.Remove(uic.m.clash.guid);
                                        uicn.m = uic.m; // uiclashes indexes are important

                                        vim.SyncClashesOptions.StatusNEnum nStat = statusN2NEnum(uicn.m.clash.navisworks_status);
                                        if (nStat == vim.SyncClashesOptions.StatusNEnum.NUM)
                                        {
                                            LogSync lsn = new LogSync();
                                            lsn.LogIgnoreStausWrite("SyncIgnoreStatus", uicn.m);
                                            continue;
                                        }

                                        var origNStat = nStat;
                                        if (uicn.loadedGUID == Guid.Empty)
                                        {
                                            LogSync lss = new LogSync();
                                            vim.SyncClashesOptions.StatusREnum rStat = vim.SyncClashesOptions.StatusREnum.Ignore;
                                            // The clash status is taken as changed and the marker
                                            // status as Ignore, so the map yields the marker
                                            // status for a new issue; Ignore means it is not
                                            // created.
                                            translateStatus(false, true, ref rStat, ref nStat);
                                            if (rStat == vim.SyncClashesOptions.StatusREnum.Ignore)
                                            {
                                                lss.nStatusPrev = nStat;
                                                lss.LogNewIgnoreWrite("SyncNewIgnore", uicn.m);
                                                continue;
                                            }

                                            lss.nAssPrev = uicn.m.clash.assigned;
                                            // Presets are applied before the marker is added, so
                                            // the assignee they choose is the one written back to
                                            // the clash side when it differs.
                                            applyStampAssignee(uicn.m);
                                            lss.rAssPrev = lss.rAssNew = uicn.m.Assigned;
                                            // A new marker starts Open; the mapped status is
                                            // applied by a separate change after adding.
                                            uicn.m.StatusExtend = new Marker.StatusExt(Marker.StatusEnum.Open, true); // new marker status - Open
                                            if (!string.Equals(uicn.m.clash.assigned, uicn.m.Assigned))
                                            {
                                                uicn.m.clash.assigned = uicn.m.Assigned;
                                                SMarker m = new SMarker()
                                                {
                                                    clash = new SMarker.Clash()
                                                    {
                                                        guid = uicn.m.clash.guid,
                                                        assigned = uicn.m.clash.assigned,
                                                        navisworks_status = (int)uicn.m.clash.navisworks_status,
                                                    },
                                                };
                                                updateMarkers.Add(m);
                                            }
                                            lss.nAssNew = uicn.m.clash.assigned;

                                            byte[] data_small, data_original;
                                            // With a usable snapshot the marker is added together
                                            // with a markup holding it; otherwise it is added
                                            // plain.
                                            tclashes_prepareSnapshot(uicn.m, out data_small, out data_original);
                                            if (uicn.m.snapshot != null)
                                            {
                                                addMarker(uicn.m, data_small, data_original);
                                                lss.updateScreenshot = true;
                                            }
                                            else
                                            {
                                                vim.Marker.api.Add(uicn.m, SMarkerOperation.Src.ClashImport);
                                            }

                                            SMarker amarker = uicn.m.data as SMarker;
                                            if (amarker.comments != null && amarker.comments.Count > 0)
                                            {
                                                List<Marker.Comment> lstc = new List<Marker.Comment>(amarker.comments.Count);
                                                foreach (var c in amarker.comments)
                                                {
                                                    // Comments without an author are attributed to the
                                                    // current user and flagged as clash-sync comments.
                                                    if (string.IsNullOrEmpty(c.author))
                                                    {
                                                        c.author = UserInfo.CurrentUserEMail;
                                                    }
                                                    Marker.TextComment tc = new vim.Marker.TextComment(c.author, c.text);
                                                    tc.SetIsClashSync();
                                                    lstc.Add(tc);
                                                }
                                                vim.Marker.api.AddComments(uicn.m, lstc, SMarkerOperation.Src.ClashImport, true);
                                            }

                                            Marker.StatusEnum rNStat = statusREnum2R(rStat);
                                            if (uicn.m.Status != rNStat)
                                            {
                                                uicn.m.StatusExtend = new Marker.StatusExt(rNStat, true);
                                                vim.Marker.api.Change(uicn.m, SMarkerOperation.Src.ClashImport, true, false);
                                            }
                                            lss.nStatusPrev = lss.nStatusNew = nStat;
                                            lss.rStatusPrev = lss.rStatusNew = rStat;
                                            lss.LogNewWrite("SyncNew", uicn.m);
                                        }
                                        else
                                        {
                                            var loaded = vim.Marker.api.GetLoaded(uicn.loadedGUID);
                                            if (loaded != null)
                                            {
                                                LogSync ls;
                                                // LogSync is a struct declared without new, so every
                                                // field must be assigned before its methods can be
                                                // called.
                                                ls.rStatusChanged = ls.rAssChanged = ls.nStatusChanged = ls.nAssChanged = false;
                                                ls.rStatusPrev = ls.rStatusNew = vim.SyncClashesOptions.StatusREnum.Ignore;
                                                ls.nStatusPrev = ls.nStatusNew = vim.SyncClashesOptions.StatusNEnum.NUM;
                                                ls.rAssPrev = ls.rAssNew = ls.nAssPrev = ls.nAssNew = null;
                                                ls.updateScreenshot = false;
                                                ls.oldName = ls.newName = null;

                                                // isClashChanged keeps the pure clash-data
                                                // comparison for the snapshot policy; isRChanged
                                                // also collects title, status and assignee changes.
                                                bool isClashChanged = !(Marker.Clash.IsEquals(uicn.m.clash, loaded.clash, true));
                                                bool isRChanged = isClashChanged;

                                                if (!string.Equals(loaded.Title, uicn.m.Title))
                                                {
                                                    ls.oldName = loaded.Title;
                                                    ls.newName = uicn.m.Title;
                                                    loaded.Title = uicn.m.Title;
                                                    isRChanged = true;
                                                }

                                                ls.nAssPrev = uicn.m.clash.assigned;
                                                ls.rAssPrev = loaded.Assigned;
                                                bool isNAssChanged = false;
                                                // Clash-side assignee changes are tracked only for
                                                // markers above the version tested here; the flag
                                                // feeds the log only.
                                                if ((int)loaded.clash.version > (int)Marker.Clash.Version.BimTrack)
                                                {
                                                    isNAssChanged = !string.Equals(uicn.m.clash.assigned, loaded.clash.assigned);
                                                }
                                                bool isRAssChanged = loaded.IsFieldChangedAfterSyncClashes(Marker.Field.Reporter);
                                                ls.rAssChanged = isRAssChanged;
                                                ls.rAssNew = loaded.Assigned;

                                                ls.nAssChanged = isNAssChanged;
                                                // The clash side is given the marker's assignee, so
                                                // the logged new value is the marker's.
                                                ls.nAssNew = loaded.Assigned;

                                                bool isNChanged = loaded.clash.navisworks_status != uicn.m.clash.navisworks_status;
                                                if (isNChanged)
                                                {
                                                    isRChanged = true;
                                                }
                                                bool isRChanged_Status = loaded.IsFieldChangedAfterSyncClashes(Marker.Field.Status);
                                                var rStatus = statusR2REnum(loaded.Status);
                                                // As in clash_sync, a mapping difference between the
                                                // previous and current options counts as a change
                                                // when neither side changed.
                                                if (prevSyncClashesOptions != null && !isNChanged && !isRChanged_Status)
                                                {
                                                    isNChanged = prevSyncClashesOptions.GetN2R(rStatus, nStat) != syncClashesOptions.GetN2R(rStatus, nStat);
                                                    isRChanged_Status = prevSyncClashesOptions.GetR2N(rStatus, nStat) != syncClashesOptions.GetR2N(rStatus, nStat);
                                                }

                                                var _rStatus = rStatus;
                                                // nStat is passed by ref and may come back as a
                                                // mapped clash status; origNStat keeps the fetched
                                                // one for comparison.
                                                translateStatus(isRChanged_Status, isNChanged, ref _rStatus, ref nStat);
                                                if (_rStatus != vim.SyncClashesOptions.StatusREnum.Ignore && _rStatus != rStatus)
                                                {
                                                    loaded.StatusExtend = new Marker.StatusExt(statusREnum2R(_rStatus), true);
                                                    isRChanged = true;
                                                }
                                                // A mapped clash status that differs from the
                                                // fetched one is written into the clash copy and
                                                // later sent back.
                                                if (nStat != vim.SyncClashesOptions.StatusNEnum.NUM && nStat != origNStat)
                                                {
                                                    uicn.m.clash.navisworks_status = statusNEnum2N(nStat);
                                                    isRChanged = true;
                                                }

                                                ls.nStatusChanged = isNChanged;
                                                ls.nStatusPrev = origNStat;
                                                ls.nStatusNew = nStat;
                                                ls.rStatusChanged = isRChanged_Status;
                                                ls.rStatusPrev = rStatus;
                                                ls.rStatusNew = _rStatus;
                                                {
                                                    commentsMerge((uicn.m.data as SMarker).comments, loaded.Comments, out List<SMarker.Comment> addN, out List<SMarker.Comment> addR);
                                                    // Clash-side comments missing on the marker are
                                                    // added to it; empty texts are skipped and a missing
                                                    // author or reporter defaults to the current user.
                                                    if (addR != null)
                                                    {
                                                        List<Marker.Comment> lstc = new List<Marker.Comment>(addR.Count);
                                                        foreach (var c in addR)
                                                        {
                                                            if (!string.IsNullOrEmpty(c.text))
                                                            {
                                                                if (string.IsNullOrEmpty(c.author))
                                                                {
                                                                    c.author = UserInfo.CurrentUserEMail;
                                                                }
                                                                if (string.IsNullOrEmpty(c.reporter))
                                                                {
                                                                    c.reporter = UserInfo.CurrentUserEMail;
                                                                }
                                                                Marker.TextComment tc = new vim.Marker.TextComment(c.text);
                                                                tc.@from(c);
                                                                tc.SetIsClashSync();
                                                                lstc.Add(tc);
                                                            }
                                                        }
                                                        if (lstc.Count > 0)
                                                        {
                                                            vim.Marker.api.AddComments(loaded, lstc, SMarkerOperation.Src.ClashImport, true);
                                                        }
                                                    }
                                                    SMarker toUpdateSMarker = null;
                                                    // The clash side is updated when its assignee
                                                    // differs from the marker's, its status was
                                                    // remapped, or the marker has comments it lacks; in
                                                    // such an update the marker's assignee is written to
                                                    // the clash side.
                                                    if (!string.Equals(uicn.m.clash.assigned, loaded.Assigned) ||
                                                            (nStat != vim.SyncClashesOptions.StatusNEnum.NUM && nStat != origNStat) ||
                                                            addN != null)
                                                    {
                                                        uicn.m.clash.assigned = loaded.Assigned;
                                                        toUpdateSMarker = new SMarker()
                                                        {
                                                            clash = new SMarker.Clash()
                                                            {
                                                                guid = uicn.m.clash.guid,
                                                                assigned = uicn.m.clash.assigned,
                                                                navisworks_status = (int)uicn.m.clash.navisworks_status,
                                                            },
                                                        };
                                                        toUpdateSMarker.comments = addN;
                                                        updateMarkers.Add(toUpdateSMarker);

                                                        if (nStat != vim.SyncClashesOptions.StatusNEnum.NUM && nStat != origNStat)
                                                        {
                                                            // A remapped status queues a test re-run only when
                                                            // it leaves Reviewed or Approved for a status other
                                                            // than the other one of that pair: Reviewed to
                                                            // Resolved queues it, Reviewed to Approved does not,
                                                            // and changes from other statuses do not.
                                                            if (origNStat == vim.SyncClashesOptions.StatusNEnum.Reviewed && nStat != vim.SyncClashesOptions.StatusNEnum.Approved ||
                                                                    origNStat == vim.SyncClashesOptions.StatusNEnum.Approved && nStat != vim.SyncClashesOptions.StatusNEnum.Reviewed)
                                                            {
                                                                if (!updateTestsDict.ContainsKey(uicn.m.clash.test_guid))
                                                                {
                                                                    var t = new ClashTest()
                                                                    {
                                                                        guid = uicn.m.clash.test_guid,
                                                                        name = uicn.m.clash.Test,
                                                                    };
                                                                    updateTestsDict.Add(t.guid, t);
                                                                }
                                                            }
                                                        }
                                                    }

                                                    bool setAsIgnored = false;
                                                    // Three outcomes: with a snapshot update the marker
                                                    // takes the clash data, selections, camera and
                                                    // section cuts and gets the new screenshot as
                                                    // snapshot and markup; with other changes only the
                                                    // clash data is stored; otherwise nothing is written
                                                    // and the clash is logged as ignored. Unused
                                                    // snapshot files are deleted in the last two cases.
                                                    bool isU = isUpdateSnapshot(loaded, isClashChanged);
                                                    if (isU)
                                                    {
                                                        loaded.clash = uicn.m.clash;
                                                        loaded.Selections = uicn.m.Selections;
                                                        loaded.Set(null, uicn.m.Camera, uicn.m.Sectioncuts, null, false, null);
                                                        byte[] data_small, data_original;
                                                        tclashes_prepareSnapshot(uicn.m, out data_small, out data_original);
                                                        if (uicn.m.snapshot != null)
                                                        {
                                                            ls.updateScreenshot = true;
                                                            vim.Marker.api.ChangeSnapshot(loaded,
                                                                uicn.m.snapshot.Data_original, uicn.m.snapshot.Data_small,
                                                                uicn.m.snapshot.sub_markups_type, SMarkerOperation.Src.ClashImport, true, false);
                                                            addMarkup(loaded, data_small, data_original);
                                                        }
                                                        else
                                                        {
                                                            vim.Marker.api.Change(loaded, SMarkerOperation.Src.ClashImport, true, false);
                                                        }
                                                    }
                                                    else if (isRChanged)
                                                    {
                                                        loaded.clash = uicn.m.clash;
                                                        vim.Marker.api.Change(loaded, SMarkerOperation.Src.ClashImport, true, false);
                                                        tclashes_deleteSnapshotFiles(uicn.m);
                                                    }
                                                    else
                                                    {
                                                        setAsIgnored = true;
                                                        tclashes_deleteSnapshotFiles(uicn.m);
                                                    }
                                                    ls.LogWrite(setAsIgnored ? "SyncIgnore" : "SyncFirst", loaded);
                                                }
                                            }
                                        }
                                        // Drops the reference to the raw SMarker once the clash
                                        // has been processed.
                                        uicn.m.data = null;
                                    }
                                }
                            }
                            // Closing missing markers: a loaded clash marker that is not Closed,
                            // whose clash guid is absent from the current list and whose test was
                            // processed (by guid, or by name when tests match by name) is closed.
                            if (!syncClashesOptions.not_close_missing)
                            {
                                List<Marker> mks;
                                vim.Marker.api.GetAllLoaded(out mks);
                                HashSet<string> matchrpTests = new HashSet<string>();
                                // Test names are collected only when tests match by guid or name;
                                // otherwise this set stays empty.
                                if (tclashes_matching_tests.SelectedIndex == 1)
                                {
                                    foreach (KeyValuePair<string, string> kv in processTestsMap)
                                    {
                                        if (!matchrpTests.Contains(kv.Value))
                                        {
                                            matchrpTests.Add(kv.Value);
                                        }
                                    }
                                }

                                foreach (var mk in mks)
                                {
                                    if (mk.clash != null)
                                    {
                                        if (mk.Status != Marker.StatusEnum.Closed)
                                        {
                                            if (!processClashesHashSet.Contains(mk.clash.guid))
                                            {
                                                if (processTestsMap.ContainsKey(mk.clash.test_guid)
                                                    || matchrpTests.Contains(mk.clash.Test))
                                                {
                                                    LogSync ls;
                                                    ls.rStatusChanged = ls.rAssChanged = ls.nStatusChanged = ls.nAssChanged = false;
                                                    ls.rAssPrev = ls.rAssNew = ls.nAssPrev = ls.nAssNew = null;
                                                    ls.rStatusPrev = statusR2REnum(mk.Status);
                                                    mk.StatusExtend = new Marker.StatusExt(Marker.StatusEnum.Closed, true);
                                                    ls.rStatusNew = statusR2REnum(mk.Status);
                                                    ls.nStatusPrev = ls.nStatusNew = vim.SyncClashesOptions.StatusNEnum.NUM;
                                                    ls.updateScreenshot = false;
                                                    ls.oldName = ls.newName = null;
                                                    vim.Marker.api.Change(mk, SMarkerOperation.Src.ClashImport, true, false);
                                                    ls.LogCloseWrite("SyncClose", mk);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            // Changes for the clash side go to the host client; tests are re-run
                            // only when test_repeat is set and a status transition queued them.
                            if (updateMarkers.Count > 0)
                            {
                                List<ClashTest> updateTests = new List<ClashTest>();
                                if (syncClashesOptions.test_repeat)
                                {
                                    if (updateTestsDict.Count > 0)
                                    {
                                        foreach (KeyValuePair<string, ClashTest> kv in updateTestsDict)
                                        {
                                            updateTests.Add(kv.Value);
                                            Log.Write("SyncSecond Test: '" + kv.Value.name + "' guid: " + kv.Value.guid);
                                        }
                                    }
                                }

                                // Applies the host client's response. Loaded markers are
                                // re-indexed by clash guid. After re-run tests, a clash whose
                                // status changed is treated as a clash-side change, its marker
                                // status remapped and its clash data replaced; otherwise a marker
                                // takes the returned clash data only when it differs. The caller
                                // is answered and controls re-enabled in both cases.
                                App.ShareGUI.OpClashesUpdate(tclashes_appCad, updateMarkers, updateTests, (bool _res, List<ClashTest> updatedTests, List<SMarker> updatedSmarkers) =>
                                {
                                    if (App.THIS.clashesWindow != this)
                                    {
                                        return;
                                    }
                                    if (_res)
                                    {
                                        if (updatedSmarkers != null && updatedSmarkers.Count > 0)
                                        {
                                            Dictionary<string, Marker> all_map = new Dictionary<string, Marker>();
                                            List<Marker> all_markers;
                                            vim.Marker.api.GetAllLoaded(out all_markers);
                                            foreach (Marker am in all_markers)
                                            {
                                                am.data = null;
                                                if (am.clash != null && !string.IsNullOrEmpty(am.clash.guid))
                                                {
                                                    if (!all_map.ContainsKey(am.clash.guid))
                                                    {
                                                        all_map.Add(am.clash.guid, am);
                                                    }
                                                }
                                            }

                                            if (updateTests.Count > 0)
                                            {
                                                foreach (SMarker um in updatedSmarkers)
                                                {
                                                    Marker aMarker;
                                                    if (all_map.TryGetValue(um.clash.guid, out aMarker))
                                                    {
                                                        LogSync ls = new LogSync();
                                                        ls.nAssPrev = ls.nAssNew = um.clash.assigned;
                                                        ls.rAssPrev = ls.rAssNew = aMarker.Assigned;
                                                        if ((int)aMarker.clash.navisworks_status != um.clash.navisworks_status)
                                                        {
                                                            vim.SyncClashesOptions.StatusNEnum nStat = statusN2NEnum((Marker.Clash.NavisworksClashStatus)um.clash.navisworks_status);
                                                            if (nStat != vim.SyncClashesOptions.StatusNEnum.NUM)
                                                            {
                                                                var nstatp = nStat;
                                                                var r_status = statusR2REnum(aMarker.Status);
                                                                var rstatp = r_status;
                                                                // Only the clash side counts as changed here, so the
                                                                // map yields the marker status for the new clash
                                                                // status; Ignore or the same status leaves the
                                                                // marker status alone.
                                                                translateStatus(false, true, ref rstatp, ref nstatp);
                                                                if (rstatp != vim.SyncClashesOptions.StatusREnum.Ignore && rstatp != r_status)
                                                                {
                                                                    aMarker.StatusExtend = new Marker.StatusExt(statusREnum2R(rstatp), true);
                                                                }
                                                                aMarker.clash = new Marker.Clash(um.clash);
                                                                vim.Marker.api.Change(aMarker, SMarkerOperation.Src.ClashImport, true, false);
                                                                ls.nStatusChanged = true;
                                                                ls.nStatusPrev = statusN2NEnum(aMarker.clash.navisworks_status);
                                                                ls.nStatusNew = nstatp;
                                                                ls.rStatusPrev = r_status;
                                                                ls.rStatusNew = rstatp;
                                                                ls.LogWrite("SyncSecond1", aMarker);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            ls.nStatusPrev = statusN2NEnum(aMarker.clash.navisworks_status);
                                                            ls.nStatusNew = statusN2NEnum((Marker.Clash.NavisworksClashStatus)um.clash.navisworks_status);
                                                            ls.rStatusPrev = ls.rStatusNew = statusR2REnum(aMarker.Status);
                                                            ls.LogWrite("SyncSecond2", aMarker);
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                foreach (SMarker um in updatedSmarkers)
                                                {
                                                    Marker aMarker;
                                                    if (all_map.TryGetValue(um.clash.guid, out aMarker))
                                                    {
                                                        Marker.Clash nc = new Marker.Clash(um.clash);
                                                        if (!vim.Marker.Clash.IsEquals(aMarker.clash, nc, true))
                                                        {
                                                            aMarker.clash = nc;
                                                            vim.Marker.api.Change(aMarker, SMarkerOperation.Src.ClashImport, true, false);
                                                        }
                                                        LogSync ls = new LogSync();
                                                        ls.nAssPrev = nc.assigned;
                                                        ls.rAssPrev = aMarker.Assigned;
                                                        ls.nStatusPrev = statusN2NEnum(nc.navisworks_status);
                                                        ls.rStatusPrev = statusR2REnum(aMarker.Status);
                                                        ls.LogUpdateWrite("SyncUpdate", aMarker);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    answer();
                                    Log.Write("");
                                    tclashes_get_begin_end(false);
                                });
                                // Returning skips the common tail, which the update callback runs
                                // itself once the round trip completes.
                                return;
                            }
                            else
                            {
                                answer();
                            }
                        }
                    }
                }
                // Reached on failure, with no returned clashes, or when no update was needed;
                // re-enables the controls.
                Log.Write("");
                tclashes_get_begin_end(false);
            });
        }
        /// <summary>
        /// Resolves both statuses through the options' maps, given which side changed. Only the
        /// marker side: the clash status becomes R2N of the pair. Only the clash side: the marker
        /// status becomes N2R. Both: a clash status of Reviewed, Approved or Resolved wins and sets
        /// the marker status; otherwise R2N is tried and, if it yields Reviewed or Approved, the
        /// clash status becomes R2N looked up again with that result, else the clash side wins.
        /// Neither: nothing changes.
        /// </summary>
        private void translateStatus(bool isEvvirelChanged, bool isNavisChanged, ref vim.SyncClashesOptions.StatusREnum evvirelStatus, ref vim.SyncClashesOptions.StatusNEnum navisStatus)
        {
            if (!isEvvirelChanged && !isNavisChanged)
            {
                return;
            }
            if (isEvvirelChanged)
            {
                if (!isNavisChanged)
                {
                    navisStatus = syncClashesOptions.GetR2N(evvirelStatus, navisStatus);
                }
                else
                {
                    if (navisStatus == vim.SyncClashesOptions.StatusNEnum.Reviewed ||
                            navisStatus == vim.SyncClashesOptions.StatusNEnum.Approved ||
                            navisStatus == vim.SyncClashesOptions.StatusNEnum.Resolved)
                    {
                        evvirelStatus = syncClashesOptions.GetN2R(evvirelStatus, navisStatus);
                    }
                    else
                    {
                        // Example with both sides changed and clash status New: if R2N for the
                        // pair gives Reviewed, the clash status becomes R2N(marker status,
                        // Reviewed); if it gives Active, the marker status is taken from N2R
                        // instead.
                        vim.SyncClashesOptions.StatusNEnum _nStat = syncClashesOptions.GetR2N(evvirelStatus, navisStatus);
                        if (_nStat == vim.SyncClashesOptions.StatusNEnum.Reviewed || _nStat == vim.SyncClashesOptions.StatusNEnum.Approved)
                        {
                            navisStatus = syncClashesOptions.GetR2N(evvirelStatus, _nStat);
                        }
                        else
                        {
                            evvirelStatus = syncClashesOptions.GetN2R(evvirelStatus, navisStatus);
                        }
                    }
                }
            }
            else
            {
                evvirelStatus = syncClashesOptions.GetN2R(evvirelStatus, navisStatus);
            }
        }
        /// <summary>
        /// Builds the markup comment carrying a snapshot: caption and sub-markup type from the
        /// marker's snapshot, original size and streams from the byte arrays, Mime[1] as type, and
        /// the clash-sync flag.
        /// </summary>
        private Marker.MarkupsComment newMarkup(Marker m, byte[] data_small, byte[] data_original)
        {
            string attachment_caption = string.Empty;
            int sub_markups_type = 0;
            if (m.snapshot != null)
            {
                attachment_caption = m.snapshot.Filename;
                sub_markups_type = m.snapshot.sub_markups_type;
            }
            long data_original_length = 0;
            System.IO.MemoryStream ms_original = null;
            if (data_original != null)
            {
                data_original_length = data_original.Length;
                ms_original = new System.IO.MemoryStream(data_original);
            }
            System.IO.MemoryStream ms_small = null;
            if (data_small != null)
            {
                ms_small = new System.IO.MemoryStream(data_small);
            }
            string attachment_mime = vim.Marker.BaseAttachmentComment.Mime[1];
            var markup = new Marker.MarkupsComment(UserInfo.CurrentUserEMail,
                new List<Marker.Markup>(), attachment_mime, data_original_length, "snapshot", ms_original, ms_small, attachment_caption, sub_markups_type);
            markup.SetIsClashSync();
            return markup;
        }
        /// <summary>
        /// Adds a new marker together with its snapshot markup.
        /// </summary>
        private void addMarker(Marker m, byte[] data_small, byte[] data_original)
        {
            var markup = newMarkup(m, data_small, data_original);
            vim.Marker.api.Add(m, markup, SMarkerOperation.Src.ClashImport);
        }
        /// <summary>
        /// Adds a snapshot markup to an existing marker as a single comment.
        /// </summary>
        private void addMarkup(Marker m, byte[] data_small, byte[] data_original)
        {
            List<Marker.Comment> lst_c = new List<Marker.Comment>(1);
            {
                var markup = newMarkup(m, data_small, data_original);
                lst_c.Add(markup);
            }
            vim.Marker.api.AddComments(m, lst_c, SMarkerOperation.Src.ClashImport, true);
        }

        private void tclashes_AutoAssign_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Entry point from the caller: stores the host client, project, current and previous
        /// options, presets and answer callback, attaches the close handler, clears the list,
        /// copies the options into the controls and starts the first refresh. Control updates run
        /// under their ignore flags so no handler writes back or refreshes early, except for the
        /// slider.
        /// </summary>
        public void Init(DorviLin.AppCadMirrorClient appCad, ralveto.Project project, vim.SyncClashesOptions syncClashesOptions, vim.SyncClashesOptions prevSyncClashesOptions, SyncClashesPresets syncClashesPresets, Action<bool> answer)
        {
            tclashes_answer = answer;
            tclashes_appCad = appCad;
            this.project = project;
            this.syncClashesOptions = syncClashesOptions;
            this.prevSyncClashesOptions = prevSyncClashesOptions;
            this.syncClashesPresets = syncClashesPresets;
            // With this handler attached, OnWindowClosing no longer cancels user closes, and
            // closing answers false.
            OnWindowClosed += tclashes_WindowClosed;
            tclashes_reset();

            tclashes_matching_ignore = true;
            tclashes_matching.SelectedIndex = syncClashesOptions.AndvacedSearchClashGroups ? 0 : 1;
            tclashes_matching_tests.SelectedIndex = syncClashesOptions.MatchTestsByGUIDorName ? 1 : 0;
            syncClashesPresets.KeyAsGuid = !syncClashesOptions.MatchTestsByGUIDorName;
            tclashes_matching_ignore = false;

            tclashes_update_preview_ignore = true;
            tclashes_update_preview.SelectedIndex = syncClashesOptions?.UpdateClashPreview ?? 0;
            tclashes_update_preview_ignore = false;

            tclashes_box_height_as_level_ignore = true;
            // Set to true and then to the stored value, both while its handlers are ignored.
            tclashes_box_height_as_level.IsChecked = true;
            tclashes_box_height_as_level.IsChecked = syncClashesOptions.ClashBoxHeightAsLevel;
            tclashes_box_height_as_level_ignore = false;

            // The slider flag is lowered before the value is set, so ValueChanged updates the size
            // label and writes the clamped value back: 50 becomes 100, 500 becomes 400, 250 stays.
            Tclashes_box_slider_ignore = false;
            if (syncClashesOptions != null)
            {
                tclashes_box_slider.Value = Math.Max(100, Math.Min(400, syncClashesOptions.ClashBoxScale));
            }
            else
            {
                tclashes_box_slider.Value = 400;
            }

            // First preview fetch; rows and filters are built in its callback.
            tclashes_Refresh_Click(null, null);
            sing0.updateProperties();
        }

        /// <summary>
        /// Closes normally; after Init this answers false through tclashes_WindowClosed.
        /// </summary>
        private void tclashes_cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Answers false once and detaches itself; does nothing after an Export answer, which
        /// clears tclashes_answer.
        /// </summary>
        private void tclashes_WindowClosed()
        {
            if (tclashes_answer != null)
            {
                OnWindowClosed -= tclashes_WindowClosed;
                Action<bool> ans = tclashes_answer;
                tclashes_answer = null;
                ans(false);
            }
        }

        /// <summary>
        /// Stores the group matching mode and rebuilds the list. uiclashes is cleared first, so the
        /// merge has no previous rows and links and checks are not carried over.
        /// </summary>
        private void tclashes_matching_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tclashes_matching_ignore)
            {
                return;
            }
            syncClashesOptions.AndvacedSearchClashGroups = tclashes_matching.SelectedIndex == 0;
            uiclashes.Clear();
            tclashes_Refresh_Click(null, null);
        }

        /// <summary>
        /// Stores the test matching mode, keeps preset keys in step and rebuilds without carrying
        /// over previous rows.
        /// </summary>
        private void tclashes_matching_tests_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tclashes_matching_ignore)
            {
                return;
            }
            syncClashesOptions.MatchTestsByGUIDorName = tclashes_matching_tests.SelectedIndex == 1;
            syncClashesPresets.KeyAsGuid = !syncClashesOptions.MatchTestsByGUIDorName;
            uiclashes.Clear();
            tclashes_Refresh_Click(null, null);
        }

        /// <summary>
        /// Stores the snapshot policy and rebuilds, since sync flags depend on it.
        /// </summary>
        private void tclashes_update_preview_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (tclashes_update_preview_ignore)
            {
                return;
            }
            syncClashesOptions.UpdateClashPreview = tclashes_update_preview.SelectedIndex;
            uiclashes.Clear();
            tclashes_Refresh_Click(null, null);
        }

        /// <summary>
        /// Writes the option directly; no refresh follows.
        /// </summary>
        private void tclashes_box_height_as_level_Checked(object sender, RoutedEventArgs e)
        {
            if (tclashes_box_height_as_level_ignore)
            {
                return;
            }
            syncClashesOptions.ClashBoxHeightAsLevel = true;
        }

        private void tclashes_box_height_as_level_Unchecked(object sender, RoutedEventArgs e)
        {
            if (tclashes_box_height_as_level_ignore)
            {
                return;
            }
            syncClashesOptions.ClashBoxHeightAsLevel = false;
        }

        /// <summary>
        /// Shows the new scale and stores it, truncated to an int.
        /// </summary>
        private void Tclashes_box_slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (Tclashes_box_slider_ignore)
            {
                return;
            }
            int scale = (int)e.NewValue;
            tclashs_box_size.Content = string.Format("{0}", scale);
            syncClashesOptions.ClashBoxScale = scale;
        }

        #endregion

        /// <summary>
        /// View model for one list row of type All, Test or Clash. Check, expand and stamp/assignee
        /// setters call back into the open window through wnd, which drives check propagation,
        /// expand handling and panel opening; counts and aggregated status are written by the
        /// window's passes.
        /// </summary>
        public class UIClash : INotifyPropertyChanged
        {
            public enum ItemTypeEnum
            {
                All = 0,
                Test = 1,
                Clash = 2,
            }

            /// <summary>
            /// Marker built from the fetched data for a clash row; not set on All and Test rows.
            /// </summary>
            public vim.Marker m;
            /// <summary>
            /// Guid of the loaded marker this clash is linked to; Empty means not imported.
            /// </summary>
            public Guid loadedGUID = Guid.Empty;
            /// <summary>
            /// Total clash count for Test and All rows; clashesFiltered counts those passing the
            /// filters.
            /// </summary>
            public int clashesAll;
            public int clashesFiltered;

            private bool? isChecked;
            private bool isCheckedEnabled;
            private bool? isExpanded;
            private bool isVisible;
            private bool? isStampAssigneeChecked;
            private vim.Marker.Clash.NavisworksClashStatus status = vim.Marker.Clash.NavisworksClashStatus.NUM;

            /// <summary>
            /// Resolved through App.THIS on every access; null once the window has closed, which
            /// stops the setters' callbacks.
            /// </summary>
            public ClashesWindow wnd
            {
                get { return App.THIS.clashesWindow; }
            }

            public ItemTypeEnum ItemType { get; set; }
            public bool IsFiltered { get; set; }
            public bool IsRequiredSync { get; set; }

            /// <summary>
            /// Linked clashes read as checked whatever was stored. The setter compares against the
            /// stored value, so an assignment that does not alter it raises neither notification
            /// nor callback.
            /// </summary>
            public bool? IsChecked
            {
                get
                {
                    if (loadedGUID != Guid.Empty)
                    {
                        return true;
                    }
                    return isChecked;
                }
                set
                {
                    if (isChecked != value)
                    {
                        isChecked = value;
                        NotifyPropertyChanged();
                        if (wnd != null)
                        {
                            wnd.tclashes_OnCheckChanged(this);
                        }
                    }
                }
            }

            /// <summary>
            /// An unlinked clash is checkable unless disabled by status; every other row uses the
            /// value set by tclashesCheckUpdate.
            /// </summary>
            public bool IsCheckedEnabled
            {
                get
                {
                    if (ItemType == ItemTypeEnum.Clash && loadedGUID == Guid.Empty)
                    {
                        return !IsDisabledByStatus;
                    }
                    return isCheckedEnabled;
                }
                set
                {
                    if (isCheckedEnabled != value)
                    {
                        isCheckedEnabled = value;
                        NotifyPropertyChanged();
                    }
                }
            }

            public bool IsDisabledByStatus { get; set; }

            public bool? IsExpanded
            {
                get { return isExpanded; }
                set
                {
                    if (isExpanded != value)
                    {
                        isExpanded = value;
                        NotifyPropertyChanged();
                        if (wnd != null)
                        {
                            wnd.tclashes_OnExpandChanged(this);
                        }
                    }
                }
            }

            public bool IsVisible
            {
                get { return isVisible; }
                set
                {
                    if (isVisible != value)
                    {
                        isVisible = value;
                        NotifyPropertyChanged();
                    }
                }
            }

            public string Name { get; set; }
            public string guid { get; set; }

            /// <summary>
            /// Count text: "N" when nothing is filtered out, otherwise the ClashOfClashes format
            /// with filtered and total counts, e.g. 2 and 5.
            /// </summary>
            public string Clashes
            {
                get
                {
                    if (clashesAll != clashesFiltered)
                    {
                        return string.Format(LocResources.Resources.ClashOfClashes, clashesFiltered, clashesAll);
                    }
                    return string.Format("{0}", clashesAll);
                }
            }

            public bool? IsStampAssigneeChecked
            {
                get { return isStampAssigneeChecked; }
                set
                {
                    if (isStampAssigneeChecked != value)
                    {
                        isStampAssigneeChecked = value;
                        NotifyPropertyChanged();
                        if (wnd != null)
                        {
                            wnd.OnStampAssigneeCheckChanged(this);
                        }
                    }
                }
            }

            /// <summary>
            /// Resolves a preset to display text. An assignee whose email is a team user gives that
            /// user's full name; failing that, a loadable stamp preset gives "(abbr) title" or the
            /// plain title. Otherwise the Not_set_ text is returned with false.
            /// </summary>
            private bool stampAssugne(string test_guid, string test_name, out string title)
            {
                SyncClashesPreset preset = wnd.syncClashesPresets.GetPreset(test_guid, test_name);
                if (preset != null)
                {
                    if (!string.IsNullOrEmpty(preset.assign))
                    {
                        ralveto.Project.TeamUser tu = wnd.markersTeamUser(preset.assign);
                        if (tu != null)
                        {
                            title = tu.FullName;
                            return true;
                        }
                    }
                    Guid presetGuid;
                    if (!string.IsNullOrEmpty(preset.preset_guid) && Guid.TryParse(preset.preset_guid, out presetGuid))
                    {
                        MarkerPreset mpreset = vim.Marker.api.Presets.GetLoaded(presetGuid);
                        if (mpreset != null)
                        {
                            if (string.IsNullOrEmpty(mpreset.StampAbbr))
                            {
                                title = mpreset.Title;
                            }
                            else
                            {
                                title = "(" + mpreset.StampAbbr + ") " + mpreset.Title;
                            }
                            return true;
                        }
                    }
                }
                title = LocResources.Resources.Not_set_;
                return false;
            }

            /// <summary>
            /// Text of the preset column: the All row shows the default preset, a test shows its
            /// own preset or the default prefixed with the Inherited_ text, clash rows show
            /// nothing.
            /// </summary>
            public string StampAssignee
            {
                get
                {
                    if (wnd != null)
                    {
                        if (ItemType == ItemTypeEnum.All)
                        {
                            string allTitle;
                            stampAssugne(null, null, out allTitle);
                            return allTitle;
                        }
                        if (ItemType == ItemTypeEnum.Test)
                        {
                            string testTitle;
                            if (stampAssugne(guid, Name, out testTitle))
                            {
                                return testTitle;
                            }
                            string inheritedTitle;
                            stampAssugne(null, null, out inheritedTitle);
                            return LocResources.Resources.Inherited_ + " " + inheritedTitle;
                        }
                    }
                    return "";
                }
            }

            /// <summary>
            /// The setter notifies Status and StatusName, the properties bound to the status
            /// display.
            /// </summary>
            public vim.Marker.Clash.NavisworksClashStatus Status
            {
                get { return status; }
                set
                {
                    if (status == value)
                    {
                        return;
                    }
                    status = value;
                    NotifyPropertyChanged("Status");
                    NotifyPropertyChanged("StatusName");
                }
            }

            public string StatusEnum
            {
                get { return status.ToString(); }
            }

            /// <summary>
            /// Localised name of a status; NUM and other values give the Multiple text, which
            /// aggregated rows show when their clashes differ.
            /// </summary>
            public static string StatusStr(vim.Marker.Clash.NavisworksClashStatus st)
            {
                switch (st)
                {
                    case vim.Marker.Clash.NavisworksClashStatus.NEW:
                        return LocResources.Resources.New;
                    case vim.Marker.Clash.NavisworksClashStatus.ACTIVE:
                        return LocResources.Resources.Active;
                    case vim.Marker.Clash.NavisworksClashStatus.APPROVED:
                        return LocResources.Resources.Approved;
                    case vim.Marker.Clash.NavisworksClashStatus.RESOLVED:
                        return LocResources.Resources.Resolved;
                    case vim.Marker.Clash.NavisworksClashStatus.REVIEWED:
                        return LocResources.Resources.Reviewed;
                    default:
                        return LocResources.Resources.Multiple;
                }
            }

            public string StatusName
            {
                get { return StatusStr(status); }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (PropertyChanged != null)
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Status filter for clash rows: an empty list passes every row; otherwise the row's
        /// status, as an int, must be in the list.
        /// </summary>
        public class UIClashStatusFilter
        {
            public List<int> statuses = new List<int>();

            public bool IsFiltered(UIClash uic)
            {
                if (statuses.Count == 0)
                {
                    return true;
                }
                vim.Marker.Clash.NavisworksClashStatus st = uic.Status;
                foreach (int s in statuses)
                {
                    if (s == (int)st)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// One new test and the old test guids whose unlinked markers may pair with its clashes.
        /// </summary>
        private class MatchTests
        {
            public ClashTest new_test;
            public HashSet<string> old = new HashSet<string>();
        }

        /// <summary>
        /// Matrix cell with its row and column; a class so GetMaxIndexes can update entries in
        /// place.
        /// </summary>
        private class ValueWithIndex
        {
            public float value;
            public int aIndex;
            public int bIndex;

            public ValueWithIndex(float value, int aIndex, int bIndex)
            {
                this.value = value;
                this.aIndex = aIndex;
                this.bIndex = bIndex;
            }
        }
    }
}

/*
 * A WPF window that lets the user pick one project from a live list and hands the choice back
 * through a callback. Init must be called first: it binds the list, sets up filtering and sorting,
 * subscribes to RevisionControl's add, change and delete events, and asks for a fresh project
 * list. The pending answer is delivered once, by double-click or Enter, the OK button, the Cancel
 * button or closing the window, and each of these paths removes the subscriptions. Preview images
 * are cached per project reference, and a second panel runs an SSO licence sign-in before going
 * back to the list.
 */
using amazon.lib;
using static amazon.lib.RevisionControl;
using LocResources;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IO = System.IO;

namespace BribeRo
{
    /// <summary>
    /// Логика взаимодействия для ProjectsWindow.xaml
    /// </summary>
    public partial class ProjectsWindow: System.Windows.Window
    {
        /// <summary>
        /// Backing collection for the list; Init binds it as ItemsSource and as the cvsProjects
        /// source, and the RevisionControl event handlers change it in place.
        /// </summary>
        public Projects projects = new();

        /// <summary>
        /// Called from OnClosed; while it is null, closes started by the user are cancelled. Init
        /// adds select_WindowClosed, which makes the window closable.
        /// </summary>
        public Action? OnWindowClosed;
        /// <summary>
        /// Set only by close(), so that OnWindowClosing lets a close through even when no
        /// OnWindowClosed handler is attached.
        /// </summary>
        bool forceClose = false;

        /// <summary>
        /// Fallback preview image, created on the first preview request and returned whenever no
        /// cached image is ready.
        /// </summary>
        System.Windows.Media.Imaging.BitmapImage bitmapProjectPreviewErr;
        /// <summary>
        /// Callback from Init. It is cleared before it is invoked, so the window answers at most
        /// once, and while it is null checkLicenses does not show the authenticate panel.
        /// </summary>
        Action<ProjectItem?, bool?>? select_answer;
        public ProjectsWindow()
        {
            InitializeComponent();
            App.SetWindowIco(this);
            this.Closing += OnWindowClosing;
        }

        public void close()
        {
            forceClose = true;
            this.Close();
        }


        /// <summary>
        /// Cancels the close unless it was forced or a close handler exists, so the window cannot
        /// be dismissed before Init while nobody waits for the result.
        /// </summary>
        void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!forceClose && OnWindowClosed == null)
            {
                e.Cancel = true;
                return;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Clearing the app's reference also stops pending preview downloads, whose callbacks
            // compare this window with App.THIS.projectsWindow.
            if (App.THIS != null)
            {
                App.THIS.projectsWindow = null;
                if (OnWindowClosed != null)
                    OnWindowClosed();
            }
            base.OnClosed(e);
        }


        private void Window_ContentRendered(object sender, EventArgs e)
        {
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Two passes. The first looks for an entry whose Reference equals the item. Only if that
        /// finds nothing and the item has a non-empty BucketName, the second takes the first entry
        /// with the same bucket name. Returns -1 when neither matches. Example: if no reference
        /// matches but the entry at index 3 shares the bucket name, the result is 3.
        /// </summary>
        public int projectsIndexOf(ralveto.ProjectReference item)
        {
            for (int i = 0; i < projects.Count; ++i)
                if (projects[i].Reference.Equals(item))
                    return i;

            if (!string.IsNullOrEmpty(item.BucketName))
                for (int i = 0; i < projects.Count; ++i)
                    if (object.Equals(projects[i].Reference.BucketName, item.BucketName))
                        return i;

            return -1;
        }

        /// <summary>
        /// Rejects only cloud projects that are valid and whose CloudVersion sorts below
        /// ProjectParams.ClassVersion under string.Compare, a text comparison rather than a numeric
        /// one. Local projects and invalid cloud projects always pass.
        /// </summary>
        bool IsV5Project(ProjectItem projectItem)
        {
            if (projectItem.IsCloud &&
                projectItem.IsValidCloud &&
                string.Compare(projectItem.CloudVersion, ralveto.ProjectParams.ClassVersion) < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds projects that pass the version check and are not already listed; because the lookup
        /// also matches on bucket name, an item sharing a bucket with a listed entry is not added.
        /// </summary>
        void OnProjectsListAdded(List<ProjectItem> list)
        {
            foreach (var projectItem in list)
            {
                if (!IsV5Project(projectItem))
                    continue;

                if (projectsIndexOf(projectItem.Reference) < 0)
                    projects.Add(new UIProjectItem(projectItem));
            }
        }

        /// <summary>
        /// Updates only entries that are already listed; unknown items are ignored, not added. A
        /// matched entry is replaced at the same index, or removed if it no longer passes the
        /// version check.
        /// </summary>
        void OnProjectsListChanged(List<ProjectItem> list)
        {
            foreach (var projectItem in list)
            {
                var i = projectsIndexOf(projectItem.Reference);
                if (i >= 0)
                {
                    if (IsV5Project(projectItem))   //change
                    {
                        projects[i] = new UIProjectItem(projectItem);
                    }
                    else                            //getting version v4, remove from list
                    {
                        projects.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Removes each matched entry; items not in the list are skipped.
        /// </summary>
        void OnProjectsListDeleted(List<ProjectItem> list)
        {
            foreach (var projectItem in list)
            {
                var i = projectsIndexOf(projectItem.Reference);
                if (i >= 0)
                    projects.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns the cached bitmap if there is one; otherwise it resolves the preview through the
        /// downloaded callback. sync_bitmap tells a synchronous result from a later one. If
        /// downloaded runs before this method returns, as with a local path, its bitmap is returned
        /// at once. Otherwise sync_bitmap is already the fallback when the callback arrives, so the
        /// callback refreshes the list entry instead. Without a preview link the fallback is
        /// returned and nothing is cached.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage projectPreviewRequest(ProjectItem p)
        {
            if (projectsPreviewCache.ContainsKey(p.Reference))
                return projectsPreviewCache[p.Reference];

            if (bitmapProjectPreviewErr == null)
                bitmapProjectPreviewErr = new System.Windows.Media.Imaging.BitmapImage(new Uri("pictures/project_def_icon.png", UriKind.Relative));

            System.Windows.Media.Imaging.BitmapImage? sync_bitmap = null;
            // Caches the bitmap for this reference, or reuses the cached one, and either hands it
            // back to the caller or, once the method has already returned, refreshes the entry.
            Action<string> downloaded = (path =>
            {
                System.Windows.Media.Imaging.BitmapImage? bitmap = null;
                if (projectsPreviewCache.ContainsKey(p.Reference))
                    bitmap = projectsPreviewCache[p.Reference];
                else
                {
                    bitmap = App.BitmapImageFromFile(path);
                    projectsPreviewCache[p.Reference] = bitmap;
                }
                if (sync_bitmap == null)
                    sync_bitmap = bitmap;
                else
                {
                    //обновить список
                    var i_del = projectsIndexOf(p.Reference);
                    if (i_del >= 0)
                    {
                        // Removing the same object and inserting it again at its old index raises
                        // collection changes, so its row is rebuilt and asks for the preview
                        // again, which now hits the cache.
                        var o = projects[i_del];
                        projects.RemoveAt(i_del);
                        projects.Insert(i_del, o);
                    }
                }
            });


            if (!string.IsNullOrEmpty(p.SmallPreviewLink))
            {
                // A link without "://" is treated as a local file path and loaded right away.
                if (p.SmallPreviewLink.IndexOf("://") < 0)  //local storage
                    downloaded(p.SmallPreviewLink);
                else
                    amazon.lib.Web.RequestCachedDowloadUrl(p.SmallPreviewLink, (res, path) =>
                    {
                        // Ignores results that arrive after this window is no longer the app's
                        // projects window, for example after OnClosed cleared it.
                        if (this != App.THIS.projectsWindow)
                            return;
                        if (res == Result.OK && !string.IsNullOrEmpty(path))
                            downloaded(path);
                    });

                if (sync_bitmap != null)
                    return sync_bitmap;
                // Marks the call as returned, so a download finishing later takes the refresh
                // branch instead of writing into sync_bitmap.
                sync_bitmap = bitmapProjectPreviewErr;
            }

            return bitmapProjectPreviewErr;
        }

        /// <summary>
        /// List view filter. The category index follows the order Init adds the items: 0 shows
        /// everything not archived or suspended; 1 active cloud projects not on local storage; 2
        /// non-cloud projects; 3 active cloud projects on local storage; 4 cloud projects that are
        /// archived or suspended. Then a case-insensitive title substring test applies, and items
        /// with an empty Title always pass it. Items that are not ProjectItem are hidden.
        /// </summary>
        bool lstProjects_Filter(object item)
        {
            var p = item as ProjectItem;
            if (p == null)
                return false;

            var cat = lstProjects_CategoryFilter.SelectedIndex;
            if (cat == 0)
            {
                if (p.CloudArchived || p.CloudSuspended)
                    return false;
            }
            else if (cat == 1)
            {
                if (p.CloudArchived || p.CloudSuspended)
                    return false;
                if (!p.IsCloud || p.Reference.IsLocalStorage)
                    return false;
            }
            else if (cat == 2)
            {
                if (p.IsCloud)
                    return false;
            }
            else if (cat == 3)
            {
                if (p.CloudArchived || p.CloudSuspended)
                    return false;
                if (!p.IsCloud || !p.Reference.IsLocalStorage)
                    return false;
            }
            else if (cat == 4)
            {
                if (!p.IsCloud || (!p.CloudArchived && !p.CloudSuspended))
                    return false;
            }

            var str = lstProjects_TitleFilter.Text;
            if (!string.IsNullOrEmpty(str))
                if (!string.IsNullOrEmpty(p.Title) && p.Title.IndexOf(str, StringComparison.InvariantCultureIgnoreCase) < 0)
                    return false;

            return true;
        }

        private void lstProjects_CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Re-runs lstProjects_Filter. The guard matters because Init sets SelectedIndex before
            // ItemsSource is assigned.
            if (this.lstProjects != null && this.lstProjects.ItemsSource != null)
                System.Windows.Data.CollectionViewSource.GetDefaultView(lstProjects.ItemsSource).Refresh();
        }

        private void lstProjects_TitleFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (this.lstProjects != null && this.lstProjects.ItemsSource != null)
                System.Windows.Data.CollectionViewSource.GetDefaultView(lstProjects.ItemsSource).Refresh();
        }

        private void lstProjects_TitleFilter_remove_Click(object sender, RoutedEventArgs e)
        {
            if (this.lstProjects_TitleFilter != null)
                this.lstProjects_TitleFilter.Text = null;

            if (this.lstProjects != null && this.lstProjects.ItemsSource != null)
                System.Windows.Data.CollectionViewSource.GetDefaultView(lstProjects.ItemsSource).Refresh();
        }

        /// <summary>
        /// Filter for the cvsProjects view: it rejects every ProjectItem.
        /// </summary>
        private void CollectionViewSource_ProjectsFilter(object sender, System.Windows.Data.FilterEventArgs e)
        {
            if (e.Item is amazon.lib.RevisionControl.ProjectItem)
                e.Accepted = false;
        }

        private void lstProjects_recent_Checked(object sender, RoutedEventArgs e)
        {
            if (lstProjects == null || lstProjects.ItemsSource == null)
                return;
            if (!(System.Windows.Data.CollectionViewSource.GetDefaultView(lstProjects.ItemsSource) is System.Windows.Data.ListCollectionView view))
                return;
            // Linked projects stay first, then the newest Modified values.
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new System.ComponentModel.SortDescription("IsLinked", System.ComponentModel.ListSortDirection.Descending));
            view.SortDescriptions.Add(new System.ComponentModel.SortDescription("Modified", System.ComponentModel.ListSortDirection.Descending));
        }

        private void lstProjects_byname_Checked(object sender, RoutedEventArgs e)
        {
            if (lstProjects == null || lstProjects.ItemsSource == null)
                return;
            if (!(System.Windows.Data.CollectionViewSource.GetDefaultView(lstProjects.ItemsSource) is System.Windows.Data.ListCollectionView view))
            return;
            // Linked projects stay first, then titles in ascending order.
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new System.ComponentModel.SortDescription("IsLinked", System.ComponentModel.ListSortDirection.Descending));
            view.SortDescriptions.Add(new System.ComponentModel.SortDescription("Title", System.ComponentModel.ListSortDirection.Ascending));
        }

        /// <summary>
        /// Preview cache keyed by project reference; in this window entries are only ever added.
        /// </summary>
        Dictionary<ralveto.ProjectReference, System.Windows.Media.Imaging.BitmapImage> projectsPreviewCache = new();

        private void lstProjects_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            lstProjects_OpOpen(sender);
        }

        private void lstProjects_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
                lstProjects_OpOpen(sender);
        }

        /// <summary>
        /// Acts only when the sender is a ListBox whose selection is a ProjectItem.
        /// </summary>
        void lstProjects_OpOpen(object sender)
        {
            if (sender is System.Windows.Controls.ListBox lb && lb.SelectedItem != null)
                if (lb.SelectedItem is ProjectItem projectItem)
                    select_ok(projectItem);
        }

        /// <summary>
        /// Undoes the three subscriptions made in Init; each answer path calls this.
        /// </summary>
        void select_end()
        {
            RevisionControl.OnProjectsListAdded -= OnProjectsListAdded;
            RevisionControl.OnProjectsListChanged -= OnProjectsListChanged;
            RevisionControl.OnProjectsListDeleted -= OnProjectsListDeleted;
        }

        /// <summary>
        /// Order matters here. The category items and SelectedIndex are set before ItemsSource, so
        /// their change handlers hit the null guard. The filter is attached before sorting. The
        /// events are subscribed before the list request, so its results reach the handlers. Adding
        /// select_WindowClosed last lets the window close and turns a close into an answer.
        /// </summary>
        public void Init(Action<ProjectItem?, bool?> answer)
        {
            select_answer = answer;
            grid_main.Visibility = Visibility.Visible;
            grid_authenticate.Visibility = Visibility.Hidden;

            this.lstProjects_CategoryFilter.Items.Clear();
            lstProjects_CategoryFilter.Items.Add(LocResources.Resources.Active);
            lstProjects_CategoryFilter.Items.Add(LocResources.Resources.ProjectFilter_Cloud);
            lstProjects_CategoryFilter.Items.Add(LocResources.Resources.ProjectFilter_Local);
            lstProjects_CategoryFilter.Items.Add(LocResources.Resources.ProjectFilter_SharedLocation);
            lstProjects_CategoryFilter.Items.Add(LocResources.Resources.ProjectFilter_Inactive);
            lstProjects_CategoryFilter.SelectedIndex = 0;


            this.Resources["projects"] = projects;

            //собрать список проектов
            if (Resources["cvsProjects"] is System.Windows.Data.CollectionViewSource collectionView)
                collectionView.Source = projects;

            //фильтры
            lstProjects.ItemsSource = projects;
            if (System.Windows.Data.CollectionViewSource.GetDefaultView(lstProjects.ItemsSource) is System.Windows.Data.ListCollectionView listCollectionView)
                listCollectionView.Filter = lstProjects_Filter;

            //сортировка
            lstProjects_recent.IsChecked = false;
            // Setting the value to false and then true makes Checked fire, and so applies the
            // recent sort, even if the box was already checked.
            lstProjects_recent.IsChecked = true;

            //динамические обновления списка проектов
            RevisionControl.OnProjectsListAdded += OnProjectsListAdded;
            RevisionControl.OnProjectsListChanged += OnProjectsListChanged;
            RevisionControl.OnProjectsListDeleted += OnProjectsListDeleted;

            //обновим проекты, так как проводятся транзакции через веб сервер
            var w = RevisionControl.Request_GetProjectsList();
            projects_progress.Visibility = Visibility.Visible;
            w.OnEnded += (w) =>
            {
                projects_progress.Visibility = Visibility.Hidden;
            };

            sing0.updateProperties();
            sing1.updateProperties();

            checkLicenses();

            OnWindowClosed += select_WindowClosed;
        }

        /// <summary>
        /// Hides the authenticate panel, then refreshes licences. The panel shows again only if the
        /// refresh succeeds, a selection is still pending, and at least one licence is neither
        /// isValidAuth nor frozen.
        /// </summary>
        void checkLicenses()
        {
            border_authenticate.Visibility = Visibility.Hidden;
            RevisionControl.RequestUpdateUserLicenses(resInfo =>
            {
                //Ничего не делаем если не авторизованы, вход выполняется через WebPage
                if (resInfo.IsOk && select_answer != null)
                {
                    //проверим лицензии
                    var licenses = vim.UserInfo.CurrentUser?.GetLicenses();
                    if (licenses != null)
                    {
                        bool is_ok = false;
                        foreach (var l in licenses)
                        {
                            if (!l.isValidAuth && !l.frozen)
                            {
                                is_ok = true;
                                break;
                            }
                        }
                        if (is_ok)
                        {
                            border_authenticate.Visibility = Visibility.Visible;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Answers with the project and true. The field is cleared before the call, so a close
        /// started from inside the callback cannot answer a second time.
        /// </summary>
        void select_ok(ProjectItem projectItem)
        {
            if (select_answer != null)
            {
                OnWindowClosed -= select_WindowClosed;
                select_end();
                var answer = select_answer;
                select_answer = null;
                answer(projectItem, true);
            }
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            if (lstProjects != null && lstProjects.SelectedItem != null)
                if (lstProjects.SelectedItem is ProjectItem projectItem)
                    select_ok(projectItem);
        }

        /// <summary>
        /// Answers with null and false, which tells a cancel apart from a window close (null,
        /// null).
        /// </summary>
        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            if (select_answer != null)
            {
                OnWindowClosed -= select_WindowClosed;
                select_end();
                var answer = select_answer;
                select_answer = null;
                answer(null, false);
            }
        }

        /// <summary>
        /// Runs from OnClosed when the window closes with no answer given, and reports null, null.
        /// </summary>
        void select_WindowClosed()
        {
            if (select_answer != null)
            {
                OnWindowClosed -= select_WindowClosed;
                select_end();
                var answer = select_answer;
                select_answer = null;
                answer(null, null);
            }
        }

        /// <summary>
        /// Undoes the Topmost = false set when authentication starts, using the debug setting as
        /// the value.
        /// </summary>
        void authenticate_return_topmost()
        {
            this.Activate();
            this.Topmost = ralveto.Utils.Debug.Topmost;
            this.Focus();
        }

        /// <summary>
        /// Shows the authenticate panel and starts the SSO init. On success it opens the returned
        /// login path with Process.Start and enables OK. On failure it goes back to the list. A
        /// result is ignored once the panel is hidden, for example after Cancel.
        /// </summary>
        private void authenticate_Click(object sender, RoutedEventArgs e)
        {
            grid_main.Visibility = Visibility.Hidden;
            grid_authenticate.Visibility = Visibility.Visible;
            authenticate_progress.Visibility = Visibility.Visible;
            sso_error.Visibility = Visibility.Collapsed;
            authenticate_ok.IsEnabled = false;
            this.Topmost = false;

            RevisionControl.RequestSsoLicenseInit(null, (resInfo, path_to_login) =>
            {
                if (grid_authenticate.Visibility == Visibility.Visible)
                {
                    if (resInfo.IsOk)
                    {
                        Process.Start(path_to_login);
                        authenticate_ok.IsEnabled = true;
                        authenticate_progress.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        grid_main.Visibility = Visibility.Visible;
                        grid_authenticate.Visibility = Visibility.Hidden;
                        authenticate_progress.Visibility = Visibility.Hidden;

                        authenticate_return_topmost();
                    }
                }
            });
        }

        /// <summary>
        /// On a successful check it goes back to the list and then, as Init does, reloads projects
        /// and licences. On failure it shows the SSO error and stays on the panel.
        /// </summary>
        private void authenticate_ok_Click(object sender, RoutedEventArgs e)
        {
            RevisionControl.RequestSsoLicenseCheck(resInfo =>
            {
                if (resInfo.IsOk)
                {
                    grid_main.Visibility = Visibility.Visible;
                    grid_authenticate.Visibility = Visibility.Hidden;

                    //обновим проекты, так как проводятся транзакции через веб сервер
                    var w = RevisionControl.Request_GetProjectsList();
                    projects_progress.Visibility = Visibility.Visible;
                    w.OnEnded += (w) =>
                    {
                        projects_progress.Visibility = Visibility.Hidden;
                    };

                    checkLicenses();

                    authenticate_return_topmost();
                }
                else
                {
                    sso_error.Visibility = Visibility.Visible;
                }
            });
        }

        private void authenticate_cancel_Click(object sender, RoutedEventArgs e)
        {
            // After this the panel is hidden, so a pending SSO init result is ignored.
            grid_main.Visibility = Visibility.Visible;
            grid_authenticate.Visibility = Visibility.Hidden;
            authenticate_progress.Visibility = Visibility.Hidden;

            authenticate_return_topmost();
        }
    }
}

/*
 * A dialog for choosing which worksets go into export_params.night_worksets, under a mode from 0
 * to 3 picked in workset_loadedType. The constructor makes one Workset_ViewModel per uuid.
 * Depending on the mode, check marks come from each workset's open flag, are all set, or are
 * restored from the saved list. Modes 2 and 3 show the list, filtered by TextFilter and sorted by
 * name, with shift-click ranges and a select-all box that HandleCheck keeps in step. Mode 3 shows
 * every mark flipped. ok_Click writes the selection and mode back into the shared export_params
 * object, then closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;

namespace BribeRo
{
    /// <summary>
    /// One list row holding a workset's name, uuid and check mark. It raises no change
    /// notifications, so code that changes IsChecked refreshes the collection view to update the
    /// check boxes.
    /// </summary>
    public class Workset_ViewModel
    {
        public Workset_ViewModel(vim.ExportWorkset w, bool isInverse = false)
        {
            // With isInverse set, the mark starts as the opposite of the workset's open flag.
            IsChecked = isInverse ? !w.open : w.open;
            ws_name = w.name;
            ws_uuid = w.uuid;
        }

        public void ForceSet(bool isCheck)
        {
            IsChecked = isCheck;
        }
        public void Inverse()
        {
            IsChecked = !IsChecked;
        }
        public string ws_name { get; set; }
        public string ws_uuid { get; set; }
        public bool IsChecked { get; set; }
    }


    /// <summary>
    /// Interaction logic for WorksetsWindow.xaml
    /// </summary>
    public partial class WorksetsWindow : Window
    {
        /// <summary>
        /// Keyed by uuid; a repeated uuid in the input list is skipped, so the first workset with
        /// that uuid wins.
        /// </summary>
        Dictionary<string, vim.ExportWorkset> from_revit = new Dictionary<string, vim.ExportWorkset>();

        ObservableCollection<Workset_ViewModel> ui_worksets = new ObservableCollection<Workset_ViewModel>();
        private List<vim.ExportWorkset> m_worksets;

        /// <summary>
        /// True while marks show the inverted selection of mode 3; OnDropDown flips every row when
        /// moving into or out of that mode.
        /// </summary>
        private bool isInversView = false;
        /// <summary>
        /// Anchor for shift-click ranges, as an index into the filtered, sorted Items; -1 means no
        /// anchor.
        /// </summary>
        private int m_lastSelectedIndex = -1;

        private bool ShiftPressed
        {
            get
            {
                return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            }
        }

        /// <summary>
        /// Changes export_params before OK or Cancel: night_worksets is created when null, and
        /// worksets_load_type may be rewritten.
        /// </summary>
        public WorksetsWindow(vim.ExportParams export_params, List<vim.ExportWorkset> worksets)
        {
            InitializeComponent();

            Searching_border.Visibility = System.Windows.Visibility.Collapsed;
            WS_List.Visibility = System.Windows.Visibility.Collapsed;

            m_worksets = worksets;
            export_params.night_worksets = export_params.night_worksets == null ? new List<vim.ExportWorkset>() : export_params.night_worksets;

            isInversView = false;

            m_lastSelectedIndex = -1;

            // Saved checks are restored only when a saved list exists; a row is checked when its
            // uuid appears in night_worksets. With an empty saved list, mode 2 falls through to
            // the last branch and is reset to mode 0.
            if ((export_params.worksets_load_type == 2 || export_params.worksets_load_type == 3) &&
                export_params.night_worksets.Count > 0 && worksets != null && worksets.Count > 0)
            {
                // Mode 3 keeps the saved uuids checked and flags the view as already inverted, so
                // the OnDropDown call below does not flip them.
                isInversView = export_params.worksets_load_type == 3 ? true : false;

                foreach (var w in worksets)
                {
                    if (!from_revit.ContainsKey(w.uuid))
                    {
                        from_revit.Add(w.uuid, w);
                        var isFound = false;
                        foreach (var n in export_params.night_worksets)
                        {
                            if (n.uuid == w.uuid)
                            {
                                ui_worksets.Add(new Workset_ViewModel(w));
                                ui_worksets.Last().ForceSet(true);
                                isFound = true;
                                break;
                            }
                        }
                        if (!isFound)
                        {
                            ui_worksets.Add(new Workset_ViewModel(w));
                            ui_worksets.Last().ForceSet(false);
                        }
                    }
                }
            }
            else if (worksets != null && export_params.worksets_load_type == 1)
            {
                export_params.worksets_load_type = 1;
                foreach (var w in worksets)
                {
                    if (!from_revit.ContainsKey(w.uuid))
                    {
                        from_revit.Add(w.uuid, w);
                        ui_worksets.Add(new Workset_ViewModel(w));
                        // In mode 1 every row starts checked.
                        ui_worksets.Last().ForceSet(true);
                    }
                }
            }
            else if (worksets != null)
            {
                export_params.worksets_load_type = 0;
                foreach (var w in worksets)
                {
                    if (!from_revit.ContainsKey(w.uuid))
                    {
                        from_revit.Add(w.uuid, w);
                        // In mode 0 the marks follow each workset's open flag.
                        ui_worksets.Add(new Workset_ViewModel(w));
                    }
                }
            }

            worksetsList.ItemsSource = ui_worksets;

            workset_loadedType.SelectedIndex = export_params.worksets_load_type;
            // Called directly with null arguments so that list visibility and inversion match the
            // starting mode.
            OnDropDown_workset_loadedType(workset_loadedType, null);

            // visible filter
            ListCollectionView workSetView = CollectionViewSource.GetDefaultView(worksetsList.ItemsSource) as ListCollectionView;
            workSetView.Filter = VisibilityFilter;
            workSetView.CustomSort = new WorksetSorter();

            this.export_params = export_params;
        }

        // pass global state by this
        vim.ExportParams export_params;
        protected override void OnClosed(EventArgs e)
        {
            export_params = null;
            base.OnClosed(e);
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel writes nothing back; export_params keeps only what the constructor already
            // changed.
            if (export_params != null)
            {
                export_params = null;
            }
            Close();
        }

        // sorting logic
        class WorksetSorter : System.Collections.IComparer
        {
            /// <summary>
            /// Orders rows by ws_name using the culture-sensitive string.Compare.
            /// </summary>
            public int Compare(object x, object y)
            {
                var x_tmp = x as Workset_ViewModel;
                var y_tmp = y as Workset_ViewModel;
                return string.Compare(x_tmp.ws_name, y_tmp.ws_name);
            }
        }

        // shitty logic for shift selecting
        private void HandleCheck(object sender, RoutedEventArgs e)
        {
            // Other handlers call this with a null sender only to resync the select-all box; the
            // range logic runs only for a real check box click.
            if (sender is CheckBox)
            {
                var cb = sender as CheckBox;
                var ch = cb.IsChecked.Value;
                
                int j = -1;
                for (int i = 0; i < worksetsList.Items.Count; i++)
                {
                    // Finds the clicked row by matching its label text to ws_name among the
                    // visible Items; with duplicate names the first match is used.
                    if ((worksetsList.Items[i] as Workset_ViewModel).ws_name == (cb.Content as TextBlock).Text)
                    {
                        j = i;
                        break;
                    }
                }

                if (ShiftPressed)
                {
                    int neLet = Math.Min(m_lastSelectedIndex, j);
                    int pravo = Math.Max(m_lastSelectedIndex, j);
                    // For example, with anchor 2 a shift-click on row 5 gives rows 2 through 5 the
                    // clicked state. Nothing happens without an anchor or when the row was not
                    // found, because j = -1 makes neLet -1.
                    if (pravo != neLet && neLet != -1)
                    {
                        for (int i = neLet; i <= pravo; i++)
                        {
                            (worksetsList.Items[i] as Workset_ViewModel).IsChecked = ch;
                        }

                        // Refresh shows the marks that were changed from code.
                        VisibilityFilterUpdate();
                    }
                }

                // The clicked row becomes the next anchor, with or without Shift.
                m_lastSelectedIndex = j;
            }

            // all
            bool all = true;
            // The select-all box shows checked only when every visible row is checked; an empty
            // list counts as all checked.
            foreach (Workset_ViewModel I in worksetsList.Items)
            {
                all &= I.IsChecked;
            }
            // Both handlers are detached while IsChecked is set, so syncing the box does not run
            // the check-all or clear-all logic.
            checkBoxSelectAll.Unchecked -= OnSelectAll_UnChecked;
            checkBoxSelectAll.Checked -= OnSelectAll_Checked;
            checkBoxSelectAll.IsChecked = all;
            checkBoxSelectAll.Checked += OnSelectAll_Checked;
            checkBoxSelectAll.Unchecked += OnSelectAll_UnChecked;
        }

        private void VisibilityFilterUpdate()
        {
            if (worksetsList?.ItemsSource != null)
            {
                ICollectionView worksetView = CollectionViewSource.GetDefaultView(worksetsList.ItemsSource);
                if (worksetView != null)
                {
                    worksetView.Refresh();
                }
            }
        }

        private bool VisibilityFilter(object item)
        {
            Workset_ViewModel wsItem = item as Workset_ViewModel;
            if (wsItem == null)
            {
                return false;
            }

            string SearchString = TextFilter.Text;

            // or find-ws filter
            if (!string.IsNullOrEmpty(SearchString) &&
                !string.IsNullOrEmpty(wsItem.ws_name) && wsItem.ws_name.IndexOf(SearchString, StringComparison.InvariantCultureIgnoreCase) < 0)
            {
                // A row is hidden when the search text is non-empty and its name does not contain
                // it, ignoring case ("arch" matches "Architecture"); rows with empty names always
                // show.
                return false;
            }

            return true;
        }

        private void TextFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Filtering changes row indices, so the shift-click anchor is reset.
            m_lastSelectedIndex = -1;
            VisibilityFilterUpdate();
            HandleCheck(null, null);
        }

        // remove find-ws-text btn click
        private void TextFilter_remove_Click(object sender, RoutedEventArgs e)
        {
            // Setting Text raises TextChanged, which refreshes; the select-all box is then cleared
            // without running its Unchecked handler and resynced.
            TextFilter.Text = "";
            checkBoxSelectAll.Unchecked -= OnSelectAll_UnChecked;
            checkBoxSelectAll.IsChecked = false;
            checkBoxSelectAll.Unchecked += OnSelectAll_UnChecked;
            VisibilityFilterUpdate();
            HandleCheck(null, null);
        }

        private void Filter_CheckedUnchecked(object sender, RoutedEventArgs e)
        {
            VisibilityFilterUpdate();
        }


        /// <summary>
        /// Flips every row, including rows hidden by the filter.
        /// </summary>
        private void MakeInverse()
        {
            foreach (var I in ui_worksets)
            {
                I.Inverse();
            }
        }

        private void OnDropDown_workset_loadedType(object sender, EventArgs e)
        {
            ComboBox combobox = sender as ComboBox;

            ICollectionView worksetView = CollectionViewSource.GetDefaultView(worksetsList.ItemsSource);
            switch (combobox.SelectedIndex)
            {
                case 0:
                    // Modes 0, 1 and 2 use direct marks, so an inverted view is flipped back
                    // first; modes 0 and 1 also hide the list.
                    if (isInversView)
                    {
                        MakeInverse();
                    }
                    isInversView = false;

                    Searching_border.Visibility = System.Windows.Visibility.Collapsed;
                    WS_List.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                case 1:
                    if (isInversView)
                    {
                        MakeInverse();
                    }
                    isInversView = false;

                    Searching_border.Visibility = System.Windows.Visibility.Collapsed;
                    WS_List.Visibility = System.Windows.Visibility.Collapsed;
                    break;
                case 2:
                    if (isInversView)
                    {
                        MakeInverse();
                    }
                    isInversView = false;

                    ListCollectionView workSetView = CollectionViewSource.GetDefaultView(worksetsList.ItemsSource) as ListCollectionView;
                    workSetView.Filter = VisibilityFilter;

                    Searching_border.Visibility = System.Windows.Visibility.Visible;
                    WS_List.Visibility = System.Windows.Visibility.Visible;

                    // Resyncs the select-all box, and the refresh shows any flipped marks.
                    HandleCheck(null, null);

                    workSetView.Refresh();
                    break;
                case 3:
                    // Entering mode 3 flips every row: with A checked and B unchecked in mode 2,
                    // mode 3 shows A unchecked and B checked.
                    if (!isInversView)
                    {
                        MakeInverse();
                    }
                    isInversView = true;

                    ListCollectionView workSetViewInv = CollectionViewSource.GetDefaultView(worksetsList.ItemsSource) as ListCollectionView;
                    workSetViewInv.Filter = VisibilityFilter;

                    Searching_border.Visibility = System.Windows.Visibility.Visible;
                    WS_List.Visibility = System.Windows.Visibility.Visible;

                    HandleCheck(null, null);

                    workSetViewInv.Refresh();
                    break;
                default:
                    break;
            }
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            // ni_W  - is ExportWorkset instance
            // ui_ws - is Workset_ViewModel

            int idx = workset_loadedType.SelectedIndex;
            switch (idx)
            {
                case 0:
                    export_params.night_worksets.Clear();
                    foreach (var ni_w in m_worksets)
                    {
                        // Mode 0 stores the original worksets whose open flag is set, as the same
                        // objects.
                        if (ni_w.open)
                        {
                            export_params.night_worksets.Add(ni_w);
                        }
                    }
                    break;
                case 1:
                    export_params.night_worksets.Clear();
                    foreach (var ni_w in m_worksets)
                    {
                        // Mode 1 sets open on every original workset, changing the caller's
                        // objects, and stores them all.
                        ni_w.open = true;
                        export_params.night_worksets.Add(ni_w);
                    }
                    break;
                case 2:
                    export_params.night_worksets.Clear();
                    
                    // Clearing the filter first puts every row back in Items, so checked rows
                    // hidden by the search are still saved.
                    TextFilter.Text = "";
                    VisibilityFilterUpdate();

                    foreach (var ui_ws in worksetsList.Items)
                    {
                        if ((ui_ws as Workset_ViewModel).IsChecked)
                        {
                            // Stored entries are new objects that carry only name and uuid.
                            export_params.night_worksets.Add(new vim.ExportWorkset { name = (ui_ws as Workset_ViewModel).ws_name, uuid = (ui_ws as Workset_ViewModel).ws_uuid });
                        }
                    }
                    break;
                case 3:
                    export_params.night_worksets.Clear();

                    TextFilter.Text = "";
                    VisibilityFilterUpdate();

                    foreach (var ui_ws in worksetsList.Items)
                    {
                        if ((ui_ws as Workset_ViewModel).IsChecked)
                        {
                            // Mode 3 stores the rows checked in the inverted view, and the
                            // constructor restores exactly these as checked when reopened in mode
                            // 3.
                            export_params.night_worksets.Add(new vim.ExportWorkset { name = (ui_ws as Workset_ViewModel).ws_name, uuid = (ui_ws as Workset_ViewModel).ws_uuid });
                        }
                    }
                    break;
                default:
                    break;
            }

            // Saved last, so the next window opens in this mode.
            export_params.worksets_load_type = workset_loadedType.SelectedIndex;

            Close();
        }

        private void OnSelectAll_Checked(object sender, RoutedEventArgs e)
        {
            ICollectionView worksetView = CollectionViewSource.GetDefaultView(worksetsList.ItemsSource);
            if (worksetView != null)
            {
                bool allSelected = true;
                // Only rows that pass the filter are visited.
                foreach (Workset_ViewModel item in worksetView)
                {
                    if (!item.IsChecked)
                    {
                        allSelected = false;
                        break;
                    }
                }

                // Acts as a toggle: if every visible row is already checked, all are cleared;
                // otherwise all are checked.
                if (allSelected)
                {
                    foreach (Workset_ViewModel item in worksetView)
                    {
                        item.IsChecked = false;
                    }
                }
                else
                {
                    foreach (Workset_ViewModel item in worksetView)
                    {
                        item.IsChecked = true;
                    }
                }

                worksetView.Refresh();
            }
        }

        private void OnSelectAll_UnChecked(object sender, RoutedEventArgs e)
        {
            ICollectionView worksetView = CollectionViewSource.GetDefaultView(worksetsList.ItemsSource);
            if (worksetView != null)
            {
                bool allSelected = true;
                foreach (Workset_ViewModel item in worksetView)
                {
                    if (!item.IsChecked)
                    {
                        allSelected = false;
                        break;
                    }
                }

                // Unchecking clears the visible rows only when all of them are checked; otherwise
                // the marks stay as they are.
                if (allSelected)
                {
                    foreach (Workset_ViewModel item in worksetView)
                    {
                        item.IsChecked = false;
                    }
                }

                // Refresh shows the marks that were changed from code.
                worksetView.Refresh();
            }
        }
    }
}

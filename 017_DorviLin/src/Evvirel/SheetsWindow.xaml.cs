/*
 * Modal dialog that shows a SheetContainer as a checkable tree under an "All" root and returns the
 * checked sheets. The constructor builds the tree, restores an earlier selection by sheet guid,
 * then sets parent check states from their children. GetSelectedSheets gathers checked leaves,
 * reports whether anything is unchecked, and copies the coordinates-only checkbox into the export
 * flags. OK, Cancel and closing funnel through makeResult, which sets DialogResult once.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using vimexp;

namespace Evvirel
{
    /// <summary>
    /// Interaction logic for SheetsWindow.xaml
    /// </summary>
    public partial class SheetsWindow : Window
    {
        /// <summary>
        /// Win32 window style, SetWindowPos and system-command values used with the P/Invoke calls
        /// below.
        /// </summary>
        const uint WS_EX_CONTEXTHELP = 0x00000400;
        const uint WS_MINIMIZEBOX = 0x00020000;
        const uint WS_MAXIMIZEBOX = 0x00010000;
        const int GWL_STYLE = -16;
        const int GWL_EXSTYLE = -20;

        const int SWP_NOSIZE = 0x0001;
        const int SWP_NOMOVE = 0x0002;
        const int SWP_NOZORDER = 0x0004;
        const int SWP_FRAMECHANGED = 0x0020;

        /// <summary>
        /// WM_SYSCOMMAND carries the help command from the caption help button.
        /// </summary>
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_CONTEXTHELP = 0xF180;

        [DllImport("user32.dll")]
        static extern uint GetWindowLong(IntPtr hwnd,
                                         int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd,
                                        int index,
                          uint newStyle);

        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hwnd,
                                      IntPtr hwndInsertAfter,
                                      int x, int y, int width, int height,
                                      uint flags);

        vim.ExportParams exportParams;
        public bool exportSheetCoordinatesOnly
        {
            get
            {
                return export_sheet_coordinates_only.IsChecked == true;
            }
            private set { export_sheet_coordinates_only.IsChecked = value; }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
        }

        private IntPtr HelpHook(IntPtr hwnd, int msg,
                            IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // The low four bits of wParam are used by the system, so they are masked before
            // comparing with SC_CONTEXTHELP.
            if (msg == WM_SYSCOMMAND && ((int)wParam & 0xFFF0) == SC_CONTEXTHELP)
            {
                ShowHelp();
                handled = true;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Ends size-to-content after first render, then keeps the window 60 px inside the work
        /// area and moves it down to 20 when its top is off screen.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            this.SizeToContent = SizeToContent.Manual;
            if (Width > System.Windows.SystemParameters.WorkArea.Width - 60)
            {
                Width = System.Windows.SystemParameters.WorkArea.Width - 60;
            }
            if (Height > System.Windows.SystemParameters.WorkArea.Height - 60)
            {
                Height = System.Windows.SystemParameters.WorkArea.Height - 60;
            }
            if (Top < 0)
            {
                Top = 20;
            }
        }

        public SheetsWindow(SheetContainer sheets, List<string> prevSelected, vim.ExportParams _exportParams)
        {
            exportParams = _exportParams;
            // Must run before treeView is used, since it creates the named controls.
            InitializeComponent();
            this.Sheets = sheets;
            Nodes = new ObservableCollection<Node>();
            treeView.ItemsSource = Nodes;
            // The tree is built before restoring checks, because restoring searches the nodes.
            PopulateTree();
            // A null selection keeps the nodes' default check state; an empty list checks
            // everything.
            if (prevSelected == null)
                treeSelection = new List<string>();
            else
            {
                treeSelection = prevSelected;
                CheckPrevious(treeSelection);
            }
            // The checkbox starts from the flag; GetSelectedSheets writes it back.
            exportSheetCoordinatesOnly = exportParams.HasExportFlag(vim.ExportParams.ExportFlags.ExportSheetCoordinatesOnly);
        }

        List<string> treeSelection { get; set; }

        public ObservableCollection<Node> Nodes { get; private set; }

        public SheetContainer Sheets { get; set; }


        /// <summary>
        /// Only the first call sets DialogResult, so the button's value wins over the false set
        /// while closing.
        /// </summary>
        private void makeResult(bool res)
        {
            if (_makeResult) return;
            this.DialogResult = res;
            _makeResult = true;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            makeResult(true);
            Close();
        }

        public bool prev = false;
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel also sets DialogResult true; callers tell it from OK by prev.
            prev = true;
            makeResult(true);
            Close();
        }

        /// <summary>
        /// Closing from the title bar reaches this with no result yet, so the dialog returns false.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            makeResult(false);
            base.OnClosing(e);
        }

        /// <summary>
        /// Builds a fresh tree with one expanded "All" root over the whole container.
        /// </summary>
        private void PopulateTree()
        {
            Nodes.Clear();
            var ndAll = new Node
            {
                Text = "All"
            };
            ndAll.IsExpanded = true;

            PopulateTreeRecursive(ndAll, Sheets);
            Nodes.Add(ndAll);
            ExpandTree(Nodes, true);
        }

        /// <summary>
        /// Folders come before sheets at each level; a sheet node's text is "number name", the same
        /// text GetSheetByName matches.
        /// </summary>
        private void PopulateTreeRecursive(Node node, SheetContainer sheet_cont)
        {
            foreach (var cont in sheet_cont.m_childs)
            {
                Node _node = new Node { Text = cont.m_name };
                _node.IsExpanded = true;
                _node.Parent.Add(node);
                node.Children.Add(_node);
                PopulateTreeRecursive(_node, cont);
            }

            foreach (var shit in sheet_cont.m_sheets)
            {
                Node _child_node = new Node { Text = shit.number+" "+shit.name, Sheet = shit };
                _child_node.IsExpanded = true;
                _child_node.Parent.Add(node);
                node.Children.Add(_child_node);
            }
        }

        /// <summary>
        /// Clears every check first, so only listed guids end up checked before parent states are
        /// recomputed.
        /// </summary>
        private void CheckPrevious(List<string> prevSelected)
        {
            if (prevSelected == null)
                return;
            if (prevSelected.Count == 0)
            {
                CheckedTree(Nodes, true);
                return;
            }
            else
                CheckedTree(Nodes, false);

            // Only the root is fixed, since Nodes holds just "All".
            CheckRecursive(Nodes, prevSelected);
            if (Nodes != null && Nodes.Count > 0)
            {
                FixTreeNodesStates(Nodes[0]);
            }
        }

        /// <summary>
        /// Children are visited before their parent; a node is checked when the sheet found for it
        /// has a guid in the list.
        /// </summary>
        private void CheckRecursive(ObservableCollection<Node> items, List<string> prevSelected)
        {
            if (items == null)
                return;
            foreach (var node in items)
            {
                if ((node != null) && (node.Children.Count != 0))
                    CheckRecursive(node.Children, prevSelected);

                if (node != null )
                {
                    // Folder nodes have no Sheet, so the lookup for them matches by text alone.
                    var sheet = GetSheetByName(Sheets, node.Text, node.Sheet == null ? null : node.Sheet.guid);
                    if (sheet != null && prevSelected.Exists(x => x == sheet.guid))
                    {
                        node.IsChecked = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true, false or null (mixed) and sets folder states on the way up; a node whose
        /// text matches a sheet is a leaf and keeps its own state.
        /// </summary>
        private bool? FixTreeNodesStates(Node curNode)
        {
            if (curNode == null)
                return false;
            // Matching by text with no guid means any node named like some sheet is treated as a
            // leaf.
            var sheet = GetSheetByName(Sheets, curNode.Text, null);
            if (sheet != null)
                return curNode.IsChecked;

            bool hasAllChecked = false;
            bool hasAllUnchecked = false;
            bool hasMixed = false;
            // A null child counts as unchecked.
            foreach (var child in curNode.Children)
            {
                bool? nodeState = false;
                if (child != null)
                    nodeState = FixTreeNodesStates(child);
                if (nodeState == true)
                    hasAllChecked = true;
                else if (nodeState == null)
                    hasMixed = true;
                else
                    hasAllUnchecked = true;
            }

            // Children true and true give true; true and false, or any null, give null; all false
            // or no children give false.
            if (hasAllChecked && !hasAllUnchecked && !hasMixed)
            {
                curNode.IsChecked = true;
                return true;
            }
            else if (hasMixed || (hasAllChecked && hasAllUnchecked))
            {
                curNode.IsChecked = null;
                return null;
            }
            else
            {
                curNode.IsChecked = false;
                return false;
            }
        }
        /// <summary>
        /// Depth-first search, sheets before subfolders; with a null guid the first text match
        /// wins.
        /// </summary>
        private vim.SSheet GetSheetByName(SheetContainer sheet_cont, String name, string guid)
        {
            foreach (var sh in sheet_cont.m_sheets)
            {
                if (sh != null && (sh.number+" "+sh.name == name))
                {
                    if (guid == null)
                        return sh;
                    else if (sh.guid == guid)
                        return sh;
                }
            }

            foreach (var cont in sheet_cont.m_childs)
            {
                if (cont != null)
                {
                    var sheet = GetSheetByName(cont, name, guid);
                    if (sheet != null)
                        return sheet;
                }
            }

            return null;
        }
        private bool _makeResult = false;

        /// <summary>
        /// is_allselected starts true and is cleared by any unchecked node; mixed (null) nodes do
        /// not clear it.
        /// </summary>
        public List<vim.SSheet> GetSelectedSheets(ref bool is_allselected)
        {
            is_allselected = true;
            var selection = new List<vim.SSheet>();
            GetSelectedNodesRecursive(Nodes, ref selection, ref is_allselected);
            exportParams.SetExportFlag(vim.ExportParams.ExportFlags.ExportSheetCoordinatesOnly, exportSheetCoordinatesOnly);
            return selection;
        }

        /// <summary>
        /// Children are visited before the node itself.
        /// </summary>
        private void GetSelectedNodesRecursive(ObservableCollection<Node> items, ref List<vim.SSheet> selection, ref bool is_selected)
        {
            if (items == null)
                return;
            foreach (var item in items)
            {
                if ((item != null) && (item.Children.Count != 0))
                    GetSelectedNodesRecursive(item.Children, ref selection, ref is_selected);

                if (item != null )
                {
                    // Only childless nodes with a Sheet and a true check are collected, so folders
                    // never add entries.
                    if (item.Children.Count == 0)
                        if (item.IsChecked == true)
                            if (item.Sheet != null )
                                selection.Add(item.Sheet);
                     // Any unchecked node, folder or sheet, marks the selection as partial.
                     if (item.IsChecked == false )
                        is_selected = false;
                }
            }
        }

        private void CheckedTree(ObservableCollection<Node> items, bool isChecked)
        {
            foreach (Node item in items)
            {
                item.IsChecked = isChecked;
                if (item.Children.Count != 0)
                    CheckedTree(item.Children, isChecked);
            }
        }

        private void ExpandTree(ObservableCollection<Node> items, bool isExpanded)
        {
            foreach (Node item in items)
            {
                item.IsExpanded = isExpanded;
                if (item.Children.Count != 0)
                    ExpandTree(item.Children, isExpanded);
            }
        }

        /// <summary>
        /// Stores the clicked checkbox's Uid in CheckBoxId.checkBoxId before the click changes its
        /// state.
        /// </summary>
        private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CheckBoxId.checkBoxId = ((CheckBox)sender).Uid;
        }

        private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
        }

        private void bPreview_Checked(object sender, RoutedEventArgs e)
        {
            UpdatePreview();
        }

        private void CanHelpExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void HelpExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            ShowHelp();
        }

        /// <summary>
        /// Opens the fixed help page with the shell's default handler.
        /// </summary>
        private void ShowHelp()
        {
            System.Diagnostics.Process.Start("http://help.vendor.example/editor/exporting-from-autocad");
        }
    }
}

/*
 * Dialog that shows the sheet hierarchy as a checkable tree and lets the user choose which sheets
 * to export. The constructor builds one "All" root from the SheetContainer tree, restores an
 * earlier selection by sheet guid, and installs the click handler that supports Shift range
 * checking. A folder's check state is derived from its leaves, with null meaning partly checked.
 * After the dialog closes, GetSelectedSheets collects the checked leaf sheets and writes the
 * coordinates-only checkbox back into the shared ExportParams. DialogResult is set once, by
 * whichever of the buttons or the closing handler runs first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Runtime.InteropServices;
using vim;

namespace Evvirel
{
    /// <summary>
    /// Interaction logic for SheetsWindow.xaml
    /// </summary>
    public partial class SheetsWindow : Window
    {
        const UInt32 WS_EX_CONTEXTHELP = 0x00000400;
        const UInt32 WS_MINIMIZEBOX = 0x00020000;
        const UInt32 WS_MAXIMIZEBOX = 0x00010000;

        const int GWL_STYLE = (-16);
        const int GWL_EXSTYLE = (-20);
        const int SWP_NOSIZE = 0x0001;
        const int SWP_NOMOVE = 0x0002;
        const int SWP_NOZORDER = 0x0004;
        const int SWP_FRAMECHANGED = 0x0020;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        static extern UInt32 GetWindowLong(System.IntPtr hwnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        static extern int SetWindowLong(System.IntPtr hwnd, int index, UInt32 newStyle);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);

        private const int WM_SYSCOMMAND = 0x112;
        private const int SC_CONTEXTHELP = 0xF180;

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
        }

        /// <summary>
        /// Win32 reserves the low four bits of a WM_SYSCOMMAND wParam, so they are masked off
        /// before the comparison with SC_CONTEXTHELP; marking the message handled stops default
        /// processing of it.
        /// </summary>
        IntPtr HelpHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam,
        ref bool handled)
        {
            if (msg == WM_SYSCOMMAND && (wParam.ToInt32() & 0xFFF0) == SC_CONTEXTHELP)
            {
                ShowHelp();
                handled = true;
            }

            return System.IntPtr.Zero;
        }

        /// <summary>
        /// SizeToContent is switched to Manual first, or the window would keep sizing to its
        /// content and the clamped Width and Height would not hold. Each dimension is capped at the
        /// work area minus 60, e.g. a 2000-wide window on a 1920-wide work area becomes 1860, and a
        /// window above the top edge is moved down to 20.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            SizeToContent = System.Windows.SizeToContent.Manual;

            if (Width > (SystemParameters.WorkArea.Width - 60))
            {
                Width = SystemParameters.WorkArea.Width - 60;
            }

            if (Height > (SystemParameters.WorkArea.Height - 60))
            {
                Height = SystemParameters.WorkArea.Height - 60;
            }

            if (Top < 0)
            {
                Top = 20;
            }
        }

        /// <summary>
        /// Reads and writes the checkbox directly; an indeterminate (null) checkbox counts as
        /// false.
        /// </summary>
        public bool exportSheetCoordinatesOnly
        {
            get
            {
                return export_sheet_coordinates_only.IsChecked == true;
            }
            private set 
            {
                export_sheet_coordinates_only.IsChecked = value;
            }
        }

        bool ShiftPressed { get { return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift); } }

        /// <summary>
        /// Order matters: InitializeComponent must run before treeView and the checkbox are
        /// touched, and PopulateTree must fill Nodes before CheckPrevious walks them. A null
        /// prevSelected leaves the tree as built, while a non-null list is kept by reference, not
        /// copied.
        /// </summary>
        public SheetsWindow(SheetContainer sheets, List<string> prevSelected, vim.ExportParams _exportParams)
        {
            exportParams = _exportParams;
            string msg = LocResources.Resources.SelectSheetsToExport;

            InitializeComponent();
            
            this.Sheets = sheets;
            Nodes = new ObservableCollection<Node>();
            treeView.ItemsSource = Nodes;

            PopulateTree();

            if (prevSelected == null)
            {
                treeSelection = new List<string>(); 
            }
            else
            {
                treeSelection = prevSelected;
                CheckPrevious(treeSelection);
            }


            // The handler is assigned on the Node type, not on one node, so it serves every node
            // in the tree. Clicks on folders, or on the node that is already the anchor, do
            // nothing here; a plain click moves the blue highlight and the anchor to the clicked
            // leaf.
            Node.onNodeChecked = (Node node) =>
            {
                    if (lastCheckedNode == node || node.Children.Count > 0) 
                        return;

                    // Shift range: both leaves must have exactly one parent, and the same one.
                    // Every sibling between the two indices, inclusive,
                    // gets the state of the node just clicked. The range anchor is not moved.
                    if (ShiftPressed)
                    if (lastCheckedNode != null)
                    if (lastCheckedNode.Parent.Count == node.Parent.Count)
                    if (node.Parent.Count == 1)
                    if (lastCheckedNode.Parent[0] == node.Parent[0])
                    {
                        Node parent = lastCheckedNode.Parent[0];
                        int lastIndex = parent.Children.IndexOf(lastCheckedNode);
                        int nodeIndex = parent.Children.IndexOf(node);

                        // Example: anchor at index 5 and a Shift-click on index 2 that has just
                        // become checked: children 2 through 5 are all set checked.
                        bool selected = node.IsChecked == true;
                        if (lastIndex < nodeIndex)
                            for (int i = lastIndex; i <= nodeIndex; i++)
                                parent.Children[i].SetChecked(selected);
                        else
                            for (int i = nodeIndex; i <= lastIndex; i++)
                                parent.Children[i].SetChecked(selected);
                        return;
                    }

                    selectCheckBox(lastCheckedNode, false);
                    selectCheckBox(node, true);
                    lastCheckedNode = node;
            };

            exportSheetCoordinatesOnly = exportParams.HasExportFlag(vim.ExportParams.ExportFlags.ExportSheetCoordinatesOnly);
        }

        /// <summary>
        /// The highlight is only a border colour; a null node, as on the first click when there is
        /// no anchor yet, is ignored.
        /// </summary>
        void selectCheckBox(Node node, bool select)
        {
            if (node == null) return;
            node.BorderBrush = select ? Brushes.LightBlue : null;
        }

        Node lastCheckedNode = null;

        List<string> treeSelection { get; set; }
        public ObservableCollection<Node> Nodes { get; private set; }
        public SheetContainer Sheets { get; set; }
        private bool _makeResult = false;

        /// <summary>
        /// Only the first call takes effect. OK sets true before Close, and Close then runs
        /// OnClosing, whose false is ignored; closing any other way lets OnClosing set false.
        /// </summary>
        void makeResult(bool res)
        {
            if (_makeResult) return;
            _makeResult = true;
            DialogResult = res;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            makeResult(true);
            this.Close();
        }
        public bool prev = false;
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            prev = true;
            makeResult(true);
            this.Close();
        }

        vim.ExportParams exportParams;

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            makeResult(false);
            base.OnClosing(e);
        }

        /// <summary>
        /// The tree always has exactly one root, so later code such as CheckPrevious reaches every
        /// node through Nodes[0].
        /// </summary>
        private void PopulateTree()
        {
            Nodes.Clear();
            Node rootNode = new Node() { Text = "All" };
            rootNode.IsExpanded = true;
            PopulateTreeRecursive(rootNode, Sheets);
            Nodes.Add(rootNode);
            ExpandTree(Nodes, true);
        }

        /// <summary>
        /// Containers become folder nodes, added ahead of the sheet leaves of the same container;
        /// only leaves carry a Sheet. Each node built here gets exactly one entry in Parent, which
        /// the Shift range check depends on.
        /// </summary>
        private void PopulateTreeRecursive(Node node, SheetContainer sheet_cont)
        {
            foreach (var m_childs in sheet_cont.m_childs)
            {
                Node sNode = new Node() { Text = m_childs.m_name };
                sNode.IsExpanded = true;
                sNode.Parent.Add(node);
                node.Children.Add(sNode);
                PopulateTreeRecursive(sNode, m_childs);
            }
            foreach (var m_sheets in sheet_cont.m_sheets)
            {
                Node sNode = new Node() { Text = m_sheets.name, Sheet = m_sheets };
                sNode.IsExpanded = true;
                sNode.Parent.Add(node);
                node.Children.Add(sNode);
            }
        }

        /// <summary>
        /// An empty, non-null list checks every node. Otherwise everything is cleared, the leaves
        /// whose sheet guid is listed are checked, and folder states are then recomputed from the
        /// root.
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

            CheckedTree(Nodes, false);

            CheckRecursive(Nodes, prevSelected);
            if (Nodes != null)
                if (Nodes.Count > 0)
                    FixTreeNodesStates(Nodes[0]);
        }

        void CheckRecursive(ObservableCollection<Node> items, List<string> prevSelected)
        {
            if (items == null) return;
            foreach (Node it in items)
            {
                if (it != null)
                    if (it.Children.Count != 0)
                        CheckRecursive(it.Children, prevSelected);

                if (it != null)
                {
                    var sheet = it.Sheet;
                    if (sheet != null)
                        if (prevSelected.Exists(x => x == sheet.guid))
                            it.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Returns the node's state after fixing it. A node whose Text matches any sheet name
        /// counts as a leaf and returns its own IsChecked. For a folder, a null child counts as
        /// unchecked; all children checked gives true, any partly checked child or a mix of checked
        /// and unchecked gives null, and all unchecked or no children gives false.
        /// </summary>
        bool? FixTreeNodesStates(Node curNode)
        {
            if (curNode == null)
                return false;

            if (GetSheetByName(Sheets, curNode.Text) != null)
                return curNode.IsChecked;

            bool checkedFound = false;
            bool notCheckedFound = false;
            bool nullFound = false;

            foreach (var childNode in curNode.Children)
            {
                bool? currentState = false;
                if (childNode != null)
                    currentState = FixTreeNodesStates(childNode);

                if (currentState == true)
                    checkedFound = true;

                else if (currentState == null)
                    notCheckedFound = true;

                else
                    nullFound = true;
            }

            if (checkedFound && !notCheckedFound && !nullFound)
            {
                curNode.IsChecked = true;
                return true;
            }

            if (notCheckedFound || checkedFound && nullFound)
            {
                curNode.IsChecked = null;
                return null;
            }

            curNode.IsChecked = false;
            return false;
        }

        /// <summary>
        /// Depth-first: a container's own sheets are searched before its sub-containers, and the
        /// first name match wins, so of two sheets with the same name only the first one found is
        /// returned.
        /// </summary>
        private vim.SSheet GetSheetByName(SheetContainer sheet_cont, string name)
        {
            foreach (var sheet in sheet_cont.m_sheets)
                if (sheet != null)
                    if (sheet.name == name)
                        return sheet;

            foreach (var sheet in sheet_cont.m_childs)
                if (sheet != null)
                {
                    var result = GetSheetByName(sheet, name);
                    if (result != null)
                        return result;
                }

            return null;
        }

        /// <summary>
        /// is_allselected stays true only if no node, folder or leaf, is plainly unchecked. This
        /// call also stores the coordinates-only checkbox into exportParams, so it is the step that
        /// keeps that option.
        /// </summary>
        public List<vim.SSheet> GetSelectedSheets(ref bool is_allselected)
        {
            is_allselected = true;
            List<vim.SSheet> res = new List<vim.SSheet>();

            GetSelectedNodesRecursive(Nodes, ref res, ref is_allselected);

            exportParams.SetExportFlag(vim.ExportParams.ExportFlags.ExportSheetCoordinatesOnly, exportSheetCoordinatesOnly);

            return res;
        }

        void GetSelectedNodesRecursive(ObservableCollection<Node> items, ref List<vim.SSheet> selection,
            ref bool is_selected)
        {
            if (items == null) return;
            foreach (Node it in items)
            {
                if (it != null)
                    if (it.Children.Count != 0)
                        GetSelectedNodesRecursive(it.Children, ref selection, ref is_selected);

                if (it != null)
                {
                    // Only checked leaves that carry a Sheet are collected; folders affect only
                    // the all-selected flag.
                    if (it.Children.Count == 0)
                        if (it.IsChecked == true)
                            if (it.Sheet != null)
                                selection.Add(it.Sheet);

                    if (it.IsChecked == false)
                        is_selected = false;
                }
            }
        }

        /// <summary>
        /// Sets every node in the subtree to the same value, folders included, without deriving
        /// folder states from their children.
        /// </summary>
        void CheckedTree(ObservableCollection<Node> items, bool isChecked)
        {
            foreach (Node it in items)
            {
                it.IsChecked = isChecked;
                if (it.Children.Count != 0)
                    CheckedTree(it.Children, isChecked);
            }
        }

        void ExpandTree(ObservableCollection<Node> items, bool isExpanded)
        {
            foreach (Node it in items)
            {
                it.IsExpanded = isExpanded;
                if (it.Children.Count != 0)
                    ExpandTree(it.Children, isExpanded);
            }
        }

        /// <summary>
        /// Preview events fire before the click changes the checkbox, so the Uid of the box being
        /// clicked is recorded in a shared static field first.
        /// </summary>
        private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CheckBoxId.checkBoxId = ((System.Windows.Controls.CheckBox)sender).Uid;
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

        private void CanHelpExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ShowHelp();
        }

        /// <summary>
        /// HelpExecuted and HelpHook both end here; the fixed help address is handed to
        /// Process.Start.
        /// </summary>
        private void ShowHelp()
        {
            string url = "http://help.product.example/editor/exporting-from-autocad";
            System.Diagnostics.Process.Start(url);
        }
    }
}

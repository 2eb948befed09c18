/*
 * Shows a dialog with a checkable tree of drawing sheets and hands back the checked ones. The tree
 * is built from a SheetContainer hierarchy: containers become branch nodes and sheets become
 * leaves, grouped under one node per source file path when they carry a description.
 * CollectSheetData either reuses a tree cached in static fields by an earlier window for the same
 * active file, or scans every .dgn and .dwg file under the active file's folder, opening each to
 * collect its sheet models, then rebuilds the tree. Earlier selections are re-applied as
 * "path|name" keys and parent check states are rolled up; GetSelectedSheets reads the checked
 * leaves after closing.
 */
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Input;
using static ralveto.Utils;
using vim;


namespace Evvirel
{
    public partial class SheetsWindow
    {
        /// <summary>
        /// Win32 window-style, SetWindowPos flag and system-command values, used with the user32
        /// imports below and with HelpHook.
        /// </summary>
        private const uint WS_EX_CONTEXTHELP = 1024u;
        private const uint WS_MINIMIZEBOX = 131072u;
        private const uint WS_MAXIMIZEBOX = 65536u;
        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const int SWP_NOSIZE = 1;
        private const int SWP_NOMOVE = 2;
        private const int SWP_NOZORDER = 4;
        private const int SWP_FRAMECHANGED = 32;
        private const int WM_SYSCOMMAND = 274;
        private const int SC_CONTEXTHELP = 61824;

        /// <summary>
        /// Keys in "TempFilePath|name" form from an earlier run; null means nothing to restore.
        /// </summary>
        private List<string> prevSelected = null;
        static private string m_main_file = null;
        bool isCancel = false;

        /// <summary>
        /// These statics outlive a single window, so a later window can reuse the last scan:
        /// m_rescan arms the reuse, m_main_file records which active file it belongs to.
        /// </summary>
        static bool m_rescan = false;
        static SheetContainer m_prev_sheets = null;     // prev sheets
        static System.Collections.ObjectModel.ObservableCollection<Node> m_prev_Nodes = null;   // prev generated Tree

        /// <summary>
        /// Builds the tree from the given sheets at once; CollectSheetData may replace it later
        /// with a cached or freshly scanned tree.
        /// </summary>
        public SheetsWindow(SheetContainer sheets, List<string> _prevSelected, ExportParams exportParams)
        {
            isCancel = false;

            InitializeComponent();

            prevSelected = _prevSelected; 

            Sheets = sheets;
            Nodes = new System.Collections.ObjectModel.ObservableCollection<Node>();
            treeView.ItemsSource = Nodes;

            // tree with sheets
            PopulateTree();
            if (prevSelected == null)
                treeSelection = new List<string>();
            else
            {
                treeSelection = prevSelected;
                // Must run after PopulateTree, since it checks nodes already in Nodes.
                CheckPrevious(treeSelection);
            }

            // Arms cache reuse for the next CollectSheetData call on any window, because the flag
            // is static.
            m_rescan = true;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
        }

        [DllImport("user32.dll")]
        private static extern uint GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, uint newStyle);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);

        public bool proceedLinkedDocs { get => false; } 

        /// <summary>
        /// Window message hook: when the title-bar help button sends WM_SYSCOMMAND, opens help and
        /// marks the message handled; every other message is left for default processing.
        /// </summary>
        private IntPtr HelpHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND)
            {
                // The low four bits of a system command's wParam are masked off before comparing
                // with SC_CONTEXTHELP.
                int wParamInt = ((int)wParam) & 0xfff0;
                if (wParamInt == SC_CONTEXTHELP)
                {
                    ShowHelp();
                    handled = true;
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Switches to manual sizing after first render so the window can be clamped to the work
        /// area less a 60-pixel margin; for example a 1200-high window on a 1080-high work area
        /// becomes 1020.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            this.SizeToContent = System.Windows.SizeToContent.Manual;

            if (this.Width > System.Windows.SystemParameters.WorkArea.Width - 60)
                this.Width = System.Windows.SystemParameters.WorkArea.Width - 60;

            if (this.Height > System.Windows.SystemParameters.WorkArea.Height - 60)
                this.Height = System.Windows.SystemParameters.WorkArea.Height - 60;

            if (this.Top < 0)
                this.Top = 20;
        }

        /// <summary>
        /// Rebuilds the tree from BenlteySheets.GetSheetList behind the progress panel; because the
        /// local prevSelected is null, the selection always starts empty here.
        /// </summary>
        private void bProceedLinkedDocs(object sender, System.Windows.RoutedEventArgs e)
        {
            this.main_grid.Visibility = System.Windows.Visibility.Hidden;
            this.progress_grid.Visibility = System.Windows.Visibility.Visible;

            Sheets = BenlteySheets.GetSheetList();

            Nodes = new System.Collections.ObjectModel.ObservableCollection<Node>();
            List<string> prevSelected = null;
            treeView.ItemsSource = Nodes;

            PopulateTree();

            if (prevSelected == null)
                treeSelection = new List<string>();
            else
            {
                treeSelection = prevSelected;
                CheckPrevious(treeSelection);
            }

            this.progress_grid.Visibility = System.Windows.Visibility.Hidden;
            this.main_grid.Visibility = System.Windows.Visibility.Visible;
        }


        /// <summary>
        /// async void: callers cannot await it, so the grids are only swapped back once collection
        /// finishes.
        /// </summary>
        public async void CollectSheetData(SheetContainer sheet_component)
        {
            // Reuses the cached tree only when it was armed by a constructor, the active file is
            // unchanged and a previous run was not cancelled.
            if (m_rescan && m_main_file == Session.Instance.GetActiveDgnFile().GetFileName() && m_prev_Nodes != null)
            {
                Nodes = m_prev_Nodes;
                // Disarms reuse so the next call scans again unless a new window re-arms it.
                m_rescan = false;
                Sheets = m_prev_sheets;
                treeView.ItemsSource = Nodes;
            }
            else
            {
                await Async_CollectUISheets(sheet_component);
                
                Nodes = new System.Collections.ObjectModel.ObservableCollection<Node>();   
                treeView.ItemsSource = Nodes;

                PopulateTree();
            }
            
            m_main_file = Session.Instance.GetActiveDgnFile() == null ? null : Session.Instance.GetActiveDgnFile().GetFileName();

            if (prevSelected == null)
                treeSelection = new List<string>();
            else
            {
                treeSelection = prevSelected;
                CheckPrevious(treeSelection);
            }

            // A cancelled run leaves no cache, forcing the next window to rescan.
            m_prev_Nodes = isCancel ? null : Nodes;    

            progress_grid.Visibility = System.Windows.Visibility.Hidden;
            main_grid.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Each matching file is opened on the UI thread one at a time (each BeginInvoke is
        /// awaited), so the progress bar and cancel flag are seen between files.
        /// </summary>
        private async Task Async_CollectUISheets(SheetContainer sheet_component)
        {
            using (new LogStopwatch(nameof(Async_CollectUISheets)))
            {
                string activeFile = Session.Instance.GetActiveDgnFile().GetFileName();
                Bentley.Interop.MicroStationDGN.Application MSApp = Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp;
                
                string main_dir = Path.GetDirectoryName(Session.Instance.GetActiveDgnFile().GetFileName());
                // Extensions are matched by exact string, so a file ending ".DGN" is not picked
                // up.
                List<string> extensions = new List<string> { ".dgn", ".dwg" };
                string[] files = Directory.GetFiles(main_dir, "*.*", SearchOption.AllDirectories)
                    .Where(f => extensions.IndexOf(Path.GetExtension(f)) >= 0)
                    .ToArray();

                int progressTotal = files.Length;
                int progressCurrent = 0;

                foreach (string file in files)
                {
                    if (isCancel)
                    {
                        // Reopens the originally active file before leaving, since scanning
                        // replaces the active design file.
                        Session.Instance.NewDesignFile(activeFile);
                        return;
                    }

                    await this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The active file is skipped and does not advance the progress counter.
                        if (activeFile == file)
                            return;

                        Bentley.Interop.MicroStationDGN.DesignFile oDesignFile = MSApp.OpenDesignFile(file, true, Bentley.Interop.MicroStationDGN.MsdV7Action.AskUser);     // AskUser - так как просят подтверждение на открытия файла из MS
                        Bentley.DgnPlatformNET.DgnFile df = Session.Instance.GetActiveDgnFile();

                        foreach (var model in df.GetModelIndexCollection())
                        {
                            if (isCancel)
                                return;

                            // Only sheet models become SSheet entries; design models are ignored.
                            if (model.ModelType != Bentley.DgnPlatformNET.DgnModelType.Sheet)
                                continue;

                            ObjectDescripData odd = new ObjectDescripData { descriptions = new List<EntryStringString>() };
                            // The file path is stored as the first description;
                            // PopulateTreeRecursive uses it to group sheets under one node per
                            // file.
                            odd.descriptions.Add(new EntryStringString { key = "filePath", value = file });

                            SSheet sheet = new SSheet(model.Name, (int)Hash.Int(model.Name + file, 0));
                            sheet.TempFilePath = file;
                            sheet.desc = odd;
                            sheet_component.Add(sheet);
                        }

                        // Progress is a 0–1 fraction, e.g. the 3rd of 12 files gives 0.25.
                        progress_progress.Value = (double)(++progressCurrent) / (double)progressTotal;     // увеличиваем Progress-Bar
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }

                m_prev_sheets = Sheets;
                Session.Instance.NewDesignFile(activeFile);
            }
        }
        #region tree_view

        private List<string> treeSelection { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<Node> Nodes { get; private set; }
        public SheetContainer Sheets { get; set; }

        bool _makeResult = false; 
        /// <summary>
        /// Lets DialogResult be set only once; the first caller wins, so Cancel's true survives the
        /// false that OnClosing passes afterwards.
        /// </summary>
        private void makeResult(bool res)
        {
            if (_makeResult)
                return;

            _makeResult = true;
            this.DialogResult =  res;
        }

        private void buttonOk_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            makeResult(true);
            this.Close();
        }

        public bool prev = false;
        /// <summary>
        /// Marks cancel so a running scan stops, and sets prev so the caller can tell this path
        /// from OK, even though DialogResult is true in both.
        /// </summary>
        private void buttonCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.isCancel = true;
            this.prev = true;

            makeResult(true);
            this.Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing by any means sets isCancel, which stops the scan loop on its next file or
            // model.
            isCancel = true;
            makeResult(false);

            base.OnClosing(e);
        }

        /// <summary>
        /// Rebuilds Nodes from Sheets under a single expanded "All" root.
        /// </summary>
        private void PopulateTree()
        {
            Dictionary<string, List<string>> pageSheetData = new Dictionary<string, List<string>>();
            Nodes.Clear();

            Node root = new Node { Text = "All" };
            root.IsExpanded = true;

            PopulateTreeRecursive(root, Sheets);
            Nodes.Add(root);

            ExpandTree(Nodes, true);

        }

        /// <summary>
        /// Child containers are added before loose sheets, so containers appear first under each
        /// node.
        /// </summary>
        private void PopulateTreeRecursive(Node node, SheetContainer sheet)
        {
            foreach (SheetContainer subSheet in sheet.m_childs)
            {
                Node childNode = new Node { Text = subSheet.m_name };
                childNode.IsExpanded = true;
                childNode.Parent.Add(node);
                node.Children.Add(childNode);

                PopulateTreeRecursive(childNode, subSheet);
            }

            foreach (SSheet subSheet in sheet.m_sheets)
            {
                if (subSheet.desc != null && subSheet.desc.descriptions != null && subSheet.desc.descriptions.FirstOrDefault() != null)
                {
                    // The search starts at the current node, so a file-path node is shared only
                    // among sheets within this subtree.
                    Node existPath = FindNodeWithSamePath(node, subSheet.desc.descriptions.FirstOrDefault().value);
                    if (existPath == null)
                    {
                        existPath = new Node { Text = subSheet.desc.descriptions.FirstOrDefault().value, Sheet = null };
                        existPath.IsExpanded = true;
                        existPath.Parent.Add(node);
                        node.Children.Add(existPath);
                    }

                    // Leaf Hash uses the same "TempFilePath|name" formula as GetSheetById, which
                    // is how a node is tied back to its sheet.
                    Node childNode = new Node { Text = subSheet.name, Sheet = subSheet, Hash = (int)Hash.Int(subSheet.TempFilePath + "|" + subSheet.name) };
                    childNode.IsExpanded = true;
                    childNode.Parent.Add(existPath);
                    existPath.Children.Add(childNode);
                }
                else
                {
                    Node childNode = new Node { Text = subSheet.name, Sheet = subSheet, Hash = (int)Hash.Int(subSheet.TempFilePath + "|" + subSheet.name) };
                    childNode.IsExpanded = true;
                    childNode.Parent.Add(node);
                    node.Children.Add(childNode);
                }
            }
        }

        private Node FindNodeWithSamePath(Node node, string path)
        {
            if (node.Text == path && node.Sheet == null)
                return node;

            if (node.Children != null)
                foreach (Node childNode in node.Children)
                {
                    Node existNode = FindNodeWithSamePath(childNode, path);
                    if (existNode != null)
                        return existNode;
                }

            return null;
        }

        /// <summary>
        /// An empty list checks the whole tree; a non-empty one unchecks everything, checks
        /// matching leaves and then recomputes parent states.
        /// </summary>
        private void CheckPrevious(List<string> prevSelected)
        {
            if (prevSelected == null)
                return;

            if (prevSelected.Count == 0)
            {
                CheckedTree(Nodes, true);
            }
            else
            {
                CheckedTree(Nodes, false);
                CheckRecursive(Nodes, prevSelected);

                if(Nodes != null && Nodes.Count > 0)
                    FixTreeNodesStates(Nodes[0]);
            }

        }

        private void CheckRecursive(System.Collections.ObjectModel.ObservableCollection<Node> items, List<string> prevSelected)
        {
            if (items == null)
                return;

            foreach (Node item in items)
            {
                if (item != null && item.Children.Count != 0)
                    CheckRecursive(item.Children, prevSelected);

                if (item == null)
                    continue;

                SSheet itemSheet = GetSheetById(Sheets, item.Hash);
                if (itemSheet != null)
                {
                    if (prevSelected.Exists(x => x == itemSheet.TempFilePath + "|" + itemSheet.name))
                        item.IsChecked = true;
                }
            }
        }

        /// <summary>
        /// Rolls child states up to parents: a sheet leaf returns its own state; a branch becomes
        /// true if all children are true, null if any is null or they are mixed (true and false
        /// gives null), otherwise false, which includes a branch with no children.
        /// </summary>
        private bool? FixTreeNodesStates(Node curNode)
        {
            if (curNode == null) return false;

            SSheet curSheet = GetSheetById(Sheets, curNode.Hash);   // лист?
            if (curSheet != null)                                   // если лист, то состояние или true или false
                return curNode.IsChecked;

            bool hasYes = false, hasNo = false, hasNull = false;
            
            foreach (Node childNode in curNode.Children)
            {
                bool? res = false;
                if (childNode != null)
                    res = FixTreeNodesStates(childNode);
                if (res == true)
                    hasYes = true;
                else if (res == null)
                    hasNull = true;
                else
                    hasNo = true;
            }

            if (hasYes && !hasNull && !hasNo)           // если все листы активны
            {
                curNode.IsChecked = true;
                return true;
            }
            else if (hasNull || (hasNo && hasYes))      // если хотя бы один лист не активен
            {
                curNode.IsChecked = null;
                return null;
            }
            else                                        // все листы - не активны
            {
                curNode.IsChecked = false;
                return false;
            }
        }

        /// <summary>
        /// Depth-first search for the sheet whose "TempFilePath|name" hash equals id, own sheets
        /// before child containers; null if none matches.
        /// </summary>
        private SSheet GetSheetById(SheetContainer sheet, int id)
        {
            foreach (SSheet curSheet in sheet.m_sheets)
            {
                if (curSheet == null)
                    continue;

                if ((int)Hash.Int(curSheet.TempFilePath + "|" + curSheet.name) == id)
                    return curSheet;
            }
                
            foreach ( SheetContainer childSheet in sheet.m_childs)
            {
                if (childSheet == null)
                    continue;

                SSheet childSheetValue = GetSheetById(childSheet, id);
                if (childSheetValue != null)
                    return childSheetValue;
            }

            return null;
        }

        /// <summary>
        /// Returns checked sheet leaves in tree order; is_allselected stays true unless some node
        /// is explicitly unchecked, so partially checked (null) nodes do not clear it.
        /// </summary>
        public List<SSheet> GetSelectedSheets(ref bool is_allselected)
        {
            is_allselected = true;
            List<SSheet> selection = new List<SSheet>();
            GetSelectedNodesRecursive(Nodes, ref selection, ref is_allselected);
            return selection;
        }

        private void GetSelectedNodesRecursive(System.Collections.ObjectModel.ObservableCollection<Node> items, ref List<SSheet> selection, ref bool is_selected)
        {
            if (items == null)
                return;

            foreach (Node item in items)
            {
                if (item != null && item.Children.Count != 0)
                    GetSelectedNodesRecursive(item.Children, ref selection, ref is_selected);

                if (item == null)
                    continue;

                // Only childless nodes carrying a sheet are collected, so path and container nodes
                // are never returned.
                if (item.Children.Count == 0 && item.IsChecked == true && item.Sheet != null)
                    selection.Add(item.Sheet);

                if (item.IsChecked == false)
                    is_selected = false;
            }
        }

        private void CheckedTree(System.Collections.ObjectModel.ObservableCollection<Node> items, bool isChecked)
        {
            foreach (Node item in items)
            {
                item.IsChecked = isChecked;
                if (item.Children.Count != 0)
                    CheckedTree(item.Children, isChecked);
            }
        }

        private void ExpandTree(System.Collections.ObjectModel.ObservableCollection<Node> items, bool isExpanded)
        {
            foreach (Node item in items)
            {
                item.IsExpanded = isExpanded;
                if (item.Children.Count != 0)
                    ExpandTree(item.Children, isExpanded);
            }
        }

        // This is a hack to deal with the TreeView API.
        // https://stackoverflow.com/questions/4532857/wpf-tree-collapses-after-checkbox-click
        private void CheckBox_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Records the clicked checkbox's Uid in the static CheckBoxId.checkBoxId before the
            // click is processed.
            var checkBox = (System.Windows.Controls.CheckBox)sender;
            CheckBoxId.checkBoxId = checkBox.Uid;
        }

        private void treeView_SelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
        {
            UpdatePreview();
        }

        private void UpdatePreview()
        {
        }

        /// <summary>
        /// The preview toggle and tree selection changes both route through UpdatePreview, which
        /// currently has an empty body.
        /// </summary>
        private void bPreview_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            UpdatePreview();
        }
        #endregion


        #region help button

        private void CanHelpExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ShowHelp();
        }

        private void ShowHelp()
        {
            System.Diagnostics.Process.Start("http://help.product.example/editor/exporting-from-autocad");
        }
        #endregion
    }
}

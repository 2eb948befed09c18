/*
 * Dialog for picking drawing sheets for export, shown as a checkbox tree under one "All" root
 * node. The constructor reopens in Inventor each existing file listed in the export parameters. It
 * turns that file's sheets into SSheet entries under a container named by the file path, builds
 * the tree and restores previously checked sheets. Users can add drawing files through a file
 * dialog or remove them from the side list, which also drops their tree nodes. GetSelectedSheets
 * returns the checked sheets and rewrites the export parameters' file descriptions to match the
 * selection.
 */
using Inventor;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WinForm = System.Windows.Forms;

namespace Evvirel
{
    public partial class SheetsWindow : Window
    {
        /// <summary>
        /// Joins a file path and a sheet display name into a sheet guid, for example
        /// C:\d\a.idw:SHEETNAME:Front. GetSelectedSheets splits at the first occurrence to recover
        /// the path.
        /// </summary>
        public static string separator = ":SHEETNAME:";
        private const uint WS_EX_CONTEXTHELP  = 0x00000400;
        private const uint WS_MINIMIZEBOX     = 0x00020000;
        private const uint WS_MAXIMIZEBOX     = 0x00010000;
        private const int GWL_STYLE           = -16;
        private const int GWL_EXSTYLE         = -20;
        private const int SWP_NOSIZE          = 0x0001;
        private const int SWP_NOMOVE          = 0x0002;
        private const int SWP_NOZORDER        = 0x0004;
        private const int SWP_FRAMECHANGED    = 0x0020;
        private const int WM_SYSCOMMAND       = 0x0112;
        private const int SC_CONTEXTHELP      = 0xF180;

        /// <summary>
        /// Folder the add-files dialog opens in. It is taken from the active document on first use,
        /// then follows the folder of the last picked file.
        /// </summary>
        private string inv_project_path;
        private vim.ExportParams exportParams;
        /// <summary>
        /// Set once the dialog result is decided; see makeResult.
        /// </summary>
        private bool _makeResult;

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
        }

        [DllImport("user32.dll")]
        private static extern uint GetWindowLong(IntPtr hwnd, int index);
        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, uint newStyle);
        [DllImport("user32.dll")]
        static extern bool SetWindowPos(
            IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int Width, int Height, uint uFlags);
        /// <summary>
        /// Handles the title bar help button. The low four bits of wParam are masked off, so 0xF182
        /// still matches SC_CONTEXTHELP. The message is marked handled.
        /// </summary>
        private IntPtr HelpHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_SYSCOMMAND && ((int)wParam & 0xFFF0) == SC_CONTEXTHELP)
            {
                ShowHelp();
                handled = true;
            }
            return IntPtr.Zero;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // After the first render the window stops sizing to its content, so it can be clamped
            // to the work area minus 60 pixels. For example, content 2000 wide on a 1920 wide work
            // area becomes 1860. A window placed above the screen top is moved down to 20.
            SizeToContent = SizeToContent.Manual;
            if (Width > SystemParameters.WorkArea.Width - 60)
                Width = SystemParameters.WorkArea.Width - 60;
            if (Height > SystemParameters.WorkArea.Height - 60)
                Height = SystemParameters.WorkArea.Height - 60;
            if (Top < 0)
                Top = 20;
        }

        public SheetsWindow(SheetContainer sheets, List<String> prevSelected, vim.ExportParams _exportParams)
        {
            InitializeComponent();

            exportParams = _exportParams;

            // Sheets is the same container the loop below adds file containers to, so the tree
            // shows the given sheets as well as those of the listed files.
            Sheets = sheets;

            Nodes = new ObservableCollection<Node>();
            filestreeView.ItemsSource = filese_source;
            treeView.ItemsSource = Nodes;

            // Each listed path that exists is added to the side list even if it has no sheets. A
            // tree container is added only when sheets were found.
            if (exportParams.file_descrip != null && exportParams.file_descrip.descriptions != null)
            {
                foreach (vim.EntryStringString p in exportParams.file_descrip.descriptions)
                {
                    SheetContainer sheet_container = new SheetContainer(p.key);

                    if (System.IO.File.Exists(p.key))
                    {
                        filese_source.Add(p.key);

                        Document oDoc = InventorPlugin.Instance.m_appSite.Application.Documents.Open(p.key, false);
                        DrawingDocument dd = oDoc as DrawingDocument;
                        if (dd != null)
                        {
                            foreach (Sheet o_sheet in dd.Sheets)
                            {
                                vim.SSheet sh = new vim.SSheet();
                                sh.name = o_sheet._DisplayName;
                                sh.guid = p.key + separator + o_sheet._DisplayName;
                                sheet_container.m_sheets.Add(sh);
                            }
                        }
                        // The document is closed without saving right after its sheet names are
                        // read, whether or not it is a drawing.
                        oDoc.Close(false);
                        if (sheet_container.m_sheets.Count > 0)
                            sheets.m_childs.Add(sheet_container);
                    }
                }
            }

            // The tree must exist before CheckPrevious walks Nodes. A null selection leaves every
            // box at its default state; an empty list checks everything.
            PopulateTree();
            if (prevSelected == null)
                treeSelection = new List<string>();
            else
            {
                treeSelection = prevSelected;
                CheckPrevious(treeSelection);
            }
        }

        List<string> treeSelection
        {
            get;
            set;
        }

        public ObservableCollection<Node> Nodes { get; private set; }

        public SheetContainer Sheets { get; set; }

        /// <summary>
        /// Only the first call sets DialogResult. Later calls, such as the one OnClosing makes
        /// after OK or Cancel, keep the first result.
        /// </summary>
        private void makeResult(bool res)
        {
            if (_makeResult)
                return;
            _makeResult = true;
            DialogResult = res;
        }

        private ObservableCollection<string> filese_source = new ObservableCollection<string>();

        private void KeyDelUp(object sender, System.Windows.Input.KeyEventArgs e)                
        {
            // Delete removes the selected path from the side list and the first root child whose
            // text equals that path. This relies on file nodes being labeled with their full path.
            if (e.Key == Key.Delete)
            {
                if (filestreeView.SelectedIndex != -1)
                {                    
                    Node del_file = null;
                    foreach (Node t in Nodes[0].Children)
                        if (t.Text == (string)filestreeView.SelectedItem)
                        {
                            del_file = t;
                            break;
                        }
                    if(del_file != null)
                        Nodes[0].Children.Remove(del_file);
                    filese_source.Remove((string)filestreeView.SelectedItem);
                }
            }
        }
        private void button_ClearFiles(object sender, RoutedEventArgs e)
        {
            // Removes the root child node for each listed file, then empties the list. Nodes whose
            // text matches no listed path stay in the tree.
            foreach (string t in filese_source)
            {
                Node del_file = null;
                foreach (Node nnn in Nodes[0].Children)
                    if (nnn.Text == t)
                    {
                        del_file = nnn;
                        break;
                    }
                if (del_file != null)
                    Nodes[0].Children.Remove(del_file);
            }
            filese_source.Clear();
        }
        private void button_AddFiles(object sender, RoutedEventArgs e)
        {
            try
            {
                // First use takes the active document's folder. With no active document this
                // throws, and the catch below logs it without showing the dialog.
                inv_project_path = inv_project_path == null ? System.IO.Path.GetDirectoryName(InventorPlugin.Instance.m_appSite.Application.ActiveDocument.FullDocumentName) : inv_project_path;
                using (WinForm.OpenFileDialog openFileDialog = new WinForm.OpenFileDialog())
                {

                    openFileDialog.InitialDirectory = inv_project_path;
                    openFileDialog.Filter = "inventor files (*.idw;*.dwg)|*.idw;*.dwg";
                    openFileDialog.FilterIndex = 1;
                    openFileDialog.Multiselect = true;
                    openFileDialog.RestoreDirectory = true;
                    if (openFileDialog.ShowDialog() == WinForm.DialogResult.OK)
                    {
                        foreach(string new_file in openFileDialog.FileNames)
                        {
                            SheetContainer sheets = new SheetContainer("Root");
                            inv_project_path = System.IO.Path.GetDirectoryName(new_file);
                            // Files already in the side list are skipped, so picking one again
                            // adds no second node.
                            if (!filese_source.Contains(new_file))
                            {
                                filese_source.Add(new_file);
                                Document oDoc = InventorPlugin.Instance.m_appSite.Application.Documents.Open(new_file, false);
                                DrawingDocument dd = oDoc as DrawingDocument;
                                if (dd != null)
                                {
                                    foreach (Sheet o_sheet in dd.Sheets)
                                    {
                                        vim.SSheet sh = new vim.SSheet();
                                        sh.name = o_sheet._DisplayName;
                                        sh.guid = new_file + separator + o_sheet._DisplayName;
                                        sheets.m_sheets.Add(sh);
                                    }
                                }
                                oDoc.Close(false);
                                // A file without sheets stays in the side list but gets no tree
                                // node. The node text is the full path, so Delete and Clear can
                                // find it.
                                if (sheets.m_sheets.Count > 0)
                                {
                                    Node temp_node = new Node();
                                    temp_node.Text = new_file;
                                    
                                    PopulateTreeRecursive(temp_node, sheets);
                                    temp_node.IsExpanded = true;
                                    Nodes[0].Children.Add(temp_node);
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while opening or reading a file is only logged; files picked after the
                // failing one are not processed.
                amazon.lib.Log.Write("On  GetListOfSheets exception occurred:", new object[] { ex.ToString() });
            }
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            makeResult(true);
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel also sets a true result; prev is what marks this path for the caller.
            prev = true;
            makeResult(true);
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing any other way, such as from the title bar, gives false unless a button
            // already set a result.
            makeResult(false);
            base.OnClosing(e);
        }

        public bool prev = false;

        void PopulateTree()
        {
            // Rebuilds the tree from Sheets under a single "All" root; the other methods treat
            // Nodes[0] as that root.
            Nodes.Clear();
            Node root = new Node()
            {
                Text = "All"
            };
            root.IsExpanded = true;
            PopulateTreeRecursive(root, Sheets);
            Nodes.Add(root);
            ExpandTree(Nodes, true);
        }
        void PopulateTreeRecursive(Node node, SheetContainer sheet_cont)
        {
            // Containers become branch nodes and are added before the sheets of the same level.
            // Each sheet becomes a leaf carrying its SSheet, which the selection code reads. Each
            // child records its parent in its Parent collection.
            foreach (SheetContainer s_cont in sheet_cont.m_childs)
            {
                Node sub_node = new Node
                {
                    Text = s_cont.m_name
                };
                sub_node.IsExpanded = true;
                sub_node.Parent.Add(node);
                node.Children.Add(sub_node);
                PopulateTreeRecursive(sub_node, s_cont);
            }

            foreach (vim.SSheet sheet in sheet_cont.m_sheets)
            {
                Node sub_node = new Node
                {
                    Text = sheet.name,
                    Sheet = sheet
                };
                sub_node.IsExpanded = true;
                sub_node.Parent.Add(node);
                node.Children.Add(sub_node);
            }
        }

        private void CheckPrevious(List<String> prevSelected)
        {
            if (prevSelected == null)
                return;
            // An empty saved list checks every node. Otherwise all nodes are cleared, leaves whose
            // guid is in the list are checked, and branch states are recomputed from the root.
            if (prevSelected.Count == 0)
            {
                CheckedTree(Nodes, true);
                return;
            }
            CheckedTree(Nodes, false);
            CheckRecursive(Nodes, prevSelected);
            if (Nodes != null && Nodes.Count > 0)
                FixTreeNodesStates(Nodes[0]);
        }

        /// <summary>
        /// Children are visited before their parent. A node is checked when it holds a sheet whose
        /// id is in the saved selection.
        /// </summary>
        private void CheckRecursive(ObservableCollection<Node> items, List<string> prevSelected)
        {
            if (items == null)
                return;
            foreach (Node item in items)
            {
                if (item != null && item.Children.Count != 0)
                    CheckRecursive(item.Children, prevSelected);
                if (item != null)
                {
                    vim.SSheet sheet = item.Sheet;
                    if (sheet != null)
                    {
                        // The guid match is exact, so a sheet whose file path or name changed is
                        // no longer checked.
                        if (prevSelected.Exists(x => x == sheet.guid))
                            item.IsChecked = true;
                    }
                }
            }
        }
        /// <summary>
        /// Returns a node's three-state value after fixing its subtree. A node whose text equals
        /// any sheet name in Sheets counts as a leaf and keeps its own state. Otherwise the result
        /// is true when all children are true, null when any child is null or children mix true and
        /// false, and false when all are false or there are none. For example, children true and
        /// false give null.
        /// </summary>
        private bool? FixTreeNodesStates(Node curNode)
        {
            if (curNode == null)
                return false;
            if (GetSheetByName(Sheets, curNode.Text) != null)
                return curNode.IsChecked;
            bool foundChecked = false;
            bool foundUnchecked = false;
            bool foundThreeState = false;
            foreach (Node subitem in curNode.Children)
            {
                bool? res = false;
                if (subitem != null)
                    res = FixTreeNodesStates(subitem);
                if (res == true)
                    foundChecked = true;
                else if (res == null)
                    foundUnchecked = true;
                else
                    foundThreeState = true;
            }

            if (foundChecked && !foundUnchecked && !foundThreeState)
            {
                curNode.IsChecked = true;
                return true;
            }
            else if (foundUnchecked || (foundChecked && foundThreeState))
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
        /// Depth-first search by exact display name: the container's own sheets first, then each
        /// child container, with the first match winning.
        /// </summary>
        private vim.SSheet GetSheetByName(SheetContainer sheet_cont, String name)
        {
            foreach (vim.SSheet sheet in sheet_cont.m_sheets)
            {
                if (sheet != null)
                {
                    if (sheet.name == name)
                        return sheet;
                }
            }
            foreach (SheetContainer sub_cont in sheet_cont.m_childs)
            {
                if (sub_cont != null)
                {
                    var res = GetSheetByName(sub_cont, name);
                    if (res != null)
                        return res;
                }
            }
            return null;
        }
        public List<vim.SSheet> GetSelectedSheets(ref bool is_allselected)
        {
            // Starts true and is cleared only by a node, leaf or branch, whose state is plainly
            // false; a partial null state does not clear it.
            is_allselected = true;
            List<vim.SSheet> s = new List<vim.SSheet>();
            GetSelectedNodesRecursive(Nodes, ref s, ref is_allselected);
            Dictionary<string, string> file_descriptions = new Dictionary<string, string>();
            foreach (vim.SSheet p in s)
            {
                // Groups checked sheets by the path before the separator, keeping only files that
                // still exist. Each file's value lists its sheet names, each followed by a slash;
                // sheets A and B of one file give "A/B/".
                if (p.guid.Contains(separator))
                {
                    var id = p.guid.IndexOf(separator, StringComparison.Ordinal);
                    string s_file = p.guid.Substring(0, id);
                    if (System.IO.File.Exists(s_file))
                    {
                        string v;
                        if (!file_descriptions.TryGetValue(s_file, out v))
                        {
                            v = "";
                            file_descriptions.Add(s_file, v);
                        }
                        v += p.name + @"/";
                        file_descriptions[s_file] = v;
                    }
                }
            }
            // file_descrip is replaced, not merged, so the shared export parameters now list only
            // files with a checked sheet. A window built from the same parameters reopens only
            // those files.
            exportParams.file_descrip = new vim.ObjectDescripData();
            exportParams.file_descrip.descriptions = new System.Collections.Generic.List<vim.EntryStringString>();
            if (file_descriptions.Count > 0)
            {
                foreach (var kvp in file_descriptions)
                {
                    exportParams.file_descrip.descriptions.Add(new vim.EntryStringString() { key = kvp.Key, value = kvp.Value });
                }
            }
            return s;
        }

        /// <summary>
        /// Children are visited before their parent. A leaf is collected only if it is checked and
        /// carries a sheet, and any node whose state is false clears is_selected.
        /// </summary>
        private void GetSelectedNodesRecursive(ObservableCollection<Node> items, ref List<vim.SSheet> selection, ref bool is_selected)
        {
            if (items == null)
                return;
            foreach (Node item in items)
            {
                if (item != null && item.Children.Count != 0)
                    GetSelectedNodesRecursive(item.Children, ref selection, ref is_selected);
                if (item != null)
                {
                    if (item.Children.Count == 0)
                    {
                        if (item.IsChecked == true && item.Sheet != null)
                            selection.Add(item.Sheet);
                    }
                    if (item.IsChecked == false)
                        is_selected = false;
                }
            }
        }

        private void CheckedTree(ObservableCollection<Node> items, bool isChecked)
        {
            // Gives every node in the subtree the same state, overwriting partial states.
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

        private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Stores the Uid of the checkbox being clicked in the static CheckBoxId.checkBoxId
            // before the click is processed.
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

        private void CanHelpExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // The help command is always enabled.
            e.CanExecute = true;
        }

        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            ShowHelp();
        }

        private void ShowHelp()
        {
            // Opens the help page through the default shell handler.
            System.Diagnostics.Process.Start("http://help.cadviewer.example/editor/exporting-from-autocad");
        }
    }
}

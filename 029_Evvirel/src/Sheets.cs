/*
 * Shows a sheet container hierarchy as a tree of checkable nodes under a single "All" root and
 * returns the sheets the user ticked. The constructor builds the tree from SheetContainer and then
 * restores an earlier selection given as sheet ids. It rebuilds container check states bottom-up
 * from their sheets. GetSelectedSheets walks the same Node tree after the dialog closes to collect
 * checked leaf sheets and to report whether nothing was left unchecked. The dialog result is set
 * once through makeResult, and prev marks a close through the Cancel button.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using vim;
using vimexp;

namespace Evvirel
{
  public partial class SheetsWindow : System.Windows.Window
  {
    /// <summary>
    /// Set after the first makeResult call, so later calls cannot change DialogResult.
    /// </summary>
    private Boolean _makeResult;
    /// <summary>
    /// Set to true only by the Cancel button; callers can read it after the dialog closes.
    /// </summary>
    public bool prev = false;

    private List<int> treeSelection { get; set; }

    #region Properties

    public ObservableCollection<Node> Nodes { get; private set; }
    public SheetContainer Sheets { get; set; }

    #endregion  // Properties

    #region Constructor

    public SheetsWindow(SheetContainer sheets, List<int> prevSelected)
    {
      InitializeComponent();

      Sheets = sheets;
      Nodes = new ObservableCollection<Node>();
      treeView.ItemsSource = Nodes;
      PopulateTree();
      // With no earlier selection, CheckPrevious is skipped and nodes keep the check state Node
      // starts with.
      if (prevSelected == null)
      {
        treeSelection = new List<int>();
        return;
      }
      // The caller's list is kept by reference, not copied.
      treeSelection = prevSelected;

      CheckPrevious(treeSelection);
    }

    #endregion  // Constructors

    #region Public Methods

    private const UInt32 WS_EX_CONTEXTHELP = 0x00000400, WS_MINIMIZEBOX = 0x00020000, WS_MAXIMIZEBOX = 0x00010000;
    private const int GWL_STYLE = -16, GWL_EXSTYLE = -20, SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002,
                           SWP_NOZORDER = 0x0004, SWP_FRAMECHANGED = 0x0020, WM_SYSCOMMAND = 0x112, SC_CONTEXTHELP = 0xF180;

    [DllImport("user32.dll")]
    private static extern UInt32 GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll")]
    private static extern Int32 SetWindowLong(IntPtr hwnd, int index, UInt32 newStyle);

    [DllImport("user32.dll")]
    static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, UInt32 flags);

    protected override void OnSourceInitialized(EventArgs e)
    {
      base.OnSourceInitialized(e);
    }

    private IntPtr HelpHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
    {
      // The low four bits of wParam are masked off before comparing, because system menu commands
      // use them internally; only the context-help command is handled, and every message returns
      // zero.
      if (msg == WM_SYSCOMMAND && ((int)wParam & 0xFFF0) == SC_CONTEXTHELP)
      {
        ShowHelp();
        handled = true;
      }
      return IntPtr.Zero;
    }

    private void Window_ContentRendered(object sender, EventArgs e)
    {
      // Switching to manual sizing freezes the size measured from content. It is then capped to
      // the work area minus 60 in each direction, and a window whose top is off screen is moved to
      // 20.
      this.SizeToContent = SizeToContent.Manual;
      if (this.Width > SystemParameters.WorkArea.Width - 60)
        this.Width = SystemParameters.WorkArea.Width - 60;
      if (this.Height > SystemParameters.WorkArea.Height - 60)
        this.Height = SystemParameters.WorkArea.Height - 60;
      if (this.Top < 0)
        this.Top = 20;
    }

    //search fro sheet with name
    private SSheet GetSheetByName(SheetContainer sheet_cont, string name)
    {
      // Depth-first lookup: sheets at this level are checked before child containers, and the
      // first sheet whose name equals the text wins.
      foreach (SSheet s in sheet_cont.m_sheets)
        if (s != null && s.name == name)
          return s;

      foreach (SheetContainer c in sheet_cont.m_childs)
        if (c != null)
        {
          SSheet res = GetSheetByName(c, name);
          if (res != null)
            return res;
        }
      return null;
    }


    // return list of selected sheets
    public List<SSheet> GetSelectedSheets(ref bool is_allselected)
    {
      // Starts true and is cleared by the walk as soon as any node is explicitly unchecked.
      is_allselected = true;

      List<SSheet> selection = new List<SSheet>();

      GetSelectedNodesRecursive(Nodes, ref selection, ref is_allselected);
      return selection;
    }

    //recursive search in tree
    //get when sheet is selected but set ref to false when sheet declared but not selected
    // so all sheets are selected when all ckeck_boxes are checked
    private void GetSelectedNodesRecursive(ObservableCollection<Node> items, ref List<SSheet> selection, ref bool is_selected)
    {
      if (items == null)
        return;

      foreach (Node v in items)
      {
        // Children are visited before their parent, so a container's sheets are added before those
        // of later siblings.
        if (v != null && v.Children.Count != 0)
          GetSelectedNodesRecursive(v.Children, ref selection, ref is_selected);

        if (v != null)
        {
          // Only childless nodes that are checked and carry a sheet are returned. An empty
          // container has no sheet and is never returned.
          if (v.Children.Count == 0 && v.IsChecked == true && v.Sheet != null)
            selection.Add(v.Sheet);

          // Only an explicit false clears the flag. An indeterminate node (null) leaves it
          // unchanged, but its unchecked children still clear it during the recursion.
          if (v.IsChecked == false)
            is_selected = false;
        }
      }
    }

    #endregion  // Public Methods

    #region Private Helpers

    //check nodes from previously exportetd sheets after reopen window
    private void CheckPrevious(List<int> prevSelected)
    {
      if (prevSelected == null)
        return;
      // An empty list means "everything", so the whole tree, root included, is checked.
      if (prevSelected.Count == 0)
      {
        CheckedTree(Nodes, true);
        return;
      }
      // Everything is unchecked first so that only listed ids end up checked. Container states are
      // then rebuilt from the root by FixTreeNodesStates.
      CheckedTree(Nodes, false);
      CheckRecursive(Nodes, prevSelected);

      if (Nodes != null && Nodes.Count > 0)
        FixTreeNodesStates(Nodes[0]);
    }

    // recursively going to last sheets in tree beginning from node sheets
    // check sheets if they are presents in prevSelected list
    private void CheckRecursive(ObservableCollection<Node> items, List<int> prevSelected)
    {
      if (items == null)
        return;

      foreach (Node v in items)
      {
        if (v != null && v.Children.Count != 0)
          CheckRecursive(v.Children, prevSelected);

        if (v != null)
        {
          SSheet sheet = v.Sheet;
          // Matching is by sheet id; container nodes have no sheet and are never checked here.
          if (sheet != null && prevSelected.Exists(x => x == sheet.id) == true)
            v.IsChecked = true;
        }
      }
    }

    // Recursive search in sheets
    // if sheet check => node check
    // at least one node child unncheck => node indeterminate
    // if all node childs check =>  node check
    private bool? FixTreeNodesStates(Node curNode)
    {
      if (curNode == null)
        return false;

      // A node whose text equals the name of any sheet in the hierarchy is treated as a leaf and
      // keeps its own state.
      if (GetSheetByName(Sheets, curNode.Text) != null)
        return curNode.IsChecked;

      bool one_yes = false;
      bool one_null = false;
      bool one_no = false;

      foreach (Node n in curNode.Children)
      {
        bool? state = false;
        if (n != null)
          state = FixTreeNodesStates(n);

        if (state == true)
          one_yes = true;
        else if (state == null)
          one_null = true;
        else
          one_no = true;
      }

      // For example, with children true, true the node becomes true; with true, false or with any
      // null child it becomes null; with all false or no children it becomes false.
      if (one_yes == true && !one_null && !one_no)
      {
        curNode.IsChecked = true;
        return true;
      }

      if (one_null || (one_yes && one_no))
      {
        curNode.IsChecked = null;
        return null;
      }

      curNode.IsChecked = false;
      return false;
    }

    private void PopulateTree()
    {
      Dictionary<String, List<String>> sheetsSets = new Dictionary<String, List<string>>();

      // The single root is the only item bound to the tree view; all containers and sheets sit
      // beneath it.
      Node root = new Node { Text = "All" };
      root.IsExpanded = true;

      PopulateTreeRecursive(root, Sheets);
      Nodes.Clear();
      Nodes.Add(root);

      ExpandTree(Nodes, true);
    }

    private void PopulateTreeRecursive(Node node, SheetContainer sheet_cont)
    {
      // At each level, container nodes are added before sheet nodes, so sheets appear after
      // sub-containers in the tree.
      foreach (SheetContainer cont in sheet_cont.m_childs)
      {
        Node childNode = new Node { Text = cont.m_name };
        childNode.IsExpanded = true;

        childNode.Parent.Add(node);
        node.Children.Add(childNode);

        PopulateTreeRecursive(childNode, cont);
      }

      foreach (SSheet s in sheet_cont.m_sheets)
      {
        // Only sheet nodes get a Sheet reference, which is how other methods tell sheets from
        // containers.
        Node childNode = new Node { Text = s.name, Sheet = s };
        childNode.IsExpanded = true;

        childNode.Parent.Add(node);
        node.Children.Add(childNode);
      }
    }

    /// <summary>
    /// Only the first call sets DialogResult, so OnClosing does not turn an OK or Cancel click's
    /// result into false.
    /// </summary>
    private void makeResult(Boolean res)
    {
      if (_makeResult)
        return;
      _makeResult = true;
      DialogResult = res;
    }

    private void buttonOk_Click(object sender, RoutedEventArgs e)
    {
      // OK reports true; since _makeResult is now set, the false from OnClosing is ignored.
      makeResult(true);
      Close();
    }

    private void buttonCancel_Click(object sender, RoutedEventArgs e)
    {
      // Cancel also reports true, so callers tell it apart from OK only through prev.
      prev = true;
      makeResult(true);
      Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
      // Reached on every close. It sets false only when no button has set a result first, for
      // example when the window is closed from its title bar.
      makeResult(false);
      base.OnClosing(e);
    }

    /// <summary>
    ///  Recursively sets the checked state of all nodes
    /// </summary>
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

    private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      // Preview events tunnel before the check box handles the click, so the Uid is stored before
      // IsChecked changes.
      CheckBoxId.checkBoxId = ((CheckBox)sender).Uid;
    }


    #endregion  // Private Helpers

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

    #region Help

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
      // Opens the help page through the shell, which uses the system's default handler for the
      // address.
      System.Diagnostics.Process.Start("http://help.vendor.example/editor/exporting-from-autocad");
    }

    #endregion
  }
}

/*
 * Lets the user pair clash search sets: the left tree lists clash collections and search sets, and
 * for the selected left node the right tree, a mirror of the same structure, shows check boxes for
 * the sets paired with it. SelectedTrees holds these pairs as left node to list of right nodes,
 * matched across the two trees by Id. Changing the left selection first saves the pending
 * right-tree checks for the previous node and its descendants, then loads the new node's stored
 * checks and recomputes parent tri-states and "differs" marks. OK and export pass through
 * ApplySelections, which also drops entries for nodes without a Set, and import and export move
 * the pairs through SerializingSets.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Autodesk.Navisworks.Api;

using Microsoft.Win32;

namespace Evvirel
{
    /// <summary>
    /// Interaction logic for ClashExportWindow.xaml
    /// </summary>
    public partial class ClashExportWindow : Window
    {
        // Selected nodes after clash export, list of selection set names
        List<KeyValuePair<string, List<string>>> selectedClashNodes;
        // Selection trees to be stored
        public List<KeyValuePair<Node, List<Node>>> SelectedTrees;

        /// <summary>
        /// The first filter entry, *.vimclash, is the one the open and save dialogs start with.
        /// </summary>
        private static string clashExtFilter = "vim clash files (*.vimclash)|*.vimclash|All files (*.*)|*.*";

        /// <summary>
        /// Only binds the empty collections to the two trees here; they are filled later by
        /// Window_Loaded or an import.
        /// </summary>
        public ClashExportWindow(ClashUISearchSet clash, List<KeyValuePair<string, List<string>>> selectedClashNodes)
        {
            InitializeComponent();
            Clash = clash;
            this.selectedClashNodes = selectedClashNodes;
            HasChanges = false;
            NodesLeft = new ObservableCollection<Node>();
            NodesRight = new ObservableCollection<Node>();
            SelectedTrees = new List<KeyValuePair<Node, List<Node>>>();
            treeView1.ItemsSource = NodesLeft;
            treeView2.ItemsSource = NodesRight;
            CurNode = null;

            var help = new CommandBinding(ApplicationCommands.Help);
            help.CanExecute += new CanExecuteRoutedEventHandler(CanHelpExecute);
            help.Executed += new ExecutedRoutedEventHandler(HelpExecuted);
            CommandBindings.Add(help);

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// Only replaces Clash; the trees are not rebuilt, so the new sets appear only when
        /// Window_Loaded or an import calls PopulateTree.
        /// </summary>
        public void UpdateClashset(ClashUISearchSet clash)
        {
            Clash = clash;
        }

        /// <summary>
        /// Source of both trees; the import button replaces it.
        /// </summary>
        ClashUISearchSet Clash { get; set; }
        /// <summary>
        /// Left node whose selection the right tree currently shows; null until the first left-tree
        /// selection.
        /// </summary>
        private Node CurNode;
        // Node may be changed without changing Right tree, save all parents selections
        private bool HasChanges;

        /// <summary>
        /// Each collection holds just one root node, built by PopulateTree.
        /// </summary>
        ObservableCollection<Node> NodesLeft { get; set; }
        ObservableCollection<Node> NodesRight { get; set; }
        public ObservableCollection<KeyValuePair<SelectionSet, SelectionSet>> ClashSet { get; set; }

        /// <summary>
        /// Called before CurNode changes, on OK and before export, so unsaved checks are not lost.
        /// </summary>
        private void ApplySelections()
        {
            // Append last selection
            if (CurNode != null && HasChanges)
            {
                List<Node> selection = new List<Node>();
                // Collects checked descendants of the right root; the root itself is never added.
                GetTreeSelection(NodesRight[0], selection);
                // Stores the selection for CurNode and all its descendants, so choosing a
                // collection pairs every set beneath it.
                SaveChildrenRecursively(CurNode, selection);
                HasChanges = false;
            }

            // Quality check, remove all trash
            for (int i = SelectedTrees.Count - 1; i > -1; i--)
                if (SelectedTrees[i].Key != null)
                    if (SelectedTrees[i].Key.Set == null)
                        SelectedTrees.RemoveAt(i);

            // Entries made by SaveChildrenRecursively share one list, so it is filtered once and
            // every entry sees the result.
            foreach (var keyPair in SelectedTrees)
                for (int i = keyPair.Value.Count - 1; i > -1; i--)
                    if (keyPair.Value[i] != null)
                        if (keyPair.Value[i].Set == null)
                            keyPair.Value.RemoveAt(i);
        }

        /// <summary>
        /// Selections are applied before DialogResult so the caller reads a complete SelectedTrees.
        /// </summary>
        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            ApplySelections();
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Nothing is applied here, but pairs stored earlier on left-tree selection changes stay in
        /// SelectedTrees.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Gets total count of checked TreeView nodes
        /// </summary>
        /// <param name="curNode">Current node.</param>
        /// <param name="selection">Total count of checked TreeView nodes.</param>
        private void GetTreeSelection(Node curNode, List<Node> selection)
        {
            // Walks children before adding the parent; indeterminate (null) nodes are not counted
            // as checked.
            if (curNode == null)
                return;

            foreach (Node node in curNode.Children)
            {
                if (node != null && node.Children.Count != 0)
                    GetTreeSelection(node, selection);

                if (node?.IsChecked == true)
                    selection.Add(node);
            }
        }

        /// <summary>
        /// Discards all current pairs and rebuilds both trees, then restores pairs given as paths:
        /// the key is looked up in the left tree, each value in the right tree. A key not found
        /// drops the whole entry; a value not found is skipped.
        /// </summary>
        private void PopulateTree(ClashUISearchSet clash, List<KeyValuePair<string, List<string>>> selected_window_nodes)
        {
            SelectedTrees.Clear();

            Node rootLeft = new Node("All", Guid.NewGuid().ToString());
            // The right root reuses the left root's Id, so the two roots, like every pair of nodes
            // built from the same set, match by Id.
            Node rootRight = new Node("All", rootLeft.Id);

            if (clash != null)
                PopulateTreeRecursive(clash, rootLeft, rootRight);

            if (selected_window_nodes != null)
            {
                foreach (var keyPair in selected_window_nodes)
                {
                    var parentLeft = FindNodeByPath(rootLeft, keyPair.Key);
                    if (parentLeft != null)
                    {
                        var root = new KeyValuePair<Node, List<Node>>(parentLeft, new List<Node>());
                        SelectedTrees.Add(root);
                        foreach (var guidResult in keyPair.Value)
                        {
                            var parentRight = FindNodeByPath(rootRight, guidResult);
                            if (parentRight != null)
                                root.Value.Add(parentRight);
                        }
                    }
                }
            }

            NodesLeft.Clear();
            NodesRight.Clear();
            NodesLeft.Add(rootLeft);
            NodesRight.Add(rootRight);
            ExpandTree(NodesLeft, true);
            ExpandTree(NodesRight, true);
            // The right tree starts unchecked; checks appear only once a left node is selected.
            CheckedTree(NodesRight, false);
        }

        /// <summary>
        /// Descends only into nodes whose Path is a prefix of the sought path and returns the first
        /// match in child order.
        /// </summary>
        private Node FindNodeByPath(Node node, string path)
        {
            if (node.Path == path)
                return node;

            if (node.Children == null || !path.StartsWith(node.Path))
                return null;

            foreach (var child in node.Children)
            {
                var foundNode = FindNodeByPath(child, path);
                if (foundNode != null)
                    return foundNode;
            }

            return null;
        }

        /// <summary>
        /// Builds both trees in step: each collection and each item gets a left and a right node
        /// with the same name and guid. Only item nodes get a Set, which is how the rest of the
        /// class tells search sets from collections.
        /// </summary>
        private void PopulateTreeRecursive(ClashUISearchSet clash, Node curNode1, Node curNode2)
        {
            curNode1.IsExpanded = true;
            // Recursively populate the tree.
            for (int i = 0; i < clash.m_UI_Collections.Count; i++)
            {
                Node sublevel1 = new Node(clash.m_UI_Collections[i].m_CurrentCollectionName, clash.m_UI_Collections[i].guid.ToString());
                Node sublevel2 = new Node(clash.m_UI_Collections[i].m_CurrentCollectionName, clash.m_UI_Collections[i].guid.ToString()) { TextBac = clash.m_UI_Collections[i].m_CurrentCollectionName };
                sublevel1.SetParent(curNode1);
                sublevel2.SetParent(curNode2);
                PopulateTreeRecursive(clash.m_UI_Collections[i], sublevel1, sublevel2);
            }

            foreach (var item in clash.m_items)
            {
                Node sublevel1 = new Node(item.DisplayName, item.Guid.ToString()) { Set = item };
                Node sublevel2 = new Node(item.DisplayName, item.Guid.ToString()) { Set = item, TextBac = item.DisplayName };
                sublevel1.SetParent(curNode1);
                sublevel2.SetParent(curNode2);
            }
        }

        /// <summary>
        /// Children are set before their parent.
        /// </summary>
        private void CheckedTree(ObservableCollection<Node> items, bool isChecked)
        {
            foreach (Node item in items)
            {
                if (item.Children.Count != 0)
                    CheckedTree(item.Children, isChecked);
                item.IsChecked = isChecked;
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

        private void CanHelpExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void HelpExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://help.vendor.example/editor/exporting-from-navisworks");
        }

        /// <summary>
        /// The Preview event runs before the check box toggles, and marks the right tree as changed
        /// for the next ApplySelections.
        /// </summary>
        private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CheckBoxId.checkBoxId = ((CheckBox)sender).Uid;
            HasChanges = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With neither collections nor items the trees are left empty.
            if (Clash.m_UI_Collections.Count == 0 && Clash.m_items.Count == 0)
                return;

            // Handling ClashWindow selected search sets. Apply changes.
            PopulateTree(Clash, selectedClashNodes);
        }

        /// <summary>
        /// The order matters: ApplySelections must run while CurNode still points at the previously
        /// selected node.
        /// </summary>
        private void treeView1_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            treeView2.IsEnabled = true;
            // Save previous selection first.
            ApplySelections();

            if (treeView1.SelectedItem is Node selected)
            {
                CurNode = selected;
                // If the new node has no stored list, CheckPrevious returns at once and the right
                // tree stays all unchecked.
                CheckedTree(NodesRight, false);

                List<Node> prevSelected = null;
                foreach (var keyPair in SelectedTrees)
                    if (keyPair.Key != null)
                        if (keyPair.Key.Id == CurNode.Id)
                        {
                            prevSelected = keyPair.Value;
                            break;
                        }

                CheckPrevious(prevSelected);

                // Wait until tree is fully loaded.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { MarkMultipleValues(NodesRight[0]); }));
                // Runs once now and again at background priority, after the tree has finished
                // loading.
                MarkMultipleValues(NodesRight[0]);
            }
        }

        /// <summary>
        /// Marks a right node as differing when its current check state disagrees with the stored
        /// selection of any child of CurNode or deeper descendant. Example: CurNode has items X
        /// with {R1} and Y with none, and R1 is checked; X agrees, Y does not, so R1 is marked.
        /// </summary>
        private void MarkMultipleValues(Node curRightNode)
        {
            if (CurNode.Children == null || CurNode.Children.Count == 0)
                curRightNode.DiffersFromChildren = false;

            if (CurNode.Children != null)
                foreach (var curLeftNode in CurNode.Children)
                {
                    if (IsNodeDifferent(curLeftNode, curRightNode))
                    {
                        curRightNode.DiffersFromChildren = true;
                        break;
                    }
                    curRightNode.DiffersFromChildren = false;
                }

            if (curRightNode.Children == null || curRightNode.Children.Count == 0)
                return;

            foreach (var child in curRightNode.Children)
                MarkMultipleValues(child);

            UpdateLayout();
        }

        /// <summary>
        /// Uses the first stored list whose key Id matches the left node, or an empty list. A null
        /// (indeterminate) check state never counts as a difference.
        /// </summary>
        private bool IsNodeDifferent(Node curLeftNode, Node curRightNode)
        {
            List<Node> nodeSelection = null;
            foreach (KeyValuePair<Node, List<Node>> keyPair in SelectedTrees)
                if (keyPair.Key != null)
                    if (keyPair.Key.Id == curLeftNode.Id)
                    {
                        nodeSelection = keyPair.Value;
                        break;
                    }

            if (nodeSelection == null)
                nodeSelection = new List<Node>();

            bool? wasSelected = curRightNode.IsChecked;
            bool isSelected = nodeSelection.Exists(x => x.Id == curRightNode.Id);

            if ((isSelected && wasSelected == false) || (!isSelected && wasSelected == true))
                return true;

            if (curLeftNode.Children != null)
                foreach (var childrenSet in curLeftNode.Children)
                    if (IsNodeDifferent(childrenSet, curRightNode))
                        return true;

            return false;
        }

        /// <summary>
        /// An empty selection removes the entries of curNode and of every descendant. A non-empty
        /// selection replaces the entries of curNode and of every descendant with one shared list.
        /// </summary>
        private void SaveChildrenRecursively(Node curNode, List<Node> nodes)
        {
            // The children loop runs whether or not a selection was stored, so an empty list
            // clears the whole subtree.
            if (curNode == null)
                return;

            // Check if previous selection exists.
            foreach (KeyValuePair<Node, List<Node>> keyPair in SelectedTrees)
                if (keyPair.Key != null)
                    if (keyPair.Key.Id == curNode.Id)
                    {
                        SelectedTrees.Remove(keyPair);
                        break;
                    }

            if (nodes.Count != 0)
            {
                KeyValuePair<Node, List<Node>> root = new KeyValuePair<Node, List<Node>>(curNode, nodes);
                SelectedTrees.Add(root);
            }

            // Save the same selection on children nodes
            foreach (var child in curNode.Children)
                SaveChildrenRecursively(child, nodes);
        }

        /// <summary>
        /// Unchecks all, checks item nodes from the stored list, derives parent states, then
        /// reapplies the item states from the list after FixTreeNodesStates has written parent
        /// states.
        /// </summary>
        private void CheckPrevious(List<Node> prevSelected)
        {
            if (prevSelected == null)
                return;

            CheckedTree(NodesRight, false);

            CheckRecursive(NodesRight, prevSelected);

            if (NodesRight != null)
                if (NodesRight.Count > 0)
                {
                    FixTreeNodesStates(NodesRight[0]);
                    CheckRecursive(NodesRight, prevSelected);
                }
        }

        /// <summary>
        /// Only nodes with a Set change state, each by Id match against the stored list; collection
        /// nodes are left to FixTreeNodesStates.
        /// </summary>
        private void CheckRecursive(ObservableCollection<Node> items, List<Node> prevSelected)
        {
            if (items == null)
                return;

            foreach (Node item in items)
            {
                if (item != null)
                    if (item.Children.Count != 0)
                        CheckRecursive(item.Children, prevSelected);

                if (item != null)
                    if (item.Set != null)
                        if (prevSelected.Exists(x => x.Id == item.Id))
                            item.IsChecked = true;
                        else
                            item.IsChecked = false;
            }
        }

        /// <summary>
        /// Item nodes report their own state. A collection becomes true when all children are true,
        /// null when any is null or true and false mix, otherwise false; a null child counts as
        /// false and a collection with no children ends false. Example: children true and false
        /// give null.
        /// </summary>
        private bool? FixTreeNodesStates(Node curNode)
        {
            if (curNode == null)
                return false;

            if (curNode.Set != null)
                return curNode.IsChecked;

            bool hasChecked = false;
            bool hasIndeterminate = false;
            bool hasUnchecked = false;

            foreach (Node child in curNode.Children)
            {
                bool? state = false;
                if (child != null)
                    state = FixTreeNodesStates(child);
                if (state == true)
                    hasChecked = true;
                else if (state == null)
                    hasIndeterminate = true;
                else
                    hasUnchecked = true;
            }

            if (hasChecked && !hasIndeterminate && !hasUnchecked)
            {
                curNode.IsChecked = true;
                return true;
            }
            else if (hasIndeterminate || (hasChecked && hasUnchecked))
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

        private void buttonImport_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();

            fileDialog.Filter = clashExtFilter;
            if (fileDialog.ShowDialog() == true)
            {
                // loadedData may be null, and then PopulateTree restores no pairs.
                serNavisSelections loadedData = SerializingSets.LoadSearch(fileDialog.FileName);
                Clash = ClashSearchSetParser.PrepareDataForUI();
                PopulateTree(Clash, loadedData?.m_selected_window_nodes);
            }
        }

        private void buttonExport_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog fileDialog = new SaveFileDialog();
            fileDialog.Filter = clashExtFilter;

            if (fileDialog.ShowDialog() == true)
            {
                // Save pairs in Left tree
                ApplySelections();
                // ApplySelections runs first so pending checks and the filtering are included in
                // what is written.
                SerializingSets.SaveSearch(fileDialog.FileName, NodesLeft, SelectedTrees);
            }
        }

    }

}

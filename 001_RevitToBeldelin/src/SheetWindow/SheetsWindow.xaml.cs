/*
 * Shows a WPF dialog where the user picks which Revit sheets to export and the output format.
 * Sheets are browsed as a checkbox tree, grouped either by the value of a chosen sheet parameter
 * or by a sheet set. The constructor sets aside sheets from other documents. On Loaded,
 * PrepareSheetData and CollectSheetData read every sheet's parameters in dispatcher operations to
 * fill the grouping maps and the category combo box, and a change of combo selection then drives
 * UpdateTree and PopulateTree. Two pairs of selection lists are kept, one pair for parameter
 * categories and one for sheet sets, and UpdateSelectedNodesAndImageIds folds the tree's checkbox
 * states back into the active pair and into a VisGroup tree. MakeResult(bool) turns that selection
 * into SheetsList when the dialog ends, and MakeResult(ExportParams) copies it into export
 * parameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using amazon.lib;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LocResources;
using RevitToBeldelin.SheetWindow.Components;
using RevitToBeldelin.SheetWindow.Info;
using static ralveto.Utils;
using vim;
using SheetInfo = RevitToBeldelin.SheetWindow.Info.SheetInfo;

namespace RevitToBeldelin.SheetWindow
{
    public partial class SheetsWindow : System.Windows.Window
    {
        private const bool ShowNumSelectedSheets = true;
        private const bool ShowNumIgnoredSheets = true;
        private const string SheetSetCategory = "SheetSets";
        private const bool OneSheetSetCat = false;
        /// <summary>
        /// Appended to the localized sheet-set label to form SheetSetPrefix; combo entries starting
        /// with that prefix are treated as sheet sets, and the text after it is the set name.
        /// </summary>
        internal const string SheetSetDelimiter = " : ";
        /// <summary>
        /// Parameters passed in by the caller and edited in place: ExportToSelectionChanged
        /// rewrites the format flags, and PrepareSheetData rebuilds the sheet id lists when
        /// all_sheets is set.
        /// </summary>
        private readonly ExportParams _exportParams;
        /// <summary>
        /// Count of sheets as passed to the constructor, taken before any linked sheets are
        /// removed; MakeResult(ExportParams) compares the chosen count with it to set all_sheets.
        /// </summary>
        private readonly int _vsheetsCount;
        /// <summary>
        /// True only while the constructor runs, so ExportToSelectionChanged ignores the combo
        /// index that SetupExportFormatTo sets and does not overwrite the flags it was just read
        /// from.
        /// </summary>
        private readonly bool _eventFromCtor;
        /// <summary>
        /// Non-null only while CollectSheetData is collecting; ProceedLinkedDocs uses that to tell
        /// that a running collection must be cancelled before a new one starts.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Created by ProceedLinkedDocs just before it cancels, and set in CollectSheetData's
        /// finally block, so WaitForCancel can tell when the cancelled run has ended.
        /// </summary>
        private ManualResetEvent _cancelPerformedEvent;
        /// <summary>
        /// Items of the format combo box; FindIndexByExportTo takes an item's position in this
        /// set's enumeration as its combo index, because the same set is the ItemsSource.
        /// </summary>
        private HashSet<string> _foundPrinters;
        /// <summary>
        /// Sheet sets of the active document, read at the end of each collection;
        /// PopulateTreeForSheetSets casts each element to ViewSheet set type to read its views.
        /// </summary>
        private IList<Element> _allSheetSets;
        /// <summary>
        /// Lazy index from sheet UniqueId to every collected UiSheet with that id, told apart by
        /// DocName; reset to null at the start of each collection so GetSheetById rebuilds it from
        /// the new sheets.
        /// </summary>
        private Dictionary<string, List<UiSheet>> _sheetsMap;
        /// <summary>
        /// Anchor for shift-click range checks and the node drawn with the highlight border.
        /// </summary>
        private SheetNode _lastCheckedNode;
        /// <summary>
        /// Keeps CollectSheetData from starting while one run has begun; ProceedLinkedDocs clears
        /// it to allow a fresh run.
        /// </summary>
        private bool _init;
        /// <summary>
        /// Set once the first collection has finished; before that UpdateTree only builds trees and
        /// applies lists, without folding the old tree's states back.
        /// </summary>
        private bool _categoriesFilled;
        /// <summary>
        /// False while CollectUiSheetsAsync is running and true when it completes; in this class it
        /// is only written to the log on closing.
        /// </summary>
        private bool _sheetsCollected;
        /// <summary>
        /// Number of sheets under the tree root being built, shown in the root label; set by the
        /// two populate methods.
        /// </summary>
        private int _sheetsCount;
        private readonly SheetsComparer _sheetsComparer = new SheetsComparer();
        private readonly List<UiSheet> _uiSheets = new List<UiSheet>();
        /// <summary>
        /// Parameter name, then parameter value, then the sheets having that value. Parameters with
        /// a single distinct value are emptied after collection, and
        /// PopulateTreeForSelectedCategory empties a category once its tree is built and cached.
        /// </summary>
        private readonly Dictionary<string, Dictionary<SheetCategoryValue, List<UiSheet>>> _sheetsByCategories = new Dictionary<string, Dictionary<SheetCategoryValue, List<UiSheet>>>();
        /// <summary>
        /// Built tree roots per combo entry, so returning to an entry reuses its nodes with their
        /// check states; cleared whenever the sheets are collected again.
        /// </summary>
        private readonly Dictionary<string, SheetNode> _nodeTreesByCategories = new Dictionary<string, SheetNode>();
        /// <summary>
        /// Sheets whose Document is not the active document, kept so the linked-documents checkbox
        /// can add them to or remove them from the working list later.
        /// </summary>
        private readonly List<ViewSheet> _linkedSheets = new List<ViewSheet>();

        /// <summary>
        /// Group tree describing the current selection. A name set before loading picks the initial
        /// combo entry, and UpdateSelectedNodesAndImageIds replaces it with a new tree on each
        /// fold.
        /// </summary>
        public VisGroup RootVis { get; set; } = new VisGroup();

        /// <summary>
        /// Fills the format list and selects the format stored in exportParams, then sets aside
        /// sheets from other documents. When linked documents are off, those sheets are removed
        /// from the caller's list itself, since RemoveAll changes that list. It then installs the
        /// node check handler, copies the option checkboxes and defers sheet collection to the
        /// Loaded event.
        /// </summary>
        public SheetsWindow(List<ViewSheet> sheets, UIDocument uiDocument, ExportParams exportParams)
        {
            InitializeComponent();
            this.UiDocument = uiDocument;
            this._exportParams = exportParams;
            // Raised before SetupExportFormatTo sets the combo index, so the resulting
            // selection-changed event does nothing.
            this._eventFromCtor = true;
            this.GetListPdfPrintersList();
            this.ExportFormatComboBox.ItemsSource = (IEnumerable)this._foundPrinters;
            this.SetupExportFormatTo(exportParams);
            // Counted before the RemoveAll below, so linked sheets are included even when they are
            // dropped.
            this._vsheetsCount = sheets.Count;
            // Either branch records every sheet from another document in _linkedSheets; only this
            // branch also takes them out of the list.
            if (!exportParams.sheets_from_linked_docs)
                sheets.RemoveAll((Predicate<ViewSheet>)(sh =>
                {
                    if (sh.Document.Equals((object)uiDocument.Document))
                        return false;
                    this._linkedSheets.Add(sh);
                    return true;
                }));
            else
                sheets.ForEach((Action<ViewSheet>)(sh =>
                {
                    if (sh.Document.Equals((object)uiDocument.Document))
                        return;
                    this._linkedSheets.Add(sh);
                }));
            // The handler is assigned on the SheetNode type, not on one node, so it receives check
            // events from every node of every tree this window builds.
            SheetNode.NodeCheckedHandler = (SheetNode.OnNodeCheckedHandler)(node =>
            {
                if (this._lastCheckedNode == node)
                    return;
                // Shift-click applies the clicked node's new state to the whole range between the
                // anchor and this node, but only when both have exactly one parent and it is the
                // same node. Example: anchor at index 2, node at index 5 now checked, so children
                // 2 through 5 all become checked.
                if (SheetsWindow.IsShiftKeyDown && this._lastCheckedNode != null && this._lastCheckedNode.Parent.Count == node.Parent.Count && (node.Parent.Count == 1 && (object)this._lastCheckedNode.Parent[0] == (object)node.Parent[0]))
                {
                    // The anchor is not moved in this branch, so further shift-clicks range from
                    // the same node.
                    SheetNode parentNode = this._lastCheckedNode.Parent[0];
                    int lastIndex = parentNode.Children.IndexOf(this._lastCheckedNode);
                    int currentIndex = parentNode.Children.IndexOf(node);
                    bool isChecked = node.IsChecked == true;
                    if (lastIndex < currentIndex)
                    {
                        for (int i = lastIndex; i <= currentIndex; ++i)
                            parentNode.Children[i].IsChecked = new bool?(isChecked);
                    }
                    else
                    {
                        for (int i = currentIndex; i <= lastIndex; ++i)
                            parentNode.Children[i].IsChecked = new bool?(isChecked);
                    }
                }
                else
                {
                    // A plain click moves the highlight border from the old anchor to this node,
                    // and this node becomes the new anchor.
                    SheetsWindow.SelectCheckBox(this._lastCheckedNode, false);
                    SheetsWindow.SelectCheckBox(node, true);
                    this._lastCheckedNode = node;
                }
            });
            this.OverwriteMatchingName = exportParams.overwrite_sheets_with_same_name;
            this.MultithreadedExport = exportParams.multithreaded_export;
            this.ProceedLinkedDocuments = exportParams.sheets_from_linked_docs;
            if (this._linkedSheets.Count > 0)
            {
                this.ProceedLinkedDocumentsCheckBox.Visibility = Visibility.Visible;
            }
            else
            {
                // NaN is automatic width in WPF, letting this checkbox size to its content while
                // the linked-documents box beside it is collapsed.
                this.OverwriteMatchingNameCheckBox.Width = double.NaN;
                this.ProceedLinkedDocumentsCheckBox.Visibility = Visibility.Collapsed;
            }
            // The multithreaded option is always hidden, yet its value still passes from
            // exportParams through the hidden checkbox to MakeResult(ExportParams).
            this.MultithreadedExportCheckBox.Visibility = Visibility.Collapsed;
            this.ExportSheetCoordinatesOnlyCheckBox.Width = double.NaN;
            this.ExportSheetCoordinatesOnly = exportParams.HasExportFlag(ExportParams.ExportFlags.ExportSheetsCoordinatesOnly);
            // On load the saved selection in exportParams is filled into the active lists, and the
            // returned list marks which collected sheets start out selected.
            this.Loaded += (RoutedEventHandler)((owner, arg) =>
            {
                List<SheetInfo> sheetInfoList = this.PrepareSheetData(sheets, true);
                this.CollectSheetData(sheetInfoList);
            });
            this._eventFromCtor = false;
        }

        public Exception CaughtException { get; private set; }

        public bool Prev { get; private set; }

        /// <summary>
        /// Localized set label followed by the delimiter, for example the label and " : " before
        /// each set name in the combo.
        /// </summary>
        private static string SheetSetPrefix { get; } = LocResources.Resources.SheetSet + SheetSetDelimiter;

        private static bool IsShiftKeyDown
        {
            get
            {
                return Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            }
        }

        /// <summary>
        /// Each option property reads its checkbox, and an indeterminate (null) state reads as
        /// false.
        /// </summary>
        private bool OverwriteMatchingName
        {
            get
            {
                return this.OverwriteMatchingNameCheckBox.IsChecked == true;
            }
            set
            {
                this.OverwriteMatchingNameCheckBox.IsChecked = new bool?(value);
            }
        }

        private bool MultithreadedExport
        {
            get
            {
                return this.MultithreadedExportCheckBox.IsChecked == true;
            }
            set
            {
                this.MultithreadedExportCheckBox.IsChecked = new bool?(value);
            }
        }

        private bool ProceedLinkedDocuments
        {
            get
            {
                return this.ProceedLinkedDocumentsCheckBox.IsChecked == true;
            }
            set
            {
                this.ProceedLinkedDocumentsCheckBox.IsChecked = new bool?(value);
            }
        }

        private bool ExportSheetCoordinatesOnly
        {
            get
            {
                return this.ExportSheetCoordinatesOnlyCheckBox.IsChecked == true;
            }
            set
            {
                this.ExportSheetCoordinatesOnlyCheckBox.IsChecked = new bool?(value);
            }
        }

        /// <summary>
        /// Returns the list for the kind of entry currently shown, sheet set or parameter category;
        /// either list stays null until SelectTreeSelection first creates it.
        /// </summary>
        private List<SheetInfo> TreeSelection
        {
            get
            {
                return !this.IsSheetSetCategory() ? this.TreeSelection0 : this.TreeSelectionSet;
            }
        }

        /// <summary>
        /// Selection while a parameter category is shown; TreeSelectionSet is the counterpart while
        /// a sheet set is shown.
        /// </summary>
        private List<SheetInfo> TreeSelection0 { get; set; }

        private List<SheetInfo> TreeSelectionSet { get; set; }

        private ObservableCollection<SheetNode> Nodes { get; set; }

        private UIDocument UiDocument { get; }

        private List<ViewSheet> SheetsList { get; set; }

        /// <summary>
        /// Points at ImageSheetIds0 or ImageSheetIdsSet, whichever SelectTreeSelection chose last;
        /// it lists the sheets whose vector checkbox is unchecked.
        /// </summary>
        private List<SheetInfo> ImageSheetIds { get; set; }

        private List<SheetInfo> ImageSheetIds0 { get; set; }

        private List<SheetInfo> ImageSheetIdsSet { get; set; }

        /// <summary>
        /// Set once by MakeResult(bool). It stops a second result from being made and makes pending
        /// collection work stop early.
        /// </summary>
        private bool IsClosed { get; set; }

        /// <summary>
        /// Combo entry that the tree was last built for; null until the first UpdateTree.
        /// </summary>
        private string CategorySelected { get; set; }

        /// <summary>
        /// Any close makes a result with false. After OK or Cancel, MakeResult has already run, so
        /// this call returns at once and their result stands.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            Log.Write(string.Format("OnClosing. sheetsCollected:{0}", (object)this._sheetsCollected));
            this.MakeResult(false);
            base.OnClosing(e);
        }

        /// <summary>
        /// After the first render the window stops sizing to content and is kept 60 units inside
        /// the work area. For example, a work area 1080 high and a window 1100 high give a height
        /// of 1020. A window whose top is above the screen is moved down to 20.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            this.SizeToContent = SizeToContent.Manual;
            if (this.Width > SystemParameters.WorkArea.Width - 60.0)
                this.Width = SystemParameters.WorkArea.Width - 60.0;
            if (this.Height > SystemParameters.WorkArea.Height - 60.0)
                this.Height = SystemParameters.WorkArea.Height - 60.0;
            if (this.Top >= 0.0)
                return;
            this.Top = 20.0;
        }

        /// <summary>
        /// Returns the sheet-set or category selection list, creating it on first use, and points
        /// ImageSheetIds at the matching image list. The set lists start empty. The category lists
        /// start as copies of the set lists when those exist, so choices made while a set was shown
        /// carry over the first time a category is shown.
        /// </summary>
        private List<SheetInfo> SelectTreeSelection(bool useSet)
        {
            List<SheetInfo> sheetInfoList;
            if (useSet)
            {
                if (this.TreeSelectionSet == null)
                    this.TreeSelectionSet = new List<SheetInfo>();
                sheetInfoList = this.TreeSelectionSet;
                if (this.ImageSheetIdsSet == null)
                    this.ImageSheetIdsSet = new List<SheetInfo>();
                this.ImageSheetIds = this.ImageSheetIdsSet;
            }
            else
            {
                if (this.TreeSelection0 == null)
                    this.TreeSelection0 = this.TreeSelectionSet == null ? new List<SheetInfo>() : new List<SheetInfo>((IEnumerable<SheetInfo>)this.TreeSelectionSet);
                sheetInfoList = this.TreeSelection0;
                if (this.ImageSheetIds0 == null)
                    this.ImageSheetIds0 = this.ImageSheetIdsSet == null ? new List<SheetInfo>() : new List<SheetInfo>((IEnumerable<SheetInfo>)this.ImageSheetIdsSet);
                this.ImageSheetIds = this.ImageSheetIds0;
            }
            return sheetInfoList;
        }

        /// <summary>
        /// Makes vsheets the working list. When all_sheets is set, the id and document-index lists
        /// in exportParams are first rebuilt from every given sheet. fillSelection false leaves the
        /// selection lists exactly as they are, which ProceedLinkedDocs relies on.
        /// </summary>
        private List<SheetInfo> PrepareSheetData(List<ViewSheet> vsheets, bool fillSelection)
        {
            this.SheetsList = vsheets;
            if (this._exportParams.all_sheets)
            {
                this._exportParams.int_sheets = new List<int>(vsheets.Count);
                this._exportParams.int_sheets_doc_id = new List<int>(vsheets.Count);
                foreach (ViewSheet vsheet in vsheets)
                {
                    this._exportParams.int_sheets.Add(vsheet.Id.IntegerValue);
                    // Each sheet's document gets an index from exportParams, and int_sheets_doc_id
                    // holds it at the same position as the sheet's id in int_sheets.
                    this._exportParams.int_sheets_doc_id.Add(this._exportParams.getOrAddDocIndex(CommonUtils.GetDocName(vsheet.Document)));
                }
            }
            // IsSheetSetUsed decides which pair of lists is active when the dialog opens.
            List<SheetInfo> treeSelection = this.SelectTreeSelection(this._exportParams.IsSheetSetUsed());
            if (fillSelection)
            {
                this._exportParams.FillTreeSelection(treeSelection);
                this._exportParams.FillImageSheetIds(this.ImageSheetIds);
            }
            return treeSelection;
        }

        /// <summary>
        /// Gives a node a light blue border or clears it; null is ignored, which covers the first
        /// click when there is no previous anchor.
        /// </summary>
        private static void SelectCheckBox(SheetNode node, bool select)
        {
            if (node == null)
                return;
            node.BorderBrush = select ? (Brush)Brushes.LightBlue : (Brush)null;
        }

        /// <summary>
        /// Swaps the progress panel with the sheet panel and tree. The bar restarts at 0, and
        /// CollectUiSheetsAsync sets it to the fraction of sheets done.
        /// </summary>
        private void ShowProgress(bool show)
        {
            if (show)
            {
                this.ProgressBar.Value = 0.0;
                this.ProgressGridBorder.Visibility = Visibility.Visible;
                this.SheetsStackPanel.Visibility = Visibility.Collapsed;
                this.TreeView.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.ProgressGridBorder.Visibility = Visibility.Collapsed;
                this.SheetsStackPanel.Visibility = Visibility.Visible;
                this.TreeView.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Builds the format list: the two DWF entries first, then each known PDF printer found
        /// among the installed printers, then each known printer that was not found, with a warning
        /// mark appended. Example: if only one of the four known printers is installed, it is third
        /// and the other three follow with the mark. An error while listing printers is logged, and
        /// the list keeps whatever was added before it.
        /// </summary>
        private void GetListPdfPrintersList()
        {
            HashSet<string> pdfPrinters = new HashSet<string>()
            {
                "Adobe PDF",
                "Bluebeam PDF",
                "CutePDF Writer",
                "Bullzip PDF Printer"
            };
            this._foundPrinters = new HashSet<string>()
            {
                "DWFx",
                "DWF"
            };
            try
            {
                foreach (string installedPrinter in PrinterSettings.InstalledPrinters)
                {
                    if (pdfPrinters.Contains(installedPrinter.ToString()))
                        this._foundPrinters.Add(installedPrinter.ToString());
                }
                foreach (string printer in pdfPrinters)
                {
                    if (!this._foundPrinters.Contains(printer))
                        this._foundPrinters.Add(printer + " ⚠");
                }
            }
            catch (Exception ex)
            {
                Log.Write("Exception occurred during GetListPDFPrintersList: {0}", (object)ex);
            }
        }

        /// <summary>
        /// Collects the sheet data, fills the category combo, and selects the entry named by
        /// RootVis or the first entry. The await resumes on the UI thread, so the control updates
        /// that follow run there. A cancelled run returns without hiding the progress panel,
        /// because the next run shows it again. Any other error is stored in CaughtException and
        /// closes the window. The finally block clears the token source and signals a waiting
        /// ProceedLinkedDocs.
        /// </summary>
        private async void CollectSheetData(IEnumerable<SheetInfo> treeSelection, bool forceUpdateTree = false)
        {
            using (new LogStopwatch(nameof(CollectSheetData)))
            {
                // A second call returns at once until _init is cleared by ProceedLinkedDocs.
                if (this._init)
                    return;
                this._init = true;
                try
                {
                    this.ShowProgress(true);
                    this._cancellationTokenSource = new CancellationTokenSource();
                    try
                    {
                        var source = this.CollectUiSheetsAsync(treeSelection, this._cancellationTokenSource.Token);
                        this.CategoriesComboBox.ItemsSource = await source;
                    }
                    catch (OperationCanceledException)
                    {
                        Log.Write("Async_CollectUISheets cancelled");
                        return;
                    }
                    this.Nodes = new ObservableCollection<SheetNode>();
                    this.TreeView.ItemsSource = (IEnumerable)this.Nodes;
                    int selectedIndex = 0;
                    if (this.RootVis != null && !string.IsNullOrEmpty(this.RootVis.name))
                    {
                        // IndexOf gives -1 when the name is not an entry, and that falls back to
                        // index 0, the all-sheets filter.
                        selectedIndex = this.CategoriesComboBox.Items.IndexOf((object)this.RootVis.name);
                        if (selectedIndex < 0)
                            selectedIndex = 0;
                    }
                    // Changing the index raises categories_SelectionChanged, which builds the
                    // tree. If the index is already correct, no event fires, and forceUpdateTree
                    // builds the tree directly instead.
                    if (this.CategoriesComboBox.SelectedIndex != selectedIndex)
                        this.CategoriesComboBox.SelectedIndex = selectedIndex;
                    if (forceUpdateTree)
                        this.UpdateTree();
                    // Set only after the first tree is built, so that first UpdateTree applies the
                    // saved lists without folding anything back.
                    this._categoriesFilled = true;
                    this.ShowProgress(false);
                }
                catch (Exception ex)
                {
                    Log.WriteError(nameof(CollectSheetData), ex);
                    this.CaughtException = ex;
                    this.Close();
                }
                finally
                {
                    this._cancellationTokenSource = null;
                    this._cancelPerformedEvent?.Set();
                }
            }
        }

        /// <summary>
        /// Makes the dialog result once. It folds the tree's states into the active lists, then
        /// refills the working sheet list, clearing it in place, with each selected sheet found
        /// among the collected sheets. Selections whose sheet is not found are dropped.
        /// </summary>
        private void MakeResult(bool res)
        {
            if (this.IsClosed)
                return;
            this.IsClosed = true;
            this.SheetsList.Clear();
            using (new LogStopwatch("sheetsDlg.makeResult"))
            {
                // Falls back to the set list when the active list was never created.
                List<SheetInfo> treeSelection = this.TreeSelection ?? this.TreeSelectionSet;
                this.UpdateSelectedNodesAndImageIds(treeSelection);
                foreach (SheetInfo sheet in treeSelection)
                {
                    // Matched by integer id and document name, so the same id in two documents
                    // resolves to the right sheet.
                    UiSheet sheetById = this.GetSheetById(sheet.id, sheet.DocName);
                    if (sheetById != null && sheetById.Sheet != null)
                        this.SheetsList.Add(sheetById.Sheet);
                }
            }
            this.DialogResult = new bool?(res);
        }

        /// <summary>
        /// Writes the dialog's choice into exportParams: sheet ids with their document indexes, the
        /// group tree, image sheet ids and the option checkboxes. No chosen sheets gives a null
        /// int_sheets and all_sheets false. Otherwise all_sheets is true only when as many sheets
        /// were chosen as were passed in, for example 12 of 12. This relies on MakeResult(bool)
        /// having filled SheetsList and the image list first.
        /// </summary>
        internal void MakeResult(ExportParams exportParams)
        {
            // Cleared here while int_sheets is replaced below, so the two lists stay aligned by
            // position.
            exportParams.int_sheets_doc_id.Clear();
            exportParams.sheetGroup = this.RootVis;
            if (this.SheetsList == null || this.SheetsList.Count == 0)
            {
                exportParams.int_sheets = null;
                exportParams.all_sheets = false;
            }
            else
            {
                exportParams.int_sheets = new List<int>(this.SheetsList.Count);
                foreach (ViewSheet sheet in this.SheetsList)
                {
                    exportParams.int_sheets.Add(sheet.Id.IntegerValue);
                    exportParams.int_sheets_doc_id.Add(exportParams.getOrAddDocIndex(CommonUtils.GetDocName(sheet.Document)));
                }
                exportParams.all_sheets = this._vsheetsCount == exportParams.int_sheets.Count;
            }
            exportParams.int_image_sheets = new List<int>();
            exportParams.int_image_doc_id = new List<int>();
            // The image list written is whichever one was active when the dialog ended.
            this.ImageSheetIds.ForEach((Action<SheetInfo>)(a =>
            {
                exportParams.int_image_sheets.Add(a.id);
                exportParams.int_image_doc_id.Add(exportParams.getOrAddDocIndex(a.DocName));
            }));
            exportParams.overwrite_sheets_with_same_name = this.OverwriteMatchingName;
            exportParams.multithreaded_export = this.MultithreadedExport;
            exportParams.sheets_from_linked_docs = this.ProceedLinkedDocuments;
            // The coordinates-only flag is taken from its checkbox here, after
            // ExportToSelectionChanged may have cleared it.
            exportParams.SetExportFlag(ExportParams.ExportFlags.ExportSheetsCoordinatesOnly, this.ExportSheetCoordinatesOnly);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.MakeResult(true);
            this.Close();
        }

        /// <summary>
        /// Sets Prev for the caller and still makes a result with true, so the current selection is
        /// kept.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Write("user cancel click");
            this.Prev = true;
            this.MakeResult(true);
            this.Close();
        }

        /// <summary>
        /// False when no category has been chosen yet.
        /// </summary>
        private bool IsSheetSetCategory()
        {
            return this.CategorySelected?.StartsWith(SheetsWindow.SheetSetPrefix) ?? false;
        }

        /// <summary>
        /// Unchecking coordinates-only re-enables the format combo. If nothing is selected, DWFx is
        /// chosen, or the first entry when DWFx is absent.
        /// </summary>
        private void SheetsCoordinatesUnCheck_Click(object sender, RoutedEventArgs e)
        {
            if (this.ExportFormatComboBox.SelectedIndex == -1)
                this.ExportFormatComboBox.SelectedIndex = this.FindIndexByExportTo("DWFx");
            this.ExportFormatComboBox.IsEnabled = true;
        }

        private void SheetsCoordinatesCheck_Click(object sender, RoutedEventArgs e)
        {
            this.ExportFormatComboBox.IsEnabled = false;
        }

        private void OnButtonHelpClick(object sender, RoutedEventArgs e)
        {
            // Joins five localized help paragraphs with blank lines between them.
            MessageBox.Show(LocResources.Resources.MethodsPrintHelp1 + "\n\n" + LocResources.Resources.MethodsPrintHelp2 + "\n\n" + LocResources.Resources.MethodsPrintHelp3 + "\n\n" + LocResources.Resources.MethodsPrintHelp4 + "\n\n" + LocResources.Resources.MethodsPrintHelp5, LocResources.Resources.MethodPrintHelpTitle, MessageBoxButton.OK);
        }

        /// <summary>
        /// Maps the chosen name to one format flag. A name with the not-installed mark, or any
        /// other unknown name, takes the default branch: the DWFx flag, with the printer warning
        /// shown. The mask then clears every format flag and the coordinates-only flag before
        /// setting the new flag, leaving other flags untouched.
        /// </summary>
        private void ExportToSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (this._eventFromCtor)
                return;
            ExportParams.ExportFlags exportFlags;
            switch ((sender as System.Windows.Controls.ComboBox).SelectedValue as string)
            {
                case "DWFx":
                    exportFlags = ExportParams.ExportFlags.ExportAsDwfx;
                    this.PrinterWarning.Visibility = Visibility.Collapsed;
                    break;
                case "DWF":
                    exportFlags = ExportParams.ExportFlags.ExportAsDwf;
                    this.PrinterWarning.Visibility = Visibility.Collapsed;
                    break;
                case "Adobe PDF":
                    exportFlags = ExportParams.ExportFlags.ExportAsAdobePdf;
                    this.PrinterWarning.Visibility = Visibility.Collapsed;
                    break;
                case "Bluebeam PDF":
                    exportFlags = ExportParams.ExportFlags.ExportAsBluebeamPdf;
                    this.PrinterWarning.Visibility = Visibility.Collapsed;
                    break;
                case "CutePDF Writer":
                    exportFlags = ExportParams.ExportFlags.ExportAsCutepdfWriter;
                    this.PrinterWarning.Visibility = Visibility.Collapsed;
                    break;
                case "Bullzip PDF Printer":
                    exportFlags = ExportParams.ExportFlags.ExportAsBullzipPdfPrinter;
                    this.PrinterWarning.Visibility = Visibility.Collapsed;
                    break;
                case "Revit PDF":
                    exportFlags = ExportParams.ExportFlags.ExportAsRevitPdf;
                    this.PrinterWarning.Visibility = Visibility.Collapsed;
                    break;
                default:
                    exportFlags = ExportParams.ExportFlags.ExportAsDwfx;
                    this.PrinterWarning.Visibility = Visibility.Visible;
                    break;
            }
            this._exportParams.exportFlags &= ~(ExportParams.ExportFlags.ExportSheetsCoordinatesOnly | ExportParams.ExportFlags.ExportAsAdobePdf | ExportParams.ExportFlags.ExportAsBluebeamPdf | ExportParams.ExportFlags.ExportAsCutepdfWriter | ExportParams.ExportFlags.ExportAsDwf | ExportParams.ExportFlags.ExportAsDwfx | ExportParams.ExportFlags.ExportAsBullzipPdfPrinter | ExportParams.ExportFlags.ExportAsRevitPdf);
            this._exportParams.exportFlags |= exportFlags;
        }

        /// <summary>
        /// Selects the combo entry for the format flag stored in exportParams. Only format bits are
        /// compared, so no format flag is treated as DWFx. A value with two format flags set
        /// matches no case and is logged as unexpected, leaving the combo as it was.
        /// </summary>
        private void SetupExportFormatTo(ExportParams exportParams)
        {
            switch (exportParams.exportFlags & (ExportParams.ExportFlags.ExportAsDwfx | ExportParams.ExportFlags.ExportAsDwf | ExportParams.ExportFlags.ExportAsAdobePdf | ExportParams.ExportFlags.ExportAsBluebeamPdf | ExportParams.ExportFlags.ExportAsCutepdfWriter | ExportParams.ExportFlags.ExportAsBullzipPdfPrinter | ExportParams.ExportFlags.ExportAsRevitPdf))
            {
                case ExportParams.ExportFlags.ExportSheetsCoordinatesOnly:
                    this.ExportFormatComboBox.IsEnabled = false;
                    break;
                case ExportParams.ExportFlags.None:
                case ExportParams.ExportFlags.ExportAsDwfx:
                    this.ExportFormatComboBox.SelectedIndex = this.FindIndexByExportTo("DWFx");
                    this.ExportFormatComboBox.IsEnabled = true;
                    break;
                case ExportParams.ExportFlags.ExportAsDwf:
                    this.ExportFormatComboBox.SelectedIndex = this.FindIndexByExportTo("DWF");
                    this.ExportFormatComboBox.IsEnabled = true;
                    break;
                case ExportParams.ExportFlags.ExportAsAdobePdf:
                    this.ExportFormatComboBox.SelectedIndex = this.FindIndexByExportTo("Adobe PDF");
                    this.ExportFormatComboBox.IsEnabled = true;
                    break;
                case ExportParams.ExportFlags.ExportAsBluebeamPdf:
                    this.ExportFormatComboBox.SelectedIndex = this.FindIndexByExportTo("Bluebeam PDF");
                    this.ExportFormatComboBox.IsEnabled = true;
                    break;
                case ExportParams.ExportFlags.ExportAsCutepdfWriter:
                    this.ExportFormatComboBox.SelectedIndex = this.FindIndexByExportTo("CutePDF Writer");
                    this.ExportFormatComboBox.IsEnabled = true;
                    break;
                case ExportParams.ExportFlags.ExportAsBullzipPdfPrinter:
                    this.ExportFormatComboBox.SelectedIndex = this.FindIndexByExportTo("Bullzip PDF Printer");
                    this.ExportFormatComboBox.IsEnabled = true;
                    break;
                case ExportParams.ExportFlags.ExportAsRevitPdf:
                    this.ExportFormatComboBox.SelectedIndex = this.FindIndexByExportTo("Revit PDF");
                    this.ExportFormatComboBox.IsEnabled = true;
                    break;
                default:
                    Log.Warning(string.Format("SetupExportFormatTo : Unexpected exportFlags {0}", (object)exportParams.exportFlags));
                    break;
            }
        }

        /// <summary>
        /// Linear search by position in _foundPrinters, which is also the combo's item order; a
        /// name not found gives 0, the first entry.
        /// </summary>
        private int FindIndexByExportTo(string mask)
        {
            for (int index = 0; index < this._foundPrinters.Count; ++index)
            {
                if (this._foundPrinters.ElementAt<string>(index) == mask)
                    return index;
            }
            return 0;
        }

        /// <summary>
        /// With a group name, a new group node is added under root and the sheets go under it; with
        /// null, the sheets go straight under root. Each sheet node stores the UniqueId and
        /// document name that GetSheetById later uses to find the sheet. Parent is a list, and the
        /// shift-click handler compares its first entry.
        /// </summary>
        private static void AddSheetNodes(SheetNode root, string parentNodeName, IEnumerable<UiSheet> sheets)
        {
            SheetNode sheetNode;
            if (parentNodeName != null)
            {
                sheetNode = new SheetNode()
                {
                    Text = parentNodeName
                };
                sheetNode.Parent.Add(root);
                root.Children.Add(sheetNode);
            }
            else
                sheetNode = root;
            foreach (UiSheet sheet in sheets)
            {
                SheetNode child = new SheetNode()
                {
                    Text = sheet.Name,
                    SheetId = sheet.Sheet.UniqueId,
                    SheetDocName = sheet.DocName
                };
                child.Parent.Add(sheetNode);
                sheetNode.Children.Add(child);
            }
        }

        /// <summary>
        /// Builds a read-only tree for the set named after the prefix, with every checkbox disabled
        /// and hidden, so a set's tree shows its members but choices are not made in it. Only
        /// printable drawing sheets of the first set with that name are listed, sorted by
        /// SheetsComparerByNumber. _sheetsCount becomes the number of nodes listed, and keeps its
        /// old value when no set matches.
        /// </summary>
        private void PopulateTreeForSheetSets(SheetNode root)
        {
            string setName = this.CategorySelected.Substring(SheetsWindow.SheetSetPrefix.Length);
            SheetNode rootNode = root;
            rootNode.IsExpanded = true;
            rootNode.IsCheckEnabled = new bool?(false);
            rootNode.CheckVisibility = Visibility.Collapsed;
            HashSet<KeyValuePair<string, Document>> sheetsInSet = new HashSet<KeyValuePair<string, Document>>();
            SheetsComparerByNumber cmp = new SheetsComparerByNumber();
            foreach (ViewSheetSet sheetSet in (IEnumerable<Element>)this._allSheetSets)
            {
                if (!(setName != sheetSet.Name))
                {
                    List<SheetFromSet> sheetFromSetList = new List<SheetFromSet>();
                    foreach (View view in (IEnumerable)sheetSet.Views)
                    {
                        if (view.ViewType == ViewType.DrawingSheet && view.CanBePrinted)
                        {
                            SheetFromSet sheetFromSet = new SheetFromSet()
                            {
                                Item = view,
                                Sheet = view.Document.GetElement(view.Id) as ViewSheet
                            };
                            sheetFromSetList.Add(sheetFromSet);
                        }
                    }
                    sheetFromSetList.Sort((IComparer<SheetFromSet>)cmp);
                    foreach (SheetFromSet sheetFromSet in sheetFromSetList)
                    {
                        View view = sheetFromSet.Item;
                        ViewSheet viewSheet = sheetFromSet.Sheet;
                        SheetNode sheetNode = new SheetNode()
                        {
                            Text = viewSheet != null ? viewSheet.UIName() : view.Name,
                            SheetId = view.UniqueId,
                            SheetDocName = CommonUtils.GetDocName(view.Document)
                        };
                        sheetNode.IsCheckEnabled = new bool?(false);
                        sheetNode.CheckVisibility = Visibility.Collapsed;
                        sheetNode.Parent.Add(rootNode);
                        rootNode.Children.Add(sheetNode);
                        // A view that appears twice in the set still gets a second node; the
                        // repeat is only logged.
                        KeyValuePair<string, Document> item = new KeyValuePair<string, Document>(view.UniqueId, view.Document);
                        if (!sheetsInSet.Contains(item))
                            sheetsInSet.Add(item);
                        else
                            Log.Write("sheets_in_set.Contains(key)");
                    }
                    this._sheetsCount = rootNode.Children.Count;
                    break;
                }
            }
        }

        /// <summary>
        /// For the all entry or the sheet-number entry, all sheets go flat under root. Otherwise
        /// there is one group per distinct value of the chosen parameter, in sorted value order,
        /// followed by a group for the none value that holds every sheet not yet placed.
        /// </summary>
        private void PopulateTreeForSelectedCategory(SheetNode root)
        {
            this._sheetsCount = this._uiSheets.Count;
            string categorySelected = this.CategorySelected;
            bool isAll = categorySelected == LocResources.Resources.Filter_All;
            bool isSheetNumber = categorySelected == CommonUtils.RevitLabelSheetNumber;
            if (isAll | isSheetNumber)
            {
                this._uiSheets.Sort((IComparer<UiSheet>)this._sheetsComparer);
                SheetsWindow.AddSheetNodes(root, (string)null, (IEnumerable<UiSheet>)this._uiSheets);
            }
            else
            {
                Dictionary<SheetCategoryValue, List<UiSheet>> sheetsByCategory = this._sheetsByCategories[categorySelected];
                List<SheetCategoryValue> list = sheetsByCategory.Keys.ToList<SheetCategoryValue>();
                list.Sort();
                // Remove returns true when the none value was a key, and moves that value out of
                // the sorted loop so its group comes last.
                bool hasNoneValue = list.Remove(SheetCategoryValue.None);
                List<UiSheet> addedSheets = new List<UiSheet>();
                foreach (SheetCategoryValue key in list)
                {
                    List<UiSheet> sheets = sheetsByCategory[key];
                    sheets.Sort((IComparer<UiSheet>)this._sheetsComparer);
                    SheetsWindow.AddSheetNodes(root, key.Value, (IEnumerable<UiSheet>)sheets);
                    addedSheets.AddRange((IEnumerable<UiSheet>)sheets);
                }
                // Example: 10 sheets, values A with 3 and B with 4, the none value with 2, and one
                // sheet without the parameter. Then 7 are placed, 7 + 2 is less than 10, and the
                // none group gets those 2 plus the missing sheet, 3 in all.
                if (addedSheets.Count < this._sheetsCount)
                {
                    List<UiSheet> restSheets;
                    if (hasNoneValue)
                    {
                        restSheets = sheetsByCategory[SheetCategoryValue.None];
                        if (addedSheets.Count + restSheets.Count < this._sheetsCount)
                        {
                            addedSheets.AddRange((IEnumerable<UiSheet>)restSheets);
                            // Appends to the list stored in the category map itself; the map is
                            // emptied just below, so this does not carry over to later builds.
                            restSheets.AddRange(this._uiSheets.Except<UiSheet>((IEnumerable<UiSheet>)addedSheets));
                        }
                    }
                    else
                        restSheets = this._uiSheets.Except<UiSheet>((IEnumerable<UiSheet>)addedSheets).ToList<UiSheet>();
                    restSheets.Sort((IComparer<UiSheet>)this._sheetsComparer);
                    SheetsWindow.AddSheetNodes(root, SheetCategoryValue.None.Value, (IEnumerable<UiSheet>)restSheets);
                }
                // The grouping is no longer needed, because the cached tree in
                // _nodeTreesByCategories is reused when this entry is chosen again.
                sheetsByCategory.Clear();
            }
        }

        /// <summary>
        /// Counts sheets whose UniqueId has already appeared; for example, 5 sheets with 4 distinct
        /// ids give 1.
        /// </summary>
        private int CalcNumDuplicatedSheets()
        {
            HashSet<string> stringSet = new HashSet<string>();
            foreach (UiSheet uiSheet in this._uiSheets)
                stringSet.Add(uiSheet.Sheet.UniqueId);
            return this._uiSheets.Count - stringSet.Count;
        }

        /// <summary>
        /// Shows the cached root for the current entry, building and caching it the first time. A
        /// cached root keeps its nodes and check states, and its label is only recomputed on build
        /// or through UpdateSheetsInfo.
        /// </summary>
        private void PopulateTree()
        {
            this.Nodes.Clear();
            string categorySelected = this.CategorySelected;
            SheetNode sheetNode;
            if (!this._nodeTreesByCategories.TryGetValue(categorySelected, out sheetNode))
            {
                sheetNode = new SheetNode()
                {
                    Text = LocResources.Resources.Filter_All,
                    IsExpanded = true
                };
                if (this.IsSheetSetCategory())
                    this.PopulateTreeForSheetSets(sheetNode);
                else
                    this.PopulateTreeForSelectedCategory(sheetNode);
                this.UpdateSheetsInfo(sheetNode);
                this._nodeTreesByCategories.Add(categorySelected, sheetNode);
            }
            this.Nodes.Add(sheetNode);
        }

        /// <summary>
        /// Sets the root label to the filter name and the sheet count. When both the overwrite and
        /// linked-documents options are on and some UniqueIds repeat, it adds an ignored count. A
        /// null root means the root now shown, and nothing happens when the tree is empty.
        /// </summary>
        private void UpdateSheetsInfo(SheetNode root)
        {
            if (root == null)
            {
                if (this.Nodes == null || this.Nodes.Count == 0)
                    return;
                root = this.Nodes[0];
            }
            string ignoredInfo = null;
            if (this.OverwriteMatchingName && this.ProceedLinkedDocuments)
            {
                int duplicatedCount = this.CalcNumDuplicatedSheets();
                if (duplicatedCount > 0)
                    ignoredInfo = string.Format(", ignored: {0}", (object)duplicatedCount);
            }
            string selectedInfo = null;
            // Example with _sheetsCount 42 and 3 repeated ids: the filter name followed by "(42
            // sheets, ignored: 3)".
            root.Text = string.Format("{0} ({1} sheets{2}{3})", (object)LocResources.Resources.Filter_All, (object)this._sheetsCount, (object)selectedInfo, (object)ignoredInfo);
        }

        /// <summary>
        /// Applies a saved list to the tree through getter and setter. This lets the same code
        /// serve the main checkboxes and, with inverted lambdas, the vector checkboxes. Every node
        /// is first set to false (every vector box checked, for the inverted pair). Each listed
        /// sheet is then set, and group states are recomputed bottom-up. Matched entries are
        /// removed from the list passed in, so what remains names sheets not in this tree.
        /// </summary>
        private void CheckPrevious(ICollection<SheetInfo> prevSelected, Func<SheetNode, bool?> getter, Action<SheetNode, bool?> setter)
        {
            if (prevSelected == null)
                return;
            SheetsWindow.CheckedTree((IEnumerable<SheetNode>)this.Nodes, setter, false);
            this.CheckRecursive((IEnumerable<SheetNode>)this.Nodes, prevSelected, setter);
            if (this.Nodes == null || this.Nodes.Count <= 0)
                return;
            this.FixTreeNodesStates(this.Nodes[0], getter, setter);
        }

        /// <summary>
        /// Depth-first, visiting children before the node itself. A sheet matches a SheetInfo built
        /// from the sheet, or else one built from its integer id alone. Each match removes one
        /// entry, so a second node for the same sheet is only set if the list held it twice.
        /// </summary>
        private void CheckRecursive(IEnumerable<SheetNode> items, ICollection<SheetInfo> prevSelected, Action<SheetNode, bool?> setter)
        {
            if (items == null)
                return;
            foreach (SheetNode sheetNode in items)
            {
                if (sheetNode != null)
                {
                    this.CheckRecursive((IEnumerable<SheetNode>)sheetNode.Children, prevSelected, setter);
                    if (!string.IsNullOrEmpty(sheetNode.SheetId))
                    {
                        UiSheet sheetById = this.GetSheetById(sheetNode.SheetId, sheetNode.SheetDocName);
                        if (sheetById?.Sheet != null)
                        {
                            int id = sheetById.Sheet.Id.IntegerValue;
                            SheetInfo sheetInfo = new SheetInfo(sheetById.Sheet);
                            if (prevSelected.Contains(sheetInfo))
                            {
                                setter(sheetNode, new bool?(true));
                                prevSelected.Remove(sheetInfo);
                            }
                            else
                            {
                                SheetInfo sheetInfoById = new SheetInfo(id);
                                if (prevSelected.Contains(sheetInfoById))
                                {
                                    setter(sheetNode, new bool?(true));
                                    prevSelected.Remove(sheetInfoById);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Normalizes group states and returns the node's state. A node whose sheet was collected
        /// keeps its own state. Any other node becomes true when every child is true, false when
        /// all children are false or it has none, and null (indeterminate) otherwise. Example:
        /// children true and false give null. A null child counts as false.
        /// </summary>
        private bool? FixTreeNodesStates(SheetNode curNode, Func<SheetNode, bool?> getter, Action<SheetNode, bool?> setter)
        {
            if (curNode == null)
                return new bool?(false);
            if (this.GetSheetById(curNode.SheetId, curNode.SheetDocName)?.Sheet != null)
                return getter(curNode);
            bool hasChecked = false;
            bool hasIndeterminate = false;
            bool hasUnchecked = false;
            foreach (SheetNode child in curNode.Children)
            {
                bool? state = new bool?(false);
                if (child != null)
                    state = this.FixTreeNodesStates(child, getter, setter);
                switch (state)
                {
                    case true:
                        hasChecked = true;
                        break;
                    case false:
                        hasUnchecked = true;
                        break;
                    default:
                        hasIndeterminate = true;
                        break;
                }
            }
            if (hasChecked && !hasIndeterminate && !hasUnchecked)
            {
                setter(curNode, new bool?(true));
                return new bool?(true);
            }
            if (hasIndeterminate | hasChecked)
            {
                setter(curNode, new bool?());
                return new bool?();
            }
            setter(curNode, new bool?(false));
            return new bool?(false);
        }

        /// <summary>
        /// Finds a collected sheet by UniqueId, narrowed to docName when given; a null docName
        /// takes the first entry. uiSheets is only read when the index is built after a reset, and
        /// later calls search the existing index whatever list they pass.
        /// </summary>
        private UiSheet GetSheetById(string id, string docName, IEnumerable<UiSheet> uiSheets = null)
        {
            if (id == null)
                return null;
            if (uiSheets == null)
                uiSheets = this._uiSheets;
            if (this._sheetsMap == null)
            {
                this._sheetsMap = new Dictionary<string, List<UiSheet>>();
                foreach (UiSheet uiSheet in uiSheets)
                {
                    if (uiSheet?.Sheet != null)
                    {
                        List<UiSheet> uiSheetList;
                        if (!this._sheetsMap.TryGetValue(uiSheet.Sheet.UniqueId, out uiSheetList))
                        {
                            uiSheetList = new List<UiSheet>();
                            this._sheetsMap.Add(uiSheet.Sheet.UniqueId, uiSheetList);
                        }
                        uiSheetList.Add(uiSheet);
                    }
                }
            }
            List<UiSheet> foundSheets;
            if (this._sheetsMap.TryGetValue(id, out foundSheets))
            {
                foreach (UiSheet uiSheet in foundSheets)
                {
                    if (docName == null || docName == uiSheet.DocName)
                        return uiSheet;
                }
            }
            return null;
        }

        /// <summary>
        /// Linear scan by integer element id. Such ids are only unique within one document, so
        /// docName narrows the match, and null takes the first sheet found.
        /// </summary>
        private UiSheet GetSheetById(int id, string docName)
        {
            foreach (UiSheet uiSheet in this._uiSheets)
            {
                if (uiSheet?.Sheet != null && uiSheet.Sheet.Id.IntegerValue == id && (docName == null || docName == uiSheet.DocName))
                    return uiSheet;
            }
            return null;
        }

        /// <summary>
        /// Replaces RootVis with a tree mirroring the nodes now shown, and folds their check states
        /// into treeSelection and ImageSheetIds. The root takes the current entry name, plus the
        /// set flag for a sheet set. When uiSheets is given, each sheet visited is removed from it.
        /// </summary>
        private void UpdateSelectedNodesAndImageIds(ICollection<SheetInfo> treeSelection, ICollection<UiSheet> uiSheets = null)
        {
            this.RootVis = new VisGroup();
            this.RootVis.type = VisGroup.GroupType.VIS_GROUP_ROOT;
            this.RootVis.name = this.CategorySelected;
            if (this.IsSheetSetCategory())
                this.RootVis.flags |= VisGroup.Flags.SHEET_SET;
            this.UpdateSelectedNodesAndImageIdsRecursive((IEnumerable<SheetNode>)this.Nodes, this.RootVis, treeSelection, uiSheets);
        }

        /// <summary>
        /// Mirrors each node into a VisGroup under parentVis. A sheet node counts only if its sheet
        /// was collected and is from the active document or linked documents are on. It then
        /// becomes a sheet group keyed by its integer id, with flags from its two checkboxes, and
        /// the lists are corrected to match its boxes. An indeterminate box changes nothing.
        /// </summary>
        private void UpdateSelectedNodesAndImageIdsRecursive(IEnumerable<SheetNode> items, VisGroup parentVis, ICollection<SheetInfo> treeSelection, ICollection<UiSheet> uiSheets = null)
        {
            if (items == null)
                return;
            bool sameFlags = true;
            // All bits set means no child seen yet. The first child's flags become the running
            // value; any later child with different flags is ORed in and clears sameFlags.
            // Example: children with RASTER_SHEET and with no flags give RASTER_SHEET and
            // sameFlags false.
            VisGroup.Flags childFlags = unchecked((VisGroup.Flags)(-1));
            bool hasNestedGroups = false;
            foreach (SheetNode node in items)
            {
                if (node != null)
                {
                    VisGroup visGroup = new VisGroup();
                    visGroup.name = node.Text;
                    if (node.Children != null && node.Children.Count > 0)
                        this.UpdateSelectedNodesAndImageIdsRecursive((IEnumerable<SheetNode>)node.Children, visGroup, treeSelection, uiSheets);
                    if (parentVis.childs == null)
                        parentVis.childs = new List<VisGroup>();
                    parentVis.childs.Add(visGroup);
                    if (!string.IsNullOrEmpty(node.SheetId))
                    {
                        UiSheet uiSheet = this.GetSheetById(node.SheetId, node.SheetDocName, uiSheets);
                        if (uiSheets != null)
                            uiSheets.Remove(uiSheet);
                        if (uiSheet != null && uiSheet.Sheet != null && (this.ProceedLinkedDocuments || this.UiDocument.Document.Equals((object)uiSheet.Sheet.Document)))
                        {
                            visGroup.type = VisGroup.GroupType.VIS_GROUP_SHEET;
                            visGroup.hash = (ulong)uiSheet.Sheet.Id.IntegerValue;
                            // A checked main box sets RASTER_SHEET; an explicitly unchecked vector
                            // box adds VECTOR_SHEET.
                            if ((node.IsChecked.GetValueOrDefault() == true ? (node.IsChecked.HasValue ? 1 : 0) : 0) != 0)
                                visGroup.flags = VisGroup.Flags.RASTER_SHEET;
                            if ((node.IsVectorChecked.GetValueOrDefault() == false ? (node.IsVectorChecked.HasValue ? 1 : 0) : 0) != 0)
                                visGroup.flags |= VisGroup.Flags.VECTOR_SHEET;
                            SheetInfo sheetInfo = new SheetInfo(uiSheet.Sheet);
                            SheetInfo sheetInfoById = new SheetInfo(uiSheet.Sheet.Id.IntegerValue);
                            bool? isChecked;
                            // The selection may hold this sheet in its full form or in id-only
                            // form; whichever is found is the one removed when the box is
                            // unchecked, and a newly checked sheet is added in full form.
                            if (treeSelection.Contains(sheetInfo))
                            {
                                isChecked = node.IsChecked;
                                bool expected = false;
                                if (isChecked.GetValueOrDefault() == expected && isChecked.HasValue)
                                    treeSelection.Remove(sheetInfo);
                            }
                            else if (treeSelection.Contains(sheetInfoById))
                            {
                                isChecked = node.IsChecked;
                                bool expected = false;
                                if (isChecked.GetValueOrDefault() == expected && isChecked.HasValue)
                                    treeSelection.Remove(sheetInfoById);
                            }
                            else
                            {
                                isChecked = node.IsChecked;
                                bool expected = true;
                                if (isChecked.GetValueOrDefault() == expected && isChecked.HasValue)
                                    treeSelection.Add(sheetInfo);
                            }
                            bool? isVectorChecked;
                            // ImageSheetIds lists sheets with the vector box unchecked, so the
                            // tests here are the reverse of the selection tests above.
                            if (this.ImageSheetIds.Contains(sheetInfo))
                            {
                                isVectorChecked = node.IsVectorChecked;
                                bool expected = true;
                                if (isVectorChecked.GetValueOrDefault() == expected && isVectorChecked.HasValue)
                                    this.ImageSheetIds.Remove(sheetInfo);
                            }
                            else if (this.ImageSheetIds.Contains(sheetInfoById))
                            {
                                isVectorChecked = node.IsVectorChecked;
                                bool expected = true;
                                if (isVectorChecked.GetValueOrDefault() == expected && isVectorChecked.HasValue)
                                    this.ImageSheetIds.Remove(sheetInfoById);
                            }
                            else
                            {
                                isVectorChecked = node.IsVectorChecked;
                                bool expected = false;
                                if (isVectorChecked.GetValueOrDefault() == expected && isVectorChecked.HasValue)
                                    this.ImageSheetIds.Add(sheetInfo);
                            }
                        }
                    }
                    if ((int)childFlags == -1)
                        childFlags = visGroup.flags;
                    else if (childFlags != visGroup.flags)
                    {
                        sameFlags = false;
                        if ((int)visGroup.flags != -1)
                            childFlags |= visGroup.flags;
                    }
                    if (visGroup.childs != null && visGroup.childs.Count > 0)
                        hasNestedGroups = true;
                }
            }
            // When all children share their flags and none has children of its own, the child list
            // is dropped and the parent carries their flags alone. For example, a group whose
            // sheets are all checked becomes one group flagged RASTER_SHEET.
            if (sameFlags && !hasNestedGroups)
                parentVis.childs = null;
            // The sentinel remains when no non-null child was seen, and then the parent's flags
            // are left as they are.
            if ((int)childFlags == -1)
                return;
            parentVis.flags |= childFlags;
        }

        /// <summary>
        /// Sets every node at every depth to the same value through setter; CheckPrevious uses it
        /// to reset the tree before applying a list.
        /// </summary>
        private static void CheckedTree(IEnumerable<SheetNode> items, Action<SheetNode, bool?> setter, bool isChecked)
        {
            foreach (SheetNode node in items)
            {
                setter(node, new bool?(isChecked));
                if (node.Children.Count != 0)
                    SheetsWindow.CheckedTree(node.Children, setter, isChecked);
            }
        }

        private static void ExpandTree(IEnumerable<SheetNode> items, bool isExpanded)
        {
            foreach (SheetNode node in items)
            {
                node.IsExpanded = isExpanded;
                if (node.Children.Count != 0)
                    SheetsWindow.ExpandTree(node.Children, isExpanded);
            }
        }

        /// <summary>
        /// Builds a UiSheet for each sheet in the working list and indexes it under every parameter
        /// by that parameter's value. It returns the combo entries: the all filter, then the sorted
        /// names of parameters with more than one value, then, if the document has sheet sets, an
        /// empty separator and one prefixed entry per set. Each sheet runs in its own awaited
        /// Background-priority dispatcher operation, so rendering and input are processed between
        /// sheets. Cancellation throws after the current sheet, and closing the window returns the
        /// partial list.
        /// </summary>
        private async Task<List<string>> CollectUiSheetsAsync(IEnumerable<SheetInfo> prevSelectedList, CancellationToken ct)
        {
            using (new LogStopwatch("Async_CollectUISheets"))
            {
                this._sheetsCollected = false;
                HashSet<SheetInfo> prevSelectedSet = null;
                if (prevSelectedList != null)
                    prevSelectedSet = new HashSet<SheetInfo>(prevSelectedList);
                int progressTotal = this.SheetsList.Count;
                int progressCurrent = 0;
                this._sheetsMap = (Dictionary<string, List<UiSheet>>)null;
                this._allSheetSets = null;
                List<string> selectableCategories = new List<string>();
                selectableCategories.Clear();
                this._sheetsByCategories.Clear();
                this._nodeTreesByCategories.Clear();
                this._uiSheets.Clear();

                foreach (ViewSheet sheet in this.SheetsList)
                {
                    await this.Dispatcher.BeginInvoke((Delegate)new Action(() =>
                    {
                        // Work already queued when cancellation or closing happens does nothing,
                        // so no further sheet is added.
                        if (ct.IsCancellationRequested || this.IsClosed)
                            return;
                        UiSheet uiSheet = new UiSheet()
                        {
                            Sheet = sheet
                        };
                        foreach (object item in sheet.ParametersMap)
                        {
                            Parameter parameter = item as Parameter;

                            SheetCategoryValue sheetCategoryValue = parameter.GetSheetCategoryValue();
                            string name = parameter.Definition.Name;
                            // A file-path parameter without a category value is grouped by the
                            // sheet's document name instead, which groups the sheets per document.
                            if (sheetCategoryValue.Equals(SheetCategoryValue.None) && name == CommonUtils.RevitLabelSheetFilePath)
                                sheetCategoryValue = new SheetCategoryValue(CommonUtils.GetDocName(sheet.Document));

                            Dictionary<SheetCategoryValue, List<UiSheet>> sheetsByValue;
                            if (!this._sheetsByCategories.TryGetValue(name, out sheetsByValue))
                            {
                                sheetsByValue = new Dictionary<SheetCategoryValue, List<UiSheet>>();
                                this._sheetsByCategories.Add(name, sheetsByValue);
                            }

                            List<UiSheet> valueSheets;
                            if (!sheetsByValue.TryGetValue(sheetCategoryValue, out valueSheets))
                            {
                                valueSheets = new List<UiSheet>();
                                sheetsByValue.Add(sheetCategoryValue, valueSheets);
                            }
                            valueSheets.Add(uiSheet);
                        }

                        SheetInfo key1 = new SheetInfo(sheet);
                        SheetInfo key2 = new SheetInfo(sheet.Id.IntegerValue);

                        // A sheet counts as previously selected in either SheetInfo form.
                        if (prevSelectedSet != null && (prevSelectedSet.Contains(key1) || prevSelectedSet.Contains(key2)))
                            uiSheet.IsSelected = true;
                        this._uiSheets.Add(uiSheet);

                        ++progressCurrent;
                        // Fraction of sheets done; for example, 25 of 100 gives 0.25.
                        this.ProgressBar.Value = (double)progressCurrent / (double)progressTotal;
                    }), DispatcherPriority.Background);
                    // Throws OperationCanceledException, which CollectSheetData catches as a
                    // cancelled run.
                    ct.ThrowIfCancellationRequested();
                    if (this.IsClosed)
                        return selectableCategories;
                }

                foreach (KeyValuePair<string, Dictionary<SheetCategoryValue, List<UiSheet>>> sheetsByCategory in this._sheetsByCategories)
                {
                    // A parameter whose sheets all share one value would give a single group, so
                    // it is not offered and its map is emptied.
                    if (sheetsByCategory.Value.Keys.Count > 1 && !selectableCategories.Contains(sheetsByCategory.Key))
                        selectableCategories.Add(sheetsByCategory.Key);
                    else
                        sheetsByCategory.Value.Clear();
                }
                selectableCategories.Sort();
                selectableCategories.Insert(0, LocResources.Resources.Filter_All);
                this._allSheetSets = CommonUtils.GetSheetSets(this.UiDocument.Document);
                if (this._allSheetSets.Count > 0)
                {
                    // The empty entry separates categories from sheet sets; UpdateTree ignores an
                    // empty selection.
                    selectableCategories.Add(string.Empty);
                    foreach (Element sheetSet in (IEnumerable<Element>)this._allSheetSets)
                        selectableCategories.Add(SheetsWindow.SheetSetPrefix + sheetSet.Name);
                }
                this._sheetsCollected = true;
                return selectableCategories;
            }
        }

        /// <summary>
        /// Rebuilds the tree for the selected combo entry and carries check states across. On the
        /// first build, or when the list of the kind being left does not exist, it shows the tree
        /// and applies the saved lists. Otherwise it first folds the tree being left into the list
        /// of that kind, switches list pairs when moving between sets and categories, then shows
        /// the new tree and reapplies. Main checks are never applied to sheet-set trees, whose
        /// checkboxes are disabled.
        /// </summary>
        private void UpdateTree()
        {
            string itemText = this.CategoriesComboBox.SelectedItem as string;
            if (string.IsNullOrEmpty(itemText))
                return;
            // IgnoreIncompatiblePrinterSettingMessage is set to true below, and the action given
            // here sets it back to false.
            using (new LogStopwatch("updateTree", (Action)(() => Evvirel.RevitToEvvirel.InternalInstance.IgnoreIncompatiblePrinterSettingMessage = false)))
            {
                // Null until an entry has been shown, and then it takes the new kind, so the first
                // call behaves as if the kind did not change.
                bool? wasSheetSet = new bool?();
                if (this.CategorySelected != null)
                    wasSheetSet = new bool?(this.IsSheetSetCategory());
                this.CategorySelected = itemText;
                bool isSheetSet = this.IsSheetSetCategory();
                if (!wasSheetSet.HasValue)
                    wasSheetSet = new bool?(isSheetSet);
                Evvirel.RevitToEvvirel.InternalInstance.IgnoreIncompatiblePrinterSettingMessage = true;
                List<SheetInfo> sheetInfoList = wasSheetSet.Value ? this.TreeSelectionSet : this.TreeSelection0;
                if (!this._categoriesFilled || sheetInfoList == null)
                {
                    this.PopulateTree();
                    if (sheetInfoList?.Count > 0 && !isSheetSet)
                    {
                        this.CheckPrevious((ICollection<SheetInfo>)sheetInfoList, (Func<SheetNode, bool?>)(node => node.IsChecked), (Action<SheetNode, bool?>)((node, value) => node.IsChecked = value));
                    }
                    if (this.ImageSheetIds.Count > 0)
                    {
                        this.CheckPrevious((ICollection<SheetInfo>)this.ImageSheetIds, (Func<SheetNode, bool?>)(node => !node.IsVectorChecked), (Action<SheetNode, bool?>)((node, value) => node.IsVectorChecked = !value));
                    }
                }
                else
                {
                    // A copy is passed so sheets can be removed from it as they are visited
                    // without changing _uiSheets.
                    List<UiSheet> uiSheetList = new List<UiSheet>((IEnumerable<UiSheet>)this._uiSheets);
                    this.UpdateSelectedNodesAndImageIds((ICollection<SheetInfo>)sheetInfoList, (ICollection<UiSheet>)uiSheetList);
                    // The comparison is of bool? with bool; moving between kinds makes the other
                    // pair of lists active.
                    if (wasSheetSet != isSheetSet)
                        sheetInfoList = this.SelectTreeSelection(isSheetSet);
                    this.PopulateTree();
                    if (!isSheetSet)
                    {
                        this.CheckPrevious((ICollection<SheetInfo>)sheetInfoList, (Func<SheetNode, bool?>)(node => node.IsChecked), (Action<SheetNode, bool?>)((node, value) => node.IsChecked = value));
                    }
                    this.CheckPrevious((ICollection<SheetInfo>)this.ImageSheetIds, (Func<SheetNode, bool?>)(node => !node.IsVectorChecked), (Action<SheetNode, bool?>)((node, value) => node.IsVectorChecked = !value));
                }
                if (!isSheetSet)
                {
                    // CheckPrevious removed every matched entry, so the label shows only when some
                    // selected sheets have no node in this tree.
                    this.DifferentCategoriesLabel.Visibility = sheetInfoList?.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    SheetsWindow.ExpandTree((IEnumerable<SheetNode>)this.Nodes, true);
                }
            }
        }

        private void categories_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.UpdateTree();
        }

        private void CheckBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Records the clicked element's Uid in CheckBoxId before the click is handled;
            // e.Handled false lets a toggle button go on handling the click.
            RevitToBeldelin.SheetWindow.Components.CheckBoxId.Id = ((UIElement)sender).Uid;
            if (!(sender is System.Windows.Controls.Primitives.ToggleButton))
                return;
            e.Handled = false;
        }

        private void treeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
        }

        /// <summary>
        /// Polls the cancel event every 500 ms on a pool thread and logs each wait. Polling there
        /// keeps the UI thread free to run the cancelled collection's dispatcher work and the
        /// finally block that sets the event.
        /// </summary>
        private async Task WaitForCancel()
        {
            await Task.Run((Action)(() =>
            {
                while (!this._cancelPerformedEvent.WaitOne(500))
                    Log.Write("waiting for cancelPerformedEvent...");
            }));
        }

        /// <summary>
        /// Adds the remembered linked sheets to the working list or removes them, then starts
        /// collection again. The current tree is folded into the active selection first, so checks
        /// survive the rebuild. A running collection is cancelled and awaited, and the new run
        /// forces a tree build because the combo index may stay the same.
        /// </summary>
        private async void ProceedLinkedDocs(object sender, RoutedEventArgs e)
        {
            if (this.SheetsList == null || this._linkedSheets.Count == 0)
                return;
            List<ViewSheet> vsheets = new List<ViewSheet>((IEnumerable<ViewSheet>)this.SheetsList);
            if (this.ProceedLinkedDocumentsCheckBox.IsChecked == true)
                vsheets.AddRange((IEnumerable<ViewSheet>)this._linkedSheets);
            else
                vsheets = vsheets.Except<ViewSheet>((IEnumerable<ViewSheet>)this._linkedSheets).ToList<ViewSheet>();
            // fillSelection false keeps the current selection lists instead of reloading them from
            // exportParams.
            List<SheetInfo> treeSelection = this.PrepareSheetData(vsheets, false);
            this._init = false;
            this.UpdateSelectedNodesAndImageIds((ICollection<SheetInfo>)treeSelection, (ICollection<UiSheet>)null);
            if (this._cancellationTokenSource != null)
            {
                Log.Write("prev CollectSheetData in progress, cancelling...");
                this._cancelPerformedEvent = new ManualResetEvent(false);
                this._cancellationTokenSource.Cancel();
                await this.WaitForCancel();
            }
            this.CollectSheetData((IEnumerable<SheetInfo>)treeSelection, true);
        }

        /// <summary>
        /// Depth-first search in which path holds the child index at each level of the node being
        /// visited, and of the match when it returns true. At each depth the search starts one past
        /// the stored index, clamped to the last node. Example: with a single root and path [0,2],
        /// the root index is clamped back to 0, the root is tested again, and its children resume
        /// at index 3.
        /// </summary>
        private static bool TraverseNodesFindPath(
          IList<SheetNode> nodes,
          Func<SheetNode, bool> action,
          List<int> path,
          int depth = 0)
        {
            if (nodes == null)
                return false;
            int start = 0;
            if (path.Count > depth)
            {
                start = path[depth] + 1;
                if (start >= nodes.Count)
                    start = nodes.Count - 1;
            }
            for (int index = start; index < nodes.Count; ++index)
            {
                SheetNode node = nodes[index];
                if (path.Count > depth)
                    path[depth] = index;
                else
                    path.Add(index);
                if (action(node))
                    return true;
                if (SheetsWindow.TraverseNodesFindPath((IList<SheetNode>)node.Children, action, path, depth + 1))
                    return true;
                // Drops this level's index, so the next sibling is recorded at the same depth.
                path.RemoveAt(path.Count - 1);
            }
            return false;
        }

        /// <summary>
        /// Finds the container of a data item by asking each realized level's generator. Items in
        /// collapsed or virtualized parts have no container and are not found.
        /// </summary>
        private static TreeViewItem FindTviFromObjectRecursive(
          System.Windows.Controls.ItemsControl ic,
          object o)
        {
            TreeViewItem viewItemRecursive;
            if ((viewItemRecursive = ic.ItemContainerGenerator.ContainerFromItem(o) as TreeViewItem) != null)
                return viewItemRecursive;
            foreach (object item in (IEnumerable)ic.Items)
            {
                TreeViewItem childItem = ic.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                if (childItem != null)
                {
                    viewItemRecursive = SheetsWindow.FindTviFromObjectRecursive(childItem, o);
                    if (viewItemRecursive != null)
                        return viewItemRecursive;
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first descendant of type T, or
        /// null when there is none.
        /// </summary>
        private static T FindVisualChild<T>(Visual visual) where T : Visual
        {
            for (int childIndex = 0; childIndex < VisualTreeHelper.GetChildrenCount((DependencyObject)visual); ++childIndex)
            {
                Visual child = (Visual)VisualTreeHelper.GetChild((DependencyObject)visual, childIndex);
                if (child != null)
                {
                    T result;
                    if ((object)(result = child as T) != null)
                        return result;
                    T visualChild = SheetsWindow.FindVisualChild<T>(child);
                    if ((object)visualChild != null)
                        return visualChild;
                }
            }
            return default(T);
        }

        /// <summary>
        /// Searches node text as the user types, from 3 characters on, ignoring case in the current
        /// culture. It clears the old selection and selects the first match. The tree is
        /// virtualized, so the containers along the match's path are realized level by level: each
        /// index is brought into view, and the dispatcher runs at Background priority until that
        /// index's container exists.
        /// </summary>
        private void SheetFind_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.TextBox edit) || edit.Text.Length < 3)
                return;
            if (this.TreeView.SelectedItem is SheetNode selectedItem)
            {
                TreeViewItem viewItemRecursive = SheetsWindow.FindTviFromObjectRecursive((System.Windows.Controls.ItemsControl)this.TreeView, (object)selectedItem);
                if (viewItemRecursive != null)
                    viewItemRecursive.IsSelected = false;
            }
            bool matchCase = false;
            List<int> path = new List<int>();
            System.Windows.Controls.ItemsControl itemsControl = (System.Windows.Controls.ItemsControl)this.TreeView;
            if (SheetsWindow.TraverseNodesFindPath(this.Nodes, (Func<SheetNode, bool>)(n => n.Text.IndexOf(edit.Text, !matchCase ? StringComparison.CurrentCultureIgnoreCase : StringComparison.CurrentCulture) >= 0), path, 0))
            {
                for (int level = 0; level < path.Count; ++level)
                {
                    bool broughtIntoView = false;
                    int index = path[level];
                    // The panel is searched within the current level's control, which starts as
                    // the tree and then becomes each realized item along the path.
                    Components.VirtualizingStackPanel panel = SheetsWindow.FindVisualChild<Components.VirtualizingStackPanel>(itemsControl);
                    if (panel != null && index >= 0 && index < itemsControl.Items.Count)
                    {
                        System.Windows.Controls.ItemsControl nextItemsControl = null;
                        // Repeats until the generator returns a container; Invoke at Background
                        // priority lets layout run before the container is read.
                        while (nextItemsControl == null)
                        {
                            broughtIntoView = true;
                            panel.BringIntoView(index);
                            this.Dispatcher.Invoke(DispatcherPriority.Background, (Delegate)new DispatcherOperationCallback(unused =>
                            {
                                nextItemsControl = itemsControl.ItemContainerGenerator.ContainerFromIndex(index) as System.Windows.Controls.ItemsControl;
                                return (object)null;
                            }), (object)null);
                        }
                        itemsControl = nextItemsControl;
                    }
                    // Stops when a level's index is out of range or no panel is found, leaving
                    // nothing selected.
                    if (!broughtIntoView || itemsControl == null)
                        return;
                }
                if (itemsControl is TreeViewItem treeViewItem)
                    treeViewItem.IsSelected = true;
            }
        }

        /// <summary>
        /// Recomputes the root label, whose ignored count depends on this option.
        /// </summary>
        private void OverwriteMatchingName_Checked(object sender, RoutedEventArgs e)
        {
            this.UpdateSheetsInfo((SheetNode)null);
        }

        /// <summary>
        /// Marks every bring-into-view request as handled, so selecting or focusing an item does
        /// not scroll the tree by itself; the search scrolls through the panel instead.
        /// </summary>
        private void EventSetter_OnHandler(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }
    }
}

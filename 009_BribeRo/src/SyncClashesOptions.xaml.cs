/*
 * Edits a set of clash-sync options in a window without touching the caller's object until the
 * user confirms. The constructor copies the given options into a private working copy, every
 * binding and button handler then reads and writes that copy, and Ok_Click copies it back while
 * Cancel_Click just closes. Each mapping cell is its own small view-model object that reads and
 * writes one (R status, N status) entry of the working copy through GetN2R/SetN2R or
 * GetR2N/SetR2N, and takes its colour from the matching combo-box list. Two layouts share the same
 * data: the advanced one binds every cell, and the simple one binds a few cells whose setters also
 * run TranslateSimpleToAdvanced. Import, export, reset and mode switching replace, save or convert
 * the working copy, then reset DataContext so every binding re-reads it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace BribeRo
{
    /// <summary>
    /// The SyncClashesOptions class.
    /// <br/>
    /// Abrivations:
    /// <br/>
    /// N - Navisworks
    /// <br/>
    /// R - Evvirel
    /// </summary>
    public partial class SyncClashesOptions : Window
    {
        /// <summary>
        /// The caller's object. It is written only in Ok_Click, so closing the window any other way
        /// leaves it exactly as it was passed in.
        /// </summary>
        vim.SyncClashesOptions origin_options;
        /// <summary>
        /// Working copy that every binding, view-model cell and button handler edits. It is created
        /// in the constructor so that edits can be thrown away by closing without OK.
        /// </summary>
        vim.SyncClashesOptions options;

        /// <summary>
        /// Choices for cells whose value is an R status. ViewModelN2REnum.Color indexes this list
        /// by the numeric value of the selected status, so the item order has to follow the enum's
        /// numbering rather than any preferred display order.
        /// </summary>
        public List<ComboBoxItemR> ComboBoxListR { get; set; }
        /// <summary>
        /// Choices for cells whose value is an N status. ViewModelR2NEnum.Color indexes this list
        /// by position in the same way.
        /// </summary>
        public List<ComboBoxItemN> ComboBoxListN { get; set; }

        /// <summary>
        /// Advanced-view cells of the N2R table, one per pairing of row and N status. The row word
        /// in each name (Ignore, Open, InProgress, Solved, Closed) is the R status passed as the
        /// first index in the constructor, and Ignore rows use StatusREnum.None.
        /// </summary>
        public ViewModelN2REnum N2RIgnoreNew        { get; set; }
        public ViewModelN2REnum N2RIgnoreActive     { get; set; }
        public ViewModelN2REnum N2RIgnoreReviewed   { get; set; }
        public ViewModelN2REnum N2RIgnoreApproved   { get; set; }
        public ViewModelN2REnum N2RIgnoreResolved   { get; set; }
        /// <summary>
        /// The R2N cells follow the same naming, but their Value is an N status picked from
        /// ComboBoxListN instead of an R status.
        /// </summary>
        public ViewModelR2NEnum R2NIgnoreNew        { get; set; }
        public ViewModelR2NEnum R2NIgnoreActive     { get; set; }
        public ViewModelR2NEnum R2NIgnoreReviewed   { get; set; }
        public ViewModelR2NEnum R2NIgnoreApproved   { get; set; }
        public ViewModelR2NEnum R2NIgnoreResolved   { get; set; }
        public ViewModelN2REnum N2ROpenNew          { get; set; }
        public ViewModelN2REnum N2ROpenActive       { get; set; }
        public ViewModelN2REnum N2ROpenReviewed     { get; set; }
        public ViewModelN2REnum N2ROpenApproved     { get; set; }
        public ViewModelN2REnum N2ROpenResolved     { get; set; }
        public ViewModelR2NEnum R2NOpenNew          { get; set; }
        public ViewModelR2NEnum R2NOpenActive       { get; set; }
        public ViewModelR2NEnum R2NOpenReviewed     { get; set; }
        public ViewModelR2NEnum R2NOpenApproved     { get; set; }
        public ViewModelR2NEnum R2NOpenResolved     { get; set; }
        public ViewModelN2REnum N2RInProgressNew        { get; set; }
        public ViewModelN2REnum N2RInProgressActive     { get; set; }
        public ViewModelN2REnum N2RInProgressReviewed   { get; set; }
        public ViewModelN2REnum N2RInProgressApproved   { get; set; }
        public ViewModelN2REnum N2RInProgressResolved   { get; set; }
        public ViewModelR2NEnum R2NInProgressNew        { get; set; }
        public ViewModelR2NEnum R2NInProgressActive     { get; set; }
        public ViewModelR2NEnum R2NInProgressReviewed   { get; set; }
        public ViewModelR2NEnum R2NInProgressApproved   { get; set; }
        public ViewModelR2NEnum R2NInProgressResolved   { get; set; }
        public ViewModelN2REnum N2RSolvedNew        { get; set; }
        public ViewModelN2REnum N2RSolvedActive     { get; set; }
        public ViewModelN2REnum N2RSolvedReviewed   { get; set; }
        public ViewModelN2REnum N2RSolvedApproved   { get; set; }
        public ViewModelN2REnum N2RSolvedResolved   { get; set; }
        public ViewModelR2NEnum R2NSolvedNew        { get; set; }
        public ViewModelR2NEnum R2NSolvedActive     { get; set; }
        public ViewModelR2NEnum R2NSolvedReviewed   { get; set; }
        public ViewModelR2NEnum R2NSolvedApproved   { get; set; }
        public ViewModelR2NEnum R2NSolvedResolved   { get; set; }
        public ViewModelN2REnum N2RClosedNew        { get; set; }
        public ViewModelN2REnum N2RClosedActive     { get; set; }
        public ViewModelN2REnum N2RClosedReviewed   { get; set; }
        public ViewModelN2REnum N2RClosedApproved   { get; set; }
        public ViewModelN2REnum N2RClosedResolved   { get; set; }
        public ViewModelR2NEnum R2NClosedNew        { get; set; }
        public ViewModelR2NEnum R2NClosedActive     { get; set; }
        public ViewModelR2NEnum R2NClosedReviewed   { get; set; }
        public ViewModelR2NEnum R2NClosedApproved   { get; set; }
        public ViewModelR2NEnum R2NClosedResolved   { get; set; }

        /// <summary>
        /// Simple-view cells. As their constructor arguments show, the N2R ones all sit on the Open
        /// row of the N2R table and the R2N ones all sit on the Active column of the R2N table.
        /// Setting any of them also runs TranslateSimpleToAdvanced on the working copy.
        /// </summary>
        public ViewModelN2REnum N2RSimpleNew        { get; set; }
        public ViewModelN2REnum N2RSimpleActive     { get; set; }
        public ViewModelN2REnum N2RSimpleReviewed   { get; set; }
        public ViewModelN2REnum N2RSimpleApproved   { get; set; }
        public ViewModelR2NEnum R2NSimpleOpen       { get; set; }
        public ViewModelR2NEnum R2NSimpleInProgress { get; set; }
        public ViewModelR2NEnum R2NSimpleSolved     { get; set; }
        public ViewModelR2NEnum R2NSimpleClosed     { get; set; }

        /// <summary>
        /// Nullable so a check box can bind to it directly. Only true is stored as true, so a null
        /// coming from the control is saved as false.
        /// </summary>
        public bool? TestRepeat
        {
            get { return options.test_repeat; }
            set { options.test_repeat = (value == true); }
        }
        /// <summary>
        /// Shown as the inverse of not_close_missing. Checking the box stores false and unchecking
        /// stores true. For a null state, value == false fails, so not_close_missing becomes false
        /// and the getter then reports true.
        /// </summary>
        public bool? CloseMissing
        {
            get { return !options.not_close_missing; }
            set { options.not_close_missing = (value == false); }
        }
        /// <summary>
        /// These three values are computed from options.advanced and raise no change notification.
        /// Any handler that changes the mode resets DataContext so the layout re-reads them. Hidden
        /// keeps the unused layout's space reserved rather than collapsing it.
        /// </summary>
        public Visibility SimpleVisibility => options.advanced ? Visibility.Hidden : Visibility.Visible;
        public Visibility AdvancedVisibility => options.advanced ? Visibility.Visible : Visibility.Hidden;
        /// <summary>
        /// Label for the mode button, naming the layout that is not currently shown.
        /// </summary>
        public string SwitchModeText => options.advanced ? "Simple View" : "Advanced View";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="_options">the options to dislplay and edit</param>
        public SyncClashesOptions(vim.SyncClashesOptions _options)
        {
            // Kept so Ok_Click can later write the edited values back into the same object the
            // caller holds.
            origin_options = _options;
            options = new vim.SyncClashesOptions();
            // Fills the fresh object from the caller's options, so the window opens showing the
            // caller's values. Ok_Click makes the same call in the opposite direction.
            options.Set(origin_options, true);

            // R-status entries, each with the text and brush a combo box shows. None is displayed
            // as dashes.
            ComboBoxListR = new List<ComboBoxItemR>()
            {
                new ComboBoxItemR(){
                    ValueEnum = vim.SyncClashesOptions.StatusREnum.Open,
                    ValueString = "Open",
                    ValueColor = new SolidColorBrush(Color.FromRgb(0xCC, 0x29, 0x29))
                },
                new ComboBoxItemR(){
                    ValueEnum = vim.SyncClashesOptions.StatusREnum.InProgress,
                    ValueString = "InProgress",
                    ValueColor = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x19))
                },
                new ComboBoxItemR(){
                    ValueEnum = vim.SyncClashesOptions.StatusREnum.Solved,
                    ValueString = "Solved",
                    ValueColor = new SolidColorBrush(Color.FromRgb(0x2C, 0xB9, 0x2C))
                },
                new ComboBoxItemR(){
                    ValueEnum = vim.SyncClashesOptions.StatusREnum.Closed,
                    ValueString = "Closed",
                    ValueColor = new SolidColorBrush(Color.FromRgb(0x8C, 0x8C, 0x8C))
                },
                new ComboBoxItemR(){
                    ValueEnum = vim.SyncClashesOptions.StatusREnum.None,
                    ValueString = "------",
                    ValueColor = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00))
                }
            };
            // N-status entries listed as New, Active, Approved, Resolved, Reviewed, None. Color
            // looks entries up by numeric enum value, so reordering them for display would change
            // which colour each cell shows.
            ComboBoxListN = new List<ComboBoxItemN>()
            {
                new ComboBoxItemN(){
                    ValueEnum = vim.SyncClashesOptions.StatusNEnum.New,
                    ValueString = "New",
                    ValueColor = new SolidColorBrush(Color.FromRgb(0xCC, 0x29, 0x29))
                },
                new ComboBoxItemN(){
                    ValueEnum = vim.SyncClashesOptions.StatusNEnum.Active,
                    ValueString = "Active",
                    ValueColor = new SolidColorBrush(Color.FromRgb(0xFF, 0x8C, 0x19))
                },
                new ComboBoxItemN(){
                    ValueEnum = vim.SyncClashesOptions.StatusNEnum.Approved,
                    ValueString = "Approved",
                    ValueColor = new SolidColorBrush(Color.FromRgb(0x2C, 0xB9, 0x2C))
                },
                new ComboBoxItemN(){
                    ValueEnum = vim.SyncClashesOptions.StatusNEnum.Resolved,
                    ValueString = "Resolved",
                    ValueColor = new SolidColorBrush(Color.FromRgb(0xFF, 0xD3, 0x2E))
                },
                new ComboBoxItemN(){
                    ValueEnum = vim.SyncClashesOptions.StatusNEnum.Reviewed,
                    ValueString = "Reviewed",
                    ValueColor = new SolidColorBrush(Color.FromRgb(0x1D, 0x85, 0xED))
                },
                new ComboBoxItemN(){
                    ValueEnum = vim.SyncClashesOptions.StatusNEnum.None,
                    ValueString = "------",
                    ValueColor = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00))
                }
            };

            // Each cell keeps a reference to this window so it reaches the working copy and the
            // colour lists at access time. No cell holds a value of its own, so when Import,
            // SetDefault or a translation replaces the working copy's contents, the next read
            // shows the new values.
            N2RIgnoreNew        = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.None, vim.SyncClashesOptions.StatusNEnum.New);
            N2RIgnoreActive     = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.None, vim.SyncClashesOptions.StatusNEnum.Active);
            N2RIgnoreReviewed   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.None, vim.SyncClashesOptions.StatusNEnum.Reviewed);
            N2RIgnoreApproved   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.None, vim.SyncClashesOptions.StatusNEnum.Approved);
            N2RIgnoreResolved   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.None, vim.SyncClashesOptions.StatusNEnum.Resolved);
            R2NIgnoreNew        = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.None, vim.SyncClashesOptions.StatusNEnum.New);
            R2NIgnoreActive     = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.None, vim.SyncClashesOptions.StatusNEnum.Active);
            R2NIgnoreReviewed   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.None, vim.SyncClashesOptions.StatusNEnum.Reviewed);
            R2NIgnoreApproved   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.None, vim.SyncClashesOptions.StatusNEnum.Approved);
            R2NIgnoreResolved   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.None, vim.SyncClashesOptions.StatusNEnum.Resolved);
            N2ROpenNew          = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Open, vim.SyncClashesOptions.StatusNEnum.New);
            N2ROpenActive       = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Open, vim.SyncClashesOptions.StatusNEnum.Active);
            N2ROpenReviewed     = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Open, vim.SyncClashesOptions.StatusNEnum.Reviewed);
            N2ROpenApproved     = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Open, vim.SyncClashesOptions.StatusNEnum.Approved);
            N2ROpenResolved     = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Open, vim.SyncClashesOptions.StatusNEnum.Resolved);
            R2NOpenNew          = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Open, vim.SyncClashesOptions.StatusNEnum.New);
            R2NOpenActive       = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Open, vim.SyncClashesOptions.StatusNEnum.Active);
            R2NOpenReviewed     = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Open, vim.SyncClashesOptions.StatusNEnum.Reviewed);
            R2NOpenApproved     = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Open, vim.SyncClashesOptions.StatusNEnum.Approved);
            R2NOpenResolved     = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Open, vim.SyncClashesOptions.StatusNEnum.Resolved);
            N2RInProgressNew        = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.InProgress, vim.SyncClashesOptions.StatusNEnum.New);
            N2RInProgressActive     = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.InProgress, vim.SyncClashesOptions.StatusNEnum.Active);
            N2RInProgressReviewed   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.InProgress, vim.SyncClashesOptions.StatusNEnum.Reviewed);
            N2RInProgressApproved   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.InProgress, vim.SyncClashesOptions.StatusNEnum.Approved);
            N2RInProgressResolved   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.InProgress, vim.SyncClashesOptions.StatusNEnum.Resolved);
            R2NInProgressNew        = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.InProgress, vim.SyncClashesOptions.StatusNEnum.New);
            R2NInProgressActive     = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.InProgress, vim.SyncClashesOptions.StatusNEnum.Active);
            R2NInProgressReviewed   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.InProgress, vim.SyncClashesOptions.StatusNEnum.Reviewed);
            R2NInProgressApproved   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.InProgress, vim.SyncClashesOptions.StatusNEnum.Approved);
            R2NInProgressResolved   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.InProgress, vim.SyncClashesOptions.StatusNEnum.Resolved);
            N2RSolvedNew    = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.New);
            N2RSolvedActive = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.Active);
            N2RSolvedReviewed = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.Reviewed);
            N2RSolvedApproved = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.Approved);
            N2RSolvedResolved = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.Resolved);
            R2NSolvedNew    = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.New);
            R2NSolvedActive = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.Active);
            R2NSolvedReviewed = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.Reviewed);
            R2NSolvedApproved = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.Approved);
            R2NSolvedResolved = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Solved, vim.SyncClashesOptions.StatusNEnum.Resolved);
            N2RClosedNew        = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Closed, vim.SyncClashesOptions.StatusNEnum.New);
            N2RClosedActive     = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Closed, vim.SyncClashesOptions.StatusNEnum.Active);
            N2RClosedReviewed   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Closed, vim.SyncClashesOptions.StatusNEnum.Reviewed);
            N2RClosedApproved   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Closed, vim.SyncClashesOptions.StatusNEnum.Approved);
            N2RClosedResolved   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Closed, vim.SyncClashesOptions.StatusNEnum.Resolved);
            R2NClosedNew        = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Closed, vim.SyncClashesOptions.StatusNEnum.New);
            R2NClosedActive     = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Closed, vim.SyncClashesOptions.StatusNEnum.Active);
            R2NClosedReviewed   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Closed, vim.SyncClashesOptions.StatusNEnum.Reviewed);
            R2NClosedApproved   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Closed, vim.SyncClashesOptions.StatusNEnum.Approved);
            R2NClosedResolved   = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Closed, vim.SyncClashesOptions.StatusNEnum.Resolved);

            // The trailing true marks a simple-view cell, whose setter runs
            // TranslateSimpleToAdvanced after each real change.
            N2RSimpleNew        = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Open,       vim.SyncClashesOptions.StatusNEnum.New,         true);
            N2RSimpleActive     = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Open,       vim.SyncClashesOptions.StatusNEnum.Active,      true);
            N2RSimpleReviewed   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Open,       vim.SyncClashesOptions.StatusNEnum.Reviewed,    true);
            N2RSimpleApproved   = new ViewModelN2REnum(this, vim.SyncClashesOptions.StatusREnum.Open,       vim.SyncClashesOptions.StatusNEnum.Approved,    true);
            R2NSimpleOpen       = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Open,       vim.SyncClashesOptions.StatusNEnum.Active,      true);
            R2NSimpleInProgress = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.InProgress, vim.SyncClashesOptions.StatusNEnum.Active,      true);
            R2NSimpleSolved     = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Solved,     vim.SyncClashesOptions.StatusNEnum.Active,      true);
            R2NSimpleClosed     = new ViewModelR2NEnum(this, vim.SyncClashesOptions.StatusREnum.Closed,     vim.SyncClashesOptions.StatusNEnum.Active,      true);

            // Set before InitializeComponent so bindings created while the XAML content is built
            // find this window as their source from the start.
            DataContext = this;
            InitializeComponent();
            sing0.updateProperties();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SyncClashesOptions() : this(vim.SyncClashesOptions.Create()) { }

        /// <summary>
        /// Events for buttons
        /// </summary>
        /// <param name="sender">Event handler</param>
        /// <param name="e">Event handler</param>
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            // Only existing files with the options extension can be chosen. Cancelling the dialog
            // returns before anything changes.
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.DefaultExt = ".vimclashopt";
            openFileDialog.Filter = "Options File (*.vimclashopt)|*.vimclashopt;";
            openFileDialog.CheckFileExists = true;
            if (openFileDialog.ShowDialog() != true) return;
            try
            {
                using (System.IO.FileStream stream = System.IO.File.OpenRead(openFileDialog.FileName))
                {
                    // The loaded file's Options are copied into the working copy only, so an
                    // import can still be undone by closing with Cancel.
                    var file = vim.SyncClashesOptions.Load(stream);
                    options.Set(file.Options, true);
                    // Clearing and restoring DataContext makes every binding re-read its source.
                    // This includes the mode-dependent properties that raise no notifications, so
                    // an imported file in the other mode also switches the layout.
                    DataContext = null;
                    DataContext = this;
                }
            }
            catch (Exception ex)
            {
                // Any failure while opening, loading or copying is shown in a message box, and the
                // window stays open.
                MessageBox.Show(string.Format("Error: {0}", ex.Message), "Evvirel");
            }
        }

        /// <summary>
        /// Events for buttons
        /// </summary>
        /// <param name="sender">Event handler</param>
        /// <param name="e">Event handler</param>
        private void Export_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.DefaultExt = ".vimclashopt";
            saveFileDialog.Filter = "Options File (*.vimclashopt)|*.vimclashopt;";
            if (saveFileDialog.ShowDialog() != true) return;
            try
            {
                // File.Create replaces any existing file with that name.
                using (System.IO.FileStream stream = System.IO.File.Create(saveFileDialog.FileName))
                {
                    vim.SyncClashesOptionsFile options_file = new vim.SyncClashesOptionsFile();
                    // The working copy is saved, not the caller's object, so edits not yet
                    // confirmed with OK are exported too.
                    options_file.Options = options;
                    vim.SyncClashesOptions.Save(stream, options_file);
                }
            }
            catch (Exception ex)
            {
                // Failures while creating or writing the file are reported the same way as in
                // Import_Click.
                MessageBox.Show(string.Format("Error: {0}", ex.Message), "Evvirel");
            }
        }

        /// <summary>
        /// Events for buttons
        /// </summary>
        /// <param name="sender">Event handler</param>
        /// <param name="e">Event handler</param>
        private void SetDefault_Click(object sender, RoutedEventArgs e)
        {
            // Resets only the working copy. The caller's options change only if OK follows.
            options.SetDefault(true);
            // Forces all bindings to show the defaults, in the same way as after an import.
            DataContext = null;
            DataContext = this;
        }

        /// <summary>
        /// Events for buttons
        /// </summary>
        /// <param name="sender">Event handler</param>
        /// <param name="e">Event handler</param>
        private void SwitchMode_Click(object sender, RoutedEventArgs e)
        {
            // Leaving the advanced layout. A throwaway copy is translated first and compared with
            // the working copy, so the user is warned only when the translation would actually
            // change a setting.
            if (options.advanced)
            {
                vim.SyncClashesOptions tmp_options = new vim.SyncClashesOptions();
                tmp_options.Set(options, true);
                tmp_options.TranslateSimpleToAdvanced();
                // IsEquals compares the untouched working copy with the translated copy. Any
                // difference means the advanced mapping has entries the simple layout cannot
                // express.
                if (!vim.SyncClashesOptions.IsEquals(options, tmp_options, true))
                {
                    if (MessageBox.Show("Current advanced mapping cannot be fully converted to a simple view. " +
                        "Some of the settings will be lost. Do you wish to proceed?", "Warning",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    {
                        // Answering No leaves both the mode and the working copy unchanged.
                        return;
                    }
                }
                // The real working copy is translated only after the user agrees or no difference
                // is found, so what the simple layout shows is what will be saved.
                options.TranslateSimpleToAdvanced();
            }
            // Going from simple to advanced needs no translation here, because the simple-view
            // setters already ran it after each edit.
            options.advanced = !options.advanced;
            // Resetting DataContext re-evaluates SimpleVisibility, AdvancedVisibility and
            // SwitchModeText for the new mode.
            DataContext = null;
            DataContext = this;
        }

        /// <summary>
        /// Events for buttons
        /// </summary>
        /// <param name="sender">Event handler</param>
        /// <param name="e">Event handler</param>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // This is the one place the caller's object is updated. Everything edited, imported or
            // reset in this window reaches it only through this copy.
            origin_options.Set(options, true);
            Close();
        }

        /// <summary>
        /// Events for buttons
        /// </summary>
        /// <param name="sender">Event handler</param>
        /// <param name="e">Event handler</param>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without copying back, so every change made in this window is dropped.
            Close();
        }

        /// <summary>
        /// class for combobox
        /// </summary>
        public class ComboBoxItemR
        {
            /// <summary>
            /// The value a bound combo box stores when this entry is picked. ValueString and
            /// ValueColor are used only for display.
            /// </summary>
            public vim.SyncClashesOptions.StatusREnum ValueEnum { get; set; }
            public string ValueString { get; set; }
            public Brush ValueColor { get; set; }
        }

        /// <summary>
        /// class for combobox
        /// </summary>
        public class ComboBoxItemN
        {
            /// <summary>
            /// Same as ComboBoxItemR.ValueEnum, for N statuses.
            /// </summary>
            public vim.SyncClashesOptions.StatusNEnum ValueEnum { get; set; }
            public string ValueString { get; set; }
            public Brush ValueColor { get; set; }
        }

        /// <summary>
        /// class for actual viewmodel
        /// </summary>
        public class ViewModelN2REnum : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Owning window. It is used on every access to reach its working copy and
            /// ComboBoxListR.
            /// </summary>
            private SyncClashesOptions THIS;

            /// <summary>
            /// True for simple-view cells, whose setter runs TranslateSimpleToAdvanced after a
            /// change.
            /// </summary>
            private bool simple;
            /// <summary>
            /// Row of this cell in the N2R table, passed as the first index to GetN2R and SetN2R.
            /// It is fixed at construction.
            /// </summary>
            private vim.SyncClashesOptions.StatusREnum indx_r;
            /// <summary>
            /// Column of this cell in the N2R table, passed as the second index. It is fixed at
            /// construction.
            /// </summary>
            private vim.SyncClashesOptions.StatusNEnum indx_n;

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Reads and writes straight through to the working copy, so the cell keeps no cached
            /// value that could go stale.
            /// </summary>
            public vim.SyncClashesOptions.StatusREnum Value
            {
                get { return THIS.options.GetN2R(indx_r, indx_n); }
                set
                {
                    // Skipping unchanged values avoids redundant notifications and an extra
                    // translation when a binding writes back the status it already holds.
                    if (THIS.options.GetN2R(indx_r, indx_n) != value)
                    {
                        THIS.options.SetN2R(indx_r, indx_n, value);
                        NotifyPropertyChanged("Value");
                        // Color is derived from the same cell, so it is raised too. Without it the
                        // brush would keep showing the previous status.
                        NotifyPropertyChanged("Color");
                        // For simple-view cells this runs the same working-copy translation that
                        // SwitchMode_Click applies when leaving the advanced layout.
                        if (simple) THIS.options.TranslateSimpleToAdvanced();
                    }
                }
            }
            /// <summary>
            /// Picks the brush by the numeric value of the cell's current status. For example, a
            /// status whose numeric value is 2 returns the brush of the third entry in
            /// ComboBoxListR.
            /// </summary>
            public Brush Color => THIS.ComboBoxListR[(int)THIS.options.GetN2R(indx_r, indx_n)].ValueColor;

            /// <summary>
            /// Only stores the owner and indexes. Nothing is read until a binding asks for Value or
            /// Color.
            /// </summary>
            public ViewModelN2REnum(SyncClashesOptions THIS, vim.SyncClashesOptions.StatusREnum indx_r,
                vim.SyncClashesOptions.StatusNEnum indx_n, bool simple = false)
            {
                this.THIS = THIS;
                this.simple = simple;
                this.indx_r = indx_r;
                this.indx_n = indx_n;
            }

            private void NotifyPropertyChanged(string propertyName)
            {
                // Handlers are called only if any are attached. With none attached the call does
                // nothing.
                if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// class for actual viewmodel
        /// </summary>
        public class ViewModelR2NEnum : System.ComponentModel.INotifyPropertyChanged
        {
            /// <summary>
            /// Owning window, used on every access to reach its working copy and ComboBoxListN.
            /// </summary>
            private SyncClashesOptions THIS;

            /// <summary>
            /// True for simple-view cells. In the simple layout these all share the Active column
            /// and differ only by R row.
            /// </summary>
            private bool simple;
            /// <summary>
            /// R row of this cell in the R2N table, passed as the first index to GetR2N and SetR2N.
            /// </summary>
            private vim.SyncClashesOptions.StatusREnum indx_r;
            private vim.SyncClashesOptions.StatusNEnum indx_n;

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Mirrors ViewModelN2REnum.Value, except the stored value is an N status in the R2N
            /// table.
            /// </summary>
            public vim.SyncClashesOptions.StatusNEnum Value
            {
                get { return THIS.options.GetR2N(indx_r, indx_n); }
                set
                {
                    // Writes happen only on a real change, so a binding echoing the current value
                    // triggers neither notifications nor a translation.
                    if (THIS.options.GetR2N(indx_r, indx_n) != value)
                    {
                        THIS.options.SetR2N(indx_r, indx_n, value);
                        NotifyPropertyChanged("Value");
                        NotifyPropertyChanged("Color");
                        // Simple-view cells translate the whole working copy after each change,
                        // the same step as their N2R counterparts.
                        if (simple) THIS.options.TranslateSimpleToAdvanced();
                    }
                }
            }
            /// <summary>
            /// Indexes ComboBoxListN by the status's numeric value, so the brush follows that
            /// list's order rather than the row order of the properties above.
            /// </summary>
            public Brush Color => THIS.ComboBoxListN[(int)THIS.options.GetR2N(indx_r, indx_n)].ValueColor;

            /// <summary>
            /// The same indexes as the N2R cells are reused, but here they address the R2N table.
            /// </summary>
            public ViewModelR2NEnum(SyncClashesOptions THIS, vim.SyncClashesOptions.StatusREnum indx_r,
                vim.SyncClashesOptions.StatusNEnum indx_n, bool simple = false)
            {
                this.THIS = THIS;
                this.simple = simple;
                this.indx_r = indx_r;
                this.indx_n = indx_n;
            }

            private void NotifyPropertyChanged(string propertyName)
            {
                // Same as the N2R version: raised only when a handler is attached.
                if (PropertyChanged != null) PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}

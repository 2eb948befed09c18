/*
 * Collects PDF export choices in a modal dialog: which issues to include (none, current, or those
 * of a preset picked in the dropdown), whether issues are drawn as markups or as pins of a given
 * size, and whether to write several PDFs or one multi-page PDF. Open restores each choice from
 * the current settings, and every Set method writes its choice both into the working options
 * object and back into settings, so the next Open shows the last choices. Toggle clicks go through
 * the same Set methods, which also enable or grey out the sections that depend on them. OK or
 * Cancel hides the dialog first and then calls the callback given to Open; OK passes the one
 * options instance the component keeps for its whole life.
 */
using System.Collections.Generic;
using iGUI;
using input2;
using issue;
using UnityEngine;

public class ExportToPdfMessage : MonoBehaviour, IToggleConsumer
{
    /// <summary>
    /// Receives the options as they stand at OK time, including the preset selected in the
    /// dropdown.
    /// </summary>
    public delegate void Callback(ExportToPdfOptions options);

    [SerializeField]
    public iGUIElement container;
    
    [Space]
    [SerializeField]
    private iGUIElement heightContainer;
    [SerializeField]
    private int fullHeight;
    
    [Space]
    [SerializeField]
    private ui.common.ToggleButton markupsNoneTgl;
    [SerializeField]
    private ui.common.ToggleButton markupsCurrentIssuesTgl;
    [SerializeField]
    private ui.common.ToggleButton markupsSomePresetTgl;

    [Space]
    [SerializeField]
    private PresetsCoreDropDown dropDown;
    
    [Space]
    [SerializeField]
    private iGUIElement issuesFormatContainer;
    [SerializeField]
    private ui.common.ToggleButton issuesAsMarkupsTgl;
    [SerializeField]
    private ui.common.ToggleButton issuesAsPinsTgl;

    [Space]
    [SerializeField]
    private iGUIElement issuePinSizeContainer;
    [SerializeField]
    private ui.text.TextControl issuePinSizeInputControl;
    [SerializeField]
    private ui.common.ToggleButton issuePinSizeInputStateControl;

    [Space]
    [SerializeField]
    private iGUIElement pdfFormatContainer;
    [SerializeField]
    private ui.common.ToggleButton multiplePDFsTgl;
    [SerializeField]
    private ui.common.ToggleButton markupsPagesTgle;

    [Space]
    [SerializeField]
    private ui.common.Element cancelBtn;
    [SerializeField]
    private ui.common.Element okBtn;

    [Space]
    [SerializeField]
    private ui.common.Element blocker;

    /// <summary>
    /// Reads VisibleProp, which the IsVisible setter changes together with the container's enabled
    /// state.
    /// </summary>
    public bool IsActive
    {
        get { return this.VisibleProp.Value; }
    }
    
    private settings.Paramerters settings
    {
       get { return SettingsService.Instance.CurrentSettings; }
    }

    private bool IsVisible
    {
        set
        {
            this.container.setEnabled(value);
            this.VisibleProp.Value = value;
        }
    }
    /// <summary>
    /// Visibility flag behind IsActive; Awake registers it with iGUIHelper.
    /// </summary>
    private EventedProperty<bool> VisibleProp = new EventedProperty<bool>();
    /// <summary>
    /// Number of rows the preset dropdown is asked to show in Open.
    /// </summary>
    private int dropDownVisibleItems = 6;

    private Callback OnFinished;
    private System.Action OnCancel;
    
    /// <summary>
    /// Reused across opens: Open overwrites every field from settings except issuesPresetCore,
    /// which only OK sets.
    /// </summary>
    private ExportToPdfOptions currentOptions = new ExportToPdfOptions();
    /// <summary>
    /// Digit count of MAX_PIN_SIZE, so 72 gives 2, and typing a third digit such as "100" is
    /// rejected while editing.
    /// </summary>
    private int maxPinSizeInputDigits = aux.IntExtensions.GetNumberOfDigits(ExportToPdfOptions.MAX_PIN_SIZE);

    void Awake()
    {
        // Each toggle calls a Set method so the toggle states, settings and dependent sections
        // change together.
        this.markupsNoneTgl.clickCallback += () => { this.SetIssuesIncludeState(ExportToPdfOptions.IssuesIncluded.NONE); };
        this.markupsCurrentIssuesTgl.clickCallback += () => { this.SetIssuesIncludeState(ExportToPdfOptions.IssuesIncluded.CURRENT); };
        this.markupsSomePresetTgl.clickCallback += () => { this.SetIssuesIncludeState(ExportToPdfOptions.IssuesIncluded.BY_PRESET); };
        this.issuesAsMarkupsTgl.clickCallback += () => { this.SetIssuesFormat(ExportToPdfOptions.IssuesFormat.MARKUPS); };
        this.issuesAsPinsTgl.clickCallback += () => { this.SetIssuesFormat(ExportToPdfOptions.IssuesFormat.PINS); };
        this.markupsPagesTgle.clickCallback += () => { this.SetPDFFormat(ExportToPdfOptions.PDFFormat.MULTIPLE_PAGE); };
        this.multiplePDFsTgl.clickCallback += () => { this.SetPDFFormat(ExportToPdfOptions.PDFFormat.MULTIPLE_PDFS); };
        
        // Edits are checked per keystroke for shape only; the range is enforced when the field
        // loses focus.
        this.issuePinSizeInputControl.ShouldChangeValue += this.ValidateIssuePinSize;
        this.issuePinSizeInputControl.unFocusCallback += this.HandleIssuePinSizeInputUnfocus;

        this.blocker.clickCallback += () => { };
        this.cancelBtn.clickCallback += this.CancelBtn_clickCallback;
        this.okBtn.clickCallback += this.OkBtn_clickCallback;
        
        iGUIHelper.RegisterIGUIMsg(this.VisibleProp, true, this);
    }

    public void Open(List<PresetCore> elements,
        int elementIndexForDefaultUpdate,
        bool allowChoosePdfFormat,
        Callback OnFinished, System.Action OnCancel)
    {
        this.OnFinished = OnFinished;
        this.OnCancel = OnCancel;

        // Restoring from settings also writes the same values back to settings, which leaves them
        // unchanged.
        this.SetIssuesIncludeState(this.settings.exportToPdfIssuesState);
        this.SetIssuesFormat(this.settings.exportToPdfIssuesFormat);
        this.SetPDFFormat(this.settings.exportToPdfFormat);
        // Passing the stored size through SetIssuePinSize corrects an out-of-range saved value
        // into 5..72.
        this.SetIssuePinSize(this.settings.exportToPdfIssuePinSize);
        
        // The Set calls above run first, so the dropdown's Expanded and Interactable flags are
        // already set by the restored include state when it is refilled.
        this.dropDown.Refresh(
            elements,
            this.dropDownVisibleItems,
            elementIndexForDefaultUpdate,
            true);

        this.RefreshPdfFormatContainer(allowChoosePdfFormat);
        this.RefreshIssuesFormatContainer();
        this.RefreshIssuePinsSizeContainer();

        this.IsVisible = true;
    }
    
    private void RefreshIssuesFormatContainer()
    {
        // The format choice only matters when some issues are exported, so NONE makes the section
        // passive.
        bool enable = this.currentOptions.issuesIncluded != ExportToPdfOptions.IssuesIncluded.NONE;
        this.issuesFormatContainer.passive = !enable;
    }

    private void RefreshIssuePinsSizeContainer()
    {
        // Pin size is editable only with issues included and drawn as pins; for example CURRENT
        // with MARKUPS makes it passive and sets the state control to 0.
        bool enable = this.currentOptions.issuesIncluded != ExportToPdfOptions.IssuesIncluded.NONE
                      && this.currentOptions.issuesFormat == ExportToPdfOptions.IssuesFormat.PINS;
        this.issuePinSizeContainer.passive = !enable;
        this.issuePinSizeInputStateControl.CurrentState = enable ? 1 : 0;
    }
    
    private void RefreshPdfFormatContainer(bool allowChoosePdfFormat)
    {
        // Showing the section restores the full height; hiding it shrinks the dialog by the
        // section's unscaled height, e.g. fullHeight 400 with a 60-high section gives 340.
        this.pdfFormatContainer.setEnabled(allowChoosePdfFormat);

        if (allowChoosePdfFormat)
        {
            this.heightContainer.setHeight(this.fullHeight);
        }
        else
        {
            var h = this.fullHeight - this.pdfFormatContainer.getAbsoluteRectNonScaled().height;
            this.heightContainer.setHeight(h);
        }
    }

    /// <summary>
    /// The toggle that matches state gets 1 and the others 0; the dropdown is collapsed and locked
    /// for every state but BY_PRESET.
    /// </summary>
    private void SetIssuesIncludeState(ExportToPdfOptions.IssuesIncluded state)
    {
        this.currentOptions.issuesIncluded = state;
        this.settings.exportToPdfIssuesState = state;
        
        this.markupsNoneTgl.CurrentState = state == ExportToPdfOptions.IssuesIncluded.NONE ? 1 : 0;
        this.markupsCurrentIssuesTgl.CurrentState = state == ExportToPdfOptions.IssuesIncluded.CURRENT ? 1 : 0;
        this.markupsSomePresetTgl.CurrentState = state == ExportToPdfOptions.IssuesIncluded.BY_PRESET ? 1 : 0;

        // Collapsing before locking keeps an open list from staying expanded while it can't be
        // used.
        if (state != ExportToPdfOptions.IssuesIncluded.BY_PRESET)
        {
            this.dropDown.Expanded = false;
        }

        this.dropDown.Interactable = state == ExportToPdfOptions.IssuesIncluded.BY_PRESET;
        
        this.RefreshIssuesFormatContainer();
        this.RefreshIssuePinsSizeContainer();
    }

    private void SetIssuesFormat(ExportToPdfOptions.IssuesFormat format)
    {
        this.currentOptions.issuesFormat = format;
        this.settings.exportToPdfIssuesFormat = format;

        this.issuesAsMarkupsTgl.CurrentState = this.currentOptions.issuesFormat == ExportToPdfOptions.IssuesFormat.MARKUPS
            ? 1
            : 0;
        this.issuesAsPinsTgl.CurrentState = this.currentOptions.issuesFormat == ExportToPdfOptions.IssuesFormat.PINS ? 1 : 0;
        
        // Only the pin size section depends on the format, so only it is refreshed.
        this.RefreshIssuePinsSizeContainer();
    }

    /// <summary>
    /// No other section depends on the PDF format, so nothing else is refreshed.
    /// </summary>
    private void SetPDFFormat(ExportToPdfOptions.PDFFormat format)
    {
        this.currentOptions.pdfFormat = format;
        this.settings.exportToPdfFormat = format;
        
        this.markupsPagesTgle.CurrentState = format == ExportToPdfOptions.PDFFormat.MULTIPLE_PAGE ? 1 : 0;
        this.multiplePDFsTgl.CurrentState = format == ExportToPdfOptions.PDFFormat.MULTIPLE_PDFS ? 1 : 0;
    }
    
    private bool ValidateIssuePinSize(string strOld, string strNew)
    {
        // An empty field is allowed so the user can clear it and type anew; past the digit limit
        // any text is refused, otherwise it must parse as an int. "99" and "-5" both pass here and
        // are clamped to 72 and 5 on unfocus.
        if (string.IsNullOrEmpty(strNew))
        {
            return true;
        }
        
        if (strNew.Length > this.maxPinSizeInputDigits)
        {
            return false;
        }

        int parsedOutput;
        return int.TryParse(strNew, out parsedOutput);
    }

    // We want to set a valid between [MIN_PIN_SIZE, MAX_PIN_SIZE] when losing focus.
    private void HandleIssuePinSizeInputUnfocus(ui.text.TextControl control)
    {
        // An empty field fails the parse, so nothing is updated: the field stays empty while
        // options and settings keep the previous size.
        int parsedOutput;
        if (int.TryParse(control.Value, out parsedOutput))
        {
            this.SetIssuePinSize(parsedOutput);
        }
    }

    private void SetIssuePinSize(int value)
    {
        // Clamps into [MIN_PIN_SIZE, MAX_PIN_SIZE]: 3 becomes 5, 99 becomes 72, and 20 stays 20;
        // the clamped text is then written back into the field.
        if (value < ExportToPdfOptions.MIN_PIN_SIZE)
        {
            value = ExportToPdfOptions.MIN_PIN_SIZE;
        }
        else if (value > ExportToPdfOptions.MAX_PIN_SIZE)
        {
            value = ExportToPdfOptions.MAX_PIN_SIZE;
        }

        this.settings.exportToPdfIssuePinSize = value;
        this.currentOptions.issuePinSize = value;
        this.issuePinSizeInputControl.ValueSilent = value.ToString();
    }

    private void OkBtn_clickCallback()
    {
        // Read before ClearAndClose, which clears the dropdown; this is set even when
        // issuesIncluded isn't BY_PRESET.
        this.currentOptions.issuesPresetCore = this.dropDown.SelectedItem;
        
        // The dialog is already hidden and the dropdown cleared when the callback runs.
        this.ClearAndClose();
        
        if (this.OnFinished != null)
        {
            this.OnFinished(this.currentOptions);
        }
    }

    private void CancelBtn_clickCallback()
    {
        this.ClearAndClose();
        
        if (this.OnCancel != null)
        {
            this.OnCancel();
        }
    }

    /// <summary>
    /// Shared by OK and Cancel: collapse and clear the dropdown, then hide the container and set
    /// the visibility flag false.
    /// </summary>
    private void ClearAndClose()
    {
        this.dropDown.Expanded = false;
        this.dropDown.Clear();

        this.IsVisible = false;
    }

    #region IToggleConsumer
    
    public void Consume(IReusableData inputData)
    {
        inputData.ConsumeAllData();
    }

    public void Fill(Input2Log log)
    {
        log.Add("ExportToPdfMessage");
    }

    #endregion
}

/// <summary>
/// Plain options holder; a new instance starts at NONE, MARKUPS, MULTIPLE_PDFS (the first value of
/// each enum) and pin size 20.
/// </summary>
public class ExportToPdfOptions
{
    public enum IssuesIncluded
    {
        NONE,
        CURRENT,
        BY_PRESET
    }

    public enum IssuesFormat
    {
        MARKUPS,
        PINS
    }

    public enum PDFFormat
    {
        MULTIPLE_PDFS,
        MULTIPLE_PAGE
    }

    /// <summary>
    /// Pin size bounds applied by SetIssuePinSize; MAX_PIN_SIZE also sets the input's digit limit.
    /// </summary>
    public const int MIN_PIN_SIZE = 5;
    public const int DEFAULT_PIN_SIZE = 20;
    public const int MAX_PIN_SIZE = 72;

    public IssuesIncluded issuesIncluded;
    public IssuesFormat issuesFormat;
    public int issuePinSize = DEFAULT_PIN_SIZE;
    public PDFFormat pdfFormat;
    
    /// <summary>
    /// Null until OK copies the dropdown selection into it.
    /// </summary>
    public PresetCore issuesPresetCore;
}

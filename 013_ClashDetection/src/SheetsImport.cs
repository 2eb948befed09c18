/*
 * Builds a sheet-import screen that turns picked or CDE-linked PDF/DWF files into project sheets.
 * AddSheets asks VectorDocumentProcessor for each file's page descriptions, and Show then creates
 * one SheetImportElementModel row per page. Each row is auto-named from its file and, where
 * possible, linked to an existing sheet the user may edit. The row handlers let the user rename,
 * connect, exclude, rotate and preview rows, working on the shared items, allSheets,
 * editableSheets and targetFolderPath state that Show sets up. HandleDone then runs
 * AddImportedSheetsToProject under the progress screen, which updates linked sheets or adds new
 * ones. Leaving the import state hides the canvas and Clear deletes the temporary thumbnail and
 * meta files.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using System;
using UnityEngine.UI;
using async;
using vim;
using ralveto;
using application.logic;
using aux;
using ProcessStatus = async.ExecutionStateEnum;
using UserDecision = async.UserDecisionEnum;
using ui;
using ui.screens;
using ui5;
using ui6;

public class SheetsImport : MonoBehaviour
{
    public static SheetsImport Instance => Singleton<SheetsImport>.Instance;
    /// <summary>
    /// Characters that may stand in for one another during loose name matching:
    /// GetIndexIgnoringSpecialSymbols forgives a mismatched pair only when both characters are in
    /// this set.
    /// </summary>
    private static HashSet<char> ignore = new HashSet<char> { '.', '-', '?', '\\', ',', '!', '|', '/', '_', ' ' };
    /// <summary>
    /// One input file paired with the page description returned by document import, plus an
    /// optional CDE link and override name.
    /// </summary>
    public struct SheetData
    {
        public string filePath { get; }
        public VectorDocumentImportResult.DocumentDesc desc { get; }
        public CdeFileLink? cdeLink { get; }
        public string overridefileName { get; }

        public SheetData(string filePath, VectorDocumentImportResult.DocumentDesc desc, CdeFileLink? cdeLink, string overridefileName)
        {
            this.filePath = filePath;
            this.desc = desc;
            this.cdeLink = cdeLink;
            this.overridefileName = overridefileName;
        }
    }

    /// <summary>
    /// An input file before its description is known; AddSheets pairs each one, by position, with a
    /// description to make a SheetData.
    /// </summary>
    public struct FileData
    {
        public string filePath { get; }
        public CdeFileLink? cdeLink { get; }
        public string overrideFileName { get; }

        public FileData(string filePath, CdeFileLink? cdeLink, string overrideFileName)
        {
            this.filePath = filePath;
            this.cdeLink = cdeLink;
            this.overrideFileName = overrideFileName;
        }
    }

    /// <summary>
    /// Three progressively stricter filename tests: loose match ignoring the symbols in ignore,
    /// exact substring, and exact substring plus description; GetUniqueMatchingSheetForFilename
    /// steps through the values returned by EnumUtil.GetValues.
    /// </summary>
    private enum CheckStrength
    {
        CONTAINS_NAME_IGNORE_SPECIAL_SYMBOLS,
        CONTAINS_NAME,
        CONTAINS_NAME_AND_DESC
    }

    /// <summary>
    /// sheetIndex is the position in allSheets; numberMatchIndex is where the sheet name starts
    /// inside the filename, which GetSheetNameAndDescriptionFromFileName uses to split number from
    /// description.
    /// </summary>
    private struct SheetMatch
    {
        public int sheetIndex;
        public Project.Sheet sheet;
        public string sheetNumber;
        public int numberMatchIndex;

        public SheetMatch(int sheetIndex, Project.Sheet sheetTarget, string sheetNumber, int numberMatchIndex)
        {
            this.sheetIndex = sheetIndex;
            this.sheet = sheetTarget;
            this.sheetNumber = sheetNumber;
            this.numberMatchIndex = numberMatchIndex;
        }
    }

    /// <summary>
    /// Can be built only through TryCreate, so holding one means the sheet converted to NN and
    /// passed the edit-rights check at creation time.
    /// </summary>
    private struct SheetWithRights
    {
        public readonly NN<Project.Sheet> sheet;

        private SheetWithRights(NN<Project.Sheet> sheet)
        {
            this.sheet = sheet;
        }

        /// <summary>
        /// Returns null when CreateNN yields no value or the user lacks edit rights;
        /// RightsConverter and TryLinkSheet rely on that null to skip a sheet.
        /// </summary>
        public static SheetWithRights? TryCreate(Project.Sheet sheet)
        {
            var nnsheet = GeneralHelper.CreateNN(sheet);
            if (nnsheet != null)
            {
                if (HasEditRightsOnDocument(nnsheet.Value.nn))
                {
                    return new SheetWithRights(nnsheet.Value);
                }
            }

            return null;
        }
    }

    [SerializeField]
    private Canvas canvas;
    [SerializeField]
    private SheetImportListBuilder listBuilder;
    [SerializeField]
    private SelectDocumentPanel6 selectDocumentPanel;
    [SerializeField]
    private TextButtonToggle5 useOCR;
    [SerializeField]
    private SheetNamingPicker namingPicker;
    [SerializeField]
    private Button Done;
    [SerializeField]
    private Button Cancel;
    [SerializeField]
    private GameObject topBar;
    [SerializeField]
    private RectTransform verticalLayoutContainer;
    [SerializeField]
    private LayoutElement listPanel;
    [SerializeField]
    private ImportSheetPreview5 preview;
    [SerializeField]
    private LayoutElement previewSpace;

    public const float ListPreviewModeHeight = 309f;

    /// <summary>
    /// The import rows. Awake hands this instance to listBuilder.LinkList, and Show and Clear empty
    /// it in place rather than replacing it, so the list builder keeps showing the same list.
    /// </summary>
    [NonSerialized]
    public List<SheetImportElementModel> items = new List<SheetImportElementModel>();

    /// <summary>
    /// Besides the canvas, the setter switches the list builder and pixel-perfect mode; the layout
    /// is reset to list mode only on a hidden-to-shown transition, so a preview left open is closed
    /// when the screen reopens.
    /// </summary>
    private bool Visible {
        get { return canvas.enabled; }
        set {
            var prevEnabledValue = canvas.enabled;
            canvas.enabled = value;
            listBuilder.IsActive = value;
            if (prevEnabledValue != canvas.enabled && canvas.enabled)
            {
                ToggleLayout(false);
            }

            PixelPerfect = value;
        }
    }

    /// <summary>
    /// A nested canvas must set overridePixelPerfect before its own pixelPerfect value takes effect
    /// over the parent's setting.
    /// </summary>
    protected bool PixelPerfect {
        set {
            if (!canvas.isRootCanvas)
            {
                canvas.overridePixelPerfect = true;
            }

            canvas.pixelPerfect = value;
        }
    }

    private SheetNamingPicker.eNaming NamingValue {
        get {
            return namingPicker.NamingValue;
        }
    }

    /// <summary>
    /// Visibility is driven entirely by FeaturesController state changes through
    /// HandleCurrentStateChanged; the OCR toggle is hidden here and never shown again in this
    /// class.
    /// </summary>
    private void Awake()
    {
        Singleton<FeaturesController>.Instance.CurrentStateChanged += HandleCurrentStateChanged;

        listBuilder.LinkList(items);

        Done.onClick.AddListener(HandleDone);
        Cancel.onClick.AddListener(HandleCancel);
        preview.OnClose += ClosePreview;
        useOCR.gameObject.SetActive(false);
        namingPicker.Init();
        namingPicker.OnNamingChanged += NamingPicker_OnNamingChanged;
    }

    void useOCR_clickCallback()
    {
    }

    /// <summary>
    /// Each lambda captures its own row, so one shared handler can tell which row raised the event.
    /// </summary>
    private void SetHandlers(SheetImportElementModel newitem)
    {
        newitem.OnEdit += () => Item_OnEdit(newitem);
        newitem.OnEditConfirm += (newName, newDesc) => Item_OnEditConfirm(newitem, newName, newDesc);
        newitem.OnEditCancel += () => Item_OnEditCancel(newitem);
        newitem.OnConnectClicked += () => Item_OnConnectClicked(newitem);
        newitem.OnDisconnectClicked += () => Item_OnDisconnectClicked(newitem);
        newitem.OnExcludeClicked += () => Item_OnExcludeClicked(newitem);
        newitem.OnIncludeClicked += () => Item_OnIncludeClicked(newitem);
        newitem.OnNewPreviewClicked += () => Item_OnNewPreviewClicked(newitem);
        newitem.OnOldPreviewClicked += () => Item_OnOldPreviewClicked(newitem);
        newitem.OnRotateClicked += () => Item_OnRotateClicked(newitem);
    }

    /// <summary>
    /// Rebuilds the rows from scratch. Example: two files with 3 and 0 pages give three named rows
    /// plus one zero-page row that is neither named, linked nor wired to handlers. When a single
    /// file targets an editable targetSheet, only its page 0 becomes a row, linked straight to that
    /// sheet without filename matching.
    /// </summary>
    public void Show(List<string> targetFolderPath, List<SheetData> dataList, Project.Sheet targetSheet)
    {
        // Sheet snapshots are taken on every Show; the naming and linking helpers read them until
        // the next Show, so sheets changed meanwhile are not seen.
        allSheets = SheetsHelper.GetSheets();
        editableSheets = allSheets.SelectMany(RightsConverter).ToList();
        this.targetFolderPath = targetFolderPath;

        // Old rows are released before the list is emptied so they drop their resources.
        items.ForEach(it => { it.Release(); });
        items.Clear();

        // Any CDE-linked file switches naming to parsed filenames for this session only, leaving
        // the saved preference untouched.
        if (dataList.Exists(d => d.cdeLink != null))
        {
            namingPicker.SetValueSilentNotSaveInPrefs(SheetNamingPicker.eNaming.PARSED_FILENAME);
        }

        if (targetSheet != null && HasEditRightsOnDocument(targetSheet) && dataList.Count == 1)
        {
            var newitem = new SheetImportElementModel(dataList[0], 0, allSheets);
            TryLinkSheet(newitem, targetSheet);
            SetHandlers(newitem);
            items.Add(newitem);
        }
        else
        {
            for (var j = 0; j < dataList.Count; j++)
            {
                var data = dataList[j];
                var pagesCount = data.desc.pagesCount;
                if (pagesCount > 0)
                {
                    for (var i = 0; i < pagesCount; i++)
                    {
                        // The revision must be updated before the name is read, as both depend on
                        // the current naming mode.
                        var newitem = new SheetImportElementModel(data, i, allSheets);
                        newitem.UpdateRevision(namingPicker.NamingValue);
                        var itemFilename = newitem.GetOriginalName(NamingValue);
                        TrySetNameAndLink(itemFilename, newitem, editableSheets);

                        SetHandlers(newitem);
                        items.Add(newitem);
                    }
                }
                else
                {
                    // A file that reported no pages gets a single display-only row without
                    // handlers.
                    var newitem = new SheetImportElementModel(data, 0, allSheets);
                    newitem.Refresh();
                    items.Add(newitem);
                }
            }
        }

        listBuilder.SetTopOffsetNow(0);
        listBuilder.SetDirty();
        // Setting this state makes HandleCurrentStateChanged turn the canvas visible.
        Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_IMPORT_SCREEN;
    }

    /// <summary>
    /// Re-names every included, non-stub row after the naming mode changes. All names and links are
    /// cleared in a first pass, so the uniqueness checks in the second pass do not collide with
    /// names left over from the previous mode. Rows are then renamed and relinked in list order,
    /// and earlier rows win name and sheet conflicts. modifiableItems is a lazy query and is
    /// re-evaluated by each foreach.
    /// </summary>
    void NamingPicker_OnNamingChanged()
    {
        if (!Visible)
        {
            return;
        }

        var modifiableItems = items.Where(item => !item.isFailedDocumentStub && !item.isExcluded);
        foreach (var item in modifiableItems)
        {
            item.SetDescription(string.Empty);
            item.SetName(string.Empty);
            item.SetDoc2Replace(null);
        }
        foreach (var item in modifiableItems)
        {
            item.UpdateRevision(namingPicker.NamingValue);
            var itemFilename = item.GetOriginalName(namingPicker.NamingValue);
            TrySetNameAndLink(itemFilename, item, editableSheets);
        }
        foreach (var item in modifiableItems)
        {
            item.Refresh();
        }
    }

    /// <summary>
    /// Applies a name the user typed. If another new row already uses it, this row is unlinked and
    /// given a unique variant. If an existing sheet has exactly that name, linking to it is
    /// attempted, which may ask for confirmation. Otherwise the name is made unique. onFinish runs
    /// on every path, possibly only after the dialog is answered.
    /// </summary>
    private void TrySetNameAndAskIfConnected(string name, SheetImportElementModel item, Action onFinish)
    {
        onFinish = onFinish ?? (() => { });

        var uniqueNewName = GetUniqueNameBetweenOtherNewDocs(name, item);
        if (uniqueNewName != name)
        {
            // The original name is passed here; GetUniqueNameBetweenAllOther inside the call
            // produces the variant.
            ChangeDocumentAndUpdateNameAndDesc(item, null, name);
            onFinish();
            return;
        }

        // allSheets includes read-only sheets. For one of these, TryLinkSheet only calls back, and
        // onFinishLink then keeps the row's previous name instead of the typed one.
        var sheetDoc = allSheets.Find(s => s.Name() == name);
        if (sheetDoc != null)
        {
            Action onFinishLink = () =>
            {
                // The row's own linked sheet is left out of the reserved names, so when the link
                // succeeded the typed name survives unchanged.
                if (item.doc2Replace != null && item.doc2Replace.UUID == sheetDoc.UUID)
                {
                    item.SetName(GetUniqueNameBetweenAllOther(name, item));
                    item.Refresh();
                }
                else
                {
                    item.SetName(GetUniqueNameBetweenAllOther(item.sheetName, item));
                    item.Refresh();
                }

                onFinish();
            };
            TryLinkSheet(item, sheetDoc, onFinishLink);
            return;
        }
        item.SetName(GetUniqueNameBetweenAllOther(name, item));
        onFinish();
    }

    /// <summary>
    /// Automatic naming and linking. Step 1 looks for an editable sheet with the same name. Step 2
    /// matches the filename against all sheets and takes the name and description from the filename
    /// only if the match is editable. A sheet already claimed by another row is not taken; this row
    /// is then only named.
    /// </summary>
    private void TrySetNameAndLink(string name, SheetImportElementModel item, List<SheetWithRights> sheets)
    {
        var description = item.GetOriginalDescription(NamingValue);
        // Making the name unique among the other rows first means a later page that yields the
        // same name gets a variant, and usually does not match the same sheet again.
        name = GetUniqueNameBetweenOtherNewDocs(name, item);
        string itemFilname = item?.fileName;

        //step 1 choose existing doc with the same name
        SheetWithRights? editableSheet = null;
        var sheetIndex = GetSheetIndexWithSameName(name, sheets, NamingValue);

        if (sheetIndex >= 0)
        {
            editableSheet = sheets[sheetIndex];
        }
        else if (sheetIndex < 0) // step 2 name from filname
        {
            if (!string.IsNullOrEmpty(itemFilname))
            {
                // step 2.1 strong
                var myMatchData = GetUniqueMatchingSheetForFilename(itemFilname);
                if (myMatchData != null)
                {
                    var matchData = myMatchData.Value;
                    // The match comes from allSheets, so it is accepted only if it is also among
                    // the editable sheets passed in.
                    var index = sheets.FindIndex(s => s.sheet.nn.UUID == matchData.sheet.UUID);
                    if (index >= 0)
                    {
                        editableSheet = sheets[index];
                        GetSheetNameAndDescriptionFromFileName(editableSheet.Value, itemFilname, matchData.sheetNumber, matchData.numberMatchIndex,
                            out name, out description);
                    }
                }
            }
        }

        if (editableSheet != null)
        {
            var sheetDoc = editableSheet.Value;
            // Finds the first row already linked to the chosen sheet, which decides between
            // keeping, skipping or making the link.
            var itemWithSameDoc = items.Find(t => t.doc2Replace != null && t.doc2Replace.UUID == sheetDoc.sheet.nn.UUID);
            if (itemWithSameDoc == item)
            {
                item.SetName(GetUniqueNameBetweenAllOther(name, item));
                item.SetDescription(description);
                item.Refresh();
            }
            else if (itemWithSameDoc != null)
            {
                ChangeDocumentAndUpdateNameAndDesc(item, null, name, description);
            }
            else
            {
                ChangeDocumentAndUpdateNameAndDesc(item, editableSheet, name, description);
            }
        }
        else
        {
            item.SetName(GetUniqueNameBetweenAllOther(name, item));
            item.SetDescription(description);
            item.Refresh();
        }
    }

    /// <summary>
    /// Returns the first sheet in list order whose name matches. Only the filename-and-page-number
    /// mode also accepts names that differ by zeros after the last space.
    /// </summary>
    private static int GetSheetIndexWithSameName(string name, List<SheetWithRights> sheets, SheetNamingPicker.eNaming namingValue)
    {
        if (namingValue == SheetNamingPicker.eNaming.FULL_FILENAME_AND_PAGE_NUMBER)
        {
            // match names like "TEST - A1" and "TEST - A01", but not "TEST - A011"
            return sheets.FindIndex(s => s.sheet.nn.Name() == name || SameNameExceptForLeadingZeroes(s.sheet.nn.Name(), name));
        }
        else
        {
            return sheets.FindIndex(s => s.sheet.nn.Name() == name);            
        }
    }

    /// <summary>
    /// True when both names have their last space at the same index, are identical before it, and
    /// their tails after it are equal and non-empty once zeros directly after the space are
    /// skipped. Example: "TEST - 7" and "TEST - 007" both have the last space at 6, and their tails
    /// reduce to "7", so the result is true. "TEST - 0" and "TEST - 00" reduce to empty tails and
    /// give false.
    /// </summary>
    private static bool SameNameExceptForLeadingZeroes(string nameA, string nameB)
    {
        int lastSpaceIndexA = nameA.LastIndexOf(' ');
        int lastSpaceIndexB = nameB.LastIndexOf(' ');

        if (lastSpaceIndexA >= 0 && lastSpaceIndexA == lastSpaceIndexB)
        {
            for (int i = 0; i < lastSpaceIndexA; ++i)
            {
                if (nameA[i] != nameB[i])
                {
                    return false;
                }
            }

            int afterNextCharIndexA = lastSpaceIndexA + 1;
            for (; afterNextCharIndexA < nameA.Length && nameA[afterNextCharIndexA] == '0'; ++afterNextCharIndexA) { }

            int afterNextCharIndexB = lastSpaceIndexB + 1;
            for (; afterNextCharIndexB < nameB.Length && nameB[afterNextCharIndexB] == '0'; ++afterNextCharIndexB) { }

            var lengthA = nameA.Length - afterNextCharIndexA;
            var lengthB = nameB.Length - afterNextCharIndexB;

            if (lengthA > 0 && lengthA == lengthB)
            {
                for (int i = 0; i < lengthA; ++i)
                {
                    if (nameA[afterNextCharIndexA + i] != nameB[afterNextCharIndexB + i])
                    {
                        return false;
                    }
                }
                return true; // equal post-space alphanumeric code
            }
        }

        return false;
    }

    /// <summary>
    /// Falls back to the linked sheet's own name or description whenever the filename parse leaves
    /// either of them null.
    /// </summary>
    private void GetSheetNameAndDescriptionFromFileName(SheetWithRights editableSheet, string itemFilname, string sheetNumber, int numberMatchIndex,
        out string number, out string description)
    {
        GetSheetNameAndDescriptionFromFileName(itemFilname, sheetNumber, numberMatchIndex, out number, out description);

        if (number == null)
        {
            number = editableSheet.sheet.nn.Name();
        }

        if (description == null)
        {
            description = editableSheet.sheet.nn.GetDescription() ?? "";
        }
    }

    /// <summary>
    /// Splits a filename around the matched sheet number. The number part runs from the start of
    /// the name to the first space at or after the match end. Example: "PLAN - A9 - TEXT" with "A9"
    /// at 7 ends at 8; the next space is at 9, so number is "PLAN - A9"; the leading " - " is
    /// skipped and description is "TEXT". With no later space, the whole name is the number and
    /// description stays null.
    /// </summary>
    private static void GetSheetNameAndDescriptionFromFileName(string itemFilname, string sheetNumber, int numberMatchIndex,
        out string number, out string description)
    {
        number = null;
        description = null;
        var sheetNumberLastCharIndex = numberMatchIndex + sheetNumber.Length - 1;
        // A negative end index, as with match index -1, leaves both outputs null.
        if (sheetNumberLastCharIndex < 0)
        {
            return;
        }

        var firstSpaceIndex = itemFilname.IndexOf(' ', sheetNumberLastCharIndex);
        if (firstSpaceIndex < 0)
        {
            sheetNumberLastCharIndex = itemFilname.Length - 1;
        }
        else
        {
            sheetNumberLastCharIndex = firstSpaceIndex - 1;
        }
        number = itemFilname.Substring(0, sheetNumberLastCharIndex + 1); // e.g. "PLAN - A9" for "PLAN - A9 - TEXT"
        var descStart = sheetNumberLastCharIndex + 1; // e.g. " - TEXT"  for "PLAN - A9 - TEXT"
        while (descStart < itemFilname.Length && itemFilname[descStart] == ' ') { descStart++; }
        if (itemFilname.IndexOf("- ", descStart) == descStart) // e.g. skip "- " if it goes right after number
        {
            descStart += 2;
        }
        while (descStart < itemFilname.Length && itemFilname[descStart] == ' ') { descStart++; }
        if (descStart < itemFilname.Length)
        {
            description = itemFilname.Substring(descStart); // e.g. "TEXT" for "PLAN - A9 - TEXT"
        }
    }

    /// <summary>
    /// Tries each strength in turn. No match returns null, one match is returned, and several
    /// matches move on to the next stricter test. Example: with sheets "A_1" then "A-1", filename
    /// "X A-1" matches both loosely but only "A-1" exactly, so "A-1" is returned. If several sheets
    /// still match after the last test, null is returned.
    /// </summary>
    private SheetMatch? GetUniqueMatchingSheetForFilename(string filename)
    {
        var sheetStartIndex = 0;

        foreach (var strength in EnumUtil.GetValues<CheckStrength>())
        {
            bool moreThenOneMatch;
            var matchData = GetMathingSheetIndex(sheetStartIndex, allSheets, filename, strength, out moreThenOneMatch);
            var forceStop = !moreThenOneMatch;

            if (matchData != null)
            {
                if (forceStop)
                {
                    return matchData;
                }
                else
                {
                    // Any sheet that passes a stricter test also passes the looser ones, so sheets
                    // before the first loose match cannot match and are skipped.
                    sheetStartIndex = matchData.Value.sheetIndex;
                }
            }
            else
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Scans from startFromIndex and stops at the second hit, so the result is the first match and
    /// the flag says whether another one exists. Sheets with empty names are never considered.
    /// </summary>
    private static SheetMatch? GetMathingSheetIndex(int startFromIndex, List<Project.Sheet> sheets, string filename, CheckStrength checkStrength, out bool moreThenOneMatch)
    {
        moreThenOneMatch = false;
        SheetMatch? match = null;
        for (var i = startFromIndex; i < sheets.Count; i++)
        {
            var sheetDoc = sheets[i];
            var sheetNumber = sheetDoc.Name();
            if (!string.IsNullOrEmpty(sheetNumber))
            {
                var checkStartIndex = (checkStrength == CheckStrength.CONTAINS_NAME_IGNORE_SPECIAL_SYMBOLS) ?
                    GetIndexIgnoringSpecialSymbols(filename, sheetNumber) : filename.IndexOf(sheetNumber);

                if (checkStartIndex >= 0)
                {
                    bool result = true;

                    if (checkStrength == CheckStrength.CONTAINS_NAME_AND_DESC)
                    {
                        var desc = sheetDoc.GetDescription();
                        // A sheet with a null description passes the description test.
                        result = desc == null || filename.Contains(desc);
                    }

                    if (result)
                    {
                        if (match == null)
                        {
                            match = new SheetMatch(i, sheetDoc, sheetNumber, checkStartIndex);
                        }
                        else
                        {
                            moreThenOneMatch = true;
                            break;
                        }
                    }
                }
            }
        }
        return match;
    }

    /// <summary>
    /// Compares position by position without skipping characters, so lengths must line up. "A.1"
    /// matches "A-1", but "A1" never matches "A.1". A substring longer than name gives a negative
    /// bound, and the result is -1.
    /// </summary>
    private static int GetIndexIgnoringSpecialSymbols(string name, string substring)
    {
        var lastPossibleStart = name.Length - substring.Length;

        for (var i = 0; i <= lastPossibleStart; i++)
        {
            bool contains = true;
            for (var j = 0; j < substring.Length; j++)
            {
                var ch1 = name[i + j];
                var ch2 = substring[j];

                if (ch1 != ch2)
                {
                    // true if both are ignoring characters
                    if (!ignore.Contains(ch1) || !ignore.Contains(ch2))
                    {
                        contains = false;
                        break;
                    }
                }
            }
            if (contains)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Yields zero or one wrapper, so SelectMany can filter and wrap sheets in one pass.
    /// </summary>
    private IEnumerable<SheetWithRights> RightsConverter(Project.Sheet s)
    {
        var maybeSheet = SheetWithRights.TryCreate(s);
        if (maybeSheet != null)
        {
            yield return maybeSheet.Value;
        }
    }

    /// <summary>
    /// Makes the name unique against the other included rows and the existing project sheets, as
    /// GetAllExcludeNamesForItem reserves them.
    /// </summary>
    private string GetUniqueNameBetweenAllOther(string name, SheetImportElementModel item)
    {
        var allNames = GetAllExcludeNamesForItem(item);
        return DocumentHelper.GenerateNewName(name, allNames);
    }

    /// <summary>
    /// Checks only the other included new rows, so excluded rows do not reserve their names.
    /// </summary>
    private string GetUniqueNameBetweenOtherNewDocs(string name, SheetImportElementModel excludeItem)
    {
        var allNames = items.FindAll(t => t != excludeItem && !t.isExcluded).ConvertAll(t2 => t2.sheetName);
        return DocumentHelper.GenerateNewName(name, allNames);
    }

    /// <summary>
    /// Builds the names a row may not take. The row's own linked sheet is dropped so the row can
    /// keep that sheet's name. Each other included row reserves its own name, and the sheet it is
    /// linked to gives up its current name, since that sheet will be renamed. Example: with sheets
    /// A and B, and another row named C linked to B, an unlinked row gets [C, A], so B is free.
    /// </summary>
    private List<string> GetAllExcludeNamesForItem(SheetImportElementModel item)
    {
        IEnumerable<Project.Sheet> sheetsEnum = allSheets;
        if (item.doc2Replace != null)
        {
            sheetsEnum = sheetsEnum.Where(s => s.UUID != item.doc2Replace.UUID);
        }

        var allSheetsCopy = new List<Project.Sheet>(sheetsEnum);

        var allNames = new List<string>();
        foreach (var model in items)
        {
            if (model != item && !model.isExcluded)
            {
                var m = model;
                if (m.doc2Replace != null)
                {
                    int index = allSheetsCopy.FindIndex(
                        s => s.UUID == model.doc2Replace.UUID);

                    if (index >= 0)
                    {
                        allSheetsCopy.RemoveAt(index);
                        allNames.Add(m.sheetName);
                    }
                    else
                    {
                        // A linked sheet missing from the snapshot reserves its own current name
                        // instead.
                        allNames.Add(m.doc2Replace.Name());
                    }
                }
                else
                {
                    allNames.Add(m.sheetName);
                }
            }
        }
        allNames.AddRange(allSheetsCopy.Select(s => s.Name()));
        return allNames;
    }

    /// <summary>
    /// Clears every selection, marks this row, switches to preview layout, scrolls to the row and
    /// renders the imported page.
    /// </summary>
    private void Item_OnNewPreviewClicked(SheetImportElementModel model)
    {
        ClearSelectionOnItems();

        model.selectedNew = true;
        model.Refresh();

        ToggleLayout(true);
        listBuilder.FocusOnElement(model);

        ShowModelPreview(model);
    }

    /// <summary>
    /// Shows the sheet this row would replace; doc2Replace.UUID is read without a check, so the row
    /// must be linked.
    /// </summary>
    private void Item_OnOldPreviewClicked(SheetImportElementModel model)
    {
        ClearSelectionOnItems();

        model.selectedOld = true;
        model.Refresh();

        ToggleLayout(true);
        listBuilder.FocusOnElement(model);

        preview.SetSheet(model.doc2Replace.UUID);
    }

    /// <summary>
    /// Pending edits are committed first; rotation then cycles through quarter turns, 0 to 3, so 3
    /// becomes 0.
    /// </summary>
    private void Item_OnRotateClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();
        ChangeDocumentRotation(model, (model.rotation + 1) % 4);
    }

    /// <summary>
    /// The preview is redrawn only when Rotate returns true and the preview is on screen.
    /// </summary>
    private void ChangeDocumentRotation(SheetImportElementModel model, int rotation)
    {
        if (model.Rotate(rotation) && preview.Visible)
        {
            ShowModelPreview(model);
        }
    }

    /// <summary>
    /// A file path that CreateNN rejects leaves the preview empty instead of showing a stale page.
    /// </summary>
    private void ShowModelPreview(SheetImportElementModel model)
    {
        var previewPath = GeneralHelper.CreateNN(model.filePath);
        if (previewPath != null)
        {
            preview.SetSheet(previewPath.Value, model.pageIndx, model.rotation);
        }
        else
        {
            preview.Clear();
        }
    }

    private void ClosePreview()
    {
        ClearSelectionOnItems();
        ToggleLayout(false);
        preview.Clear();
    }

    private void ClearSelectionOnItems()
    {
        foreach (var model in items)
        {
            if (model.selectedNew || model.selectedOld)
            {
                model.selectedNew = false;
                model.selectedOld = false;
                model.Refresh();
            }
        }
    }

    /// <summary>
    /// Preview mode hides the top bar and stops the list from taking flexible height, which gives
    /// the space to the preview. Returning to list mode restores the bottom offset captured before
    /// the switch, and ForceUpdateCanvases applies the new layout at once.
    /// </summary>
    private void ToggleLayout(bool previewMode)
    {
        var oldBottomOffset = listBuilder.GetBottomOffset();

        preview.Visible = previewMode;

        topBar.SetActive(!previewMode);
        listPanel.flexibleHeight = previewMode ? 0 : 1;
        listBuilder.SetDirty();

        if (!previewMode)
        {
            listBuilder.SetBottomOffset(oldBottomOffset);
        }

        Canvas.ForceUpdateCanvases();
    }

    /// <summary>
    /// Excluded rows stop reserving names in both uniqueness checks, so other rows may take their
    /// names.
    /// </summary>
    private void Item_OnExcludeClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();
        model.ToggleActive(false);
        model.Refresh();
    }

    private void Item_OnIncludeClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();
        model.ToggleActive(true);
        // On re-inclusion the name is checked again, because another row may have taken it while
        // this row was excluded.
        model.SetName(GetUniqueNameBetweenAllOther(model.sheetName, model));
        model.Refresh();
    }

    /// <summary>
    /// Other rows' pending edits are committed first, so after StartEdit this is the only row being
    /// edited.
    /// </summary>
    private void Item_OnEdit(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();
        model.StartEdit(model.sheetName, model.description);
        model.Refresh();
    }

    /// <summary>
    /// Commits each open edit as if it were confirmed. The name is only made unique, without the
    /// linking that confirming a name does, so actions that call this lose no typed text.
    /// </summary>
    private void ApplyChangesOfEditingItem()
    {
        foreach (var item in items)
        {
            if (item.isEditing)
            {
                item.SetName(GetUniqueNameBetweenAllOther(item.editingName, item));
                item.SetDescription(item.editingDescription);
                item.FinishEdit();
                item.Refresh();
            }
        }
    }

    /// <summary>
    /// An empty name keeps the current name and applies only the description. Otherwise the
    /// description and the end of editing wait in the callback until naming, and any link dialog,
    /// has finished.
    /// </summary>
    private void Item_OnEditConfirm(SheetImportElementModel model, string newName, string newDesc)
    {
        Action setNewValueAction = () =>
        {
            model.SetDescription(newDesc);
            model.FinishEdit();
            model.Refresh();
        };
        if (string.IsNullOrEmpty(newName))
        {
            setNewValueAction();
            return;
        }
        TrySetNameAndAskIfConnected(newName, model, setNewValueAction);
    }

    private void Item_OnEditCancel(SheetImportElementModel model)
    {
        model.FinishEdit();
        model.Refresh();
    }

    /// <summary>
    /// Does nothing when no editable sheets exist. The default selection is the currently linked
    /// sheet if it is still editable, otherwise the first one.
    /// </summary>
    private void Item_OnConnectClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();

        if (editableSheets.Any())
        {
            var availableSheets = editableSheets.ConvertAll(s => new SheetFilterWarapper(s.sheet.nn));
            var defaultSelection = availableSheets[0];
            if (model.doc2Replace != null)
            {
                defaultSelection = availableSheets.Find(t => t.sheet.UUID == model.doc2Replace.UUID);
            }
            if (defaultSelection == null)
            {
                defaultSelection = availableSheets[0];
            }
            Action<SheetFilterWarapper> onConfirm = n =>
            {
                var sheet = n.sheet;
                TryLinkSheet(model, sheet);
            };
            selectDocumentPanel.Refresh(availableSheets, defaultSelection, onConfirm);
            selectDocumentPanel.Visible = true;
        }
    }

    /// <summary>
    /// Links a row to a sheet. A sheet that is null, read-only or already linked to this row just
    /// triggers onFinish. If another row holds the sheet, the user is asked: yes moves the link, no
    /// only re-checks this row's name. Otherwise the row is linked and named after the sheet.
    /// </summary>
    private void TryLinkSheet(SheetImportElementModel model, Project.Sheet sheet, Action onFinish = null)
    {
        onFinish = onFinish ?? (() => { });

        var maybeSheetWithRights = SheetWithRights.TryCreate(sheet);
        if (maybeSheetWithRights != null)
        {
            var sheetWithRights = maybeSheetWithRights.Value;

            var selectedSheet = sheetWithRights.sheet.nn;
            var alreadyLinkedItem = items.Find(t => t.doc2Replace != null && t.doc2Replace.UUID == selectedSheet.UUID);
            if (alreadyLinkedItem == model)
            {
                onFinish();
                return;
            }
            if (alreadyLinkedItem != null)
            {
                Action<bool> onFinishChange = (reconnect) =>
                {
                    if (reconnect)
                    {
                        // The other row is unlinked first; its name is then checked against the
                        // freed sheet's name and changed if they collide, so that name is free for
                        // this row.
                        ChangeDocumentAndUpdateNameAndDesc(alreadyLinkedItem, null);
                        ChangeDocumentAndUpdateNameAndDesc(model, sheetWithRights, selectedSheet.Name());
                    }
                    else
                    {
                        model.SetName(GetUniqueNameBetweenAllOther(model.sheetName, model));
                    }

                    onFinish();
                };
                Trace.Confirmation(
                    string.Format(UserText.importSheetAlreadyConnected, selectedSheet.Name(), alreadyLinkedItem.sheetName),
                    UserText.Yes, UserText.No,
                    onFinishChange);
                return;
            }
            ChangeDocumentAndUpdateNameAndDesc(model, sheetWithRights, selectedSheet.Name());
            onFinish();
            return;
        }
        onFinish();
    }

    private void Item_OnDisconnectClicked(SheetImportElementModel model)
    {
        ApplyChangesOfEditingItem();
        ChangeDocumentAndUpdateNameAndDesc(model, null);
    }

    /// <summary>
    /// Central link change. The description comes from the argument if given, otherwise from the
    /// new sheet when the row has none, and otherwise from the file according to the naming mode.
    /// The name is the given or current one, made unique. The preview closes if it was showing the
    /// old linked sheet, and the row takes the sheet's rotation.
    /// </summary>
    private void ChangeDocumentAndUpdateNameAndDesc(SheetImportElementModel model, SheetWithRights? sheetNN, string name = null, string description = null)
    {
        Project.Sheet sheet = null;
        if (sheetNN != null)
        {
            var sheetWithRights = sheetNN.Value;
            sheet = sheetWithRights.sheet.nn;
        }

        // Worked out before SetDoc2Replace, because afterwards doc2Replace already equals the new
        // sheet.
        var shouldClosePreview = model.doc2Replace != sheet && model.selectedOld;

        model.SetDoc2Replace(sheet);
        if (description == null && sheet != null && string.IsNullOrEmpty(model.description))
            description = sheet.GetDescription();
        if (description == null)
            description = model.GetOriginalDescription(NamingValue);
        model.SetDescription(description);
        var newName = name ?? model.sheetName;
        model.SetName(GetUniqueNameBetweenAllOther(newName, model));

        if (shouldClosePreview)
        {
            ClosePreview();
        }

        if (sheet != null && model.rotation != sheet.Rotation)
        {
            ChangeDocumentRotation(model, sheet.Rotation);
        }

        model.Refresh();
    }

    /// <summary>
    /// Folder path from Show under which new sheets are created; null means the top level, and
    /// HandleDone also passes it to the gallery.
    /// </summary>
    private List<string> targetFolderPath;

    /// <summary>
    /// Progress enumerator for ProgressScreen that yields fractions i/totalItems. For each
    /// included, non-stub row it ensures a thumbnail exists, then updates the linked sheet or adds
    /// a new one, collecting every changed sheet in changedSheets. Being an iterator, it does
    /// nothing until enumerated.
    /// </summary>
    private IEnumerable<float> AddImportedSheetsToProject(Project proj, List<Project.Sheet> changedSheets)
    {
        yield return 0;
        var succeedingSheet = false;
        var totalItems = items.Count;
        for (var i = 0; i < totalItems; ++i)
        {
            var item = items[i];
            if (!item.isExcluded && !item.isFailedDocumentStub)
            {
                var result = false;
                var processNext = false;
                // A cached thumbnail skips regeneration; otherwise AsyncGetSheetPreview renders it
                // and reports success through the callback.
                if (TextureCache.Contains(item.thumbPath))
                {
                    result = true;
                    processNext = true;
                }
                else
                {
                    VectorDocumentProcessor.Instance.AsyncGetSheetPreview(
                        item.filePath, item.pageIndx, item.rotation, item.thumbPath, null, item.metaPath,
                        () => true, (res) =>
                        {
                            result = res;
                            processNext = true;
                        });
                }

                // Yields until the callback sets processNext, so waiting for the thumbnail does
                // not block the caller.
                while (!processNext)
                {
                    yield return (float)i / totalItems;
                }

                if (result)
                {
                    if (item.doc2Replace != null)
                    {
                        var sheetNN = item.doc2Replace;

                        // 3D viewports survive only when rotation and aspect ratio are unchanged;
                        // otherwise Nullify3dViewports clears them from the sheet outlines.
                        var keepViewports = IsShouldKeepViewports(item, sheetNN);

                        var sheetOutlines = sheetNN.sheet;

                        if (!keepViewports && sheetOutlines != null)
                        {
                            SheetsHelper.Nullify3dViewports(sheetOutlines);
                        }

                        // CDE rows store provider and file id, while local rows store file path
                        // and meta path.
                        if (item.cdeLink != null)
                        {
                            var link = item.cdeLink.Value;
                            var fileId = link.fileId;
                            var providerStr = link.cdeObj.nn.Provider();
                            sheetNN.Update(item.thumbPath, providerStr, fileId, item.subtype, item.pageIndx, item.rotation, sheetOutlines, item.revision);
                        }
                        else
                        {
                            sheetNN.Update(item.thumbPath, item.filePath, item.metaPath, item.subtype, item.pageIndx, item.rotation, sheetOutlines, item.revision, succeedingSheet);
                        }
                        // The last path element holds the sheet's name, so renaming replaces it
                        // and keeps the folder.
                        sheetNN.path[sheetNN.path.Count - 1] = item.sheetName;
                        sheetNN.SetDescription(item.description);
                        sheetNN.SaveChanges();

                        changedSheets.Add(sheetNN);
                    }
                    else
                    {
                        List<string> pathForDoc;
                        // A copy is taken so appending the sheet name does not alter the shared
                        // targetFolderPath.
                        pathForDoc = targetFolderPath == null ? new List<string>() : new List<string>(targetFolderPath);

                        if (item.cdeLink != null)
                        {
                            var link = item.cdeLink.Value;
                            var providerStr = link.cdeObj.nn.Provider();

                            // A CDE sheet imported at the top level goes under a folder named for
                            // its provider.
                            if (pathForDoc.Count == 0)
                            {
                                var providerReadable = link.cdeObj.nn.ProviderReadable();
                                pathForDoc.Add(providerReadable); // must be READABLE name!
                            }

                            pathForDoc.Add(item.sheetName);
                            var added = proj.AddSheet(
                                pathForDoc,
                                item.thumbPath,
                                providerStr,
                                link.fileId,
                                subType: item.subtype,
                                pageNumber: item.pageIndx,
                                rotation: item.rotation,
                                revision: item.revision
                            );
                            if (added != null)
                            {
                                added.SetDescription(item.description);
                                added.SaveChanges();
                                changedSheets.Add(added);
                            }
                            else
                            {
                                Debug.LogError("Exception: could not add doc");
                            }
                        }
                        else
                        {
                            pathForDoc.Add(item.sheetName);
                            var added = proj.AddSheet(
                                pathForDoc,
                                item.thumbPath,
                                item.filePath,
                                item.metaPath,
                                subType: item.subtype,
                                pageNumber: item.pageIndx,
                                rotation: item.rotation,
                                revision: item.revision,
                                useHashCache: succeedingSheet
                            );
                            if (added != null)
                            {
                                added.SetDescription(item.description);
                                added.SaveChanges();
                                changedSheets.Add(added);
                            }
                            else
                            {
                                Debug.LogError("Exception: could not add doc");
                            }
                        }
                    }
                    // Stays false until the first row succeeds, so only later sheets are added
                    // with the hash cache enabled.
                    succeedingSheet = true;
                }
            }
            yield return (float)i / totalItems;
        }
    }

    /// <summary>
    /// True when the sheet has an outline, its rotation equals the row's, and the aspect ratios
    /// differ by under 0.05. For odd rotations the new aspect is taken with x and y swapped.
    /// Example: old aspect 1.414 and a row at rotation 1 with size 594x841 give 841/594 ≈ 1.416, a
    /// difference of 0.002, so the result is true if the sheet's rotation is also 1.
    /// </summary>
    public static bool IsShouldKeepViewports(SheetImportElementModel item, Project.Sheet doc)
    {
        if (doc.sheet != null && doc.sheet.outline != null
            && doc.Rotation == item.rotation
        )
        {
            var sheetSize = SheetsHelper.GetSheetSize(doc.sheet);
            var oldAspect = sheetSize.x / sheetSize.y;
            var newAspect = item.rotation % 2 == 0 ? item.sheetSize.x / item.sheetSize.y : item.sheetSize.y / item.sheetSize.x;
            if (Mathf.Abs(oldAspect - newAspect) < 0.05f)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Commits open edits, then builds the import enumerator and sleeps document actions before
    /// ProgressScreen runs it. onStart switches to the gallery, selects the changed sheets and
    /// wakes document actions. changedSheets is the same list the enumerator fills. Without a
    /// loaded project, the screen just goes to the gallery.
    /// </summary>
    private void HandleDone()
    {
        Statistics.AddStat(StatActionType.IMPORT_SHEETS, null);
        ApplyChangesOfEditingItem();

        Project proj = LoadedProject.Instance;
        List<Project.Sheet> changedSheets = new List<Project.Sheet>();

        Action<IEnumerableProcess> onStart = (proc) =>
        {
            Singleton<FeaturesController>.Instance.CurrentState = ScreensEnum.SHEETS_GALLERY_SCREEN;
            Singleton<DocumentsGallery>.Instance.OpenPathsAndSelect(changedSheets, targetFolderPath);

            if (proj != null)
            {
                proj.DocumentActionsWakeup(false);
            }
        };

        if (proj != null)
        {
            var progress = AddImportedSheetsToProject(proj, changedSheets);

            proj.DocumentActionsSleep();
            ProgressScreen.Run(progress, null, onStart, false);
        }
        else
        {
            onStart(null);
        }
    }

    /// <summary>
    /// Reverting the state away from the import screen makes HandleCurrentStateChanged hide it and
    /// discard the rows.
    /// </summary>
    private void HandleCancel()
    {
        Singleton<FeaturesController>.Instance.RevertState();
    }

    /// <summary>
    /// Message, modal and progress screens are ignored, so rows survive the link confirmation
    /// dialog and the import progress. Any other state shows this screen only for
    /// SHEETS_IMPORT_SCREEN, and hiding it calls Clear.
    /// </summary>
    private void HandleCurrentStateChanged(ScreensEnum from, ScreensEnum to)
    {
        if (to == ScreensEnum.MEASSAGE_BOX
            || to == ScreensEnum.MODAL_BOX
           )
        {
            return;
        }

        if (to == ScreensEnum.PROGRESS_SCREEN)
        {
            return;
        }

        var prevVisible = Visible;
        Visible = to == ScreensEnum.SHEETS_IMPORT_SCREEN;
        if (prevVisible != Visible && !Visible)
        {
            Clear();
        }
    }

    /// <summary>
    /// Releases each row, drops its thumbnails from TextureCache and deletes its temporary
    /// thumbnail, OCR thumbnail and meta files from disk.
    /// </summary>
    private void Clear()
    {
        foreach (var item in items)
        {
            item.Release();

            aux.TextureCache.Remove(item.thumbPath);
            aux.TextureCache.Remove(item.thumbPathOCR);

            if (!string.IsNullOrEmpty(item.thumbPath) && File.Exists(item.thumbPath))
            {
                File.Delete(item.thumbPath);
            }
            if (!string.IsNullOrEmpty(item.thumbPathOCR) && File.Exists(item.thumbPathOCR))
            {
                File.Delete(item.thumbPathOCR);
            }
            if (!string.IsNullOrEmpty(item.metaPath) && File.Exists(item.metaPath))
            {
                File.Delete(item.metaPath);
            }
        }
        items.Clear();

        preview.Clear();
    }

    /// <summary>
    /// Snapshot of all project sheets taken in Show; editableSheets holds the subset the user may
    /// edit, wrapped as SheetWithRights.
    /// </summary>
    private List<Project.Sheet> allSheets = new List<Project.Sheet>();
    private List<SheetWithRights> editableSheets = new List<SheetWithRights>();

    /// <summary>
    /// Does nothing while project changes are disabled; picked local files carry no CDE link or
    /// override name.
    /// </summary>
    public void SelectFilesFromFileSystemAndImport(List<string> targetFolderPath, Project.Sheet targetSheet = null)
    {
        if (LoadedProject.AllChangeOperationsDisabled())
        {
            return;
        }

        Singleton<AttachPictureWindow>.Instance.BeginInvoke((result, filePaths) =>
        {
            AddSheets(result, filePaths.ConvertAll(path => new FileData(path, null, null)), targetFolderPath, targetSheet);
        }, AttachPictureWindow.FilterMode.PDF_AND_DWF, true);
    }

    public void ImportOrLinkCdeSheets(List<FileData> filesData, Project.Sheet targetSheet, List<string> targetPath = null)
    {
        AddSheets(true, filesData, targetPath, targetSheet);
    }

    /// <summary>
    /// Requests descriptions for every file path. On completion it needs success and exactly one
    /// description per file, which it pairs with the files by index; otherwise it reverts the
    /// state. Empty input or a cancelled picker returns at once.
    /// </summary>
    private void AddSheets(bool result, List<FileData> filesData, List<string> targetFolderPath, Project.Sheet targetSheet)
    {
        if (!result)
        {
            return;
        }

        if (filesData == null || !filesData.Any())
        {
            return;
        }

        Action<VectorDocumentImportResult> onDone = (docResult) =>
        {
            if (!docResult.success || docResult.docsDesc == null
                || docResult.docsDesc.Count != filesData.Count
               )
            {
                Singleton<FeaturesController>.Instance.RevertState();
                return;
            }

            var items = new List<SheetData>(filesData.Count);
            for (var i = 0; i < filesData.Count; i++)
            {
                var fileData = filesData[i];
                var importData = docResult.docsDesc[i];
                items.Add(new SheetData(fileData.filePath, importData, fileData.cdeLink, fileData.overrideFileName));
            }

            Show(targetFolderPath, items, targetSheet);
        };

        // The processor polls shouldBreak, which becomes true when the user skips or cancels after
        // an error, or when the process terminates.
        bool breakProcess = false;
        Func<bool> shouldBreak = () => breakProcess;
        var progress = VectorDocumentProcessor.Instance.AsyncGetDocumentListDescriptions(filesData.ConvertAll(d => d.filePath), onDone, shouldBreak);

        ProgressScreen.OperationName = UserText.GetLocalizedString("processing");
        ProgressScreen.Information = string.Empty;

        Action<UserDecision> errorHandler =
            res =>
            {
                if (res == UserDecision.Skip || res == UserDecision.Cancel)
                {
                    Debug.LogWarning("breakProcess");
                    breakProcess = true;
                }
            };

        Action<IEnumerableProcess> onStart =
            proc =>
            {
                if (proc.ExecutionState == ProcessStatus.Terminated)
                {
                    errorHandler(UserDecision.Terminate);
                }
            };

        ProgressScreen.Run(progress, errorHandler, onStart);
    }

    /// <summary>
    /// Single wrapper over SheetsHelper.HasEditRights, used both when wrapping sheets and when
    /// checking targetSheet in Show.
    /// </summary>
    private static bool HasEditRightsOnDocument(Project.Sheet sheet)
    {
        return SheetsHelper.HasEditRights(sheet);
    }
}

/*
 * Builds one row of a sheet-import list from a single page of an imported PDF or DWF document. The
 * constructor parses the page label and the file name into candidate sheet names, descriptions and
 * a revision. The import screen picks among these by naming mode and passes its choice in through
 * SetName, SetDescription and UpdateRevision. Refresh recomputes the overlay-loss flag and, when a
 * view is attached, RefreshView redraws it, re-binds its events to this model's events and loads
 * the preview sprites. Sprites are taken from TextureCache and handed back with TextureCache.UnUse
 * on rotation and release. Documents with no pages or another content type become stub rows that
 * only show an error.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using aux;
using UnityEngine;
using ralveto;
using ralveto.db;
using static ralveto.Project;

/// <summary>
/// ViewModel для элемента на странице импорта листов
/// </summary>
public class SheetImportElementModel: ViewModelBase<SheetImportElementView>
{
    /// <summary>
    /// Matches an optional "prefix:" part, then a token holding at least one digit, then " - " and
    /// a description. For example, "Sheet: A-101 - Floor Plan" puts "A-101" in group 1 and "Floor
    /// Plan" in group 2. "Cover" has no digit, so group 1 fails and the conditional puts "Cover" in
    /// group 3. Every part is optional, so any string matches.
    /// </summary>
    private static readonly Regex rePageLabelNameDescription = new Regex(@"^(?:[^:]*:)? *([\w\.-]*\d[\w\.-]*)?(?(1) - (.*)|(.*))?");
    
    /// <summary>
    /// Source record for this page; filePath, cdeLink and the document description are all read
    /// through it.
    /// </summary>
    private readonly SheetsImport.SheetData data;
    
    public readonly string        fileName;
    public readonly string        pagedDocName;
    public readonly string        filenamePageNumber;

    public readonly string  nameFromPageLabel;
    public readonly string  descFromPageLabel;
    public readonly string  nameFromFilename;
    public readonly string  descFromFilename;
    public readonly string  revisionFromFilename;
    
    public string           revision;
    
    public string           sheetName = string.Empty; // имя будующего сheeta
    public string           editingName = string.Empty; // имя, которое сейчас редактируется
    public string           editingDescription = string.Empty; // описание, которое сейчсас редактируется
    public string           description { get; private set;} // описание будующего сheeta
    
    public string           oldDescription = string.Empty; // оригинальное описание из прочитанных данных
    public bool             isEditing; // включен режим редактирования названия\описания
    public bool             isExcluded; // Страница отключена в импорте
    /// <summary>
    /// Zero-based index into docDesc.previewDescs; GetDocName shows it one-based.
    /// </summary>
    public int              pageIndx;

    public int              rotation;
    public bool             isLoadingRotatedImg;
    public int              timesRotated;
    /// <summary>
    /// Taken from the page extents; stays Vector2.one for stub rows, which never reach that
    /// assignment.
    /// </summary>
    public Vector2          sheetSize = Vector2.one;
    
    public System.Collections.Generic.List<Sheet> existingSheets;
    public Sheet doc2Replace { get; private set; } // документ-Sheet, который заменяем
    public bool             connectionWouldRemove3DOverlays { get; private set; }
    public bool             selectedNew;
    public bool             selectedOld;
    public CdeFileLink?     cdeLink => data.cdeLink;
    
    public readonly DocumentContentSubType subtype;
    public string           filePath => data.filePath;
    private VectorDocumentImportResult.DocumentDesc docDesc => data.desc;
    
    public readonly VectorDocumentImportResult.PagePreviewDesc previewDesc;
    public readonly  bool        isFailedDocumentStub;
    public string    thumbPath => previewDesc?.thumbPath;
    public string    thumbPathOCR => previewDesc?.previewOCRpath;
    public string    metaPath => previewDesc?.metaPath;
    private          Sprite      thumbnailSprite;
    private          Sprite      stampSprite;

    public event Action                  OnEdit = () => { };
    public event Action<string, string>  OnEditConfirm = (a,b) => { };
    public event Action                  OnEditCancel = () => { };
    public event Action                  OnConnectClicked = () => { };
    public event Action                  OnDisconnectClicked = () => { };
    public event Action                  OnExcludeClicked = () => { };
    public event Action                  OnIncludeClicked = () => { };
    public event Action                  OnNewPreviewClicked = () => { };
    public event Action                  OnOldPreviewClicked = () => { };
    public event Action                  OnRotateClicked = () => { };

    public SheetImportElementModel(SheetsImport.SheetData data, int pageIndx, System.Collections.Generic.List<Sheet> existingSheets)
    {
        this.data = data;
        this.pageIndx = pageIndx;
        this.existingSheets = existingSheets;

        subtype = SheetsHelper.ContentSubType(docDesc.documentType);
        // Stub rows return here, so previewDesc, fileName and every parsed name stay null, and
        // thumbPath, thumbPathOCR and metaPath read as null.
        if (docDesc.pagesCount <= 0 || (subtype != DocumentContentSubType.sheet_dwf && subtype != DocumentContentSubType.sheet_pdf))
        {
            isFailedDocumentStub = true;
            return;
        }
        var fileName = Path.GetFileName(filePath);
        
        previewDesc = docDesc.previewDescs[pageIndx];
        // Paths are built for the current rotation, which is 0 at this point; Rotate rebuilds them
        // for a new angle.
        previewDesc.GeneratePaths(pageIndx, rotation);
        sheetSize = previewDesc.extents;
        
        // An override name from the import data wins over the file's own name, and all of the
        // parsing below uses the result.
        this.fileName = data.overridefileName ?? fileName;
        string nameDescPartI = previewDesc.pageLabel;
        ParsePageLabel(nameDescPartI, out nameFromPageLabel, out descFromPageLabel);
        ParseFilename(this.fileName, out nameFromFilename, out descFromFilename, out revisionFromFilename);
        // For example, "plan.pdf" with pageIndx 2 and 5 pages gives "plan.pdf 3", while a
        // single-page file keeps just "plan.pdf".
        filenamePageNumber = GetDocName(this.fileName, pageIndx, docDesc.pagesCount);
        
        pagedDocName = filenamePageNumber;
    }

    /// <summary>
    /// Falls back to the file name with page number when FULL_FILENAME_AND_PAGE_NUMBER is chosen or
    /// the chosen source gave no name. A label "Cover" in PAGE_LABEL mode still returns "Cover",
    /// because ParsePageLabel moves a digitless label into the name.
    /// </summary>
    public string GetOriginalName(SheetNamingPicker.eNaming namingType)
    {
        if (namingType == SheetNamingPicker.eNaming.PAGE_LABEL && !string.IsNullOrEmpty(nameFromPageLabel))
        {
            return nameFromPageLabel;
        }
        
        if (namingType == SheetNamingPicker.eNaming.PARSED_FILENAME && !string.IsNullOrEmpty(nameFromFilename))
        {
            return nameFromFilename;
        }
        
        return filenamePageNumber;
    }
    
    /// <summary>
    /// Unlike GetOriginalName there is no fallback: a null or empty parsed description is returned
    /// as is, and full-filename mode gives null.
    /// </summary>
    public string GetOriginalDescription(SheetNamingPicker.eNaming namingType)
    {
        if (namingType == SheetNamingPicker.eNaming.PAGE_LABEL)
        {
            return descFromPageLabel;
        }
        
        if (namingType == SheetNamingPicker.eNaming.PARSED_FILENAME)
        {
            return descFromFilename;
        }
        
        return null;
    }

    /// <summary>
    /// Only the parsed-filename mode carries a revision; every other mode clears it.
    /// </summary>
    public void UpdateRevision(SheetNamingPicker.eNaming namingType)
    {
        if (namingType == SheetNamingPicker.eNaming.PARSED_FILENAME)
        {
            revision = revisionFromFilename;
        }
        else
        {
            revision = null;
        }
    }
    
    public void SetDoc2Replace(Sheet doc2Replace)
    {
        this.doc2Replace = doc2Replace;
    }

    public void SetName(string name)
    {
        sheetName = name;
    }

    public void SetDescription(string desc)
    {
        description = desc;
    }

    /// <summary>
    /// Обновляем всю отображаемую информацию об элементе
    /// </summary>
    public void Refresh()
    {
        // True only when the sheet being replaced has at least one viewport and SheetsImport
        // decides they are not kept for this pairing; the view shows a warning button for it.
        connectionWouldRemove3DOverlays = 
            doc2Replace != null &&
            doc2Replace.sheet != null &&
            doc2Replace.sheet.viewPorts != null && doc2Replace.sheet.viewPorts.Count > 0 &&
            !SheetsImport.IsShouldKeepViewports(this, doc2Replace);
        // Without an attached view, only the flag above is updated.
        RefreshView();
    }

    public void StartEdit(string editSheetName, string editDescName)
    {
        isEditing = true;
        editingName = editSheetName;
        editingDescription = editDescName;
    }

    public void FinishEdit()
    {
        isEditing = false;
    }
    
    public void ToggleActive(bool active)
    {
        // Excluding a row also leaves edit mode and drops the replacement target; including it
        // again does not restore that target.
        isExcluded = !active;
        if (isExcluded)
        {
            FinishEdit();    
            SetDoc2Replace(null);
        }
    }

    public bool Rotate(int _rotation)
    {
        if (rotation == _rotation)
        {
            return false;
        }

        rotation = _rotation;
        
        // Sprites for the old angle are released first, so UpdateTextures, reached through
        // Refresh, finds them null and requests images at the new paths.
        UnuseTextures();
        
        // Null for stub rows, which have no preview to regenerate.
        previewDesc?.GeneratePaths(pageIndx, rotation);
        
        Refresh();
        return true;
    }

    protected override void RefreshView()
    {
        if (View == null)
        {
            return;
        }

        // Hands both preview paths and AsyncRequestRenderPreview to the texture cache before the
        // view asks for textures.
        TextureCache.RequestWithMethod(AsyncRequestRenderPreview, FilterMode.Point, true, thumbPath, thumbPathOCR);

        // Views are reused between rows, so old handlers are wiped first. Without this, a recycled
        // view would also fire the previous model's events, and repeated refreshes would stack
        // duplicate handlers.
        View.ResetEvents();
        View.Refresh(this);
        UpdateTextures();
        
        View.OnEdit += () => OnEdit();
        // The edited name and description are read when the confirm click happens, not when the
        // handler is bound.
        View.OnEditConfirm += () => OnEditConfirm(editingName, editingDescription);
        View.OnEditCancel += () => OnEditCancel();
        View.OnConnectClicked += () => OnConnectClicked();
        View.OnDisconnectClicked += () => OnDisconnectClicked();
        View.OnExcludeClicked += () => OnExcludeClicked();
        View.OnIncludeClicked += () => OnIncludeClicked();
        View.OnOldDocClicked += () => OnOldPreviewClicked();
        View.OnImportedDocClicked += () => OnNewPreviewClicked();
        View.OnRotateClicked += () => OnRotateClicked();
    }

    public override void Release()
    {
        if (View != null)
        {
            // The view drops its sprites before UnuseTextures hands their textures back to the
            // cache.
            View.BeforeRelease();
        }
        UnuseTextures();
        base.Release();
    }
    
    private void AsyncRequestRenderPreview(Action callback)
    {
        // The rotation and view at request time are captured so the predicate below can tell the
        // processor whether the result is still wanted. The result goes stale once the row is
        // rotated again or the view is gone or replaced. The WeakReference keeps the pending
        // request from holding the view alive.
        var requestedRotation = rotation;
        var requestedView = new WeakReference(View);
        VectorDocumentProcessor.Instance.AsyncGetSheetPreview(
            filePath,
            pageIndx,
            rotation,
            thumbPath,
            thumbPathOCR,
            metaPath,
            () => requestedRotation == rotation && requestedView.IsAlive && requestedView.Target == View,
            res =>
            {
                // The cache callback runs only when the render succeeded.
                if (res)
                {
                    callback();
                }
            });
    }
    private void UpdateViewThumbnailTexture(Sprite s)
    {
        if (View != null)
        {
            View.UpdateThumbnailTexture(s);
        }
    }

    private void UpdateViewStampTexture(Sprite s)
    {
        if (View != null)
        {
            View.UpdateStampTexture(s);
        }
    }

    private void UpdateTextures()
    {
        if (thumbPath != null)
        {
            // The getter and setter let one routine manage either sprite field.
            UpdateTexture(thumbPath, () => thumbnailSprite, s => thumbnailSprite = s, UpdateViewThumbnailTexture);
        }
        
        if (thumbPathOCR != null)
        {
            UpdateTexture(thumbPathOCR, () => stampSprite, s => stampSprite = s, UpdateViewStampTexture);
        }
    }

    /// <summary>
    /// Reuses the stored sprite when present. Otherwise it blanks the view image and requests the
    /// texture, keeping it only if the view still exists and the rotation matches the one at
    /// request time; in any other case it returns the texture straight away with UnUse.
    /// </summary>
    private void UpdateTexture(string path, Func<Sprite> imgGetter, Action<Sprite> imgSetter, Action<Sprite> viewImgSetter)
    {
        var sprite = imgGetter();
        if (sprite == null)
        {
            int oldRotation = rotation;
            viewImgSetter(null);

            TextureCache.Request(path, texture =>
            {
                if (View != null && oldRotation == rotation)
                {
                    var s = TextureHelper.CreateSprite((Texture2D) texture);
                    // Stored so UnuseTextures can release this texture later.
                    imgSetter(s);
                    viewImgSetter(s);
                }
                else
                {
                    TextureCache.UnUse(texture);
                }
            });
        }
        else
        {
            viewImgSetter(sprite);
        }
    }

    private void UnuseTextures()
    {
        // Nulling the fields makes the next UpdateTextures request fresh textures instead of
        // reusing released ones.
        if (thumbnailSprite != null)
        {
            TextureCache.UnUse(thumbnailSprite.texture);
            thumbnailSprite = null;
        }

        if (stampSprite != null)
        {
            TextureCache.UnUse(stampSprite.texture);
            stampSprite = null;
        }
    }

    private string GetDocName(string fileName, int pageIndex, int pagesCount)
    {
        if (pagesCount == 1)
        {
            return fileName;
        }
        return $"{fileName} {pageIndex+1}";
    }

    /// <summary>
    /// A label whose tokens have no digit becomes the name, with no description; "Cover" gives the
    /// name "Cover". "A-101 Floor Plan" lacks " - ", so it gives the name "A-101" and no
    /// description.
    /// </summary>
    private bool ParsePageLabel(string label, out string name, out string description)
    {
        var m = rePageLabelNameDescription.Match(label);
        if (!m.Success)
        {
            description = null;
            name = label;
            return false;
        }
        var grName = m.Groups[1];
        name = grName.Success ? grName.Value : null;
        var grDesc = m.Groups[2];
        if (grDesc.Success)
        {
            description = grDesc.Value;
        }
        else
        {
            grDesc = m.Groups[3];
            description = grDesc.Success ? grDesc.Value : null;
        }

        // Moves a digitless label out of the description slot into the name.
        if (name == null)
        {
            name = description;
            description = null;
        }
        return true;
    }

    private static void ParseFilename(string filename, out string name, out string description, out string revision)
    {
        Evvirel.Viewer.Sheets.SheetFilenameParser.Parse(filename, out name, out description, out revision);
    }
}

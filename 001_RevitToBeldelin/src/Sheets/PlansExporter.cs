/*
 * Exports a model's 3D viewpoints and its printable sheets into the project held by the base
 * class. Sheet export goes document by document: sheets are sorted, grouped per source document
 * and cut into resumable batches whose position is saved in a state file between runs. For each
 * sheet the code fills an SSheetImport record (parameters, revision, outline, viewports) and
 * prints the sheet as a PNG image or as a vector file (DWFX, DWF converted to PDF, or PDF), then
 * stores the temp file path and a thumbnail. Documents other than the main one are opened detached
 * as "shadow" documents while a placeholder template stays active, and the main document is
 * reopened at the end when it was closed. The outer entry point is GetListOfPlans2D; the other
 * private members are its steps.
 */
using amazon.lib;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitToBeldelin.Sheets.Printers;
using RevitToBeldelin.SheetWindow;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SheetDiscipline = vim.SSheet.SheetDiscipline;
using Vector2d = vim.Vector2d;
using View = Autodesk.Revit.DB.View;
using View3D = Autodesk.Revit.DB.View3D;
using XYZ = Autodesk.Revit.DB.XYZ;
using vim;

namespace RevitToBeldelin.Sheets
{
  internal partial class PlansExporter : ralveto.PlansExporter
  {
    /// <summary>
    /// Extensions of the vector files written by the exporters. GetListOfPlans2D stores
    /// PdfExtension in _exportedVectorDocumentExtension when DWF-to-PDF conversion is on, and
    /// DwfxExtension otherwise.
    /// </summary>
    private const string DwfxExtension = ".dwfx";
    private const string DwfExtension = ".dwf";
    public const string PdfExtension = ".pdf";

    /// <summary>
    /// Mask of every vector output flag. GetListOfPlans2D clears these bits and sets only
    /// export_dwf_to_pdf when DWF-to-PDF conversion is requested. ExportSingleVector intersects the
    /// printer's flags with this mask so that it can dispatch on the single vector flag that
    /// remains.
    /// </summary>
    private const vim.ExportParams.ExportFlags VectorExportFlags =
      vim.ExportParams.ExportFlags.export_dwf_to_pdf |
      vim.ExportParams.ExportFlags.export_dwfx |
      vim.ExportParams.ExportFlags.export_pdf_adobe |
      vim.ExportParams.ExportFlags.export_pdf_bluebeam |
      vim.ExportParams.ExportFlags.export_pdf_cute |
      vim.ExportParams.ExportFlags.export_pdf_bullzip |
      vim.ExportParams.ExportFlags.export_pdf_revit;

    /// <summary>
    /// Binding data keyed by the id that CommonUtils.GetDocId returns. FillSheetData passes the
    /// entry for the sheet's document to SetBindingData, or the default value when the id is
    /// absent.
    /// </summary>
    private readonly Dictionary<string, vimexp.BindingData> _doc2Bind;

    /// <summary>
    /// Sheet uids that were already used in their plain UniqueId form. GetListOfPlans2D loads this
    /// set from the export state file and saves it back in its finally block, but only when sheets
    /// with the same name are not merged. Because of that, FillSheetData hands out the plain form
    /// at most once across batched runs.
    /// </summary>
    private HashSet<string> ExistingSheets { get; } = new HashSet<string>();

    /// <summary>
    /// Reports viewpoint-gathering progress. Init counts the 3D views once, and each Tick advances
    /// the counter and pushes the fraction to the ProgressHelper.
    /// </summary>
    private class ProgressViewsInfo
    {
      /// <summary>
      /// Time in milliseconds after which Tick adds a percentage to its message, so a long
      /// gathering shows its numeric progress.
      /// </summary>
      private const long ProgressTime = 15000; // 15 sec

      /// <summary>
      /// Integer percentage of views processed. For example, 30 of 120 views gives 100 * 30 / 120 =
      /// 25. It is read only when _viewsCount is above zero, which avoids division by zero.
      /// </summary>
      private int Percent => 100 * _current / _viewsCount;
      private Stopwatch _stopwatch;
      private ralveto.Utils.ProgressHelper _progressHelper;
      private int _current;
      private int _viewsCount;
      private long _startTm;

      /// <summary>
      /// Must be called before Tick. It adds up the View3D elements of the host document and of
      /// every linked document reached by the traversal, and then starts the timer.
      /// </summary>
      public void Init(Document document, ralveto.Utils.ProgressHelper ph)
      {
        _progressHelper = ph;
        using (var swCount = new ralveto.Utils.LogStopwatch("getting views count", null))
        {
          // The callback returns true for each document, so the traversal is never cut short and
          // the count covers every linked document it visits.
          CommonUtils.TraverseLinkDocs(document, Transform.Identity,
            (d, tr) =>
            {
              var viewsCol =
                new FilteredElementCollector(d);
              viewsCol.OfClass(typeof(View3D));

              _viewsCount += viewsCol.Count();
              return true;
            }
          );
          swCount.ExtInfo = $"({_viewsCount} found)";
        }
        // The timer starts after counting, so the 15-second threshold measures only the time spent
        // exporting views.
        _stopwatch = Stopwatch.StartNew();
        _startTm = _stopwatch.ElapsedMilliseconds;
      }

      public void Tick(string message)
      {
        _current++;
        // True once more than ProgressTime has passed since Init. It stays false when no views
        // were counted.
        var bigDelay = _viewsCount > 0 && _stopwatch.ElapsedMilliseconds - _startTm > ProgressTime;
        if(_progressHelper != null && _viewsCount > 0)
          _progressHelper.SetValue((float)_current / _viewsCount,
            message == null ? null : new ralveto.Utils.ProgressHelper(bigDelay ? message + $" ({Percent}%)" : message, 0));
      }
    }

    /// <summary>
    /// Wraps one Revit document used as the host of sheets. NeedReload records that the wrapped
    /// document was closed through this helper.
    /// </summary>
    private class DocHelper
    {
      public Document Document { get; set; }
      public bool NeedReload { get; private set; }
      public bool IsValid => Document != null && Document.IsValidObject;
      public string DocId => CommonUtils.GetDocId(Document);
      public string DocName => CommonUtils.GetDocName(Document);

      /// <summary>
      /// Activates the placeholder file first when a path is given, so the document being closed is
      /// no longer the active one. It then relinquishes the document, closes it without saving and
      /// sets NeedReload.
      /// </summary>
      public void CloseAndActivatePlaceholder(string rvtEmptyFile)
      {
        if (!string.IsNullOrEmpty(rvtEmptyFile))
          CommonUtils.UiApplication.OpenAndActivateDocument(rvtEmptyFile);
        CommonUtils.RelinquishDocument(Document);
        Document.Close(false);
        NeedReload = true;
      }

      public void Close()
      {
        CloseAndActivatePlaceholder(null);
      }
    }

    private readonly TitleBlocks _titleBlocks = new TitleBlocks();

    /// <summary>
    /// Defaults to "Sheet". GetListOfPlans2D replaces it with the family name of the document's
    /// sheet view type.
    /// </summary>
    private string _sheetCategoryName = "Sheet";
    public override string SheetCategoryName => _sheetCategoryName;
    public override string SheetExt { get; protected set; }

    /// <summary>
    /// Prepares DWFX options shared by every vector export. Views are not merged, object data is
    /// left out and crop boxes stay visible.
    /// </summary>
    public PlansExporter(vimexp.Project project, Dictionary<string, vimexp.BindingData> doc2Bind) : base(project)
    {
      _doc2Bind = doc2Bind;

      _dwfxExportOptions = new DWFXExportOptions();

      _dwfxExportOptions.MergedViews = false;
      _dwfxExportOptions.ExportObjectData = false;
      _dwfxExportOptions.CropBoxVisible = true;
    }

    /// <summary>
    /// Image sheets carry no title-block extents and get null. Vector sheets take the extents
    /// measured from their title blocks.
    /// </summary>
    private BoundingBox2 GetSheetDocumentExtents(ViewSheet viewSheet, bool sheetExportedAsImage)
    {
      if (sheetExportedAsImage) return null;
      return _titleBlocks.GetTitleBlockExtents(viewSheet);
    }

    /// <summary>
    /// Builds "docId - number - name". GetListOfPlans2D uses this key to detect the same sheet
    /// selected from two documents.
    /// </summary>
    private static string GetSheetName(ViewSheet viewSheet)
    {
      return CommonUtils.GetDocId(viewSheet.Document) + " - " + viewSheet.SheetNumber + @" - " + viewSheet.Name;
    }

    /// <summary>
    /// Pumps pending Windows Forms messages so the UI stays responsive during long synchronous
    /// export steps.
    /// </summary>
    private static void UpdateGui()
    {
      System.Windows.Forms.Application.DoEvents();
    }

    /// <summary>
    /// Builds the SSheetImport record for one sheet. It collects text parameters, picks the sheet
    /// uid, copies outline, title-block extents and discipline, adds revision entries and parameter
    /// descriptions, and converts the viewports. Any exception is logged and the method returns
    /// whatever record was built so far, which is null if the failure came before construction. The
    /// caller treats null as a sheet that is not exported.
    /// </summary>
    private SSheetImport FillSheetData(ViewSheet vSheet, vim.ExportParams exportParams, bool sheetExportedAsImage)
    {
      // ORs together the disciplines of every view placed through a viewport. Views without a
      // discipline add nothing, so a sheet with no such views gets the default value.
      SheetDiscipline GetSheetDiscipinesFromViewports(ViewSheet viewSheet)
      {
        return CommonUtils.GetAllViewports(viewSheet).Select(viewport =>
            viewSheet.Document.GetElement(viewport.ViewId)).Cast<View>()
          .Aggregate(default(SheetDiscipline), (r, id) =>
          {
            if (id.HasViewDiscipline()) r |= id.Discipline.ToEvvirelSheetDiscipline();
            return r;
          });
      }

      // A null exportParams throws before anything is read. That throw is outside the try and
      // reaches the caller.
      if (exportParams == null) throw new ArgumentNullException(@"exportParams");

      SSheetImport sh = null;
      try
      {
        var document = vSheet.Document;
        var viewPorts = vSheet.GetAllViewports();
        var sheetData = new Dictionary<string, string>();
        var groupCadPath = new StringBuilder(); // объед группы для пользоват содержимого параметров
        var currentValue = new StringBuilder(); // текущее содержимое параметра

        // Only text parameters that have a non-blank string value are considered. The first one to
        // appear with a given definition name wins.
        foreach (Parameter param in vSheet.Parameters)
        {
          if (param != null && param.HasValue && param.Definition.ParameterType == ParameterType.Text &&
              !string.IsNullOrWhiteSpace(param.AsString())
            )
          {
            CommonUtils.GetParameterValue(param, document, currentValue);
            // A value is stored only when GetParameterValue produced non-empty text and this
            // definition name is not yet a key.
            if (currentValue.Length != 0)
              if (!sheetData.ContainsKey(param.Definition.Name))
              {
                // When the parameter has a group, the key becomes group + GROUP_DELIMETER + name.
                // The indexer is used there, so a later grouped parameter with the same combined
                // key overwrites an earlier one.
                CommonUtils.GetParameterGroup(param, groupCadPath);
                if (groupCadPath.Length == 0)
                {
                  sheetData.Add(param.Definition.Name, currentValue.ToString()); // добавили данные параметра
                }
                else
                {
                  var resStr = groupCadPath.Append(ralveto.Utils.GROUP_DELIMETER).Append(param.Definition.Name).ToString();
                  sheetData[resStr] = currentValue.ToString();
                }
              }
          }
        }

        var docId = CommonUtils.GetDocId(document);
        // When no binding data exists for this document, docBind stays at its default and is still
        // passed to SetBindingData.
        _doc2Bind.TryGetValue(docId, out var docBind);

        using (var extents = vSheet.Outline)
        {
          // The sheet keeps its plain UniqueId unless the block below chooses the combined uuid.
          var sheetUid = vSheet.UniqueId;

          // With merging on, the plain UniqueId is used as is, so same-named sheets from different
          // files map to one project sheet.
          if (!exportParams.overwrite_sheets_with_same_name)
          {
            // The project is looked up by the combined uuid. The returned sheet's UUID then tells
            // which form was stored before.
            var combinedUUID = CommonUtils.GetSheetUuidEx(vSheet);
            var ver = project.GetSheet(combinedUUID);
            if (ver != null)
            {
              // The stored sheet already uses the combined form, so that form is kept.
              if (ver.UUID == combinedUUID)
              {
                sheetUid = combinedUUID;
                Log.Write("sheet uid : '{0}' (combined exist)", sheetUid);
              }
              else if (ver.UUID == sheetUid)
              {
                // The old plain form may serve only one sheet. The first sheet to claim it keeps
                // it and is recorded in ExistingSheets, and any later claimant switches to the
                // combined uuid.
                if (ExistingSheets.Contains(sheetUid))
                {
                  sheetUid = combinedUUID;
                  Log.Write("sheet uid : '{0}' (one old already exist, use combined)", sheetUid);
                }
                else
                {
                  ExistingSheets.Add(sheetUid);
                  Log.Write("sheet uid : '{0}' (use old for compatibility)", sheetUid);
                }
              }
            }
            else
            {
              // No sheet is stored under the combined uuid, so new sheets always start with the
              // combined form.
              sheetUid = combinedUUID;
              Log.Write("sheet uid : '{0}' (new_combined)", sheetUid);
            }
          }

          // The outline comes from vSheet.Outline, whose U/V bounds become the 2D min and max
          // points. The description and viewport lists are pre-sized from the gathered parameters
          // and the sheet's viewports.
          var docExtents = GetSheetDocumentExtents(vSheet, sheetExportedAsImage);
          sh = new SSheetImport
          {
            OwningFilename = docId,
            titleBlocksExtents = docExtents,
            name = vSheet.Name,
            number = vSheet.SheetNumber,
            id = vSheet.Id.IntegerValue,
            guid = sheetUid,
            desc = new ObjectDescripData {descriptions = new List<EntryStringString>(sheetData.Count)},
            viewPorts = new List<SViewPort>(viewPorts.Count),
            outline = new BoundingBox2
            {
              minPt = new Vector2d {x = extents.Min.U, y = extents.Min.V},
              maxPt = new Vector2d {x = extents.Max.U, y = extents.Max.V}
            },
            cad_creator = 7,
            discipline = GetSheetDiscipinesFromViewports(vSheet)
          };

          // Attaches the document's binding data, looked up above, to the new record.
          vimexp.SSheetExtensions.SetBindingData(sh, docBind);
        } // extents

        // Revision entries are added only when the sheet has a current revision that resolves to a
        // Revision element.
        var sheetRevisionId = vSheet.GetCurrentRevision();
        if (sheetRevisionId != ElementId.InvalidElementId)
        {
          if (document.GetElement(sheetRevisionId) is Revision revision)
          {
            var sheetRevNumber = string.Empty;
            // The revision number on the sheet is tried first and the revision cloud number
            // second. If both throw, no "Revision Number" entry is written, but the date and
            // sequence number still are.
            try
            {
              sheetRevNumber = vSheet.GetRevisionNumberOnSheet(sheetRevisionId); // add data
            }
            catch (Exception)
            {
              try
              {
                sheetRevNumber = vSheet.GetRevisionCloudNumberOnSheet(sheetRevisionId);
              }
              catch (Exception)
              {
                // ignore
              }
            }

            if (!string.IsNullOrEmpty(sheetRevNumber))
              sh.desc.descriptions.Add(new EntryStringString
                {key = @"Revision Number", value = sheetRevNumber});
            sh.desc.descriptions.Add(new EntryStringString {key = @"Revision Date", value = revision.RevisionDate});
            sh.desc.descriptions.Add(new EntryStringString
              {key = @"Revision Sequence Number", value = revision.SequenceNumber.ToString()});
          }
        }

        // Parameter descriptions follow the revision entries, and the discipline entry comes last.
        foreach (var sheetEntry in sheetData)
          sh.desc.descriptions.Add(new EntryStringString {key = sheetEntry.Key, value = sheetEntry.Value});
        if (vSheet.HasViewDiscipline())
          sh.desc.descriptions.Add(new EntryStringString
            {key = @"Discipline", value = vSheet.Discipline.ToString()});

        // Only placed views that are suitable for 3D overlay and that have a compatible viewport
        // become SViewPort entries. The factory may also return null, and then the view is
        // skipped.
        foreach (var viewId in vSheet.GetAllPlacedViews())
        {
          if (!(document.GetElement(viewId) is View view) || !view.IsViewSuitableFor3DOverlay()) continue;

          var viewPort = GetCompatibleViewport(document, view, viewPorts);
          if (viewPort == null)
          {
            Log.Write(@"null viewport for sheet '{0}', view {1}", vSheet.Name, view.Name);
            continue;
          }

          var svPort = SViewPortFactory.Create(view, viewPort);
          if (svPort != null)
            sh.viewPorts.Add(svPort);
        }
      }
      catch (Exception ex)
      {
        Log.WriteError(@"FillSheetData", ex);
      }

      return sh;
    }

    /// <summary>
    /// Finds the viewport on the sheet that shows the given view. It returns null at once for views
    /// that fail the issue-binding check.
    /// </summary>
    private static Viewport GetCompatibleViewport(
      Document doc, View view, IEnumerable<ElementId> sheetViewports)
    {
      if (!CommonUtils.IsViewSuitableForIssueBinding(view)) return null;

      Viewport viewport = null;

      sheetViewports.FirstOrDefault
      (
        vpId =>
        {
          var vp = doc.GetElement(vpId) as Viewport;
          viewport = vp;
          return vp != null && vp.ViewId == view.Id;
        }
      );

      return viewport;
    }

    /// <summary>
    /// Copies the placeholder template from the install folder into the temp folder the first time
    /// it is needed. Later calls reuse the temp copy. A failed copy is only logged, and the temp
    /// path is returned anyway.
    /// </summary>
    private static string GetRevitTemplateFilePath()
    {
      var versionedRevitTemplate = "2018.rvt";
      var fvName = string.Empty;
      try
      {
        fvName = Path.Combine(Path.GetTempPath(), versionedRevitTemplate);

        if (File.Exists(fvName))
          return fvName;

        File.Copy(Path.Combine(CommonUtils.GetLighterLocation(),
          "Bin\\templates\\rvt\\" + versionedRevitTemplate), fvName);
      }
      catch (Exception ex)
      {
        Log.Write(@"Copy of template file failed: " + ex.Message);
      }

      return fvName;
    }

    /// <summary>
    /// Groups every sheet by document, with no batch window.
    /// </summary>
    private List<(string, List<SheetInfo>)> GetDocSheets(List<SheetInfo> sheetInfos, Document activeDoc)
    {
      return GetDocSheets(sheetInfos, activeDoc, 0, -1, out var _);
    }

    /// <summary>
    /// Sorts sheetInfos in place and splits the window [startSheetIdx, lastSheetIdx) into runs of
    /// consecutive sheets from the same document. Each run is returned with its document name.
    /// hasMoreData tells whether sheets remain after the window. A lastSheetIdx of zero or less
    /// means the whole list.
    /// </summary>
    private static List<(string, List<SheetInfo>)> GetDocSheets(List<SheetInfo> sheetInfos, Document activeDoc, int startSheetIdx, int lastSheetIdx, out bool hasMoreData)
    {
      var shi = new List<(string, List<SheetInfo>)>();

      // The active document sorts first, other documents follow by name, and sheets inside a
      // document are ordered by id. This order makes each document's sheets contiguous, so the
      // index windows of batched runs stay stable between runs.
      sheetInfos.Sort((a, b) =>
      {
        if (!a.Document.Equals(b.Document))
        {
          if (a.Document.Equals(activeDoc))
            return -1; // первым идёт активный документ
          if (b.Document.Equals(activeDoc))
            return 1;

          return SheetInfo.CompareByDocName(a, b);
        }

        return SheetInfo.CompareById(a, b);
      });

      int sheetCnt;
      // Example with 10 sorted sheets, start 4 and last 8. sheetCnt is 4, the window is indices 4
      // to 7, and hasMoreData is true. With last 12, the bound is clamped to 10 and hasMoreData
      // becomes false.
      if (lastSheetIdx > 0)
      {
        sheetCnt = lastSheetIdx - startSheetIdx;
        if (lastSheetIdx > sheetInfos.Count)
          lastSheetIdx = sheetInfos.Count;
        hasMoreData = lastSheetIdx < sheetInfos.Count;
      }
      else
      {
        lastSheetIdx = sheetInfos.Count;
        sheetCnt = sheetInfos.Count;
        hasMoreData = false;
      }

      Document curDoc = null;
      var lastBatchSheets = 0;
      var listStartIdx = startSheetIdx;
      // Walks the window and closes a group each time the document changes. The group is taken
      // from listStartIdx with the length of the run just ended.
      for (var i = startSheetIdx; i < lastSheetIdx; i++)
      {
        var viewInfo = sheetInfos[i];
        if (curDoc == null)
          curDoc = viewInfo.Document;
        else if (!viewInfo.Document.Equals(curDoc))
        {
          Log.Write(@"{0} : {1}", shi.Count, CommonUtils.GetDocName(curDoc)); // doc has sheets
          shi.Add((CommonUtils.GetDocName(curDoc), sheetInfos.GetRange(listStartIdx, lastBatchSheets)));

          curDoc = viewInfo.Document;
          sheetCnt -= lastBatchSheets;
          listStartIdx += lastBatchSheets;
          lastBatchSheets = 0;
        }

        ++lastBatchSheets;
        // sheetCnt shrinks only when a group is closed, so this stops the walk once earlier groups
        // have used up the count.
        if (sheetCnt <= 0)
          break;
      }

      // Emits the trailing group, which the loop never closes itself.
      if (lastBatchSheets > 0)
      {
        Log.Write(@"{0} : {1}", shi.Count, CommonUtils.GetDocName(curDoc)); // doc has sheets
        shi.Add((CommonUtils.GetDocName(curDoc), sheetInfos.GetRange(listStartIdx, lastBatchSheets)));
        sheetCnt -= lastBatchSheets;
      }

      return shi;
    }

    /// <summary>
    /// Gathers viewpoints into the project. With views_within_model, every 3D view of the host and
    /// its linked documents is added, with progress and cancellation checks. Otherwise only the
    /// home view is added, and only if the project has none yet.
    /// </summary>
    private bool ExportViewpoints(bool exportParamsViewsWithinModel, Document document, ralveto.Utils.ProgressHelper ph1,
      Evvirel.ProgressBar progress, float vpScale)
    {
      if (exportParamsViewsWithinModel)
      {
        var phGetViews = ph1.Child(vpScale, "Gathering viewpoints...");
        using (new ralveto.Utils.LogStopwatch("Gathering viewpoints",
          () => { phGetViews.SetValue(1.0f); }))
        {
          var progressViews = new ProgressViewsInfo();
          // Counts views before traversing, so each Tick can report a fraction of the real total.
          progressViews.Init(document, phGetViews);

          var sw = Stopwatch.StartNew();
          // The callback returns false once the progress bar is cancelled, so later linked
          // documents are not visited.
          CommonUtils.TraverseLinkDocs(document, Transform.Identity, (d, tr) =>
          {
            using (new ralveto.Utils.LogStopwatch(@"gathering views for doc : " + CommonUtils.GetDocId(d), null))
            {
              if(!progress.isCanceled)
                Add3dViews(d, progress, progressViews);

              if (progress.isCanceled) return false;
            }

            return true;
          });
        }
      }
      else
      {
        AddHomeViewpointIfNotExistInProject(document);
      }

      return false;
    }

    /// <summary>
    /// Precomputes batch sizes for resumable sheet export and stores them in the state file. A
    /// document's sheets are kept in one batch when the running total fits between 3/4 and 5/4 of
    /// the target size. A document too large for that is cut into full-size slices. When the batch
    /// sizes do not add up to sheetsCount, nothing is stored.
    /// </summary>
    private static void ComputeBatches(vimexp.ExportStateFile exportParamsState, IReadOnlyList<(string, List<SheetInfo>)> sortedViewsList2, int sheetsCount)
    {
      var batchSize = 0;
      var maxSheetBatchSz = exportParamsState.sheet_batch_size;
      // Targets below 10 produce no precomputed batches, so the state file keeps whatever batching
      // it already has.
      if (maxSheetBatchSz < 10) return; // no pre-computed batch

      // Example with a target of 40: potBatchMin is 30 and potBatchMax is 50, so a batch may grow
      // to 50 to avoid splitting a document.
      var potBatchMin = 3 * maxSheetBatchSz / 4; // в пределах этого 
      var potBatchMax = 5 * maxSheetBatchSz / 4; // можем брать из от площади в два раза больше

      // For small targets the tolerance becomes ±5 sheets. A target of 15 gives a window of 10 to
      // 20.
      if (maxSheetBatchSz < 20)
      {
        potBatchMin = maxSheetBatchSz - 5;
        potBatchMax = maxSheetBatchSz + 5;
      }

      // compute batches
      var batches = new List<int>();
      using (ralveto.Utils.LogStopwatch.New("compute batches"))
      {
        Log.Write($@"batch size={maxSheetBatchSz}");
        Log.Write(@"0: ");
        var sheetsInCurBatch = 0;

        void CloseCurrentBatch()
        {
          if (sheetsInCurBatch == 0) return;
          Log.Write($@"  size={sheetsInCurBatch}");
          batches.Add(sheetsInCurBatch);
          sheetsInCurBatch = 0;
        }

        string msgBuff = null;
        for (var j = 0; j < sortedViewsList2.Count; j++)
        {
          var (docPath, views) = sortedViewsList2[j];
          msgBuff = $@"  '{docPath}' ({views.Count})";
          var numSheets = views.Count;
          var potBatchStart = batchSize;
          batchSize += numSheets;
          // potBatchStart is the size of the batch before this document joins it. Trace with
          // target 40 and documents of 25 and 30: after the first, batchSize is 25. After the
          // second it is 55, which is above 50, and since 25 ≤ 30 a full batch of 40 is cut,
          // leaving 15. The final block then closes 15, giving batches [40, 15].
          while (batchSize > maxSheetBatchSz) // массовая отправка
          {
            // When the overflow passes the tolerance and the earlier part is already above
            // potBatchMin, that part is closed on its own and this document starts a fresh batch.
            // With a target of 40 and documents of 35 and 30, the result is [35, 30].
            if (batchSize > potBatchMax)
            {
              //увеличиваем потенциальный батч
              if (potBatchStart > potBatchMin)
              {
                // потенциальный батч анализировать не будем, закроем текущий и начнем новый с текущего листа
                sheetsInCurBatch = potBatchStart;
                potBatchStart = 0;
                batchSize = numSheets;
              }
              else
              {
                // The earlier part is too small to stand alone, so a full target-sized slice is
                // cut. The rest is carried over, and the while loop may cut again when it is still
                // above the target.
                batchSize -= maxSheetBatchSz;
                sheetsInCurBatch = maxSheetBatchSz;
                FlushLogMessage(ref msgBuff);
                msgBuff = $@"  '{docPath}'";
              }
            }
            else
            {
              // The total lies between the target and potBatchMax, so the whole document joins the
              // batch and the batch is closed. Documents of 20 and 25 with a target of 40 give
              // [45].
              sheetsInCurBatch = batchSize;
              batchSize = 0;
              FlushLogMessage(ref msgBuff);
            }

            CloseCurrentBatch();
            if (j < sortedViewsList2.Count - 1)
              Log.Write($@"{batches.Count}: ");
          }

          FlushLogMessage(ref msgBuff);
        }

        // Sheets left after the last document form the final batch.
        if (batchSize > 0)
        {
          if (sheetsInCurBatch != 0)
            Log.Warning(@"sheetsInCurBatch != 0 && num_sheets > 0");
          sheetsInCurBatch = batchSize;
        }

        CloseCurrentBatch();

        var sum1 = batches.Sum();
        // A mismatch means the batches would not cover each sheet exactly once, so custom batching
        // is left unset.
        if (sheetsCount != sum1)
        {
          Log.Warning($@"viewsid.Count({sheetsCount}) != total_batched_sheets({sum1}). Custom batching is turning off");
        }
        else
        {
          exportParamsState.SetBatches(batches);
        }
      }
    }

    /// <summary>
    /// Writes one log line per printed sheet. The line gives the document, the sheet name and
    /// UniqueId, the export mode, the target path and uid, and whether the sheet already existed.
    /// </summary>
    private void PrintSheetInfo(SheetInfo view, ViewSheet viewSheet, string docId, bool sheetExportedAsImage)
    {
      var sheetTypeStr = @"exported ";
      if (IsSheetBindingOnly || view.IsSheetCdeLinked)
      {
        sheetTypeStr += @"SHEET COORDINATES ONLY";
        if (view.IsSheetCdeLinked) sheetTypeStr += @" (CDE)";
      }
      else if (sheetExportedAsImage)
        sheetTypeStr += @"as IMAGE";
      else
        sheetTypeStr += @"as VECTOR";

      var sheetExisting = view.HasExisting ? @"existing sheet" : @"new sheet";
      var projectName = project.Name;
      Log.Write(docId + @"/" + viewSheet.UIName() + @" (" + viewSheet.UniqueId + @") " + sheetTypeStr + @" to " +
                view.EvvirelFullPath + @" (" + view.SheetImport.guid + @") [" + sheetExisting + @"]");
    }


    private readonly DWFXExportOptions _dwfxExportOptions;
    /// <summary>
    /// Set once per GetListOfPlans2D call and used by MT_exportDWFX to name its output files.
    /// </summary>
    private string _exportedVectorDocumentExtension;

    /// <summary>
    /// Carries the settings and counters for exporting sheets one document at a time. ViewsFoundSt
    /// is the global index of the next sheet. It starts at the batch start index and is written to
    /// the state file as sheets finish, so an interrupted run can resume.
    /// </summary>
    class SheetExportState
    {
      public vim.ExportParams ExportParams { get; set; }
      public bool MultithreadedExport { get; set; }
      public ralveto.Utils.ProgressHelper ProgressHelper { get; set; }
      public int ViewsFoundSt { get; set; }
      public int ViewsCount { get; set; }
      public int PrintedView { get; set; }
      public PlansExporter PlansExporter { get; set; }
      public Evvirel.ProgressBar ProgressBar { get; set; }
      public vimexp.ExportStateFile ExportParamsState { get; set; }
      

      /// <summary>
      /// Splits the document's sheets into vector and image lists and prints both with the parallel
      /// or the sequential exporters. They share one beforePrint callback, which fills sheet data
      /// on first use and returns true to request cancellation.
      /// </summary>
      public void ExportDocSheets(string docPath, List<SheetInfo> sheetInfos, DocHelper docHelper)
      {
        var sheetInfosVec = new List<SheetInfo>();
        var sheetInfosPng = new List<SheetInfo>();
        foreach (var sheetInfo in sheetInfos)
        {
          // IsVectorSheet decides by sheet id and document path. Any sheet it rejects is exported
          // as a PNG image.
          if (ExportParams.IsVectorSheet(sheetInfo.ElementId.IntegerValue, docPath)) sheetInfosVec.Add(sheetInfo);
          else sheetInfosPng.Add(sheetInfo);
        }

        // The sheet record is built lazily here, with the live ViewSheet from the opened document.
        // A null record is logged, and the exporters then skip that sheet.
        Func<SheetInfo, ViewSheet, bool, bool> beforePrint = (view, viewSheet, sheetExportedAsImage) =>
        {
          if (view.SheetImport == null)
          {
            using (new ralveto.Utils.LogStopwatch("FillSheetData"))
            {
              ProgressHelper.ExMessage = $@" {ViewsFoundSt + 1}/{ViewsCount} get info: {view.Name}";
              // In coordinates-only mode nothing is printed, so progress advances while the data
              // is filled. A false return from Inc means the user cancelled.
              if (PlansExporter.IsSheetBindingOnly && !ProgressHelper.Inc(1.0f / ViewsCount, ProgressHelper))
                return true; // cancel
              // Records that are not null are added to the exporter's sheet list, which defines
              // the sheets written to the project.
              view.SetSheet(PlansExporter.FillSheetData(viewSheet, ExportParams, sheetExportedAsImage), PlansExporter.project);
              if (view.SheetImport != null)
                PlansExporter.sheets.Items.Add(view.SheetImport);
              else
              {
                Log.Write($@"FillSheetData returns null");
                Log.Warning($@"sheet {view.Name} not exported (FillSheetData)");
              }
            }

            Log.Write("Processed view : {0}", ++PrintedView);
          }

          UpdateGui();
          PlansExporter.PrintSheetInfo(view, viewSheet, docHelper.DocId, sheetExportedAsImage);
          // When printing happens, progress advances here before the print. In coordinates-only
          // mode the sheet counts as done right away, and the index is saved because no afterPrint
          // follows.
          if (!PlansExporter.IsSheetBindingOnly)
          {
            ProgressHelper.ExMessage =
              $@" {ViewsFoundSt + 1}/{ViewsCount} printing: {(view.SheetImport != null ? view.SheetImport.name : @"null")}";
            if (!ProgressHelper.Inc(1.0f / ViewsCount, ProgressHelper))
              return true; // cancel
          }
          else if (!ProgressBar.isCanceled)
          {
            ++ViewsFoundSt;
            ExportParamsState.SetSheetIndex(ViewsFoundSt);
          }

          return false;
        };

        // The parallel exporters take no afterPrint callback. Instead, the index is advanced by
        // the whole list size after each pass and the state file is corrected if it differs.
        if (MultithreadedExport)
        {
          PlansExporter.MT_exportPNG(sheetInfosPng, docHelper.Document, ProgressHelper, beforePrint);
          if(!ProgressBar.isCanceled)
          {
            ViewsFoundSt += sheetInfosPng.Count;
            if (ExportParamsState.sheet_index != ViewsFoundSt)
            {
              Log.Write($@"png: export_params_state.sheet_index({ExportParamsState.sheet_index}) != views_found_ST({ViewsFoundSt})");
              ExportParamsState.SetSheetIndex(ViewsFoundSt);
            }
          }

          // With native PDF export requested, vector sheets go to MT_exportPDF. Otherwise a single
          // DWFX or DWF export covers the whole list.
          if (ExportFlags.HasFlag(vim.ExportParams.ExportFlags.export_pdf_revit))
            PlansExporter.MT_exportPDF(sheetInfosVec, docHelper.Document, beforePrint);
          else
            PlansExporter.MT_exportDWFX(sheetInfosVec, PlansExporter._dwfxExportOptions, docHelper.Document, beforePrint,
              ExportParams.export_dwf_to_pdf);

          if(!ProgressBar.isCanceled)
          {
            ViewsFoundSt += sheetInfosVec.Count;
            if (ExportParamsState.sheet_index != ViewsFoundSt)
            {
              Log.Write($@"dwfx: export_params_state.sheet_index({ExportParamsState.sheet_index}) != views_found_ST({ViewsFoundSt})");
              ExportParamsState.SetSheetIndex(ViewsFoundSt);
            }
          }
        }
        else
        {
          // The sequential exporters call afterPrint once per successfully printed sheet, so the
          // saved index advances one sheet at a time.
          var afterPrint = new Action(() =>
          {
            if (!ProgressBar.isCanceled)
            {
              ++ViewsFoundSt;
              ExportParamsState.SetSheetIndex(ViewsFoundSt);
            }
          });

          PlansExporter.ExportPng(sheetInfosPng, docHelper.Document, beforePrint, afterPrint, ExportFlags);
          PlansExporter.ExportVectorSheets(sheetInfosVec, PlansExporter._dwfxExportOptions, docHelper.Document,
            beforePrint, afterPrint, ExportFlags);
        }
      }

      public vim.ExportParams.ExportFlags ExportFlags { get; set; }
    }
    /// <summary>
    /// Runs the whole export. It gathers viewpoints once, collects printable and non-duplicate
    /// sheets, selects the current batch, and exports each document's sheets, opening other
    /// documents detached while a placeholder is active. Its finally block closes shadow documents,
    /// reopens the main document when needed, and saves statistics and existing uids. Errors become
    /// the returned ResultInfo, cancellation returns the error result, and warningMessage lists the
    /// sheets skipped for name collisions.
    /// </summary>
    public ResultInfo GetListOfPlans2D(vim.ExportParams exportParams, List<ViewSheet> selectedSheets, Document mainDocument,
      Evvirel.ProgressBar progress, bool multithreadedExport, out string warningMessage)
    {
      Evvirel.RevitToEvvirel.Previews_SetProjectPath(project.Prj4_FolderPath());
      // When DWF-to-PDF conversion is on, the parallel DWF export names its outputs .pdf, because
      // the converted file is the one that is kept.
      _exportedVectorDocumentExtension = exportParams.export_dwf_to_pdf ? PdfExtension : DwfxExtension;

      warningMessage = "";
      var result = ResultInfo.Ok;
      var errorResults = new ResultInfo(amazon.lib.Result.error);

      try
      {
        sheets.Items = new List<vim.SSheetImport>();
        // projectPath starts as the main document's name. If a local copy is mapped for it, the
        // mapped path is used, which is the one later passed to ReloadShadowDoc when the main
        // document is reopened.
        var projectPath = CommonUtils.GetDocName(mainDocument);
        CommonUtils.A360SearchingLocalCopyForProject();
        if (CommonUtils.LinkPathToAbsolutePath.ContainsKey(CommonUtils.GetDocName(mainDocument)))
            CommonUtils.LinkPathToAbsolutePath.TryGetValue(CommonUtils.GetDocName(mainDocument), out projectPath);

        // active_doc wraps the main document, and shadow_doc starts as the same object. Later,
        // shadow_doc may point to a detached copy of another document, and the finally block
        // compares the two to decide what to close.
        var active_doc = new DocHelper {Document = mainDocument};
        var shadow_doc = active_doc;
        var active_doc_needReload = false;
        var openedWorkets = new HashSet<Guid>();

        // The unique ids of worksets open in the main document are recorded, so reopened documents
        // open those worksets and no others.
        var worksets = new FilteredWorksetCollector(mainDocument);
        foreach (var workset in worksets)
          if (workset.IsOpen)
            openedWorkets.Add(workset.UniqueId);

        // The state file in the current branch folder persists across runs. It holds whether views
        // are done, the next sheet index, batch sizes, existing uids and statistics.
        var export_params_state = new vimexp.ExportStateFile(project.CurrentBranchFolderPath());

        // Existing uids are reloaded only when sheets are not merged, which is the only mode in
        // which FillSheetData uses them.
        if (!exportParams.overwrite_sheets_with_same_name)
        {
          ExistingSheets.Clear();
          ExistingSheets.UnionWith(export_params_state.existingSheets);
        }

        using (new ScopedLifetime<bool>(x => Evvirel.RevitToEvvirel.InternalInstance.IgnorePrintingSettingsChangedForShadedViewsMessage = x, true))
        {
          // Adapts the progress bar to a ProgressHelper. It appends ExMessage to the message when
          // present and returns false once the bar is cancelled.
          var progress2 = new ralveto.Utils.ProgressHelper(
            arg => { progress.Step(arg.Value, arg.Message + (string.IsNullOrEmpty(arg.ExMessage) ? "" : @" : " + arg.ExMessage)); return !progress.isCanceled; },
            "",
            progress.Current, 1.0f);

          var ph1 = progress2.Child(project.progressSettings.tm_views_and_sheets, @"views_and_sheets");

          // The fraction of the views-and-sheets budget given to viewpoint gathering. For example,
          // 20 over 100 gives 0.2.
          var vpScale = project.progressSettings.tm_views / project.progressSettings.tm_views_and_sheets;

          // First() throws when the main document has no sheet view family type. The outer catch
          // then turns that exception into the result.
          var sheetType = new FilteredElementCollector(mainDocument)
            .OfClass(typeof(ViewFamilyType))
            .Select(elem => new {elem, type = elem as ViewFamilyType})
            .Where(a => a.type.ViewFamily == ViewFamily.Sheet)
            .Select(a => a.type)
            .First();

          _sheetCategoryName = sheetType.FamilyName;

          // Viewpoints are gathered only on the first run. Marking them complete keeps later
          // batched runs from adding them again.
          if (!export_params_state.views_completed)
          {
            ExportViewpoints(
              exportParams.views_within_model,
              mainDocument,
              ph1,
              progress,
              vpScale);

            export_params_state.SetViews();
          }

          // Nothing more is done when sheets are off or none are selected, and that counts as
          // success.
          if (!exportParams.sheets || selectedSheets == null || selectedSheets.Count == 0)
            return new ResultInfo(amazon.lib.Result.success);

          var sw = Stopwatch.StartNew();
          var hasMoreData = false;
          try
          {
            try
            {
              var doPhase2 = ph1.Child(project.progressSettings.tm_sheets, "Sheets");

              if (progress.Step(-1, "Gathering sheets info..."))
                return errorResults;
              UpdateGui();

              var sheetsForView = new List<SheetInfo>();
              var banedSheets = new List<ViewSheet>();
              // Maps each GetSheetName key to the first sheet that claimed it. A later sheet with
              // the same key is listed in banedSheets and not exported.
              var doublesSheetsStat = new Dictionary<string, ViewSheet>();
              using (new ralveto.Utils.LogStopwatch(@"gathering sheets info"))
              {
                var counter = 0;
                foreach (var viewSheet in selectedSheets)
                {
                  if (progress.isCanceled)
                    return errorResults;

                  ++counter;

                  // Sheets that cannot be printed are only logged. They appear neither in the
                  // export nor in the collision warning.
                  if (!viewSheet.CanBePrinted)
                  {
                    Log.Write("sheet '{1}::{0}' can't be printed", viewSheet.Name, Path.GetFileNameWithoutExtension(CommonUtils.GetDocName(viewSheet.Document)));
                    continue;
                  }

                  var sheetName = GetSheetName(viewSheet);
                  if (!doublesSheetsStat.ContainsKey(sheetName))
                  {
                    doublesSheetsStat.Add(sheetName, viewSheet);

                    sheetsForView.Add(new SheetInfo(viewSheet.Document)
                    {
                      ElementId = viewSheet.Id,
                      Name = viewSheet.UIName()
                    });
                  }
                  else
                  {
                    // duplicate collision
                    doublesSheetsStat.TryGetValue(sheetName, out var existingSheet);
                    Log.Write(@"'{0}' from '{1}' already exist at '{2}'", sheetName,
                      Path.GetFileNameWithoutExtension(CommonUtils.GetDocName(viewSheet.Document)),
                      existingSheet == null ? "Unknown" : Path.GetFileNameWithoutExtension(CommonUtils.GetDocName(existingSheet.Document)));
                    banedSheets.Add(viewSheet);
                  }
                }
              }

              if (progress.isCanceled)
                return errorResults;

              // Returns success when there are no sheets to export and none already gathered.
              if (sheets.Items.Count == 0 && sheetsForView.Count == 0)
                return new ResultInfo(amazon.lib.Result.success);

              // Sheet folders are prepared only on the first sheet step, so files written by
              // earlier batches survive resumed runs.
              if (export_params_state.FirstSheetStep)
                PrepareSheetsFolders();

              if (progress.Step(-1, "Exporting sheets images..."))
                return errorResults;

              UpdateGui();

              var activeDocument = mainDocument.ActiveView;

              UpdateGui();

              var sheetsCount = sheetsForView.Count;
              var phDoSheets = doPhase2;

              using (var swExport = new ralveto.Utils.LogStopwatch("exporting docs images", () =>
              {
                if (!CommonUtils.IsNightExport)
                  phDoSheets.SetValue(1.0f);
              }))
              using (var filesScanner = multithreadedExport
                ? ExportedFilesScanner.Create(exportParams.exportFlags, ImageOptionsFilePath, phDoSheets, sheetsCount, export_params_state)
                : null)
              {
                // Converting DWF to PDF replaces whatever vector flag was selected with
                // export_dwf_to_pdf alone. The other flags stay as they were.
                var exportFlags = exportParams.exportFlags;
                if (exportParams.export_dwf_to_pdf)
                {
                  exportFlags &= ~VectorExportFlags;
                  exportFlags |= vim.ExportParams.ExportFlags.export_dwf_to_pdf;
                }

                // With skipVectorSheets set, sheets get their coordinate data but nothing is
                // printed. This covers image sheets as well, since both exporters check the same
                // flag.
                IsSheetBindingOnly = exportFlags.HasFlag(vim.ExportParams.ExportFlags.skipVectorSheets);
                filesScanner?.AsyncStart();

                Log.Write("exporting path : '{0}'", ImageOptionsFilePath);
                Log.Write("{0, -44} {1}", "- Revit version:", Evvirel.RevitToEvvirel.InternalInstance.ControlledApplication.VersionName);
                Log.Write("{0, -44} {1}", "- Merge similar sheets from different files:", ralveto.Extensions2.OnOff(exportParams.overwrite_sheets_with_same_name));
                Log.Write("{0, -44} {1}", "- Use parallel sheet export:", ralveto.Extensions2.OnOff(multithreadedExport));
                Log.Write("{0, -44} {1}", "- Use vector printer:", SheetVectorTypeForLog(exportFlags, true));
                Log.Write("{0, -44} {1}", "- Export sheet coordinates only:", ralveto.Extensions2.OnOff(IsSheetBindingOnly));

                var docId = shadow_doc.DocName;

                // Batches are computed once, on the first step, and only when custom batching is
                // enabled and a batch size is set. Logging is disabled while sorting because
                // GetDocSheets logs each group.
                if (export_params_state.FirstSheetStep && ralveto.Utils.GlobalConfig.SettingsInstance.RevitCustomSheetBatch &&
                    export_params_state.sheet_batch_size > 0)
                {
                  // computed batches at the first step
                  List<(string, List<SheetInfo>)> docSheets;
                  using (Log.DisableInScope())
                  {
                    docSheets = GetDocSheets(sheetsForView, shadow_doc.Document);
                  }

                  ComputeBatches(export_params_state, docSheets, sheetsForView.Count);
                }

                int firstSheetIdx;
                int maxBatchSheets;
                // With a batch size, the window runs from the saved sheet index for one batch
                // length. For example, index 40 and size 20 give sheets 40 to 59. Without a batch
                // size, every sheet is exported.
                if (export_params_state.sheet_batch_size != 0)
                {
                  firstSheetIdx = export_params_state.sheet_index;
                  maxBatchSheets = export_params_state.sheet_index + export_params_state.sheet_batch_size;
                  Log.Write($@"Export range: {firstSheetIdx}..{maxBatchSheets}");
                }
                else
                {
                  firstSheetIdx = 0;
                  maxBatchSheets = -1;
                }

                var sortedViewsList2 = GetDocSheets(sheetsForView, shadow_doc.Document,
                  firstSheetIdx, maxBatchSheets,
                  out hasMoreData);

                // An empty window means an earlier run already exported every sheet.
                if (sortedViewsList2.Count == 0) // no more sheets
                  return new ResultInfo(amazon.lib.Result.success);

                var rvtEmptyFile = GetRevitTemplateFilePath();
                // The main document must be swapped out unless the batch is exactly one group
                // belonging to it. The placeholder is activated right away only when the first
                // group is from another document, because otherwise the main document is used
                // first.
                if (sortedViewsList2.Count != 1 || sortedViewsList2[0].Item1 != docId)
                {
                  active_doc_needReload = true;
                  if (sortedViewsList2[0].Item1 != docId) // switch to template
                    active_doc.CloseAndActivatePlaceholder(rvtEmptyFile);
                }

                // Paired with LinksOperation(true) in the finally block, which runs after every
                // document has been handled.
                CommonUtils.LinksOperation(false);

                var sheetExportState = new SheetExportState();
                sheetExportState.ExportParams = exportParams;
                sheetExportState.ExportParamsState = export_params_state;
                sheetExportState.MultithreadedExport = multithreadedExport;
                sheetExportState.ProgressHelper = phDoSheets;
                sheetExportState.PrintedView = 0;
                sheetExportState.PlansExporter = this;
                sheetExportState.ViewsCount = sheetsForView.Count;
                // Starting at firstSheetIdx keeps the saved sheet index global across batches
                // instead of relative to this batch.
                sheetExportState.ViewsFoundSt = firstSheetIdx;
                sheetExportState.ExportFlags = exportFlags;
                sheetExportState.ProgressBar = progress;

                foreach (var (pp, sheetInfos)  in sortedViewsList2)
                {
                  // A group from another document needs that document opened detached. The active
                  // document is closed first unless it is already the placeholder.
                  if (active_doc_needReload && docId != pp)
                  {
                    var swReload = sw.ElapsedMilliseconds;

                    try
                    {
                      var act_doc_pathName = CommonUtils.GetDocName(CommonUtils.UiApplication.ActiveUIDocument.Document);
                      if ((rvtEmptyFile != act_doc_pathName) && CommonUtils.UiApplication.ActiveUIDocument.Document.IsValidObject)
                      {
                        using (new ralveto.Utils.LogStopwatch("close active document : " + act_doc_pathName))
                        {
                          var doc = CommonUtils.UiApplication.ActiveUIDocument.Document;
                          CommonUtils.UiApplication.OpenAndActivateDocument(rvtEmptyFile);
                          CommonUtils.RelinquishDocument(doc);
                          doc.Close(false);
                        }
                      }
                    }
                    catch (Exception ex)
                    {
                      Log.Write(ex.ToString());
                    }

                    Document s_doc = null;
                    // A document that fails to open is skipped together with its sheets. Those
                    // sheets never advance ViewsFoundSt.
                    var reloaded = ReloadShadowDoc(pp, openedWorkets, ref s_doc, false);
                    export_params_state.StatsAddDocReload(sw.ElapsedMilliseconds - swReload);
                    if (!reloaded)
                      continue;
                    shadow_doc = new DocHelper {Document = s_doc};
                  }

                  var docId2 = shadow_doc.DocId;

                  using (var swShet = new ralveto.Utils.LogStopwatch(@"doc: '" + docId2 + "'"))
                    try
                    {
                      try
                      {
                        // An exception from one document is stored on its stopwatch log entry
                        // instead of being rethrown, so the next documents still export.
                        sheetExportState.ExportDocSheets(pp, sheetInfos, shadow_doc);
                      }
                      catch (Exception ex)
                      {
                        swShet.ExtInfo = ex.ToString();
                        swShet.ExceptionWasThrown = true;
                      }
                    }
                    finally
                    {
                      export_params_state.StatsAddSheets(sheetInfos.Count, swShet.ElapsedMilliseconds);
                      // After each document, the shadow copy is closed and the placeholder
                      // activated. This is skipped when no swapping is needed, when the run was
                      // cancelled, or when the document is no longer valid.
                      if (active_doc_needReload && !progress.isCanceled)
                        if (shadow_doc.IsValid)
                        {
                          using (new ralveto.Utils.LogStopwatch("close shadow document: '" + shadow_doc.DocName + @"'"))
                          {
                            var swShadow1 = sw.ElapsedMilliseconds;
                            shadow_doc.CloseAndActivatePlaceholder(rvtEmptyFile);
                            export_params_state.StatsAddDocReload(sw.ElapsedMilliseconds - swShadow1);
                          }
                        }
                    }

                  if (progress.isCanceled)
                  {
                    Log.Write(@"docs enumerating cancelled");
                    break;
                  }
                } // foreach doc

                // Reports how many sheets this run advanced past its starting index.
                swExport.ExtInfo = @"(" + (sheetExportState.ViewsFoundSt - firstSheetIdx) + @" sheets exported)";

                // Records whether a later run must continue with the next batch.
                export_params_state.SetHasMoreSheets(hasMoreData);
                if (hasMoreData)
                  swExport.ExtInfo += @" (hasMoreData)";
              }

              if (progress.isCanceled)
                return errorResults;

              // Builds the warning for sheets dropped due to name collisions. Entries whose sheet
              // object is no longer valid are left out.
              if (banedSheets.Count > 0)
              {
                var warning = new StringBuilder("Some sheets skipped due name collision.");
                warning.AppendLine("");
                warning.AppendLine("Sheet(s):");
                foreach (var banedSheet in banedSheets)
                {
                  if (!banedSheet.IsValidObject) continue;

                  doublesSheetsStat.TryGetValue(GetSheetName(banedSheet), out var existingSheet);
                  warning.AppendFormat("'{0}' from '{1}' already exist at '{2}'\n", GetSheetName(banedSheet),
                    CommonUtils.GetDocId(banedSheet.Document),
                    existingSheet == null ? "Unknown" : CommonUtils.GetDocId(existingSheet.Document));
                }

                warningMessage = warning.ToString();
              }
            }
            catch (Exception ex)
            {
              Log.WriteError("GetListOfPlans2D_0", ex);
              result = progress.isCanceled ? errorResults : ResultInfo.FromException(ex, nameof(GetListOfPlans2D));
            }
          }
          finally
          {
            try
            {
              // The main document is reopened only if it was both marked for swapping and actually
              // closed through active_doc.
              var needReload = active_doc_needReload && active_doc.NeedReload;
              // During night export the main document is reopened only when more batches follow
              // and the run was not cancelled.
              if (CommonUtils.IsNightExport)
              {
                if (!hasMoreData || progress.isCanceled)
                  needReload = false;
              }

              var swDocsUn = sw.ElapsedMilliseconds;
              // A shadow copy still open here, for example after cancellation, is closed without
              // activating the placeholder.
              if (shadow_doc != active_doc && shadow_doc.IsValid)
                shadow_doc.Close();

              if (needReload)
              {
                var actDoc = CommonUtils.UiApplication.ActiveUIDocument.Document;
                Document s_doc = null;

                // The main document is reopened attached and activated. Only if that succeeds is
                // the previously active document, the placeholder, closed.
                if (ReloadShadowDoc(projectPath, openedWorkets, ref s_doc, true))
                {
                  try
                  {
                    actDoc.Close(false);
                  }
                  catch (Exception ex)
                  {
                    Log.WriteError("template_doc.Close", ex);
                  }
                }

                export_params_state.StatsAddDocReload(sw.ElapsedMilliseconds - swDocsUn);
              }

              CommonUtils.LinksOperation(true);
            }
            catch (Exception ex)
            {
              Log.WriteError("sheets worksets", ex);
            }

            export_params_state.PrintSheetStats();

            // Saves the plain uids handed out in this run, so the next batch does not reuse them.
            if (!exportParams.overwrite_sheets_with_same_name)
              export_params_state.SetExistingSheets(ExistingSheets.ToList());
          }
        }
      }
      catch (Exception ex)
      {
        result = progress.isCanceled ? errorResults : ResultInfo.FromException(ex, nameof(GetListOfPlans2D));
        Log.WriteError(nameof(GetListOfPlans2D), ex);
      }

      return result;
    }

    private static bool DoExportAsNativePdf(Document docForExport, string folder, string fileName, ViewSet vs)
    {
      return false;
    }

    /// <summary>
    /// Writes one DWFX file named fileName into folder with the given options and returns Revit's
    /// success result.
    /// </summary>
    private static bool DoExportAsDwfx(Document docForExport, string folder, string fileName, ViewSet vs, DWFXExportOptions dwfxOpt)
    {
      return docForExport.Export(folder, fileName, vs, dwfxOpt);
    }

    private static bool DoExportAsDwf(Document docForExport, string folder, string fileName, ViewSet vs,
      DWFExportOptions dwfxOpt)
    {
      return docForExport.Export(folder, fileName, vs, dwfxOpt);
    }

    /// <summary>
    /// Creates a thumbnail for a PNG sheet. The image comes from TempFilePath when it is set, and
    /// otherwise from the name derived from the sheet record. A missing file is logged and no
    /// thumbnail is made.
    /// </summary>
    private void MakePngPreview(SheetInfo sheetInfo)
    {
      var caption = sheetInfo.SheetImport.TempFilePath;
      string fileCaption;
      if (string.IsNullOrEmpty(caption))
      {
        fileCaption = vimexp.SViewPoints.getSheetImageFileName(sheetInfo.SheetImport, SheetCategoryName, @".png");
        caption = Path.Combine(ImageOptionsFilePath, fileCaption);
      }
      else
        fileCaption = Path.GetFileName(caption);

      if(!File.Exists(caption))
      {
        Log.Write($@"sheet file not found : '{fileCaption}'");
        return;
      }
      var imgPath = GetThumbPath(fileCaption);
      // The thumbnail is 248 pixels wide and keeps the aspect ratio with integer arithmetic. A
      // 2480×1754 image becomes 248×175.
      using (var bmp = new Bitmap(caption))
      using (var tuple = new Bitmap(bmp, new Size(248, bmp.Size.Height * 248 / bmp.Size.Width)))
        tuple.Save(imgPath);
    }

    /// <summary>
    /// Prints one sheet to a vector file named fileName in the image folder. It stores the
    /// resulting path in the sheet record and queues preview or PDF conversion work for files that
    /// exist. The return value is the export call's success flag.
    /// </summary>
    private bool ExportSingleVector(Document docForExport, string fileName,
      ViewSet viewSet, SheetInfo sheetInfo, DWFXExportOptions dwfxOpt, vim.ExportParams.ExportFlags exportFlags)
    {
      var success = false;
      var fileExists = false;
      var fullFileName = Path.Combine(ImageOptionsFilePath, fileName);
      PrinterManager printerManager = new PrinterManager(exportFlags);
      // PrinterManager may change the requested flags. Masking keeps only vector bits, and the
      // branches below match only when exactly one expected bit, or none, remains.
      exportFlags = printerManager.ExportFlags & VectorExportFlags;
      // The DWF path writes a .dwf file and asks for conversion to a .pdf of the same base name.
      // The record points at the PDF before conversion is even requested.
      if (exportFlags == vim.ExportParams.ExportFlags.export_dwf_to_pdf)
      {
        success = DoExportAsDwf(docForExport, ImageOptionsFilePath, fileName, viewSet, dwfxOpt);
        if (success)
        {
          var dwfFileName = ralveto.Utils.ChangeExtension(fullFileName, DwfExtension);
          var pdfFileName = ralveto.Utils.ChangeExtension(fullFileName, PdfExtension);
          sheetInfo.SheetImport.TempFilePath = pdfFileName;
          fileExists = File.Exists(dwfFileName);

          if (fileExists)
            Evvirel.RevitToEvvirel.ConvertDwfToPdf_Request(dwfFileName, pdfFileName);
        }
      }
      else if (exportFlags == vim.ExportParams.ExportFlags.export_dwfx || exportFlags == vim.ExportParams.ExportFlags.export_empty)
      {
        // DWFX is also used when no vector flag is set at all.
        success = DoExportAsDwfx(docForExport, ImageOptionsFilePath, fileName, viewSet, dwfxOpt);
        if (success)
        {
          var dwfxFileName = ralveto.Utils.ChangeExtension(fullFileName, DwfxExtension);
          sheetInfo.SheetImport.TempFilePath = dwfxFileName;
          fileExists = File.Exists(dwfxFileName);
          if (fileExists)
            Evvirel.RevitToEvvirel.Previews_Request(dwfxFileName);
        }
      } 
      else if (exportFlags == vim.ExportParams.ExportFlags.export_pdf_revit)
      {
        // NATIVE REVIT PDF
        success = DoExportAsNativePdf(docForExport, ImageOptionsFilePath, fileName, viewSet);
        if (success)
        {
          var pdfFileName = ralveto.Utils.ChangeExtension(fullFileName, PdfExtension);
          sheetInfo.SheetImport.TempFilePath = pdfFileName;
          fileExists = File.Exists(pdfFileName);
          if (fileExists)
            Evvirel.RevitToEvvirel.Previews_Request(pdfFileName);
        }
      }
      else
      {
        // Any other combination is printed to PDF through PrinterManager.
        Log.Warning($@"Unexpected exportFlags({exportFlags}). DoExportToPDF");
        success = printerManager.DoExportToPdf(docForExport, ImageOptionsFilePath, fileName, viewSet);
        if (success)
        {
          var pdfFileName = ralveto.Utils.ChangeExtension(fullFileName, PdfExtension);
          sheetInfo.SheetImport.TempFilePath = pdfFileName;
          fileExists = File.Exists(pdfFileName);
          if (fileExists)
            Evvirel.RevitToEvvirel.Previews_Request(pdfFileName);
        }
      }

      // A reported success with no file on disk is only logged. The method still returns true.
      if (success)
      {
        if (!fileExists)
          Log.Write(@"sheet file not found : '{0}'", fileName);
      }
      else
      {
        Log.Write(@"WARNING sheets from document '{0}' not exported", CommonUtils.GetDocId(docForExport));
        Log.Warning($@"sheet {sheetInfo.Name} not exported");
      }

      return success;
    }

    /// <summary>
    /// Names the vector format for logs. Flags are checked in a fixed order and the first match
    /// wins. ext selects the upper-case label that tells PDF printers apart.
    /// </summary>
    private static string SheetVectorTypeForLog(vim.ExportParams.ExportFlags exportFlags, bool ext = false)
    {
      if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.export_dwfx))
        return ext ? @"DWFX" :  @"dwfx";
      if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.export_dwf_to_pdf))
        return ext ? @"DWF" :  @"dwf";

      if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.export_pdf_adobe))
        return ext ? @"PDF_ADOBE" :  @"pdf";
      if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.export_pdf_bluebeam))
        return ext ? @"PDF_BLUEBEAM" :  @"pdf";
      if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.export_pdf_cute))
        return ext ? @"PDF_CUTE" :  @"pdf";
      if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.export_pdf_bullzip))
        return ext ? @"PDF_BULLZIP" :  @"pdf";
      if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.export_pdf_revit))
        return ext ? @"PDF_REVIT" :  @"pdf";

      return @"unknown type (" + exportFlags.ToString() + ")";
    }

    /// <summary>
    /// Prints vector sheets one at a time inside a transaction that is always rolled back. Anything
    /// changed while printing is discarded. A failure on one sheet is logged and the rest continue.
    /// The method returns true, including when beforePrint cancels.
    /// </summary>
    private bool ExportVectorSheets(List<SheetInfo> viewsForExport, DWFXExportOptions dwfxOpt,
      Document docForExport, Func<SheetInfo, ViewSheet, bool, bool> beforePrint, Action afterPrint, vim.ExportParams.ExportFlags exportFlags)
    {
      if (docForExport == null)
        throw new ArgumentNullException(@"docForExport");

      if (docForExport == null)
        throw new ArgumentNullException(@"docForExport");

      using (var trans = new Transaction(docForExport, "Print vector sheets"))
      {
        try
        {
          trans.Start();

          // When the passed document is no longer valid, the document recorded with the first
          // sheet is used instead. An empty list then throws, and the outer catch logs it.
          if (docForExport == null || !docForExport.IsValidObject)
            docForExport = viewsForExport.ElementAt(0).Document;

          foreach (var info in viewsForExport)
          {
            try
            {
              var elem = docForExport.GetElement(info.ElementId);
              var viewSheet = elem as ViewSheet;
              using (new ralveto.Utils.LogStopwatch(info.Name))
              {
                // Each sheet gets a fresh random file name, so outputs from different sheets and
                // documents cannot overwrite each other.
                var guid = Guid.NewGuid().ToString(@"n");
                var viewSet = new ViewSet();

                if (viewSheet != null)
                {
                  // beforePrint fills the record and returns true to cancel. Cancelling stops the
                  // whole list, not just this sheet.
                  if (beforePrint != null && beforePrint(info, viewSheet, false))
                    return true; // cancel

                  // Sheets whose record could not be built, coordinates-only runs and sheets
                  // linked through the CDE are not printed. The record from beforePrint is kept
                  // for the first two cases.
                  if (info.SheetImport == null) 
                    continue;

                  if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.skipVectorSheets)) continue;

                  if (info.IsSheetCdeLinked)
                  {
                    Log.Write("skip printing cde-linked sheet");
                    continue;
                  }

                  viewSet.Insert(viewSheet);
                  using (new ralveto.Utils.LogStopwatch(@"print " + SheetVectorTypeForLog(exportFlags)))
                  {
                    if (ExportSingleVector(docForExport, guid, viewSet,
                      info, dwfxOpt, exportFlags))
                    {
                      afterPrint?.Invoke();
                    }
                  }
                }
                else
                {
                  if (elem == null)
                    Log.Write("sheet '{0}' not found at document", info.ElementId);
                  else
                    Log.Write("element '{0}' is not ViewSheet ({1})", info.ElementId, elem.ToString());
                }
              }
            }
            catch (Exception ex)
            {
              Log.Write(@"Sheet not exported :  [{0}]", ex.ToString());
              Log.Warning(string.Format("sheet {0} not exported", info.Name));
            }
          }
        }
        catch (Exception ex)
        {
          Log.Write(@"Sheets from document {0} not exported :  [{1}]", CommonUtils.GetDocId(docForExport), ex.ToString());
        }
        finally
        {
          trans.RollBack();
        }
      }

      return true;
    }

    /// <summary>
    /// Exports sheets as 150 DPI PNG images one by one. Each image is renamed to a random file name
    /// that is stored in the record, and a thumbnail is made from it. Sheets missing from the
    /// document are skipped, and errors on one sheet are logged before moving to the next.
    /// </summary>
    private bool ExportPng(List<SheetInfo> viewsForExport, Document docForExport, 
      Func<SheetInfo, ViewSheet, bool, bool> beforePrint, Action afterPrint, vim.ExportParams.ExportFlags exportFlags)
    {
      float sheetsPrinted = 0;
      foreach (var view in viewsForExport)
      {
        using (new ralveto.Utils.LogStopwatch(view.Name))
        {
          ++sheetsPrinted;
          try
          {
            if(docForExport == null || !docForExport.IsValidObject)
              docForExport = view.Document;

            // A sheet whose id is not a ViewSheet in this document is skipped before beforePrint
            // runs, so no record is built for it.
            if (!(docForExport.GetElement(view.ElementId) is ViewSheet viewSheet))
            {
              Log.Write("ViewSheet with id={0} not found", view.ElementId);
              continue;
            }
            if (beforePrint != null && beforePrint(view, viewSheet, true))
              return true; // cancel

            if (view.SheetImport == null)
              continue;

            // The record is kept, but no image is printed, when only coordinates are wanted or the
            // sheet is CDE-linked.
            if (exportFlags.HasFlag(vim.ExportParams.ExportFlags.skipVectorSheets) || view.IsSheetCdeLinked)
              continue;

            // Exports exactly this one sheet as a PNG at 150 DPI and 64 percent zoom into the
            // image folder. The trailing backslash makes FilePath name the folder.
            var imageOptions = new ImageExportOptions
            {
              HLRandWFViewsFileType = ImageFileType.PNG,
              ImageResolution = ImageResolution.DPI_150,
              ExportRange = ExportRange.SetOfViews,
              ShouldCreateWebSite = false,
              ZoomType = ZoomFitType.Zoom,
              Zoom = 64,
              FilePath = ImageOptionsFilePath + "\\"
            };

            using (imageOptions)
            {
              imageOptions.SetViewsAndSheets(new List<ElementId> { view.ElementId});

              try
              {
                using (new ralveto.Utils.LogStopwatch(@"print png"))
                {
                  docForExport.ExportImage(imageOptions);
                  afterPrint?.Invoke();
                }
              }
              catch (Autodesk.Revit.Exceptions.InternalException ex)
              {
                Log.Write(@"Sheet not exported : [{0}]", ex.Message);
                Log.Warning($@"sheet {view.Name} not exported");
                var idx = sheets.Items.FindIndex(sh => sh.id == view.ElementId.IntegerValue);
                sheets.Items.RemoveAt(idx);
              }
            }

            // ExportImage names its output by ImageExportOptions.GetFileName. The file is moved to
            // a random name so that names derived from sheet titles do not clash within the
            // folder.
            var realName = ralveto.Utils.ChangeExtension(
              Path.Combine(ImageOptionsFilePath, ImageExportOptions.GetFileName(docForExport, view.ElementId)),
              SSheet.IMAGE_EXT);
            var tempFile = Path.Combine(ImageOptionsFilePath, Guid.NewGuid().ToString(@"n") + SSheet.IMAGE_EXT);

            view.SheetImport.TempFilePath = tempFile;

            ralveto.Utils.TryMove(realName, tempFile, ImageOptionsFilePath);

            using (new ralveto.Utils.LogStopwatch(@"export sheet thumb"))
            {
              MakePngPreview(view);
            }
          }
          catch (Exception ex)
          {
            Log.Write(@"WARNING sheet '{0}' not exported [{1}]", view.ElementId, ex.Message);
            Log.Warning($@"sheet {view.Name} not exported");
          }
        }
      }

      return true;
    }

    /// <summary>
    /// Opens the document at sheetPath, using a mapped local copy when one exists, and reopens only
    /// the worksets whose unique ids are in guids. With activate, it opens and activates the
    /// document attached to central. Otherwise it opens a detached copy that keeps its worksets and
    /// returns it through shadowDocument. Failures are logged and return false.
    /// </summary>
    private static bool ReloadShadowDoc(string sheetPath, ICollection<Guid> guids, ref Document shadowDocument, bool activate)
    {
      using (new ralveto.Utils.LogStopwatch($@"reloadShadowDoc: '{Path.GetFileName(sheetPath)}'"))
      {
        // The dialog flag is set only while the document opens and is restored in finally,
        // whatever the outcome.
        var oldQuit = Evvirel.RevitToEvvirel.InternalInstance.QuitOpeningWorksetsDialog;
        try
        {
          if (CommonUtils.LinkPathToAbsolutePath.ContainsKey(sheetPath))
          {
            CommonUtils.LinkPathToAbsolutePath.TryGetValue(sheetPath, out sheetPath);
            Log.Write("Open doc as local: {0} created: {1} ", sheetPath, File.GetCreationTime(sheetPath).ToString());
          }

          using (var projectPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(sheetPath))
          {
            if (projectPath == null)
            {
              Log.Write(@"projectPath == null");
              return false;
            }

            Evvirel.RevitToEvvirel.InternalInstance.QuitOpeningWorksetsDialog = true;

            using (var openOptions = new OpenOptions())
            {
              // All worksets start closed. Only those matched by unique id are opened, so an empty
              // match opens the document with no user worksets.
              using (var openConfig = new WorksetConfiguration
                       (WorksetConfigurationOption.CloseAllWorksets))
              {
                var worksetsIds = new List<WorksetId>();
                try
                {
                  // Reading workset info can throw. The document is then opened without a workset
                  // configuration, and the failure is only logged.
                  var wsPreviews = WorksharingUtils.GetUserWorksetInfo(projectPath);
                  foreach (var worksetPreview in wsPreviews)
                    if (guids.Contains(worksetPreview.UniqueId))
                      worksetsIds.Add(worksetPreview.Id);

                  if (worksetsIds.Count > 0)
                    openConfig.Open(worksetsIds);

                  openOptions.SetOpenWorksetsConfiguration(openConfig);
                }
                catch (Exception ex)
                {
                  Log.Write(@"trying to load worksets was unsuccessful : [{0}]", ex.Message);
                }

                if (activate)
                {
                  openOptions.DetachFromCentralOption = DetachFromCentralOption.DoNotDetach;
                  CommonUtils.UiApplication.OpenAndActivateDocument(projectPath, openOptions, false);

                  Log.Write($"active doc opened");
                }
                else
                {
                  // Detaching lets the copy be opened and printed without touching the central
                  // model.
                  openOptions.DetachFromCentralOption = DetachFromCentralOption
                    .DetachAndPreserveWorksets;
                  shadowDocument = CommonUtils.UiApplication.Application.OpenDocumentFile(projectPath, openOptions);

                  Log.Write($@"shadow doc opened");
                }
              }
            }
          }

          return true;
        }
        catch (Exception ex)
        {
          Log.WriteError(@"Open sheet's document", ex);
          return false;
        }
        finally
        {
          // After an open or a failure, the active document is reloaded to its latest version when
          // CommonUtils.A360IsPath holds for its path. Errors there are only logged.
          Evvirel.RevitToEvvirel.InternalInstance.QuitOpeningWorksetsDialog = oldQuit;
          if (CommonUtils.A360IsPath(CommonUtils.UiApplication.ActiveUIDocument.Document.PathName))
            try
            {
              var reloadLatestOptions = new ReloadLatestOptions();
              CommonUtils.UiApplication.ActiveUIDocument.Document.ReloadLatest(reloadLatestOptions);
            }
            catch (Exception ex)
            {
              Log.Write(@"ERROR while ReloadLatest : " + ex.Message);
            }
        }
      }
    }


    /// <summary>
    /// Builds a search condition that matches elements having any of the discipline's boolean
    /// attributes. The tokens form condition OR condition OR …, and an empty attribute list yields
    /// an empty expression.
    /// </summary>
    private static vim.SearchProto.Condition CreateDisciplineConditions(long discipline)
    {
      var cond = new vim.SearchProto.Condition();
      var expr = new List<vim.SearchProto.Set.Token>();
      var cnt = 0;
      foreach (var attrib in vimexp.EntityStorage.GetDisciplineAttribs((int) discipline))
      {
        // An OR token is placed before every condition except the first. Three attributes give
        // five tokens.
        if (cnt > 0)
        {
          expr.Add(
            new vim.SearchProto.Set.Token
            {
              type = (int)vim.SearchProto.Set.TokenEnum.OR
            });
        }

        ++cnt;
        expr.Add(new vim.SearchProto.Set.Token
        {
          type = (int)vim.SearchProto.Set.TokenEnum.Condition,
          condition = new vim.SearchProto.Condition
          {
            prop_cond = new vim.SearchProto.PropertyCondition
            {
              category = new vim.SearchProto.PropertyCondition.NameType
              {
                Internal = attrib.category_name,
                Value = attrib.category_display_name
              },
              property = new vim.SearchProto.PropertyCondition.NameType
              {
                Internal = attrib.name,
                Value = attrib.display_name
              },
              value = new vim.SearchProto.PropertyCondition.DataType
              {
                type = (int)vim.SearchProto.PropertyCondition.DataType.TypeEnum.Bool
              },
              test = (int)vim.SearchProto.PropertyCondition.TestEnum.attrib
            }
          }
        });
      }

      cond.set_cond = new vim.SearchProto.SetCondition
      {
        set = new vim.SearchProto.Set
        {
          expression = expr,
          prune_below = false,
          resolution = 0
        }
      };

      return cond;
    }

    /// <summary>
    /// A section-box origin and the planes built around it by AddSectionPlane.
    /// </summary>
    private struct SectionBoxPlanes
    {
      public XYZ orig;
      public List<vim.SPlane5> svp_sections;
    }

    /// <summary>
    /// Adds every 3D view of the document as a viewpoint and marks the one equal to the document's
    /// home 3D view. Progress ticks once per view, and the loop stops as soon as the bar is
    /// cancelled.
    /// </summary>
    private void Add3dViews(Document document, Evvirel.ProgressBar progressBar,
      ProgressViewsInfo progressViewsInfo)
    {
      var viewsCol = new FilteredElementCollector(document);
      var views = viewsCol.OfClass(typeof(View3D)).ToElementIds();
      var home = CommonUtils.Get3DView(document);
      foreach (var view3DId in views)
      {
        var elem = document.GetElement(view3DId);
        // When there is no home 3D view, the comparison is with null, so no view is marked as
        // home.
        var isHomeView = elem.Id == (home as View3D)?.Id;

        Add3dView(elem as View3D, isHomeView);

        progressViewsInfo.Tick("Export viewpoint: '" + elem.Name + "'");
        if (progressBar.isCanceled) return;
      }
    }

    /// <summary>
    /// Exports all given sheets in a single DWFX or DWF call inside a transaction that is rolled
    /// back. Each record's TempFilePath is set before exporting, to the name the combined export is
    /// expected to produce.
    /// </summary>
    [Obsolete("parallel export now only for pdf from revit22+")]
    private bool MT_exportDWFX(List<SheetInfo> viewsForExport, DWFXExportOptions dwfxOpt,
      Document docForExport, Func<SheetInfo, ViewSheet, bool, bool> beforePrint, bool exportDwfToPdf)
    {
      using (var trans = new Transaction(docForExport, "Print dwfx"))
      {
        try
        {
          trans.Start();
          var vs = new ViewSet();

          if (docForExport == null || !docForExport.IsValidObject)
            docForExport = viewsForExport.ElementAt(0).Document;

          // Files are named after the hash of the document path, so sheets from different
          // documents go to different files.
          var suffix = docForExport.PathName.GetHashCode().ToString();

          foreach (var info in viewsForExport)
          {
            if (docForExport.GetElement(info.ElementId) is ViewSheet viewSheet)
            {
              if (beforePrint != null)
                beforePrint(info, viewSheet, false);

              if (info.SheetImport != null)
              {
                vs.Insert(viewSheet);

                var fullFileName = ImageExportOptions.GetFileName(docForExport, info.ElementId).Replace(@" ", string.Empty);

                // With one sheet the file is named just after the hash. With several, the sheet's
                // export file name, with spaces removed, is appended to the hash.
                info.SheetImport.TempFilePath = viewsForExport.Count == 1
                  ? ralveto.Utils.ChangeExtension(Path.Combine(ImageOptionsFilePath, suffix),
                    _exportedVectorDocumentExtension)
                  : ralveto.Utils.ChangeExtension(Path.Combine(ImageOptionsFilePath, suffix + fullFileName),
                    _exportedVectorDocumentExtension);
              }
            }
          }

          if (vs != null && !vs.IsEmpty)
          {
            var format = exportDwfToPdf ? @"DWF" : @"DWFX";
            using (new ralveto.Utils.LogStopwatch($@"starting export to {format} {vs.Size} sheets"))
            {
              var doExportAsDwfx = exportDwfToPdf
                ? DoExportAsDwf(docForExport, ImageOptionsFilePath, suffix, vs, dwfxOpt)
                : DoExportAsDwfx(docForExport, ImageOptionsFilePath, suffix, vs, dwfxOpt);

              if (!doExportAsDwfx)
              {
                Log.Write(@"WARNING sheets from document '{0}' not exported",
                  Path.GetFileName(docForExport.PathName));

                return false;
              }
            }
          }
        }
        catch (Exception ex)
        {
          Log.Write(@"Sheets from document {0} not exported :  [{1}]",
            Path.GetFileName(docForExport.PathName), ex.ToString());
        }
        finally
        {
          // The pause comes before the rollback, in both the success and the failure case.
          Thread.Sleep(3000);
          trans.RollBack();
        }
      }

      return true;
    }

    /// <summary>
    /// Sets each vector sheet's TempFilePath to "Sheet-&lt;name&gt;.pdf" in the image folder. The
    /// work runs inside a transaction that is rolled back.
    /// </summary>
    private bool MT_exportPDF(List<SheetInfo> viewsForExport,
      Document docForExport, Func<SheetInfo, ViewSheet, bool, bool> beforePrint)
    {
      using (var trans = new Transaction(docForExport, "Print MT PDF"))
      {
        try
        {
          trans.Start();
          var vs = new ViewSet();

          if (docForExport == null || !docForExport.IsValidObject)
            docForExport = viewsForExport.ElementAt(0).Document;

          var suffix = docForExport.PathName.GetHashCode().ToString();

          foreach (var info in viewsForExport)
          {
            if (docForExport.GetElement(info.ElementId) is ViewSheet viewSheet)
            {
              if (beforePrint != null)
                beforePrint(info, viewSheet, false);

              if (info.SheetImport != null)
              {
                vs.Insert(viewSheet);
                var suffix2 = @"Sheet-" + viewSheet.Name;

                info.SheetImport.TempFilePath = ralveto.Utils.ChangeExtension(Path.Combine(ImageOptionsFilePath, suffix2),
                  PdfExtension);
              }
            }
          }

          if (vs != null && !vs.IsEmpty)
          {
            using (new ralveto.Utils.LogStopwatch($@"MT exporting to PDF {vs.Size} sheets"))
            {
            }
          }
        }
        catch (Exception ex)
        {
          Log.Write(@"Sheets from document {0} not exported :  [{1}]",
            Path.GetFileName(docForExport.PathName), ex.ToString());
        }
        finally
        {
          Thread.Sleep(3000);
          trans.RollBack();
        }
      }

      return true;
    }
    /// <summary>
    /// Exports PNG sheets one by one. Unlike ExportPng, the result of beforePrint is ignored, and
    /// progress is reported by this method as sheets printed out of the list size. A false return
    /// means the user cancelled.
    /// </summary>
    private bool MT_exportPNG(List<SheetInfo> viewsForExport, Document docForExport,
      ralveto.Utils.ProgressHelper progress, Func<SheetInfo, ViewSheet, bool, bool> beforePrint)
    {
      float sheetsPrinted = 0;
      foreach (var view in viewsForExport)
      {
        sheetsPrinted++;
        try
        {
          if(docForExport == null || !docForExport.IsValidObject)
            docForExport = view.Document;

          if (!(docForExport.GetElement(view.ElementId) is ViewSheet viewSheet)) continue;
          if (beforePrint != null)
            beforePrint(view, viewSheet, true);

          var sheetImport = view.SheetImport;

          var imageOptions = new ImageExportOptions
          {
            HLRandWFViewsFileType = ImageFileType.PNG,
            ImageResolution = ImageResolution.DPI_150,
            ExportRange = ExportRange.SetOfViews,
            ShouldCreateWebSite = false,
            ZoomType = ZoomFitType.Zoom,
            Zoom = 64,
            FilePath = ImageOptionsFilePath + "\\"
          };

          using (imageOptions)
          {
            imageOptions.SetViewsAndSheets(new List<ElementId> { view.ElementId});

            try
            {
              using (new ralveto.Utils.LogStopwatch(sheetImport == null
                       ? @"null"
                       : vimexp.SViewPoints.getSheetImageFileName(sheetImport, SheetCategoryName, @".png")))
              {
                docForExport.ExportImage(imageOptions);
              }
            }
            catch (Autodesk.Revit.Exceptions.InternalException ex)
            {
              Log.Write(@"Sheet not exported : {0} [{1}]", view.ElementId.IntegerValue, ex.Message);
              var idx = sheets.Items.FindIndex(sh => sh.id == view.ElementId.IntegerValue);
              sheets.Items.RemoveAt(idx);
            }

            progress.ExMessage = $@"{sheetsPrinted} of {viewsForExport.Count}";
            // Example: the 3rd of 12 sheets reports 0.25 with the message "3 of 12".
            if (!progress.SetValue(1.0f * sheetsPrinted / viewsForExport.Count, progress)) return false; // cancalled
            UpdateGui();
          } // using
        }
        catch (Exception ex)
        {
          Log.Write(@"WARNING sheet '{0}' not exported [{1}]", view.ElementId, ex.Message);
        }

        // Sheets without a record get no file move and no thumbnail. The others are renamed and
        // previewed as in ExportPng.
        if (view.SheetImport == null)
          continue;

        var realName = ralveto.Utils.ChangeExtension(Path.Combine(ImageOptionsFilePath,
          ImageExportOptions.GetFileName(docForExport, view.ElementId)), SSheet.IMAGE_EXT);
        var tempFile = Path.Combine(ImageOptionsFilePath, Guid.NewGuid().ToString(@"n") + SSheet.IMAGE_EXT);
        view.SheetImport.TempFilePath = tempFile;

        ralveto.Utils.TryMove(realName, tempFile, ImageOptionsFilePath);
        MakePngPreview(view);
      }

      return true;
    }
    /// <summary>
    /// Adds the document's home 3D view only when the project has no home viewpoint yet, so
    /// repeated runs do not duplicate it.
    /// </summary>
    public void AddHomeViewpointIfNotExistInProject(Document doc)
    {
      if (!project.HasHomeViewpoint)
      {
        var home = CommonUtils.Get3DView(doc);
        if (home != null)
          Add3dView(home, true);
      }
      else
      {
        Log.Write(@"Skip adding HomeViewPoint : already exist");
      }
    }

    private static CameraTransform5 ToSCamera(View view3d)
    {
      XYZ post = null;
      var fov = 0.0f;

      var perspCam3D = view3d as View3D;
      var isOrtho = perspCam3D != null && perspCam3D.IsPerspective;
      post = view3d.Origin;

      if (!isOrtho)
        try
        {
          fov = 0.0f;
          post = CommonUtils.OrthoToPerspective(perspCam3D) ?? view3d.Origin;
        }
        catch (Exception ex)
        {
          Log.Write(@"Exception at toSCamera : {0}", ex.ToString());
        }
      // The forward vector is the reverse of Revit's ViewDirection, normalized.
      var forward = (view3d.ViewDirection * -1).Normalize();
      var up = view3d.UpDirection.Normalize();

      return new CameraTransform5
      {
        type = isOrtho
          ? vim.CameraTransform5.CameraType.perspective
          : vim.CameraTransform5.CameraType.orthographic,
        position = CommonUtils.ToSVector3d(post, true),
        forward = CommonUtils.ToSVector3(forward, true),
        up = CommonUtils.ToSVector3(up, true),
        fov = 50,
        viewToWorldScale = fov
      };
    }

    /// <summary>
    /// Writes a pending message, if any, and clears it, so the same text is never logged twice.
    /// </summary>
    internal static void FlushLogMessage(ref string str)
    {
      if (str != null)
        Log.Write(str);

      str = null;
    }

    /// <summary>
    /// Adds a plane facing opposite to the basis direction, offset by magnitude from the origin's
    /// projection on it. With basis (1,0,0), origin (2,0,0) and magnitude 5, the normal is (-1,0,0)
    /// and the distance is 7.
    /// </summary>
    private static void AddSectionPlane(XYZ _basis, double magnitude, ref SectionBoxPlanes planes)
    {
      var plane = new vim.SPlane5
      {
        normal = CommonUtils.ToSVector3(-_basis, true),
        dist = _basis.DotProduct(planes.orig) + magnitude
      };
      planes.svp_sections.Add(plane);
    }
  }
}

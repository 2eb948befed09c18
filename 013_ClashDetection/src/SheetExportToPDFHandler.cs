/*
 * Exports one or more project sheets to PDF, optionally including issue pins or issue markups
 * chosen by a filter preset or by the current issue filter panel. The public Export methods open a
 * native save-file or select-folder dialog, and the dialog callback runs InnerExport. InnerExport
 * builds the export items, merges items that share a file path, splits multi-sheet items into
 * numbered files when multi-page files are not allowed, and then runs VectorDocumentProcessor's
 * asynchronous export under the progress screen. When the export ends, HandleExportFinished
 * collects each sheet's error or warning into one message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using application.logic;
using issue.filter;
using ui.screens;
using ralveto;
using aux;
using @async;
using JetBrains.Annotations;
using markup;
using Project = ralveto.Project;

public class SheetExportToPDFHandler
{
	const string logPrefix = "Export to pdf: ";
	
	public enum eResult
	{
		SUCCESS,
		ERROR,
		WARNING
	}
	/// <summary>
	/// Per-sheet outcome passed back by the processor to HandleExportFinished; text is the detail
	/// shown next to the sheet name and may be null.
	/// </summary>
	public struct SheetResult
	{
		public readonly Project.Sheet sheet;
		public readonly eResult result;
		public readonly string text;

		public SheetResult(Project.Sheet sheet, eResult result, string text)
		{
			this.sheet	= sheet;
			this.result	= result;
			this.text	= text;
		}
	}

	/// <summary>
	/// Sets the option on the caller's options object before passing it on, so the save-file path
	/// is always taken.
	/// </summary>
	public void Export(Project.Sheet sheetDocument, ExportToPdfOptions options)
	{
		// A single sheet is always exported with the MULTIPLE_PAGE pdf format.
		options.pdfFormat = ExportToPdfOptions.PDFFormat.MULTIPLE_PAGE;

		Export(new List<Project.Sheet>() { sheetDocument }, options);
	}
	
	/// <summary>
	/// MULTIPLE_PAGE asks for one output file and allows multi-page PDFs; any other format asks for
	/// a folder and writes one file per sheet. Nothing is exported when the user cancels a dialog
	/// (result is false).
	/// </summary>
	public void Export([NotNull] List<Project.Sheet> sheetDocuments, ExportToPdfOptions options)
	{
		if (sheetDocuments.Count == 0)
			return;

		if (options.pdfFormat == ExportToPdfOptions.PDFFormat.MULTIPLE_PAGE)
		{
			Action<bool, string> onSelectFile = delegate(bool result, string filePath)
			{
				if (result)
				{
					InnerExport(sheetDocuments, options, filePath, false, true);
				}
			};

			string name = string.Empty;
			// A default file name is offered only for a single sheet; with several sheets the
			// dialog opens with an empty name.
			if (sheetDocuments.Count == 1)
			{
				name = DocumentHelper.GetFullName(sheetDocuments[0]);
				name = ProjectHelper.ReplaceInvalidCharsInFileOrFolderName(name);
			}
			OpenSaveAsDialog(name, onSelectFile);
			return;
		}
		else // Multiple Files pdfOption activated
		{
			Action<bool, string> onSelectFolder = delegate(bool result, string folderPath)
			{
				if (result)
				{
					// Each folder export goes into a new subfolder named by
					// TypeHelper.ConvertNowToFolderName, inside the folder the user picked.
					folderPath = Path.Combine(folderPath, TypeHelper.ConvertNowToFolderName());
					InnerExport(sheetDocuments, options, folderPath, true, false);
				}
			};

			NativeDialogs.ShowSelectFolderDialog(String.Empty, onSelectFolder);
		}
	}
	void InnerExport(List<Project.Sheet> sheetDocuments,
		ExportToPdfOptions options, string nameFromFileDialog, bool isFolderName, bool allowMultipagedFiles)
	{
		//fetch the issue filter core to use in the exporter when the user enables the filter. 
		// ExportToPdfOptions.IssuesIncluded.BY_PRESET or
		//ExportToPdfOptions.IssuesIncluded.CURRENT
		IssuesFilteringCore	filteringCore = null;
		// BY_PRESET with a null preset leaves filteringCore null; TryFillWithIssueData then logs
		// an error for each sheet and adds no issues.
		if (options.issuesIncluded == ExportToPdfOptions.IssuesIncluded.BY_PRESET && options.issuesPresetCore != null) {
			filteringCore = CreateCoreByPreset(options.issuesPresetCore);
		} else if (options.issuesIncluded == ExportToPdfOptions.IssuesIncluded.CURRENT) {
			// A clone is used so the panel's own core is not changed when SetCurrentSheet is
			// called for each exported sheet.
			filteringCore = Singleton<IssueFiltersPanel>.Instance.GetFilteringCoreClone();
		}
		
		//Export code initialization
		List<VectorDocumentExportItem> exportItems	=
			CreateVectorData(sheetDocuments, options, filteringCore, nameFromFileDialog, isFolderName);

		//Export code
		VectorDocumentProcessor.ExportToPdfData exportData = new VectorDocumentProcessor.ExportToPdfData
		{
			items			= exportItems,
			issuePinSize	= options.issuePinSize
		};

		// exportData was built before this step but still refers to the same list object, and
		// Merge and DivideMultipagedIntoDifferentFiles change that list in place, so the processor
		// sees the final items.
		Merge(ref exportItems);
		if (!allowMultipagedFiles)
			DivideMultipagedIntoDifferentFiles(ref exportItems);

		LogExportingItems(exportItems);

		// In folder mode the explorer opens the directory of the first item; in file mode it opens
		// the chosen file path.
		string pathItemToSelectAfterExport	= isFolderName ? Path.GetDirectoryName(exportItems[0].filePath) : nameFromFileDialog;
		StartProgress(exportData, pathItemToSelectAfterExport);
	}

	void StartProgress(VectorDocumentProcessor.ExportToPdfData exportData, [CanBeNull] string pathItemToSelectAfterExport)
	{
		// Captured by both lambdas: the progress screen's decision handler sets it, and the
		// processor polls it through isInterrupted to stop the export.
		bool breakProcess	= false;
		Func<bool> isInterrupted = () => breakProcess;
		
		IEnumerable<float> asyncProcess	= VectorDocumentProcessor.Instance.AsyncExportToPDF(
			exportData, items => HandleExportFinished(items), isInterrupted);

		ProgressScreen.OperationName = UserText.GetLocalizedString("processing");
		ProgressScreen.Information = string.Empty;

		Action<IEnumerableProcess> onProgressFinish	= (proc) =>
		{
			TypeHelper.TryShowPathInExplorer(pathItemToSelectAfterExport);
		};
		// Both Ok and No stop the export; any other decision lets it continue.
		Action<UserDecisionEnum> onDecision	= (res) =>
		{
			switch (res)
			{
				case UserDecisionEnum.Ok:
				case UserDecisionEnum.No:
					Debug.LogWarning("breakProcess");
					breakProcess = true;
					break;
			}
		};

		ProgressScreen.Run(asyncProcess, onDecision, onProgressFinish);
	}

	void HandleExportFinished(List<SheetResult> resultList)
	{
		// Runs first, before any result message is built.
		Singleton<FeaturesController>.Instance.RevertState();
		
		string msgError		= GetMsg(resultList, eResult.ERROR, UserText.LotsOfSheetsExportFailed);
		string msgWarning	= GetMsg(resultList, eResult.WARNING, UserText.WarningsFormat);

		bool isErrorExist	= !String.IsNullOrEmpty(msgError);
		bool isWarningExist	= !String.IsNullOrEmpty(msgWarning);

		// When there are errors the combined message is sent to Trace.Error, even if it also holds
		// warnings; warnings alone go to Trace.Warning.
		if (isErrorExist || isWarningExist)
		{
			string msgAll		= UserText.ExportToPDF + "\n";
			if (isErrorExist)
				msgAll += msgError;
			if (isWarningExist)
			{
				if (isErrorExist)
					msgAll += "\n\n";
				msgAll += msgWarning;
			}

			Debug.LogWarning(msgAll);
			if (isErrorExist)
				Trace.Error(msgAll);
			else
				Trace.Warning(msgAll);
		}	
		else
		{
			Debug.LogWarning($"success");
		}
	}
	
	/// <summary>
	/// Returns an empty string when no result has resultType. Example: two ERROR results give
	/// String.Format(formatString, 2) followed by "\n name1: text1\n name2: text2".
	/// </summary>
	static string GetMsg(List<SheetResult> resultList, eResult resultType, string formatString)
	{
		int count		= 0;
		string msgError	= string.Empty;

		foreach (SheetResult sheetResult in resultList)
		{
			if (sheetResult.result != resultType) continue;

			count++;
			msgError += $"\n {DocumentHelper.GetFullName(sheetResult.sheet)}: {sheetResult.text ?? String.Empty}";
		}
			
		if (count > 0)
		{
			msgError = String.Format(formatString, count) + msgError;
		}

		return msgError;
	}

	/// <summary>
	/// In folder mode each non-null sheet gets its own item and path; in file mode one item under
	/// the chosen path holds every non-null sheet as a page, and it is added even if every sheet
	/// was null.
	/// </summary>
	List<VectorDocumentExportItem> CreateVectorData(List<Project.Sheet> sheetDocuments, ExportToPdfOptions options,
		IssuesFilteringCore filteringCore, string nameFromFileDialog, bool isFolderName)
	{
		List<VectorDocumentExportItem> vectorExportItems = new List<VectorDocumentExportItem>();
		if (isFolderName)
		{
			string folderName = nameFromFileDialog;
			
			foreach (Project.Sheet sheetDoc in sheetDocuments)
			{
				if (sheetDoc == null)
					continue;

				string filePath = GetSheetNameInFolder(folderName, sheetDoc);
				SheetWithMarkups item = new SheetWithMarkups(sheetDoc, null);
				TryFillWithIssueData(options, item, sheetDoc, filteringCore);
				vectorExportItems.Add(new VectorDocumentExportItem(filePath, item));
			}
		}
		else
		{
			string filePath = GetFilePathWithEXT(nameFromFileDialog);
			
			List<SheetWithMarkups> sheetWithMarkupsList = new List<SheetWithMarkups>();
			VectorDocumentExportItem exportItem = new VectorDocumentExportItem(filePath, sheetWithMarkupsList);
			vectorExportItems.Add(exportItem);
			
			foreach (Project.Sheet sheetDoc in sheetDocuments)
			{
				if (sheetDoc == null)
					continue;
				
				SheetWithMarkups item = new SheetWithMarkups(sheetDoc, null);
				TryFillWithIssueData(options, item, sheetDoc, filteringCore);
				sheetWithMarkupsList.Add(item);
			}
		}
		return vectorExportItems;
	}

	/// <summary>
	/// Only BY_PRESET and CURRENT add issues; NONE and any other value leave the item with no
	/// markups.
	/// </summary>
	void TryFillWithIssueData(ExportToPdfOptions options, SheetWithMarkups item, Project.Sheet sheetDoc, IssuesFilteringCore filteringCore = null) {
		switch (options.issuesIncluded) {
			case ExportToPdfOptions.IssuesIncluded.NONE:
				//we don't add any issues.
				break;
			case ExportToPdfOptions.IssuesIncluded.BY_PRESET:
			case ExportToPdfOptions.IssuesIncluded.CURRENT:
				//the issues are create directly on the sheet
				AddIssuesCreatedOnSheetWithFilter(item, options.issuesFormat, sheetDoc, filteringCore, options.issuePinSize);
				break;
			default:
				break;
		}
	}
	
	void AddIssuesCreatedOnSheetWithFilter(SheetWithMarkups item, ExportToPdfOptions.IssuesFormat issuesFormat, Project.Sheet sheetDoc, IssuesFilteringCore filteringCore, int issuePinSize) {
		if (filteringCore == null) {
			Debug.LogError("selectedPreset isn't a PresetCore");
			return;
		}
		
		// Sets the sheet before any MatchFilter call in either branch below.
		filteringCore.SetCurrentSheet(sheetDoc);
		
		// PINS adds a pin shape at each marker's sheet position, sized by issuePinSize; MARKUPS
		// adds the full markup pack of each matching marker that was created on this sheet.
		if (issuesFormat == ExportToPdfOptions.IssuesFormat.PINS) {
			//add only shapes. no text
			List<IssueSheetCache.MarkerCreateData> sheetMarkers = Singleton<Markers2>.Instance.GetSheetMarkers(sheetDoc);
			foreach (var marker in sheetMarkers) {
				if (filteringCore.MatchFilter(marker.marker))
					item.markups.Add(new PrintMarkupsPack(marker.marker.data, marker.pos, issuePinSize));
			}
		} else if (issuesFormat == ExportToPdfOptions.IssuesFormat.MARKUPS) {
			//add all marker information.
			foreach (var marker in Singleton<Markers2>.Instance.markers) {
				if (MarkersHelper.IsMarkerCreatedOnSheet(marker.data, sheetDoc.UUID) && filteringCore.MatchFilter(marker)) {
					IMarkupsPack markupsOverSheet = marker.mostRecentMarkups.markupsOverSheet;
					// Markers with no markups over the sheet are skipped.
					if (markupsOverSheet != null)
						item.markups.Add(markupsOverSheet);
				}
			}
		}
	}

	/// <summary>
	/// Merges sheets with same file names. Export to single file with "MULTIPAGED"
	/// </summary>
	/// <param name="exportItems"></param>
	void Merge(ref List<VectorDocumentExportItem> exportItems)
	{
		// Walks backward so RemoveAt never shifts an index still to be visited. FindIndex searches
		// only indices 0 to indexCurr-1, so each item joins the earliest item with the same path.
		// Example: paths [A, B, A] become [A(2 sheets), B]; [A, A, A] become [A(3 sheets)].
		for (int indexCurr = exportItems.Count - 1; indexCurr >= 0; indexCurr--)
		{
			var exportItem	= exportItems[indexCurr];
			int indexNext	= exportItems.FindIndex(0, indexCurr, (item) => item.filePath == exportItem.filePath);
			if (indexNext < 0) continue;
			
			Debug.LogWarning(logPrefix + "merging exportItems by path: " + exportItem.filePath);
			
			exportItems[indexNext].sheetAndMarkupsList.AddRange(exportItem.sheetAndMarkupsList);
			exportItems.RemoveAt(indexCurr);
		}
	}

	/// <summary>
	/// Divides sheets with same file names into different files 
	/// </summary>
	void DivideMultipagedIntoDifferentFiles(ref List<VectorDocumentExportItem> exportItems)
	{
		// Items with one sheet or none are kept as they are. New single-sheet items are appended
		// after the current index, so the backward loop never visits them again, and the original
		// item is removed afterwards.
		for (int index = exportItems.Count - 1; index >= 0; index--)
		{
			var item = exportItems[index];
			if (item.sheetAndMarkupsList.Count <= 1) continue;

			Debug.LogWarning(logPrefix + "divide sheet: " + item.filePath);
			
			string dir			= Path.GetDirectoryName(item.filePath);
			string fileName		= Path.GetFileNameWithoutExtension(item.filePath);
			string numberFormat	= IssueFiltersHelper.GetFormat(item.sheetAndMarkupsList.Count);

			for (int indexSheet = item.sheetAndMarkupsList.Count - 1; indexSheet >= 0; indexSheet--)
			{
				var sheetAndMarkups	= item.sheetAndMarkupsList[indexSheet];
				// Each page becomes fileName plus its zero-based index, formatted with the format
				// string derived from the sheet count, plus .pdf, in the original directory.
				string newFileName	= fileName + string.Format("{0:" + numberFormat + "}", indexSheet) + EXT;
				newFileName			= Path.Combine(dir, newFileName);
				
				exportItems.Add(new VectorDocumentExportItem(newFileName, sheetAndMarkups));
				
				Debug.LogWarning(logPrefix + "divide sheet into: " + newFileName);
			}

			exportItems.RemoveAt(index);
		}
	}

	void LogExportingItems(List<VectorDocumentExportItem> exportItems)
	{
		// Logs each file path, last item first, followed by one line per sheet with its markup
		// count and name.
		for (int index = exportItems.Count - 1; index >= 0; index--)
		{
			var item = exportItems[index];
			Debug.LogFormat(logPrefix + "{0}", item.filePath);
		
			foreach (var sheetAndMarkups in item.sheetAndMarkupsList)
			{
				Debug.LogFormat(logPrefix + "markups: {0}, {1}",
					sheetAndMarkups.markups.Count,
					DocumentHelper.GetFullName(sheetAndMarkups.sheet));
			}	
		}
	}

	/// <summary>
	/// The path is folderPath, then the sheet's export subpath from ProjectHelper, then the sheet's
	/// full name with invalid characters replaced, then .pdf.
	/// </summary>
	string GetSheetNameInFolder(string folderPath, Project.Sheet sheetDocument)
	{
		string pathWithoutName	= ProjectHelper.GetPathWithoutName_ForExport(sheetDocument);
		string dir				= Path.Combine(folderPath, pathWithoutName);
			
		string fileName			= DocumentHelper.GetFullName(sheetDocument);
		fileName				= ProjectHelper.ReplaceInvalidCharsInFileOrFolderName(fileName);
		string path				= Path.Combine(dir, fileName);
		return GetFilePathWithEXT(path);
	}

	string GetFilePathWithEXT(string path)
	{
		// The check ignores case: "Plan.PDF" is kept as it is, and "Plan" becomes "Plan.pdf".
		return path.ToLower().EndsWith(EXT) ? path : path + EXT;
	}

	// ---------------------------------------------------- Working with file dialogs ----------------------------------------------------------

	const string EXT = ".pdf";

	void OpenSaveAsDialog(string tempName, Action<bool, string> OnExportFileChosen)
	{
		string pdfDefaultExtension	= "pdf";
		string defaultExtension		= pdfDefaultExtension;

		string extFilter = NativeDialogs.MakeExtensionFilterString(
			new NativeDialogs.ExtensionFilter(pdfDefaultExtension, "PDF"));

		// The callback receives false when the dialog is cancelled, which Export treats as no
		// export.
		NativeDialogs.ShowSaveFileDialog(OnExportFileChosen, tempName, extFilter, defaultExtension);
	}

	IssuesFilteringCore CreateCoreByPreset(issue.PresetCore presetCore)
	{
		// Returns null for a null preset; otherwise a new core with the preset's filteringPreset
		// applied, so the panel's filter is left as it is.
		if (presetCore == null) return null;
			
		IssuesFilteringCore result = new IssuesFilteringCore();
		result.ApplyPreset(presetCore.filteringPreset);
		return result;
	}
}

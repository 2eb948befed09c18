/*
 * Export multi-operation: only files can be selected, and every selectable item can be toggled.
 * Applying copies the selection, asks for a target folder, then runs a download-and-copy sequence
 * behind a progress screen.
 */
using System.Collections.Generic;
using System.IO;
using aux;
using ui.screens;

namespace cde.multioperations
{
	/// <summary>
	///     Context of the export operation: applying asks for a folder, downloads the selected files
	///     (ExportFromCdeDownloader) and copies them into it under their names.
	/// </summary>
	public class ExportMultiOperationContext : BaseMultiOperationContext
	{
		public override SuperTopToolbar.Connection SuperTopToolbarConnection { get; } = new SuperTopToolbar.Connection();

		public override bool IsAffectCDEItemFlags => false;

		public override bool IsItemSelectable(BaseMultiOperationItem item) => !item.IsFolder;

		public override bool IsItemInteractable(BaseMultiOperationItem item) => true;

		protected override void ApplyChanges()
		{
			// The selection is copied before the dialog opens, so changes made while it is open do
			// not alter what the callback exports.
			var items = new HashSet<BaseMultiOperationItem>(selectedItems);
			NativeDialogs.ShowSelectFolderDialog(string.Empty, (approved, folder) =>
			{
				// A cancelled dialog or an empty folder ends the operation before any download
				// starts.
				if (!approved || string.IsNullOrEmpty(folder))
					return;
				ProgressScreen.Run(Export(new ExportFromCdeDownloader(items), folder), null, null);
			});
		}

		private static IEnumerable<float> Export(ExportFromCdeDownloader downloader, string folder)
		{
			downloader.StartDownloading();
			// The download fills 0 to 0.9 of the bar, so a download progress of 0.5 shows as 0.45;
			// the copying takes the rest.
			while (downloader.Progress < 1f)
				yield return downloader.Progress * 0.9f;
			foreach (var file in downloader.ExportFinishedFilesToCopy)
			{
				// Each key is the target file name and each value a local path; a missing source
				// is skipped and an existing target is overwritten.
				if (!string.IsNullOrEmpty(file.Value) && File.Exists(file.Value))
					File.Copy(file.Value, Path.Combine(folder, file.Key), true);
			}
			yield return 1f;
		}

		public override MultiOperationType MultiOperationType
		{
			get { return MultiOperationType.Export; }
		}
	}
}

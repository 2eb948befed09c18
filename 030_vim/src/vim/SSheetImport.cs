// New in the build: written from its callers (ralveto Project.EnumsAndHelpers.cs sheet import from CAD; vim.SSheetsImport).
namespace vim
{
	/// <summary>
	/// A sheet an exporter collected: the sheet plus the name of the file that owns it.
	/// </summary>
	public partial class SSheetImport : SSheet
	{
		public string OwningFilename { get; set; }

		/// <summary>
		/// The folder the sheet is filed under: the owning file's name without extension, else defaultName.
		/// </summary>
		public string GetFolderName(string defaultName)
		{
			return !string.IsNullOrEmpty(OwningFilename) ? System.IO.Path.GetFileNameWithoutExtension(OwningFilename) : defaultName;
		}
	}
}

// New in the build: written from its callers (ralveto Project.24.cs sheet import from CAD; vim.SSheetsImport).
namespace vim
{
	/// <summary>
	/// A sheet an exporter collected: the sheet plus the name of the file that owns it.
	/// </summary>
	public partial class SSheetImport : SSheet
	{
		public string OwningFilename { get; set; }
	}
}

/*
 * Describes one export request: the output file path plus the sheets to write, each paired with
 * its markup packs. The single-sheet constructor wraps its sheet in a new list.
 */
using System.Collections.Generic;
using markup;
using ralveto;

public sealed class VectorDocumentExportItem
{
	/// <summary>
	/// Created file path
	/// </summary>
	public string filePath;

	/// <summary>
	/// Pages to be exported
	/// </summary>
	public List<SheetWithMarkups> sheetAndMarkupsList;
	
	public VectorDocumentExportItem(string filePath, List<SheetWithMarkups> sheetAndMarkups)
	{
		this.filePath = filePath;
		this.sheetAndMarkupsList = sheetAndMarkups;
	}

	public VectorDocumentExportItem(string filePath, SheetWithMarkups sheetAndMarkups)
	{
		this.filePath = filePath;
		this.sheetAndMarkupsList = new List<SheetWithMarkups>() { sheetAndMarkups };
	}
}

public sealed class SheetWithMarkups
{
	public Project.Sheet sheet;
	public List<IVectorPack> markups;

	public SheetWithMarkups(Project.Sheet sheet, List<IVectorPack> markups = null)
	{
		this.sheet = sheet;
		// A null markup list becomes an empty one, so consumers can iterate without null checks.
		this.markups = markups ?? new List<IVectorPack>();
	}
}

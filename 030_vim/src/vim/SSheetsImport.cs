// New in the build: written from its callers (ralveto.PlansExporter in 002 and the exporters' VSHEETS classes).
using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// The sheets an exporter collected, to be saved with the scene (vimexp.Project.Close).
	/// </summary>
	public class SSheetsImport
	{
		public List<SSheetImport> Items { get; set; }
	}
}

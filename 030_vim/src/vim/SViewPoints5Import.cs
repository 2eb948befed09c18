// New in the build: written from its callers (ralveto.PlansExporter in 002 and the exporters' viewpoint code).
using System.Collections.Generic;

namespace vim
{
	/// <summary>
	/// The viewpoints an exporter collected and the guid of the home one, to be saved with the scene
	/// (vimexp.Project.Close).
	/// </summary>
	public class SViewPoints5Import
	{
		public List<SViewPoint5Import> viewpoints { get; set; }
		public string homeGuid { get; set; }
	}
}

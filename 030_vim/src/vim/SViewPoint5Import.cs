// New in the build: written from its callers (ralveto Project.AddCadViewPoints5 / CadViewpointsAdder; the exporters' viewpoint code).
namespace vim
{
	/// <summary>
	/// A viewpoint an exporter collected: the stored viewpoint plus its guid, name, the source
	/// that owns it and its position in the list of views.
	/// </summary>
	public partial class SViewPoint5Import : SViewPoint5
	{
		public string guid { get; set; }
		public string name { get; set; }
		public string owningSourceId { get; set; }
		public int itemPosition { get; set; }
		/// <summary>
		/// Folder levels under the source folder (vimexp.Project puts the name after them).
		/// </summary>
		public System.Collections.Generic.List<string> path { get; set; }
	}
}

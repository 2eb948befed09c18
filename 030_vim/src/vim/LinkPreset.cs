/*
 * Holds the wire-level fields of a link preset: a text guid, a name and raw byte storage.
 */
namespace vim
{
	public partial class LinkPreset
	{
		public string guid { get; set; }

		public string Name { get; set; }

		public byte[] storage { get; set; }
	}
}

/*
 * Pairs a name with a LinkPreset and a changed flag.
 */
using vim;

namespace ui.screens.SceneAndScheduler
{
	public class SelectionPreset
	{
		public string Name;
		public LinkPreset vimLinkPreset;
		public bool IsChanged;
	}
}

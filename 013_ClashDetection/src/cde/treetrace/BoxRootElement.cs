/*
 * Root of a Box trail, optionally tied to a shortcut; without one, its title is an empty string.
 * It shows and opens through its own overloads and reports itself as a CDE shortcut.
 */
using vim;

namespace cde.treetrace
{
	public class BoxRootElement : CollapsableElement
	{
		public ProjectExternalLinks.Shortcut OptionalShortcut { get; }



		public BoxRootElement(ProjectExternalLinks.Shortcut optionalShortcut = null) : base(optionalShortcut == null ? string.Empty : optionalShortcut.name)
		{
			this.OptionalShortcut = optionalShortcut;
		}

		public override void ShowIn(ITreeTraceElementView elementView)
		{
			elementView.Show(this);
		}

		public override void OpenIn(ITreeTraceElementOpener opener)
		{
			opener.Open(this);
		}

		public override TreeTraceElementType ElementType => TreeTraceElementType.CdeShortcut;
	}
}

/*
 * Pairs an issue's markups drawn over a sheet with those drawn over a texture; either pack may be
 * null, which is the default.
 */
using vim;
using static vim.Marker;

namespace markup
{
	public struct IssueMarkupPacks
	{
		public IMarkupsPack markupsOverSheet { get; private set; }
		public IMarkupsPack markupsOverTexture { get; private set; }

		public IssueMarkupPacks(IMarkupsPack markupsOverSheet = null,
			IMarkupsPack markupsOverTexture = null)
        {
			this.markupsOverSheet = markupsOverSheet;
			this.markupsOverTexture = markupsOverTexture;
        }
	}
}

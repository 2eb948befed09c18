/*
 * Gives each SheetFilterMode the caption and tooltip keys shown in the mode switch. The English
 * texts serve as localization keys, and any other mode gets null.
 */
namespace issue.filter.sheet
{
	public static class SheetFilterModeExtensions
	{
		/// <summary>
		/// These strings are passed on as localization keys, so editing any of them changes the key
		/// that is looked up.
		/// </summary>
		private const string MODE_CREATED_ON_CAPTION = "Created On";

		private const string MODE_SEEN_ON_CAPTION = "Seen On";

		private const string MODE_CREATED_ON_TOOLTIP = "Issues created on selected sheet(s)";

		private const string MODE_SEEN_ON_TOOLTIP = "Issues located within sheet boundaries in 3D space (including issues created on this sheet, issues created on other sheets, 3D issues and clashes)";

		public static string GetLocalizationKey(this SheetFilterMode mode)
		{
			switch (mode)
			{
			case SheetFilterMode.CreatedOn:
				return "Created On";
			case SheetFilterMode.SeenOn:
				return "Seen On";
			default:
				return null;
			}
		}

		public static string GetTooltipLocalizationKey(this SheetFilterMode mode)
		{
			switch (mode)
			{
			case SheetFilterMode.CreatedOn:
				return "Issues created on selected sheet(s)";
			case SheetFilterMode.SeenOn:
				return "Issues located within sheet boundaries in 3D space (including issues created on this sheet, issues created on other sheets, 3D issues and clashes)";
			default:
				return null;
			}
		}
	}
}

/*
 * Callout inspector model: arrow settings plus text color, size, alignment, background and a
 * border flag.
 */
namespace markup
{
	public interface ICalloutInspectorModel : IArrowInspectorModel
	{
		ColorTypeEnum TextColor { get; set; }
		int TextSize { get; set; }
		TextAlignmentEnum TextAlignment { get; set; }
		ColorTypeEnum BackgroundColor { get; set; }
		OpacityTypeEnum BackgroundOpacity { get; set; }
		bool HasCalloutBorder { get; set; }
		void ChangeTextSize(float modifier);
	}
}

/*
 * Inspector model for text boxes: text color, size and alignment, background color and opacity,
 * border color, weight and line type, with size and weight changes by a modifier.
 */
namespace markup
{
	public interface ITextInspectorModel : IInspectorModel
	{
		ColorTypeEnum TextColor { get; set; }
		int TextSize { get; set; }
		TextAlignmentEnum TextAlignment { get; set; }
		ColorTypeEnum BackgroundColor { get; set; }
		OpacityTypeEnum BackgroundOpacity { get; set; }
		ColorTypeEnum BorderColor { get; set; }
		int BorderWeight { get; set; }
		LineTypeEnum BorderLineType { get; set; }
		void ChangeTextSize(float modifier);
		void ChangeBorderWeight(float modifier);
	}
	
}

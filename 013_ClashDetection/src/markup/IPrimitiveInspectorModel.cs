/*
 * Inspector model for filled shapes: background color and opacity, border color, weight and line
 * type, with weight changes by a modifier.
 */
namespace markup
{
	public interface IPrimitiveInspectorModel : IInspectorModel
	{
		ColorTypeEnum BackgroundColor { get; set; }
		OpacityTypeEnum BackgroundOpacity { get; set; }
		ColorTypeEnum BorderColor { get; set; }
		int BorderWeight { get; set; }
		LineTypeEnum BorderLineType { get; set; }
		void ChangeBorderWeight(float modifier);
	}
}

/*
 * Inspector model for arrows and lines: color, weight, line type, both arrowheads and their size,
 * with size changes by a float modifier.
 */
namespace markup
{
	public interface IArrowInspectorModel : IInspectorModel
	{
		bool isLine { get; }
		ColorTypeEnum LineColor { get; set; }
		int LineWeight { get; set; }
		LineTypeEnum LineType { get; set; }
		ArrowheadTypeEnum StartArrowheadType { get; set; }
		ArrowheadTypeEnum EndArrowheadType { get; set; }
		int ArrowheadSize { get; set; }
		void ChangeLineWeight(float modifier);
		void ChangeArrowheadSize(float modifier);
	}
}

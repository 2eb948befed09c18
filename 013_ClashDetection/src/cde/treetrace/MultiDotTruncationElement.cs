/*
 * Stands in the trail for hidden elements, collecting their titles in the order they are added. It
 * cannot be opened.
 */
using System.Collections.Generic;

namespace cde.treetrace
{
	public class MultiDotTruncationElement : ITreeTraceElement
	{
		const string elementsBehindSeparator = " > ";
		private List<string> elements = new List<string>();

		public void OpenIn(ITreeTraceElementOpener opener)
		{
			//This element can not be opened
		}

		public void ShowIn(ITreeTraceElementView elementView)
		{
			elementView.Show(this);
		}

		public TreeTraceElementType ElementType => TreeTraceElementType.MultiDot;

		public void AddElementBehind(string elementBehind)
		{
			elements.Add(elementBehind);
		}

		public string GetElementsTitlesBehind()
		{
			// Joins the titles with " > ", so A and B give "A > B"; when none were added, it
			// returns an empty string.
			if (elements.Count > 0)
			{
				return string.Join(elementsBehindSeparator, elements.ToArray());
			}
			return string.Empty;
		}
	}
}

/*
 * Raw markup data turned into drawable or editable markup or into vim markups for issue saving,
 * and checked for being an issue 2D pin.
 */
using System.Collections.Generic;
using markup;
using static VectorDocumentProcessor;

namespace markup
{
	public interface IRawData {
		IDrawbleMarkup GetDrawbleMarkup();
		IEditableMarkup GetEditableMarkup(IUIData viewData);
		IEnumerable<vim.Marker.Markup> GetVimMarkupDataForIssueSave();
		aux.MarkupHelper.IIssuePinDataWithoutIndex IsIssue2DPin();
	}
}

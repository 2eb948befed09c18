/*
 * Checkbox-column cell of a loader row whose only behavior is setting its own height.
 */
using ui5;
using ui6;
using UnityEngine;

namespace V50
{
	public class ObjectsTreeLoaderViewCheckbox : BaseView5
	{
		public void SetHeight(int elemHeight)
		{
			thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, elemHeight);
		}
	}
}

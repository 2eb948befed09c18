/*
 * Checkbox-column cell of an info row whose only behavior is setting its own height.
 */
using ui6;
using UnityEngine;

namespace V50
{
	public class ObjectsTreeInfoViewCheckbox : BaseView5
	{
		public void SetHeight(int elemHeight)
		{
			thisContainer.sizeDelta = new Vector2(thisContainer.sizeDelta.x, elemHeight);
		}
	}
}

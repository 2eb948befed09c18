/*
 * Container view for a radio group: it holds a title label, a serialized height that presenters
 * read, and the parent transform into which item rows are spawned.
 */
using aux;
using UnityEngine;

namespace ClashDetection
{
	public class FilterRadioGroupView : MonoBehaviour
	{
		[SerializeField] public float height = 0;
		[SerializeField] ZText titleLabel = null;
		[SerializeField] RectTransform itemsHolder = null;
		
		public void SetTitle(string title)
		{
			titleLabel.text = title;
		}

		public FilterRadioGroupItem SpawnItemView(FilterRadioGroupItem prefab)
		{
			return prefab.Spawn(itemsHolder);
		}
	}
}

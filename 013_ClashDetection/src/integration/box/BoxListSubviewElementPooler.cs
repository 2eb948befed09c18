/*
 * Spawns folder rows from a prefab under a fixed parent, and on release clears each row before
 * recycling it.
 */
using UnityEngine;

namespace integration.box {
	[System.Serializable]
	public class BoxListSubviewElementPooler {
		[SerializeField]
		private BoxListSubviewElement elementPrefab;
		[SerializeField]
		private RectTransform elementsParent;

		public BoxListSubviewElement Spawn() {
			return elementPrefab.gameObject.Spawn(elementsParent).GetComponent<BoxListSubviewElement>();
		}

		public void Release(BoxListSubviewElement element) {
			element.Clear();
			element.gameObject.Recycle(true);
		}
	}
}

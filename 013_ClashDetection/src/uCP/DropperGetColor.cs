/*
 * Samples the single screen pixel where the dropper is clicked, sends its color through
 * OnGetColor, then destroys the dropper object.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace uCP
{
	public class DropperGetColor: MonoBehaviour, IPointerClickHandler
	{
		[System.Serializable]
		public class GetColorEvent: UnityEvent<Color>{}
		[SerializeField]
		public GetColorEvent OnGetColor;
		[System.NonSerialized]
		public Texture2D texture;
		private void Awake()
		{
			texture = new Texture2D(1,1,TextureFormat.RGB24, false);
		}
		[System.NonSerialized]
		public bool isClicked;
		[System.NonSerialized]
		public Vector2 ClickedPosition = Vector2.zero;
		/// <summary>
		/// The read happens in the OnGUI pass after a click, copying one screen pixel into the 1×1
		/// texture.
		/// </summary>
		public void OnGUI()
		{
			if (isClicked)
			{
				texture.ReadPixels(new Rect(ClickedPosition.x, ClickedPosition.y, 1, 1), 0, 0);
				OnGetColor.Invoke(texture.GetPixel(0,0));
				Destroy(gameObject);
			}
		}

		public void OnPointerClick(PointerEventData p)
		{
			isClicked = true;
			ClickedPosition = p.position;
		}
	}
}

/*
 * Logs an error naming its game object when Awake runs, and does nothing else.
 */
using iGUI;
using static ObjectPool;
using UnityEngine;
using vim;
using static vim.Marker;
using Rect = UnityEngine.Rect;
using aux;

namespace markup
{
	public class MarkupsView : MonoBehaviour
	{
		private void Awake()
		{
			Debug.LogError("remove MarkupsView" + this.gameObject.name);
		}
	}
}

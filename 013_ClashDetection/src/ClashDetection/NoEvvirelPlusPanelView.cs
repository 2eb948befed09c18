/*
 * Holds the caption text that the panel controller fills in.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
	public class NoEvvirelPlusPanelView : MonoBehaviour
	{
		public Text Caption;
	}
}

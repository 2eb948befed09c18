/*
 * Pairs a caption text with a toggle for one dropdown entry.
 */
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace Measurements2D
{
	public class DropdownButton : MonoBehaviour
	{
		public Text caption;
		public ToggleButton6 Toggle;
	}
}

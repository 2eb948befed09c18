/*
 * Holds a flexible width and container; Awake, also in edit mode, falls back to this object's
 * container.
 */
using UnityEngine;

[ExecuteInEditMode]
public class MainToolbarFlexibleWidth : MonoBehaviour
{
	[SerializeField]
	public float flexibleWidth = 1;

	[SerializeField]
	public iGUI.iGUIContainer container;

	[System.NonSerialized]
	public bool ignore;

	void Awake()
	{
		if (container == null)
		{
			container = this.GetComponent<iGUI.iGUIContainer>();
		}
	}
}

/*
 * Exposes iGUI element references that are hidden from the Inspector. It keeps the most recently
 * awakened instance in a static field for getInstance.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using iGUI;

[Serializable]
public class iGUICode_Test : MonoBehaviour
{
	[HideInInspector] public iGUITextarea textarea1;
	[HideInInspector] public iGUILabel label1;
	[HideInInspector] public ui.text.MultilineField uitextMultilineField1;
	[HideInInspector] public ui.common.Element uicommonElement1;
	[HideInInspector] public iGUIRoot root1;

	private static iGUICode_Test instance;

	void Awake()
	{
		instance = this;
	}

	public static iGUICode_Test getInstance()
	{
		return instance;
	}
}

/*
 * Keeps the most recently awakened instance in a static field returned by getInstance.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using iGUI;


#pragma warning disable 0219
#pragma warning disable 0414

[Serializable]
public class iGUICode_viewer : MonoBehaviour
{
	private static iGUICode_viewer instance;

	void Awake()
	{
		instance = this;
	}

	public static iGUICode_viewer getInstance()
	{
		return instance;
	}
}

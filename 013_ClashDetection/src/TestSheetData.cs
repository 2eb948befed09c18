/*
 * Asset holding sheet and 2D issue IDs that the sheet test containers read as their input.
 */
using aux;
using UnityEngine;

[CreateAssetMenu(fileName = "Data", menuName = "Scriptable Objects/TestSheetData", order = 3)]
public class TestSheetData : ScriptableObject
{
	public string normalSheetUUID;
	public string issue2dOnNormalSheet;
	public string issue2dOnNormalSheet2;
	public string brokenSheetUUID;
}

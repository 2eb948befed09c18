/*
 * Builds a TestOpenBrokenSheet from the broken-sheet UUID in the TestSheetData asset.
 */
using aux;
using UnityEngine;

public class TestOpenBrokenSheet_Container : TestMonoContainer
{
	[SerializeField]
	private TestSheetData data;

	protected override ITest CreateTest()
	{
		return new TestOpenBrokenSheet(data.brokenSheetUUID);
	}
}

/*
 * Supplies a new TestOpenAllSheetsView to the mono test container.
 */
using UnityEngine;

public class TestOpenAllSheetsView_Container : TestMonoContainer
{
    protected override ITest CreateTest()
    {
        return new TestOpenAllSheetsView();
    }
}

/*
 * Supplies a new TestOpenStampAttachmentAndGoBack to the mono test container.
 */
using aux;

public class TestOpenStampAttachmentAndGoBack_Container : TestMonoContainer
{
	protected override ITest CreateTest()
	{
		return new TestOpenStampAttachmentAndGoBack();
	}
}

/*
 * Defines a test whose run coroutine ends at once without yielding.
 */
using aux;
using System.Collections;

public class TestOpenStampAttachmentAndGoBack : TestBase
{
	protected override IEnumerator InnerRun()
	{
		yield break;
	}
}

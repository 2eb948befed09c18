/*
 * Lists the two set states: default and share.
 */
using ui6;

namespace SSet
{
	public enum StateEnum
	{
		Default,
		Share
	}
}

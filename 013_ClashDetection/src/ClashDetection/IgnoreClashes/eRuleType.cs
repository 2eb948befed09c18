/*
 * Ignore-clashes rule kinds: same set, same properties, or specified sets.
 */
using UnityEngine;
using Evvirel;
using ui6;

namespace ClashDetection.IgnoreClashes
{
	public enum eRuleType
	{
		SameSet,
		SameProperties,
		SpecifiedSets
	}
}

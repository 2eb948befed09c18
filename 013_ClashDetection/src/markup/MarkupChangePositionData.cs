/*
 * Three position-change states: none, CDE save, local save.
 */
using vim;
using static VectorDocumentProcessor;
using UnityEngine;

namespace markup
{
	public enum MarkupChangePositionData
	{
		No,
		CdeSave,
		LocalSave,
	}
}

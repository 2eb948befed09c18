/*
 * Adds no members; all behaviour comes from ColumnElement.
 */
using UnityEngine;

namespace ClashDetection.ResultsPanel
{
	public class LoadingColumnElement : ColumnElement
	{
		
	}
}

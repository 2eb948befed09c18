using ClashDetection;
using ClashDetection.ResultsPanel;
using UnityEngine;
using Utils;
using Evvirel;
using Evvirel.Clashes;
using Date.Filter;

namespace ClashDetection.Filter.Implementation
{
	#region Column Filters

	#endregion
}

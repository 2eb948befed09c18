using ClashDetection;
using ClashDetection.ResultsPanel;
using UnityEngine;
using Evvirel;
using Evvirel.Clashes;
using Date.Filter;

namespace ClashDetection.Filter.Implementation
{
	#region Column Filters

	#endregion
}

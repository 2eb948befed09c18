/*
 * Base class for date filters. A subclass extracts a nullable date from each clash, and the shared
 * DateFilterLogic tests it against SelectedRule. A clash that fails is hidden, and for a group all
 * its children are hidden too. A null rule is the default, unfiltered state.
 */
using Date;
using Date.Filter;


namespace ClashDetection.ResultsPanel
{
	public abstract class BaseDateCoreFilter : ISimpleCoreFilter
	{
		private DateFilterLogic logic = new DateFilterLogic();

		public IDateFilterRule SelectedRule { get; set; }
		public bool IsDefaultState => SelectedRule == null;

		public void ProcessFilter(IClashData clashData)
		{
			var value = TryGetDateTime(clashData);
			if (!logic.MatchFilter(value, SelectedRule))
			{
				clashData.SetIsFiltered(true);

				if (clashData is IClashGroupData clashGroup)
				{
					foreach (var subclash in clashGroup.Children)
					{
						subclash.SetIsFiltered(true);
					}
				}
			}
		}

		/// <summary>
		/// Returns true only when a rule was actually cleared.
		/// </summary>
		public bool Reset()
		{
			if (SelectedRule == null)
				return false;
			
			SelectedRule = null;
			return true;
		}

		protected abstract System.DateTime? TryGetDateTime(IClashData clashData);
	}
}

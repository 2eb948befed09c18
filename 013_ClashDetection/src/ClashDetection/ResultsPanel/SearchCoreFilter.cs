namespace ClashDetection.ResultsPanel
{
    /// <summary>
    /// Describes a clash result filter, processing the string in the search text box. Matches the name and number of the clash and of its children
    /// </summary>
    public class SearchCoreFilter : BaseSearchCoreFilter, ISimpleCoreFilter
    {
        /// <summary>
        /// A clash passes if the pattern matches its name or its number written as text, for
        /// example number 42 is tested as "42".
        /// </summary>
        public void ProcessFilter(IClashData clashData)
        {
            bool notMatching = !wildcardRegex.IsMatch(clashData.Name) && !wildcardRegex.IsMatch(clashData.Number.ToString());
            // Children are only checked when the group itself does not match; a matching group
            // keeps all of its children visible.
            if (notMatching && clashData is IClashGroupData asGroup)
            {
                foreach (var child in asGroup.Children)
                {
                    bool childNotMatching = !wildcardRegex.IsMatch(child.Name) && !wildcardRegex.IsMatch(child.Number.ToString());
                    // The group stays visible if at least one child matches, while each
                    // non-matching child is hidden on its own.
                    notMatching &= childNotMatching;
                    if (childNotMatching)
                    {
                        child.SetIsFiltered(true);
                    }
                }
            }
            if (notMatching)
            {
                clashData.SetIsFiltered(true);
            } 
        }
    }
}

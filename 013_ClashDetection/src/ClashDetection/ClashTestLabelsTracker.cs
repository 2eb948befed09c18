/*
 * Collects the distinct tags of clash tests in the order they are first seen: a hash set rejects
 * repeats while a list keeps the order that AllLabels exposes.
 */
using System.Collections.Generic;
using ClashDetection.TestPanel;
using static Evvirel.Clashes.ClashesAPI;

namespace ClashDetection
{
    public class ClashTestLabelsTracker
    {
        private HashSet<string> labelsSet = new HashSet<string>();
        private List<string> labelsList = new List<string>();

        public IReadOnlyCollection<string> AllLabels => labelsList;

        public void UpdateFrom(ClashTestDataWrapper clashTest)
        {
            // A null wrapper passes null on, which the other overload treats as a test with no
            // tags.
            UpdateFrom(clashTest?.Data);
        }
        
        public void UpdateFrom(IClashesTest rawClashTest)
        {
            var tags = rawClashTest?.Tags;
            if (tags != null)
            {
                foreach (var tag in tags)
                {
                    // Add returns false for a tag already seen, so each tag is listed once; tags
                    // {a, b} then {b, c} give a, b, c.
                    var tagAdded = labelsSet.Add(tag);
                    if (tagAdded)
                        labelsList.Add(tag);
                }
            }
        }

        public void Clear()
        {
            labelsSet.Clear();
            labelsList.Clear();
        }
    }
}

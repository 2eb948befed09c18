using System;
using System.Collections.Generic;
using System.Linq;

namespace vim
{
    // helper class to keep Cad model and Evvirel group together with UI ops for user choice
    public class CadGroup2EvvirelGroupItem
    {
        /// <summary>
        /// Throws when cadGroup is null or empty; the name always comes from the first model of the
        /// group.
        /// </summary>
        public string CadModelShortName { get => cadGroup.First().name; }
        public string CadModelPathName
        {
            get
            {
                var first = cadGroup.First();
                return ralveto.Extensions2.ToPathString(first.path);
            }
        }
        /// <summary>
        /// Tooltip is the folder path, a blank line, then the source file name in brackets, all
        /// from the first model.
        /// </summary>
        public string GetUiTooltip()
        {
            string folder = CadModelPathName;
            string filename = cadGroup.First().sourceFileName;
            return folder + "\n\n[" + filename + "]";
        }
        // Single Cad modle or identical model cad group with variations
        public List<CadModelMergeData> cadGroup { get; set; } = null;

        public EvvirelLinkItem.Group evvirelGroup { get; set; } = null;
    }
}

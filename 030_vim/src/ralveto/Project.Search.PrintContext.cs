/*
 * Collects text while a search is printed, and tracks the nesting level, an exit flag, the smart
 * mode and a set of GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ralveto
{
    public partial class Project
    {
        public partial class Props5
        {
            public partial class Search
            {
                // class PrintContext
                internal sealed partial class PrintContext
                {
                    public StringBuilder builder;
                    public bool exit;
                    public int level;
                    public bool asSmart;
                    public HashSet<Guid> map;

                    // AppendLine: =======================================================
                    internal void AppendLine(string str)
                    {
                        // Lines always end with a single "\n", whatever newline the platform uses,
                        // so the text is the same on every system.
                        builder.Append(str);
                        builder.Append("\n");
                    }
                }
            }
        }
    }
}

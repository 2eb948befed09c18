/*
 * Carries the options and state for one append pass over search sets: a cancellation token, flags
 * for smart and link handling, a set reference kept for a set that is not found, and the GUIDs
 * already loaded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NwExchange;

namespace ralveto
{
    public partial class Project
    {
        public partial class Props5
        {
            public partial class Search
            {
                // class AppendContext
                public class AppendContext
                {
                    public bool recurses_loop = false;
                    public CancellationToken cancellationToken = CancellationToken.None;
                    public bool asSmart = false;
                    public bool isLink = false;
                    public SetRef not_found_set = null;
                    /// <summary>
                    /// Starts empty for each context, and a HashSet holds each GUID at most once.
                    /// </summary>
                    public HashSet<Guid> setLoaded = new HashSet<Guid>();
                }
            }
        }
    }
}

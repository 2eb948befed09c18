/*
 * Creates FtsConnection instances for a path, since their constructor is internal.
 */
using SQLite;

namespace FTS.Core
{
    public static class FtsConnectionFactory
    {
        public static FtsConnection Create(string dbPath) => new FtsConnection(dbPath);
    }
}

// New in the build: written from its callers (ClashesAPI.doUpdateAsync reads the stamp and the user of the
// last sync from the clash cache's Param table, ids ParamType.StampSync and UserEmailSync).
using SQLite;

namespace Evvirel.Clashes
{
    public partial class ClashesAPI
    {
        private static class ClashesAPICache
        {
            internal static class cacheTest
            {
                /// <summary>
                /// The stamp and user email saved with the last sync; null when the cache holds none, which
                /// asks the server for every test.
                /// </summary>
                internal static void getStamp(SQLiteConnection dbc, out string stampSync, out string userEmailSync)
                {
                    stampSync = dbc.Find<Cache.ParamAsString>((int)Cache.ParamType.StampSync)?.value;
                    userEmailSync = dbc.Find<Cache.ParamAsString>((int)Cache.ParamType.UserEmailSync)?.value;
                }
            }
        }
    }
}

/*
 * Extension helpers for FlagState that flip NONE and ALL. They differ in how SOME is handled: one
 * method maps it to NONE and the other keeps it as SOME. A bool conversion treats any state but
 * NONE as true.
 */
using ralveto.db;

namespace FindItems
{
    public static class FlagStateExtension
    {
        public static FlagState GetOpposite(this FlagState state)
        {
            switch (state)
            {
                case FlagState.NONE:
                    return FlagState.ALL;
                case FlagState.ALL:
                    return FlagState.NONE;
                // A partial state flips to NONE, as does any value not listed.
                case FlagState.SOME:
                default:
                    return FlagState.NONE;
            }
        }
        
        public static FlagState GetOppositeOrSome(this FlagState state)
        {
            switch (state)
            {
                case FlagState.NONE:
                    return FlagState.ALL;
                case FlagState.ALL:
                    return FlagState.NONE;
                case FlagState.SOME:
                default:
                    // Here a partial state, or any unlisted value, is returned as SOME rather than
                    // flipped.
                    return FlagState.SOME;
            }
        }

        public static bool ToBool(this FlagState state)
        {
            // SOME and ALL both give true.
            return state != FlagState.NONE;
        }
    }
}


/*
 * Empty class with only a parameterless constructor and no state.
 */
namespace markup.create
{
    public class Position3DIssueModeRegular
    {

        public Position3DIssueModeRegular()
        {
        }
    }
}

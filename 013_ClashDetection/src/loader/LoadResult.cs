/*
 * Immutable pair of loaded data and the ResultInfo describing the load's outcome.
 */
using amazon.lib;
using static ralveto.Project;

namespace loader
{
    public class LoadResult<T>
    {
        public T Data { get; }
        public ResultInfo Result { get; }

        public LoadResult(T data, ResultInfo result)
        {
            Data = data;
            Result = result;
        }
    }
}

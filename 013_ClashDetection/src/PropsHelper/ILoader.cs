namespace PropsHelper
{
    /// <summary>
    /// TryStart returns nothing, so read InProgress to learn whether loading is actually running.
    /// </summary>
    public interface ILoader
    {
        /// <summary>
        /// Gets status for current loader. If true, we blocking interaction with properies Facade
        /// </summary>
        bool InProgress { get; }

        /// <summary>
        /// Try start loading process.
        /// </summary>
        void TryStart();

        void StopLoad();
    }

}

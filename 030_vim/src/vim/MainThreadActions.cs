using System;

namespace vim
{
    /// <summary>
    /// Run delegates on main thread
    /// </summary>
    public static class MainThreadActions
    {
        /// <summary>
        /// Asnichron call on main thread
        /// </summary>    
        public static void Add(Action action)
        {
            // Runs on the next update of the queue, after the current worker and the wait-cancel
            // checks.
            WorkersQueue.AddAnswer(action);
        }

        /// <summary>
        /// Call after timeout second on main thread
        /// </summary>
        /// <param name="timeout_sec"></param>
        /// <param name="action"></param>
        public static void Add(double timeout_sec, Action action)
        {
            // The timeout is measured against the wall clock, so it fires on the first update at
            // or after the due time.
            WorkersQueue.AddTimeout(timeout_sec, action);
        }

        /// <summary>
        /// Remove action if it is not executed yet
        /// </summary>
        /// <param name="action"></param>
        /// <returns>true - if action is not executed and removed</returns>
        public static bool Rem(Action action)
        {
            // Finds a delegate by equality; a lambda created again will not match the one that was
            // added.
            return WorkersQueue.RemAction(action);
        }


        /// <summary>
        /// Listeners get one exception per batch, the last one thrown, after all actions in that
        /// batch have run.
        /// </summary>
        public static void AddExceptionListener(Action<Exception> listener)
        {
            WorkersQueue.AddExceptionListener( listener );
        }

        /// <summary>
        /// Ticks every frame, use RemTicker(action) remove it
        /// One ticker conts as one timeout, use it carefuly
        /// </summary>
        /// <param name="ticker"></param>
        public static void AddTicker(Action ticker)
        {
            // Runs on every update until removed. Adding the same delegate twice makes it run
            // twice per update.
            WorkersQueue.AddTicker(ticker);
        }

        /// <summary>
        /// Remove ticker if added
        /// </summary>
        /// <param name="ticker"></param>
        /// <returns></returns>
        public static bool RemTicker(Action ticker)
        {
            return WorkersQueue.RemTicker(ticker);
        }
    }
}

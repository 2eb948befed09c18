/*
 * Runs cooperative work on the thread that calls update. Queued Worker objects run one at a time:
 * each Work is started, then polled through update until it reports it is done, then ended. Each
 * update call also polls works waiting on cancellation, runs actions posted through AddAnswer,
 * runs timed actions that have come due, and calls every registered ticker. The answer, timeout
 * and ticker lists are locked so other threads can add to them; the worker queue, the current
 * worker and the wait-cancel list have no locks. Exceptions from work and actions are caught and
 * logged.
 */
using System;
using System.Collections.Generic;

namespace vim
{
    /// <summary>
    /// Simple multum tasking in main thread load (for Unity3d)
    /// </summary>
    public static class WorkersQueue
    {
        /// <summary>
        /// The worker now being polled; at most one runs at a time, and update starts the next
        /// queued worker only when this is null.
        /// </summary>
        static Worker current = null;
        static LinkedList<Worker> queue = new LinkedList<Worker>();
        /// <summary>
        /// Only queues the work; nothing starts until a later update call reaches it in FIFO order.
        /// The returned Worker can be cancelled or watched through OnEnded.
        /// </summary>
        public static Worker BeginWork(Work work, object data)
        {
            Worker res = new Worker(work, data);
            res.state = Worker.State.Queue;
            queue.AddLast(res);
            return res;
        }

        /// <summary>
        /// Cancels all tasks (probably add board for closing app)
        /// </summary>
        public static void CancelAll()
        {
            // Cancel removes each queued worker from the list, which is what lets the while loop
            // end.
            if (current != null) Cancel(current);
            while (queue.Count > 0)
            {
                var w = queue.First.Value;
                Cancel(w);
            }
        }

        /// <summary>
        /// Only a queued or busy worker is cancelled; a worker in the None, Ready or Canceled state
        /// returns unchanged, so a second call does nothing.
        /// </summary>
        public static void Cancel(Worker worker)
        {
            switch (worker.state)
            {
                case Worker.State.None:
                    return;
                case Worker.State.Queue:
                    queue.Remove(worker);
                    break;
                case Worker.State.Busy:
                    // Clearing current lets update start the next queued worker on its next call;
                    // this worker's update is not called again.
                    current = null;
                    break;
                case Worker.State.Ready:
                    return;
                case Worker.State.Canceled:
                    return;
            }

            // Order is cancel callback, then state Canceled, then end(requestCancel). end sees
            // requestCancel true whether cancel came through Worker.cancel or through here.
            worker.requestCancel = true;
            worker.doCancel();
            worker.state = Worker.State.Canceled;
            worker.end();
        }

        /// <summary>
        /// Works kept here are polled once per update through endWaitCancel until it returns false
        /// or throws, and are then dropped.
        /// </summary>
        static List<Work> listWaitCanceled = new List<Work>();

        public static void AddWaitCancel(Work work)
        {
            listWaitCanceled.Add(work);
        }
        /// <summary>
        /// Run action on a main thread (for send answers from background thread)
        /// </summary>
        /// <param name="answer"></param>
        public static void AddAnswer(Action answer)
        {
            lock (answers)
            {
                answers.Add(answer);
            }
        }

        /// <summary>
        /// The due time is now plus sec, e.g. sec 2.5 at time T fires on the first update at or
        /// after T + 2.5 s.
        /// </summary>
        public static void AddTimeout(double sec, Action timeout)
        {
            lock (timeouts)
            {
                timeouts.Add(timeout);
                timeouts_time.Add(DateTime.Now.AddSeconds(sec));
            }
        }

        /// <summary>
        /// Posted answers are searched first, then timeouts; only the first equal delegate is
        /// removed, and an action already moved into exec to run cannot be removed.
        /// </summary>
        public static bool RemAction(Action action)
        {
            lock (answers)
            {
                bool res =  answers.Remove(action);
                if (res) return res;
            }
            lock (timeouts)
            {
                int id = timeouts.IndexOf(action);
                if( id >= 0)
                {
                    timeouts.RemoveAt(id);
                    timeouts_time.RemoveAt(id);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// timeouts and timeouts_time are parallel lists: index i holds an action and its due time,
        /// so every add and remove touches both under the timeouts lock.
        /// </summary>
        static List<Action> answers = new List<Action>(), timeouts = new List<Action>();
        static List<DateTime> timeouts_time = new List<DateTime>();
        
        /// <summary>
        /// Scratch list reused by each phase of update; each phase fills it, runs it and clears it.
        /// </summary>
        static List<Action> exec = new List<Action>();
        /// <summary>
        /// Multicast delegate built by AddExceptionListener; it receives only the last exception
        /// from each phase of update.
        /// </summary>
        static Action<Exception> exception_listeners = null;

        public static void AddExceptionListener(Action<Exception> listener)
        {
            exception_listeners += listener;
        }

        /// <summary>
        /// Tickers stay registered across updates until RemTicker removes them, and each update
        /// calls all of them once.
        /// </summary>
        static List<Action> tickers = new List<Action>();

        public static void AddTicker(Action ticker)
        {
            lock (tickers)
            {
                tickers.Add(ticker);
            }
        }

        public static bool RemTicker(Action ticker)
        {
            lock (tickers)
            {
                return tickers.Remove(ticker);
            }
        }

        static bool endWaitCancel(Work work)
        {
            try
            {
                return work.endWaitCancel();
            }
            catch (Exception e)
            {
                amazon.lib.Log.Write("Work.endWaitCancel exception: {0}", e.ToString());
            }
            return false;
        }
        /// <summary>
        /// Order within each call: advance the current worker, start queued workers, poll
        /// wait-cancel works, run posted answers, run due timeouts, then call the tickers.
        /// </summary>
        public static void update()
        {
            if (current!=null)
            {
                // current is checked again because the work's update may cancel its own worker,
                // which already clears current and ends it; without the check the null current
                // would be dereferenced.
                if (!current.update() && current != null)
                {
                    current.state = Worker.State.Ready;
                    var w = current;
                    current = null;
                    w.end();
                }
            }

            // A worker whose start returns false or throws is ended at once as Ready and the loop
            // tries the next one, so several workers can finish in one call before one starts.
            while(current==null && queue.Count>0)
            {
                Worker worker = queue.First.Value;
                queue.RemoveFirst();

                bool started = worker.start();
                if( started)
                {
                    worker.state = Worker.State.Busy;
                    current = worker;
                }
                else
                {
                    worker.state = Worker.State.Ready;
                    worker.end();
                }
                
            }

            // WaitAndCanceled
            int size = listWaitCanceled.Count;
            // i and size are stepped back after RemoveAt so the entry that shifts into slot i is
            // not skipped.
            for( int i=0; i<size; i++)
            {
                Work work = listWaitCanceled[i];
                bool cancel = endWaitCancel(work);
                if (!cancel)
                {
                    listWaitCanceled.RemoveAt(i);
                    i--;
                    size--;
                }
            }

            // An answer posted while these actions run lands in answers and runs on the next
            // update, not in this one.
            lock (answers)
            {
                exec.AddRange(answers);
                answers.Clear();
            }

            if( exec.Count>0)
            {
                // remeber for call and call after exec array clear (to prevent mutltithreading add again to any array)
                Exception exception_val = null;
                for (int i = 0; i < exec.Count; i++)
                {
                    try
                    {
                        exec[i]();
                    }
                    catch(Exception e)
                    {
                        exception_val = e;
                        amazon.lib.Log.Write(e.ToString());
                    }
                }
                exec.Clear();
                // Every action still runs after a failure; the listeners get only the last
                // exception, and their own exceptions are dropped.
                if( exception_val!=null && exception_listeners != null)
                {
                    try
                    { 
                        exception_listeners(exception_val);
                    }
                    catch { }
                }
            }

            lock (timeouts)
            {
                // Due entries are moved to exec and removed from both lists, with i stepped back
                // after each removal; DateTime.Now is read again for each entry.
                for (int i = 0; i < timeouts.Count; i++)
                {
                    if (timeouts_time[i] <= DateTime.Now)
                    {
                        exec.Add(timeouts[i]);
                        timeouts.RemoveAt(i);
                        timeouts_time.RemoveAt(i);
                        i--;
                    }
                }
            }

            if (exec.Count > 0)
            {
                Exception exception_val = null;
                for (int i = 0; i < exec.Count; i++)
                {
                    try
                    {
                        exec[i]();
                    }
                    catch (Exception e)
                    {
                        exception_val = e;
                        amazon.lib.Log.Write("{0}", e.ToString());
                    }
                }
                exec.Clear();
                if (exception_val != null && exception_listeners != null)
                {
                    try
                    {
                        exception_listeners(exception_val);
                    }
                    catch { }
                }
            }

            // Tickers are copied so that a ticker calling RemTicker or AddTicker does not disturb
            // this pass.
            lock (tickers)
            {
                exec.AddRange(tickers);
            }
            if (exec.Count > 0)
            {
                Exception exception_val = null;
                for (int i = 0; i < exec.Count; i++)
                {
                    try
                    {
                        exec[i]();
                    }
                    catch (Exception e)
                    {
                        exception_val = e;
                        amazon.lib.Log.Write("{0}", e.ToString());
                    }
                }
                exec.Clear();
                if (exception_val != null && exception_listeners != null)
                {
                    try
                    {
                        exception_listeners(exception_val);
                    }
                    catch { }
                }
            }

        }

        /// <summary>
        /// Base for work run by WorkersQueue, whose defaults do nothing: start returning false ends
        /// the work at once as Ready, and update returning false marks it finished.
        /// </summary>
        public abstract class Work
        {
            public virtual bool start()
            {
                return false;
            }
            /// <summary>
            /// Return true to be polled again on the next update; progress is copied to
            /// Worker.progress.
            /// </summary>
            public virtual bool update(out float progress)
            {
                progress = 1;
                return false;
            }
            public virtual void cancel()
            {
            }
            /// <summary>
            /// Called once when the worker finishes, with canceled true if cancellation was
            /// requested.
            /// </summary>
            public virtual void end(bool canceled)
            {

            }
            /// <summary>
            /// Polled every update while the work is in the wait-cancel list; returning false
            /// removes it.
            /// </summary>
            public virtual bool endWaitCancel()
            {
                return false;
            }
        }
        public class Worker
        {
            protected internal Work work;
            public State state { get; protected internal set; } = State.None;
            public float progress { get; protected internal set; } = 0;

            public event Action<Worker> OnEnded;

            /// <summary>
            /// Second and later calls return at once because requestCancel is already set.
            /// </summary>
            public void cancel()
            {
                if (requestCancel)
                    return;
                requestCancel = true;
                
                WorkersQueue.Cancel(this);
            }

            public object data { get; private set; }

            protected internal bool requestCancel = false;
            protected internal bool start()
            {
                try
                {
                    return work.start();
                }
                catch (Exception e)
                {
                    amazon.lib.Log.Write("Work.start exception: {0}", e.ToString());
                    return false;
                }
            }

            /// <summary>
            /// An exception counts as finished, so a failing work is ended as Ready rather than
            /// polled again.
            /// </summary>
            protected internal bool update()
            {
                try
                {
                    float pr;
                    bool res = work.update(out pr);
                    progress = pr;
                    return res;
                }
                catch (Exception e)
                {
                    amazon.lib.Log.Write("Work.update exception: {0}", e.ToString());
                    return false;
                }
            }
            protected internal void doCancel()
            {
                try
                {
                    work.cancel();
                }
                catch (Exception e)
                {
                    amazon.lib.Log.Write("Work.cancel exception: {0}", e.ToString());
                }
            }

            /// <summary>
            /// If work.end throws, OnEnded is skipped because both share one try block.
            /// </summary>
            protected internal void end()
            {
                try
                {
                    work.end(requestCancel);
                    if (OnEnded != null) OnEnded(this);
                }
                catch (Exception e)
                {
                    amazon.lib.Log.Write("Work.end exception: {0}", e.ToString());
                }
            }
            protected internal Worker(Work work, object data)
            {
                this.work = work;
                this.data = data;
            }
            public enum State
            {
                None,
                Queue,
                Busy,
                Ready,
                Canceled
            }

        }

    }
}

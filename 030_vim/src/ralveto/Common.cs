/*
 * Tracks the progress of background work as a value clamped to 0–1, plus a message, operation
 * counters and a cancel flag, and reports changes to an optional callback. ProgressAsyncBase holds
 * the state and decides when to report: set always reports, while inc reports only once the value
 * has moved more than Threshold away from the last reported value. ProgressAsync does the
 * reporting, either queued through MainThreadActions or invoked directly on the calling thread.
 * ProgressAsyncChildSet maps its value into a sub-range of a parent, forwards its operation
 * counters there, and cancels itself when the parent is cancelled. ProgressAsyncCancelListener
 * keeps only that cancel link.
 */
using amazon.lib;
using System;
using System.Runtime.CompilerServices;
using vim;

namespace ralveto
{
    #region Progress async
    
    /// <summary>
    /// Асинхронный прогресс. Для использования в Task'ах.
    /// Например когда одновременно работают два таска, пишущие в один прогресс общий процент получается неверным.
    /// В этом случае один таск создает свой прогресс и получает род-прогресс, данные из собственного дублируются в род-прогресс
    /// Или другой случай - когда таск создает множество дочерних прогрессов.
    /// Удобен тем что можно без блокировок синхронизироваться между потоками.
    /// </summary>
    public class ProgressAsync : ProgressAsyncBase
    {
        public ProgressAsync(Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true) : base(update, isMainThreadUpdate)
        {
        }

        /// <summary>
        /// Delivers the progress object itself, not a copy of its values, so a queued callback
        /// reads whatever the fields hold when it finally runs. Nothing is reported when no
        /// callback was given.
        /// </summary>
        protected override void doUpdate()
        {
            if (update == null)
                return;

            // Records the value being reported so that inc measures its Threshold against the last
            // report rather than the last change.
            value_reported = value;

            if (isMainThreadUpdate)
            {
                // Exceptions thrown by a queued callback are not caught here; only the direct path
                // below catches and logs them.
                MainThreadActions.Add(() => update(this));
            }
            else
            {
                try
                {
                    update(this);
                }
                catch (Exception e)
                {
                    Log.Write("{0}", e.ToString());
                }
            }
        }
    }

    /// <summary>
    /// Progress с возможностью задавать родительский прогресс.
    /// Связан с родителем так, что при отмене родительского отменяется и дочерний и наоборот
    /// Дочерний задает сетку текущего прогресса в родительсом.
    /// </summary>
    public class ProgressAsyncChildSet : ProgressAsync
    {
        public ProgressAsyncChildSet(Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true) : base(update, isMainThreadUpdate)
        {
        }

        private ProgressAsyncInterface parent;
        /// <summary>
        /// start is where this child's range begins in the parent's 0–1 scale. scale is the range's
        /// width, and it may be negative if end is below start.
        /// </summary>
        private float start;
        private float scale;

        /// <summary>
        /// Subscribed to the parent by SetParent, so a parent cancel also sets this progress's own
        /// cancel flag and runs its own listeners.
        /// </summary>
        private void CancelListener()
        {
            CancelRequest();
        }

        /// <summary>
        /// Maps the clamped child value into the parent's range. For example, with start 0.5 and
        /// end 0.75, child set(0.4) gives the parent 0.5 + 0.4 * 0.25 = 0.6.
        /// </summary>
        public override void set(float value)
        {
            base.set(value);
            if (parent != null)
                parent.set(start + this.value * scale);
        }

        public override void setOperation(int operation, long complete, long total)
        {
            base.setOperation(operation, complete, total);

            if (parent != null)
                parent.setOperation(operation, complete, total);
        }

        /// <summary>
        /// Call this before set, because with no parent only the child's own value is stored. The
        /// default range 0..1 passes values through unchanged.
        /// </summary>
        public void SetParent(ProgressAsyncInterface parent, float start = 0, float end = 1)
        {
            this.start = start;
            this.scale = end - start;

            // Unsubscribes from the previous parent first, so that parent's later cancels no
            // longer reach this child. Passing null detaches the child completely.
            if (this.parent != null)
                this.parent.RemCancelRequestListener(CancelListener);

            this.parent = parent;

            if (parent != null)
                parent.AddCancelRequestListener(CancelListener);
        }
    }

    /// <summary>
    /// Фиктивный прогресс. Нужен только для отмены.
    /// </summary>
    public class ProgressAsyncCancelListener : ProgressAsyncChildSet
    {
        public ProgressAsyncCancelListener(Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true) : base(update, isMainThreadUpdate)
        {
        }

        /// <summary>
        /// Ignores every value, so this progress never reports or moves a parent. It exists only to
        /// carry a cancellation from its parent to its own listeners.
        /// </summary>
        public override void set(float value)
        {
        }
    }

    public class ProgressAsyncBase : ProgressAsyncInterface
    {
        protected float value;
        protected float value_reported;
        protected string message;

        protected bool cancelRequest;
        protected bool isMainThreadUpdate;

        protected int operation;
        protected long complete;
        protected long total;

        public Action<ProgressAsyncInterface> update;

        public ProgressAsyncBase(Action<ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true)
        {
            this.update = update;
            this.isMainThreadUpdate = isMainThreadUpdate;
        }

        /// <summary>
        /// Only this field is volatile. The others are plain fields that are read and written
        /// across threads without locks.
        /// </summary>
        private volatile bool taskEnded = false;

        public float Threshold { get => threshold; set => threshold = value; }
        public bool TaskEnded { get => taskEnded; set => taskEnded = value; }

        public int GetOperation(out long complete, out long total)
        {
            complete = this.complete;
            total = this.total;
            return operation;
        }

        public float Get()
        {
            return value;
        }

        public float Get(out string message)
        {
            message = this.message;
            return value;
        }

        public event Action OnCancelRequest;

        public void AddCancelRequestListener(Action listener)
        {
            OnCancelRequest += listener;
        }

        public void RemCancelRequestListener(Action listener)
        {
            OnCancelRequest -= listener;
        }

        /// <summary>
        /// Only the first call fires OnCancelRequest, and repeated calls return at once. The flag
        /// is set before the listeners run, so any listener that checks isCancelRequest already
        /// sees true.
        /// </summary>
        public void CancelRequest()
        {
            if (cancelRequest == true)
                return;

            cancelRequest = true;
            OnCancelRequest?.Invoke();
        }

        public void forceUpdate()
        {
            doUpdate();
        }

        public bool IsMainThreadUpdate()
        {
            return isMainThreadUpdate;
        }

        protected float clamp(float v)
        {
            return Math.Max(0, Math.Min(v, 1));
        }

        /// <summary>
        /// interface ProgressAsyncInterface
        /// </summary>
        public virtual void setOperation(int operation, long complete, long total)
        {
            this.operation = operation;
            this.complete = complete;
            this.total = total;
        }

        public void set(float value, string message)
        {
            this.message = message;
            set(value);
        }

        /// <summary>
        /// Reports on every call, regardless of Threshold.
        /// </summary>
        public virtual void set(float value)
        {
            this.value = clamp(value);
            doUpdate();
        }

        public void inc(float inc_value, string message)
        {
            this.message = message;
            inc(inc_value);
        }

        protected float threshold = 0.01f;
        /// <summary>
        /// Reports only when the clamped value is more than threshold from value_reported. With the
        /// default 0.01, after a report at 0.10, reaching 0.105 stays silent and reaching 0.111
        /// reports.
        /// </summary>
        public virtual void inc(float inc_value)
        {
            value = clamp(value + inc_value);
            if (Math.Abs(value_reported - value) > threshold)
                doUpdate();
        }

        public bool isCancelRequest()
        {
            return cancelRequest;
        }

        /// <summary>
        /// Does nothing in the base class, so a plain ProgressAsyncBase only stores values.
        /// Reporting comes from the override in ProgressAsync.
        /// </summary>
        protected virtual void doUpdate()
        {
        }
    }
    #endregion
}

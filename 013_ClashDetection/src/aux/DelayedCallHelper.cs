using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Object = System.Object;

namespace aux
{
    /// <summary>
    /// Хост для корутин DelayedCall, создается автоматически как Singleton.
    /// </summary>
    public class DelayedCallHost : MonoBehaviour
    {
        /// <summary>
        /// Created on demand, so a DelayedCall needs no host set up in the scene.
        /// </summary>
        public static DelayedCallHost Instance => Singleton<DelayedCallHost>.Instance;
    }
    
    /// <summary>
    /// Вызывает переданный делегат с задержкой. 
    /// Может отменить задержку, чтобы делегат не был вызван.
    /// Задержку можно выставить линейно, указывая длительность кадра, секунду, или до тех пор пока не будет исполнено условие.
    /// </summary>
    public class DelayedCall : loader.ICancelable
    {
        /// <summary>
        /// Состояния вызова:
        /// ReadyToStart - даны очереди ожидания и делегат, но запуск еще не вызван. 
        /// Running - задержка идет.
        /// Canceled - цепочка задержки не дошла до конца и делегат не вызван.
        /// Completed - задержка прошла, делегат был вызван.
        /// </summary>
        public enum State
        {
            ReadyToStart,
            Running,
            Canceled,
            Completed
        }

        private MonoBehaviour host;
        private Coroutine coroutine;
        private Queue<IEnumerator> subroutines = new Queue<IEnumerator>(); 
        private Action callback;
        public State state { get; private set; }

        /// <summary>
        /// Конструктор не запускает вызов.
        /// Запуск выполняется методом Start(). 
        /// </summary>
        /// <param name="coroutineHost">MonoBehaviour, по умолчанию создается автоматически, как Singleton.</param>
        public DelayedCall(MonoBehaviour coroutineHost = null)
        {
            if (coroutineHost == null)
            {
                host = DelayedCallHost.Instance;
            }
            else
            {
                host = coroutineHost;
            }
            state = State.ReadyToStart;
        }
        
        /// <summary>
        /// Задержка на один кадр.
        /// </summary>
        public DelayedCall WaitNextFrame()
        {
            subroutines.Enqueue(GetNextFrameSubRoutine());
            return this;
        }
        
        /// <summary>
        /// Задержка с ожиданием числа секунд.
        /// </summary>
        public DelayedCall WaitSeconds(float seconds)
        {
            subroutines.Enqueue(GetSecondsSubRoutine(seconds));
            return this;
        }
        
        /// <summary>
        /// Задержка с ожиданием истинности условия.
        /// </summary>
        public DelayedCall WaitUntilTrue(Func<bool> predicate)
        {
            subroutines.Enqueue(GetConditionSubRoutine(predicate));
            return this;
        }

        /// <summary>
        /// Запуск всех задержек по очереди, после них вызывается делегат.
        /// </summary>
        public DelayedCall Start(Action callback)
        {
            this.callback = callback;
            // StartCoroutine can return null, for example on an inactive host; the state then
            // stays ReadyToStart. Start should be called only once, since the waits are drained on
            // the first run.
            coroutine = host.StartCoroutine(GetRoutine());
            if (state == State.Completed)
            {
                coroutine = null;
            }
            else if (coroutine != null)
            {
                state = State.Running;
            }
            return this;
        }
        
        /// <summary>
        /// Отмена: корутина останавливается, делегат не будет вызван.
        /// </summary>
        public void Cancel()
        {
            if (coroutine != null)
            {
                host.StopCoroutine(coroutine);
            }
            // Canceling always marks the call Canceled, even before Start or after completion,
            // which overwrites Completed.
            state = State.Canceled;
            Clear();
        }

        private IEnumerator GetRoutine() 
        {
            while (subroutines.Count > 0)
            {
                // The waits run strictly one after another in the order they were added; with none
                // queued, the callback still runs only after the coroutine begins.
                yield return subroutines.Dequeue();
            }

            // The state is set before the callback runs, so the callback already sees Completed.
            state = State.Completed;
            callback?.Invoke();
            Clear();
        }

        private void Clear()
        {
            callback = null;
            coroutine = null;
        }

        private IEnumerator GetNextFrameSubRoutine()
        {
            yield return null;
        }

        private IEnumerator GetSecondsSubRoutine(float seconds)
        {
            yield return new WaitForSeconds(seconds);
        }

        private IEnumerator GetConditionSubRoutine(Func<bool> predicate)
        {
            // The predicate is checked once per frame and first on the frame the wait starts; if
            // it never becomes true, the callback never runs.
            while (!predicate())
            {
                yield return null;
            }
        }
    }
}
